/*
 * Callback signature for relationship changes, with PnPRelationshipChangeEventArgs as its payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPRelationshipChangeEventHandler(object sender, PnPRelationshipChangeEventArgs e);
}
