/*
 * Holds the roles of one relationship type as an ordered list, which Initialize rebuilds from the
 * columns of the relationship table. Add hands the role to the relationship type instead of
 * changing the list here, and Clear and Remove are refused. Lookups by name scan the list using
 * the database's identifier comparison.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections;

namespace Autodesk.ProcessPower.DataObjects
{
	public sealed class PnPRoleTypes : PnPIndexedCollection<PnPRoleType>, ICollection<PnPRoleType>, IEnumerable<PnPRoleType>, IEnumerable
	{
		// Back pointer to the relationship type
		private PnPRelationshipType	m_reltype;

		// The array of role objects
		private ArrayList			m_roles;

		internal PnPRoleTypes(PnPRelationshipType reltype)
		{
			m_reltype = reltype;
			m_roles = new ArrayList();
		}

		// Roles are the columns of the relationship table that have a record in the role types table
		// (outside a database: the columns that carry a related table).
		internal void Initialize()
		{
			m_roles.Clear();
			PnPDatabase db = m_reltype.Database;
			// Without a database there is no role types table, so rtab stays null and the else
			// branch below decides by the column's extended property instead.
			DataTable rtab = (db != null) ? db.GetDataTable(PnPInformationSchema.ROLETYPES) : null;
			foreach (DataColumn col in m_reltype.AsDataTable().Columns)
			{
				DataRow row = null;
				if (rtab != null)
				{
					// Role type records are found by the pair of relationship type name and column
					// name, and a column with no record is not a role.
					object[] keys = { m_reltype.Name, col.ColumnName };
					row = rtab.Rows.Find(keys);
					if (row == null)
						continue;
				}
				else if (!col.ExtendedProperties.ContainsKey(PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE))
					continue;
				// The role adopts the existing column and its record instead of creating a new
				// column.
				AddItem(new PnPRoleType(m_reltype, col, row));
			}
		}

		public bool IsReadOnly			{ get { return false; } }

		public int  Count				{ get { return m_roles.Count; } }

		public void		Add(PnPRoleType item)
		{
			m_reltype.AddRole(item);
		}

		public void		Clear()
		{
			throw new NotSupportedException("Not supported by the RoleTypes collection");
		}

		public bool		Contains(PnPRoleType item)
		{
			return m_roles.Contains(item);
		}

		public bool		Contains(string name)
		{
			foreach (PnPRoleType role in m_roles)
			{
				if (PnPDatabase.CompareIdentifiers(role.Name, name) == 0)
					return true;
			}
			return false;
		}

		public void	 CopyTo(PnPRoleType[] arr, int startAt)
		{
			if (arr == null)
				throw new ArgumentNullException();

			if (startAt < 0)
				throw new ArgumentOutOfRangeException();

			// Example: with 3 roles, startAt 2 needs an array of length at least 5.
			if (arr.Rank != 1 || startAt >= arr.Length || Count + startAt > arr.Length)
				throw new ArgumentException();

			for (int i = 0; i < Count; i++)
				arr[startAt + i] = this[i];
		}

		public bool		Remove(PnPRoleType item)
		{
			throw new NotSupportedException("Not supported by the RoleTypes collection");
		}

		internal void	AddItem(PnPRoleType item)
		{
			m_roles.Add(item);
		}

		public IEnumerator<PnPRoleType>	GetEnumerator()
		{
			return new PnPEnumerator<PnPRoleType, PnPRoleTypes>(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public PnPRoleType	this[int idx]
		{
			get
			{
				if (idx < 0 || idx >= m_roles.Count)
					throw new IndexOutOfRangeException();

				return (PnPRoleType)m_roles[idx];
			}
		}

		public PnPRoleType	this[string name]
		{
			get
			{
				foreach (PnPRoleType role in m_roles)
				{
					if (PnPDatabase.CompareIdentifiers(name, role.Name) == 0)
						return role;
				}
				// Unlike the int indexer, an unknown name raises a PnPException that names both
				// the relationship type and the requested role.
				throw PnPException.Create(PnPCompletionStatus.RoleDoesNotExist, m_reltype.Name, name);
			}
		}

		internal void Disconnecting()
		{
			// Each role clears its maps between row ids and relationship ids.
			foreach (PnPRoleType role in this)
				role.Disconnecting();
		}
	}
}
