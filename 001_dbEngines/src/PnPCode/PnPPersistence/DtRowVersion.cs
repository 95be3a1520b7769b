/*
 * Declares RowVersion, a class with only an empty constructor.
 */
namespace Autodesk.ProcessPower.DataObjects.DataTypes
{
public class RowVersion
{
    public RowVersion()
    {
    }
}
}
