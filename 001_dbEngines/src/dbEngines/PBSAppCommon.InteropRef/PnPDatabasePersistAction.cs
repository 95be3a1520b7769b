/*
 * Persist and connection states, values 0 to 6. Accept and reject each have an in-progress form
 * and a finished form.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPDatabasePersistAction
	{
		Accepting,
		Accepted,
		Rejecting,
		Rejected,
		Connected,
		Disconnecting,
		Disconnected
	}
}
