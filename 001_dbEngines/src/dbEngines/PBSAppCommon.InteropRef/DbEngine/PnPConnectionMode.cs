/*
 * Chooses shared or exclusive connection; Shared is zero, so it is the default value.
 */
namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	public enum PnPConnectionMode
	{
		Shared,
		Exclusive
	}
}
