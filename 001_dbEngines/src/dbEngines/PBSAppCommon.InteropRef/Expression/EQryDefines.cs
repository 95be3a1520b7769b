/*
 * Fixed length limits. Both the character and the identifier maximum are 255, so converting 255
 * back to a name can yield either member.
 */
namespace Autodesk.ProcessPower.DataObjects.Expression
{
	public enum EQryDefines
	{
		MaxCharLength = 255,
		MaxIdentLength = 255
	}
}
