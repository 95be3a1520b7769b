/*
 * Names the two schema changes, numbered 0 for adding a column and 1 for dropping one.
 */
namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	public enum AlterTableAction
	{
		AddColumn = 0,
		DropColumn,
	}
}
