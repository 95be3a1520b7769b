/*
 * Row actions 0 to 8 that cover edits, commit or rollback, and the caching and uncaching states.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPRowAction
	{
		Add,
		Change,
		Delete,
		Commit,
		Rollback,
		Cached,
		UncachingDeleted,
		UncachingRelease,
		Uncached
	}
}
