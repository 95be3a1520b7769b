/*
 * Row-source notifications 0 to 5. PropertyAdded is zero, so it is the default value.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPRowSourceAction
	{
		PropertyAdded,
		PropertyRemoved,
		RowDeleting,
		RowChanged,
		ColumnChanged,
		NewRow,
	}
}
