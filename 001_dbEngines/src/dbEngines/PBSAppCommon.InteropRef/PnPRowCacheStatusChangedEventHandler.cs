/*
 * Callback signature for row cache-status changes, with PnPRowCacheStatusChangedEventArgs as its
 * payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPRowCacheStatusChangedEventHandler(object sender, PnPRowCacheStatusChangedEventArgs e);
}
