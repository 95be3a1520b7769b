/*
 * Hands a new table row to event handlers; the row is set once in the constructor and only read
 * afterwards.
 */
using System.Security.Permissions;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Summary description for PnPTableNewRowEventArgs.
	/// </summary>
	public class PnPTableNewRowEventArgs
	{
		private PnPRow		m_row;
		
		public PnPTableNewRowEventArgs(PnPRow row)
		{
			m_row = row;
		}

		public PnPRow Row { get { return m_row; } }
	}
}
