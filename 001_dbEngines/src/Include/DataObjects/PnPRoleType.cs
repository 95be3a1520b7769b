using System;
using System.Collections.Generic;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// A role of a relationship type: a column of the relationship table holding the row id of the
	/// related row, which must belong to RelatedTable (or a table derived from it).
	/// </summary>
	public class PnPRoleType
	{
		private DataColumn			m_column;
		private PnPRelationshipType	m_reltype;
		private DataRow				m_row;
		private int					m_measure;

		// rowid -> ids of the loaded relationships holding that row in this role, and back
		private Dictionary<int, HashSet<int>>	m_rowrels = new Dictionary<int, HashSet<int>>();
		private Dictionary<int, int>			m_relrow = new Dictionary<int, int>();

		public PnPRoleType(string name, string relatedTable, RoleCardinality cardinality)
		{
			if (name == null || relatedTable == null)
				throw new NullReferenceException();
			if (name.Length > PnPDatabase.MaxColumnNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);

			m_column = PnPHelpers.CreateColumn(name, null, typeof(int), -1, false);
			PnPHelpers.SetXProperty(m_column, PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE, relatedTable);
			PnPHelpers.SetXProperty(m_column, PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY, cardinality);
		}

		internal PnPRoleType(PnPRelationshipType reltype, DataColumn col, DataRow row)
		{
			Adopt(reltype, col, row);
		}

		public string Name
		{
			get { return m_column.ColumnName; }
		}

		/// <summary>
		/// The table whose rows take this role.
		/// </summary>
		public string RelatedTable
		{
			get { return m_column.ExtendedProperties[PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE] as string; }
		}

		public RoleCardinality Cardinality
		{
			get
			{
				object card = m_column.ExtendedProperties[PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY];
				return (card is RoleCardinality) ? (RoleCardinality)card : RoleCardinality.Many;
			}
		}

		/// <summary>
		/// The most relationships seen for one row in this role (used to choose the role to search by).
		/// </summary>
		internal int CardinalityMeasure
		{
			get { return m_measure; }
		}

		internal void AdjustMeasure(int count)
		{
			if (count > m_measure)
				m_measure = count;
		}

		internal DataColumn AsDataColumn()
		{
			return m_column;
		}

		internal void Adopt(PnPRelationshipType reltype, DataColumn col, DataRow row)
		{
			m_reltype = reltype;
			m_column = col;
			m_row = row;
		}

		/// <summary>
		/// Ids of the loaded relationships that hold the row in this role, null if none.
		/// </summary>
		public HashSet<int> GetRelationshipIds(int rowid)
		{
			HashSet<int> relids = null;
			m_rowrels.TryGetValue(rowid, out relids);
			return relids;
		}

		public bool HasRelationships(int rowid)
		{
			return SelectRelationships(rowid).Length > 0;
		}

		/// <summary>
		/// The relationships of this type that hold the row in this role.
		/// </summary>
		public PnPRelationship[] SelectRelationships(int rowid)
		{
			PnPRowIdArray rowids = new PnPRowIdArray();
			rowids.AddLast(rowid);
			return SelectRelationships(rowids);
		}

		public PnPRelationship[] SelectRelationships(PnPRowIdArray rowids)
		{
			HashSet<int> ids = new HashSet<int>(rowids);
			List<PnPRelationship> list = new List<PnPRelationship>();
			foreach (PnPRelationship rel in m_reltype.Database.SelectRowRelationships(rowids, true))
			{
				if (rel.RelationshipType == m_reltype && ids.Contains(rel[this]))
					list.Add(rel);
			}
			return list.ToArray();
		}

		internal void AddRowIdRelEntry(PnPRelationship rel)
		{
			int rowid = rel[this];
			int relid = rel.RelationshipId;
			HashSet<int> relids = null;
			if (!m_rowrels.TryGetValue(rowid, out relids))
			{
				relids = new HashSet<int>();
				m_rowrels.Add(rowid, relids);
			}
			relids.Add(relid);
			m_relrow[relid] = rowid;
		}

		internal void RemoveRowIdRelEntry(PnPRelationship rel)
		{
			int rowid;
			if (m_relrow.TryGetValue(rel.RelationshipId, out rowid))
				RemoveRowIdRelEntry(rowid, rel.RelationshipId);
		}

		internal void RemoveRowIdRelEntry(int rowid, int relid)
		{
			HashSet<int> relids = null;
			if (m_rowrels.TryGetValue(rowid, out relids))
			{
				relids.Remove(relid);
				if (relids.Count == 0)
					m_rowrels.Remove(rowid);
			}
			m_relrow.Remove(relid);
		}

		internal void Disconnecting()
		{
			m_rowrels.Clear();
			m_relrow.Clear();
		}
	}
}
