/*
 * Declares a two-member enum, CompareTarget, for the parts repository namespace.
 */
namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>
    /// With no explicit values, Target1 is 0 and Target2 is 1.
    /// </summary>
    public enum CompareTarget { Target1, Target2 }
}
