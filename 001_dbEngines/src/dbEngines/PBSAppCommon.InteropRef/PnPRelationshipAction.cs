/*
 * Relationship change kinds, numbered Add 0, Change 1 and Delete 2.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPRelationshipAction
	{
		Add,
		Change,
		Delete
	}
}
