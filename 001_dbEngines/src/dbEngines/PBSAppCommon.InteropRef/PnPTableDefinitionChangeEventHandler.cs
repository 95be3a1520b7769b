/*
 * Callback signature for table-definition changes, with PnPTableDefinitionChangeEventArgs as its
 * payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPTableDefinitionChangeEventHandler(object sender, PnPTableDefinitionChangeEventArgs e);
}
