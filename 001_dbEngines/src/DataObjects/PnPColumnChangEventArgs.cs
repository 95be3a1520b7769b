using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// delegate function to be raised when a column value changes on a DataTable.  It can be used as an event handler for a 
	/// PnP column.
	/// </summary>
	/// <param name="sender">the column being changed</param>
	/// <param name="e"></param>
	public delegate void PnPColumnChangeEventHandler( object sender, PnPColumnChangeEventArgs e );
}
