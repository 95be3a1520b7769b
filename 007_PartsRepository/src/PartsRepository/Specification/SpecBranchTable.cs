using System;
using System.Collections.Generic;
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
		private List<BranchTableItem> m_items = new List<BranchTableItem>();

		public SpecBranchTable()
		{
		}

		public SpecBranchTable(PipePartSpecification spec)
		{
		}

		public List<BranchTableItem> Items
		{
			get { return m_items; }
		}

		internal void CopyFrom(SpecBranchTable other)
		{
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

	/// <summary>
	/// One cell of the branch table.
	/// </summary>
	[Serializable]
	[XmlType("BranchTableItem", IncludeInSchema = false)]
	public class BranchTableItem
	{
		public NominalDiameter MainSize { get; set; }
		public NominalDiameter BranchSize { get; set; }
		public string PartType { get; set; }

		public BranchTableItem()
		{
		}

		public BranchTableItem(NominalDiameter mainSize, NominalDiameter branchSize, string partType)
		{
			if (mainSize.CompareTo(branchSize) < 0)
				throw new PartRepositoryException(ErrorStatus.HeaderLessThanBranch);
			MainSize = mainSize;
			BranchSize = branchSize;
			PartType = partType;
		}
	}
}
