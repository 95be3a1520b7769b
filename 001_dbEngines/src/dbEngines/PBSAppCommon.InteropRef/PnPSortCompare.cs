/*
 * Comparer-style callback that orders two values belonging to the given column and returns an int.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public delegate int PnPSortCompare(object x, object y, PnPColumn column);
}
