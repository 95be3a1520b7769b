/*
 * Reports a row-cache status change through a row id, the row and the action, all fixed at
 * construction; only Cancel can be written, so handlers can answer the sender.
 */
using System;
using System.Security.Permissions;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Summary description for PnPRowCacheStatusChangedEventArgs.
	/// </summary>
	public class PnPRowCacheStatusChangedEventArgs
	{
		private PnPRow		m_row;
		private int			m_rowid;
		private PnPRowAction	m_action;
		private bool		m_cancel;
	
		/// <summary>
		///  sets the member variables
		/// </summary>
		/// <param name="rowid"></param>
		/// <param name="row"></param>
		public PnPRowCacheStatusChangedEventArgs(int rowid, PnPRow row, PnPRowAction action)
		{
			m_rowid = rowid;
			m_row = row;
			m_action = action;
			// Cancel starts false; it turns true only when a handler sets it.
			m_cancel = false;
		}
		
		public PnPRow Row { get { return m_row; } }
		public int RowId { get { return m_rowid; } }
		public PnPRowAction Action { get { return m_action; } }
		public bool Cancel { get { return m_cancel; } set { m_cancel = value; } }
	}
}
