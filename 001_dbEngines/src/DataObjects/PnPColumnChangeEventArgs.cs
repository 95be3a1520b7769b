using System;
using System.Security.Permissions;
using System.Text; // required for DbOleType
using System.Data.OleDb;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	///  The event argument passed by the EventHandler for column changes
	/// </summary>
	public class PnPColumnChangeEventArgs
	{
		private PnPRow		m_row;		// the row in which the change happend
		private PnPColumn	m_column;	// the name of the column
		private Object		m_cvalue;	// the value of the cell before the modification
		private Object		m_nvalue;	// the new value of the cell
	
		/// <summary>
		/// The proposed value comes before the current one in this signature. Swapping them at a
		/// call site would swap ProposedValue and CurrentValue.
		/// </summary>
		public PnPColumnChangeEventArgs(PnPRow row, PnPColumn col, Object nvalue, Object cvalue)	
		{
			m_row = row;
			m_column = col;
			m_nvalue = nvalue;
			m_cvalue = cvalue;
		}

		public PnPRow Row { get { return m_row; } }
		public PnPColumn Column { get { return m_column; } }
		public Object ProposedValue { get { return m_nvalue; } }
		public Object CurrentValue { get { return m_cvalue; } }
	}		
}
