/*
 * Holds, for each part type and nominal diameter, an ordered list of part family references, saved
 * and loaded as XML. A collection built with a specification reports each insertion and removal to
 * it. Deserialized data is never used directly: CopyFrom rebuilds each entry into the live
 * collection, so the specification link stays and each added entry is reported.
 * PartTypeUsePriority.Sort orders rows by where their family id appears in that list, with
 * unmatched rows last and ties broken by row id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	/// <summary>
	/// The order in which the part families of a part type and size are used.
	/// </summary>
	[Serializable]
	[XmlType("PartUsePriorities", IncludeInSchema = false)]
	public class PartUsePriorities : SpecificationPackagePart
	{
		/// <summary>
		/// Shared by all instances and built on the first ToStream or FromStream call, since
		/// building an XmlSerializer is costly.
		/// </summary>
		static private XmlSerializer s_serializer;
		private PartUsePriorityCollection m_priorities = new PartUsePriorityCollection();

		public PartUsePriorities()
		{
		}

		public PartUsePriorities(PipePartSpecification spec)
		{
			// Replaces the default collection so that entries are reported to this specification.
			m_priorities = new PartUsePriorityCollection(spec);
		}

		public PartUsePriorityCollection PartUsePriorites
		{
			get { return m_priorities; }
		}

		internal void CopyFrom(PartUsePriorities other)
		{
			// Collection.Clear goes through ClearItems, which is not overridden, so these removals
			// are not reported. Each Add below is reported as Added.
			m_priorities.Clear();
			foreach (PartTypeUsePriority p in other.PartUsePriorites)
			{
				// New objects are built, so this instance shares no entry or reference with the
				// source.
				PartTypeUsePriority copy = new PartTypeUsePriority(p.PartType, p.NominalDiameter);
				foreach (SpecPartReference r in p.PartFamilyUseOrder)
					copy.PartFamilyUseOrder.Add(new SpecPartReference(r.PartClass, r.PartFamilyName, r.PartFamilyId));
				m_priorities.Add(copy);
			}
		}

		public void ToStream(Stream stream)
		{
			if (s_serializer == null)
				s_serializer = new XmlSerializer(typeof(PartUsePriorities));
			s_serializer.Serialize(stream, this);
		}

		public void FromStream(Stream stream)
		{
			if (s_serializer == null)
				s_serializer = new XmlSerializer(typeof(PartUsePriorities));
			// The deserialized object has no specification. Copying into m_priorities keeps this
			// object's link.
			CopyFrom((PartUsePriorities)s_serializer.Deserialize(stream));
		}
	}

	[Serializable]
	public class PartUsePriorityCollection : Collection<PartTypeUsePriority>
	{
		private PipePartSpecification m_spec;

		public PartUsePriorityCollection()
		{
		}

		internal PartUsePriorityCollection(PipePartSpecification spec)
		{
			m_spec = spec;
		}

		protected override void InsertItem(int index, PartTypeUsePriority item)
		{
			base.InsertItem(index, item);
			// A collection built without a specification, as by the parameterless constructor,
			// reports nothing.
			if (m_spec != null)
				m_spec.FirePartUsePrioritiesOperationOccurred(PartUsePrioritiesOperationID.Added, item);
		}

		protected override void RemoveItem(int index)
		{
			// Read before removal so the event can still carry the item.
			PartTypeUsePriority item = this[index];
			base.RemoveItem(index);
			if (m_spec != null)
				m_spec.FirePartUsePrioritiesOperationOccurred(PartUsePrioritiesOperationID.Removed, item);
		}

		public bool Contains(string partType, NominalDiameter nd)
		{
			return Find(partType, nd) != null;
		}

		public PartTypeUsePriority this[string partType, NominalDiameter nd]
		{
			get { return Find(partType, nd); }
		}

		private PartTypeUsePriority Find(string partType, NominalDiameter nd)
		{
			foreach (PartTypeUsePriority p in this)
			{
				// The first match in list order is returned, and null when there is none; Contains
				// and the indexer rely on that null.
				if (PnPDatabase.CompareIdentifiers(p.PartType, partType) == 0 && p.NominalDiameter.CompareTo(nd) == 0)
					return p;
			}
			return null;
		}
	}

	/// <summary>
	/// The use order of the part families of one part type and size.
	/// </summary>
	[Serializable]
	[XmlType("PartTypeUsePriority", IncludeInSchema = false)]
	public class PartTypeUsePriority
	{
		private List<SpecPartReference> m_order = new List<SpecPartReference>();

		public string PartType { get; set; }
		public NominalDiameter NominalDiameter { get; set; }

		public List<SpecPartReference> PartFamilyUseOrder
		{
			get { return m_order; }
		}

		public PartTypeUsePriority()
		{
		}

		public PartTypeUsePriority(string partType, NominalDiameter nd)
		{
			PartType = partType;
			NominalDiameter = nd;
		}

		/// <summary>
		/// Sorts the rows in place by the use order of their part family; others follow by row id.
		/// </summary>
		public void Sort(PnPRow[] rows)
		{
			// Example: order [F1, F2] and rows A (F2, id 5), B (unknown, id 1), C (F1, id 9) sort
			// to C (index 0), A (1), B (int.MaxValue).
			Array.Sort(rows, delegate(PnPRow a, PnPRow b)
			{
				int c = UseIndex(a).CompareTo(UseIndex(b));
				return c != 0 ? c : a.RowId.CompareTo(b.RowId);
			});
		}

		private int UseIndex(PnPRow row)
		{
			// A null family guid becomes empty and matches only a reference with an empty
			// PartFamilyId. Ids compare without regard to case.
			string id = row.IsNull(PartsRepository.PartFamilyGuid) ? string.Empty : row[PartsRepository.PartFamilyGuid].ToString();
			for (int i = 0; i < m_order.Count; i++)
			{
				if (string.Compare(m_order[i].PartFamilyId, id, StringComparison.OrdinalIgnoreCase) == 0)
					return i;
			}
			// Unmatched rows sort last, and CompareTo avoids the overflow that subtracting indexes
			// would risk.
			return int.MaxValue;
		}
	}

	[Serializable]
	[XmlType("SpecPartReference", IncludeInSchema = false)]
	public class SpecPartReference
	{
		public string PartClass { get; set; }
		public string PartFamilyName { get; set; }
		public string PartFamilyId { get; set; }

		public SpecPartReference()
		{
		}

		public SpecPartReference(string partClass, string partFamilyName, string partFamilyId)
		{
			PartClass = partClass;
			PartFamilyName = partFamilyName;
			PartFamilyId = partFamilyId;
		}
	}
}
