using System;

namespace Autodesk.ProcessPower.ProjectManager.SymbolPicklists
{
    /// <summary>
    /// Names and kinds of symbol picklists.
    /// </summary>
    internal static class PnPSymbolPicklistHelper
    {
        /// <summary>
        /// Whether the picklist is of the symbol select type.
        /// </summary>
        internal static bool IsSymbolPicklist(PnPPicklist picklist)
        {
            return String.Compare(picklist.Type, Project.PicklistSymbol, true) == 0;
        }

        /// <summary>
        /// The name of the symbol picklist (and of its rule) of a class column.
        /// </summary>
        internal static string GetPicklistName(string strClass, string strColumn)
        {
            return strClass + "." + strColumn;
        }
    }
}
