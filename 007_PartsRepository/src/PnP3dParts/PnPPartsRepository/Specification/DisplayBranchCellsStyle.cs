/*
 * Declares a serializable two-value enum; eAll is zero and thus the default.
 */
namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    [System.Serializable()]
    public enum DisplayBranchCellsStyle
    {
        eAll = 0,
        eFirst = 1,
    }
}
