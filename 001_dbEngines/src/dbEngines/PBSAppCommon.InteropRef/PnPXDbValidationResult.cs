/*
 * Validation outcome codes 0 to 11. Success is zero, so an unassigned result reads as success, and
 * each other member names a distinct failure.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPXDbValidationResult
	{
		Success,
		NotInCollection,
		DatasourceNotFound,
		ReferencingTableDoesNotExist,
		InvalidForeignKey,
		ForeignPrimaryKeyCardinalityViolation,
		CannotConnect,
		InvalidPrimaryKey,
		InvalidLocalColumn,
		InvalidExternalColumn,
		ReferencedTableDoesNotExist,
		ColumnMapIsEmpty
	}
}
