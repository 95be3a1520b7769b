/*
 * Describes a row change by action, row, table name and row id, all fixed at construction and
 * exposed read-only.
 */
using System;
using System.Security.Permissions;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Summary description for PnPRowChangeEventArgs.
	/// </summary>
	public class PnPRowChangeEventArgs
	{
		private PnPRow		m_row;
		private int			m_rowid;
		private String		m_tabname;		// the name of the table
		private PnPRowAction m_action;
	
		/// <summary>
		/// Arguments arrive in the order action, row, table name, row id, unlike the field order.
		/// </summary>
		public PnPRowChangeEventArgs(PnPRowAction action, PnPRow row, String tabname, int rowid)
		{
			m_action = action;
			m_row = row;
			m_rowid = rowid;
			m_tabname = tabname;
		}

		public PnPRowAction Action { get { return m_action; } }
		public PnPRow Row { get { return m_row;  } }
		public int RowId { get { return m_rowid; } }
		public String TableName { get { return m_tabname; } }
	}
}
