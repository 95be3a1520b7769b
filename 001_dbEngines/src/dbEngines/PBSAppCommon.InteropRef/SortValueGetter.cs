/*
 * Assembly-internal callback that returns the value stored under the given name in a container
 * object.
 */
namespace Autodesk.ProcessPower.DataObjects
{
	internal delegate object SortValueGetter(object container, string name);
}
