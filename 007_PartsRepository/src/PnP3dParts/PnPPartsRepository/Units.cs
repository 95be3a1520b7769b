/*
 * Declares integer-backed units where Undefined is zero, so an unset value means no unit.
 */
namespace Autodesk.ProcessPower.PartsRepository
{
    public enum Units: int
    {
        Undefined = 0,
        Mm = 1,
        Inch = 2,
    }
}
