/*
 * Column-level table changes. Nothing is zero and is therefore the default value.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPTableAction
	{
		Nothing,
		ColumnAdded,
		ColumnDropped
	}
}
