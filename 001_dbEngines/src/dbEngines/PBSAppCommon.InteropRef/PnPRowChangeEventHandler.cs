/*
 * Callback signature for row changes, with PnPRowChangeEventArgs as its payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPRowChangeEventHandler(object sender, PnPRowChangeEventArgs e);
}
