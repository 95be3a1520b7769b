/*
 * Callback signature for persist-action notifications, taking the sender and a
 * PnPDatabasePersistActionEventArgs payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPDatabasePersistActionEventHandler(object sender, PnPDatabasePersistActionEventArgs e);
}
