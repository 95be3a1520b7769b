/*
 * Defines a contract for reading and writing property values by name or by index, listing the
 * property names, fetching a property's description by name and getting or setting the linear
 * unit.
 */
using System.Collections.Specialized;
namespace Autodesk.ProcessPower.PartsRepository
{
    public interface PropertyContainer
    {
        int Count { get; }
        StringCollection PropertyNames { get; }
        object this[string name] { get; set; }
        object this[int idx] { get; set; }
        PartProperty GetPropertyDesc(string name);
        Units LinearUnit { get; set; }
    }
}
