/*
 * Marks an expression access as Get (zero, the default) or Set.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPExpressionAction
	{
		Get,
		Set
	}
}
