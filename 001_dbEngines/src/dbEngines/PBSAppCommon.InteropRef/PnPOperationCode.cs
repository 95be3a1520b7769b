/*
 * Operation codes 0 to 7. NoOp is zero, so an unassigned code reads as no operation.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPOperationCode
	{
		NoOp,
		ColumnUpdated,
		RowDeleted,
		NewRow,
		RowUpdated,
		RelationshipDeleted,
		NewRelationship,
		RelationshipAfterDeleted
	}
}
