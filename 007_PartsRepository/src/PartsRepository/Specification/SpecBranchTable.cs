/*
 * Stores branch table cells, each naming a part type for a pair of main and branch sizes. Saving
 * and loading use a shared XmlSerializer built on first use. FromStream copies the deserialized
 * cells into the live collection through the checking constructor. A collection built with a
 * specification stamps each inserted cell with it and clears the link on removal, so later
 * PartType changes on a cell report Modified to that specification.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	/// <summary>
	/// The branch table of a specification: the part type to use for a branch size on a main size.
	/// </summary>
	[Serializable]
	[XmlType("SpecBranchTable", IncludeInSchema = false)]
	public class SpecBranchTable : SpecificationPackagePart
	{
		static private XmlSerializer s_serializer;
		private BranchTableItemCollection m_items = new BranchTableItemCollection();

		public SpecBranchTable()
		{
		}

		public SpecBranchTable(PipePartSpecification spec)
		{
			m_items = new BranchTableItemCollection(spec);
		}

		public BranchTableItemCollection Items
		{
			get { return m_items; }
		}

		internal void CopyFrom(SpecBranchTable other)
		{
			// Clear goes through ClearItems, which is not overridden, so old cells keep their
			// Specification and no removal is reported.
			m_items.Clear();
			foreach (BranchTableItem item in other.Items)
				m_items.Add(new BranchTableItem(item.MainSize, item.BranchSize, item.PartType));
		}

		public void ToStream(Stream stream)
		{
			if (s_serializer == null)
				s_serializer = new XmlSerializer(typeof(SpecBranchTable));
			s_serializer.Serialize(stream, this);
		}

		public void FromStream(Stream stream)
		{
			if (s_serializer == null)
				s_serializer = new XmlSerializer(typeof(SpecBranchTable));
			CopyFrom((SpecBranchTable)s_serializer.Deserialize(stream));
		}
	}

	[Serializable]
	public class BranchTableItemCollection : Collection<BranchTableItem>
	{
		private PipePartSpecification m_spec;

		public BranchTableItemCollection()
		{
		}

		internal BranchTableItemCollection(PipePartSpecification spec)
		{
			m_spec = spec;
		}

		public BranchTableItem this[NominalDiameter mainSize, NominalDiameter branchSize]
		{
			get
			{
				foreach (BranchTableItem item in this)
				{
					// The first cell matching both sizes wins, and null is returned when none
					// does.
					if (item.MainSize.CompareTo(mainSize) == 0 && item.BranchSize.CompareTo(branchSize) == 0)
						return item;
				}
				return null;
			}
		}

		protected override void InsertItem(int index, BranchTableItem item)
		{
			base.InsertItem(index, item);
			// Set even when m_spec is null, which detaches the cell from any earlier
			// specification.
			item.Specification = m_spec;
			if (m_spec != null)
				m_spec.FireBranchTableOperationOccurred(BranchTableOperationID.Added, item);
		}

		protected override void RemoveItem(int index)
		{
			BranchTableItem item = this[index];
			base.RemoveItem(index);
			item.Specification = null;
			if (m_spec != null)
				m_spec.FireBranchTableOperationOccurred(BranchTableOperationID.Removed, item);
		}
	}

	/// <summary>
	/// One cell of the branch table.
	/// </summary>
	[Serializable]
	[XmlType("BranchTableItem", IncludeInSchema = false)]
	public class BranchTableItem
	{
		public NominalDiameter MainSize { get; set; }
		public NominalDiameter BranchSize { get; set; }
		private string m_partType;

		public string PartType
		{
			get { return m_partType; }
			set
			{
				// Reported before the assignment, so handlers still see the old part type. During
				// construction Specification is null, so nothing is reported.
				if (Specification != null)
					Specification.FireBranchTableOperationOccurred(BranchTableOperationID.Modified, this);
				m_partType = value;
			}
		}

		internal PipePartSpecification Specification { get; set; }

		public BranchTableItem()
		{
		}

		public BranchTableItem(NominalDiameter mainSize, NominalDiameter branchSize, string partType)
		{
			// Equal sizes pass, and a main size comparing below the branch size throws. The
			// parameterless constructor skips this check.
			if (mainSize.CompareTo(branchSize) < 0)
				throw new PartRepositoryException(ErrorStatus.HeaderLessThanBranch);
			MainSize = mainSize;
			BranchSize = branchSize;
			PartType = partType;
		}
	}
}
