/*
 * Reports a change to a table definition as the affected column plus the table action, both set
 * once in the constructor and read-only.
 */
using System;
using System.Security.Permissions;

namespace Autodesk.ProcessPower.DataObjects
{
	public class PnPTableDefinitionChangeEventArgs
	{
		private PnPTableAction m_action;
		private PnPColumn m_column;
	
		public PnPTableDefinitionChangeEventArgs(PnPColumn col, PnPTableAction action)
		{
			m_column = col;
			m_action = action;
		}

		public PnPColumn Column { get { return m_column; } }
		public PnPTableAction Action { get { return m_action; } }
	}
}
