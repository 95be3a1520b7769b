/*
 * Set operation kinds. Unknown is zero, so an unassigned value selects no operation.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum SetOpType
	{
		Unknown,
		Union,
		Subtract,
		Intersect
	}
}
