/*
 * Declares a serializable three-value enum; eAboveLegend is zero and thus the default.
 */
namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    [System.Serializable()]
    public enum DisplayLegendNotesType
    {
        eAboveLegend = 0,
        eBelowLegend = 1,
        eNoDisplay = 2,
    }
}
