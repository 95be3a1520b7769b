using System;
using System.Security.Permissions;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	///  The event argument passed by the event delegate for the expression columns
	/// </summary>
	public class PnPExpressionColumnEventArgs
	{
		private PnPAbstractRow  m_row;		// the row which needs the calculation
		private PnPColumn		m_column;	// the column which is affected
		private PnPExpressionAction	m_action;	// the nature of the affection
		private System.Object	  m_value;    // the value to be stored in the event of"Store"

		/// <summary>
		///  Constructs an event object with the required information
		/// </summary>
		public PnPExpressionColumnEventArgs(PnPExpressionAction action, PnPAbstractRow row, PnPColumn col)	
		{
			m_action = action;
			m_row = row;
			m_column = col;
			// Without an explicit value, Value starts as DBNull.Value rather than null, so "no
			// value" checks must compare against DBNull.
			m_value = System.DBNull.Value;
		}

		/// <summary>
		///  Constructs an event object with the required information
		/// </summary>
		public PnPExpressionColumnEventArgs(PnPExpressionAction action, PnPAbstractRow row, PnPColumn col, System.Object val)	
		{
			m_action = action;
			m_row = row;
			m_column = col;
			m_value = val;
		}
		
		/// <summary>
		///  Provides the action in which the events
		/// </summary>
		public PnPExpressionAction Action { get { return m_action; } }
		
		/// <summary>
		///  Provides the row in which the calculation should be done
		/// </summary>
		public PnPAbstractRow Row { get { return m_row; } }
		
		/// <summary>
		///  Provides the column which should be calculated
		/// </summary>
		public PnPColumn Column { get { return m_column; } }
		
		/// <summary>
		///  Provides the value to be stored (if action is store)
		/// </summary>
		public System.Object Value 
		{ 
			get { return m_value; }
			// Writable: a handler can replace the value on this same instance after construction.
			set { m_value = value; }
		}
	}		
}
