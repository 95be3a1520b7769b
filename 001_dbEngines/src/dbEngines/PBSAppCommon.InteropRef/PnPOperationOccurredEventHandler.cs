/*
 * Callback signature for operation-occurred notifications, with PnPOperationOccurredEventArgs as
 * its payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPOperationOccurredEventHandler(object sender, PnPOperationOccurredEventArgs e);
}
