/*
 * Database-level schema events. Nothing is zero and so is the default value, and the other five
 * each name a table or relationship-type change.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPDatabaseAction
	{
		Nothing,
		TableAdded,
		TableDropped,
		TableAltered,
		RelationshipTypeAdded,
		RelationshipTypeDropped
	}
}
