/*
 * Cardinality of a relationship role: One is 0 and Many is 1.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	public enum RoleCardinality
	{
		One,
		Many,
	}
}
