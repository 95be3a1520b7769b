/*
 * Callback signature for new-relationship notifications, with PnPNewRelationshipEventArgs as its
 * payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPNewRelationshipEventHandler(object sender, PnPNewRelationshipEventArgs e);
}
