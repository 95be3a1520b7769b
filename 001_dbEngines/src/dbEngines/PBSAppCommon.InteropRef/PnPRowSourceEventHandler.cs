/*
 * Callback signature for row-source events, with PnPRowSourceEventArgs as its payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPRowSourceEventHandler(object sender, PnPRowSourceEventArgs e);
}
