/*
 * Two string comparers, one for rules and one for rule parts, that order strings the same way by
 * delegating to String.Compare.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Autodesk.ProcessPower.ProjectManager
{
    internal class PnPRuleComparer : IComparer<string>
    {
        public int Compare(string left, string right)
        {
            // Uses current-culture, case-sensitive ordering; null sorts before any string.
            return String.Compare(left, right);
        }
    }

    internal class PnPRulePartComparer : IComparer<string>
    {
        public int Compare(string left, string right)
        {
            return String.Compare(left, right);
        }
    }
}
