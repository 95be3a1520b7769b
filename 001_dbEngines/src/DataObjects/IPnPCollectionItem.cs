/*
 * Declares a contract for named items and a contract for read-only collections that can be indexed
 * and counted.
 */
namespace Autodesk.ProcessPower.DataObjects
{
    public interface IPnPCollectionItem
    {
        string Name { get; set; }
    }



    public interface PnPAbstractCollection<T>
    {
        T this[int idx] { get; }
        int Count { get; }
    }
}
