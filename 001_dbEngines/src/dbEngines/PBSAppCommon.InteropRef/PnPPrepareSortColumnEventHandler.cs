/*
 * Callback signature for sort-column preparation, with PnPPrepareSortColumnEventArgs as its
 * payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPPrepareSortColumnEventHandler(object sender, PnPPrepareSortColumnEventArgs e);
}
