/*
 * Callback signature for schema changes, with PnPSchemaChangedEventArgs as its payload.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate void PnPSchemaChangedEventHandler(object sender, PnPSchemaChangedEventArgs e);
}
