/*
 * Shared or exclusive database mode; Shared is zero and is therefore the default.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPDatabaseMode
	{
		Shared,
		Exclusive
	}
}
