/*
 * Concatenates the string forms of two child expressions, treating a null from either side as
 * empty, and reports string as its type.
 */
using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository;

/// <summary>
/// Returns two strings concatenated
/// </summary>
internal class LongDescriptionConcat : PnPQryConcat
{
    public override void prepareSExpr(ref Type? type, object? p2)
    {
        Type? t   = null;
        Type? t2  = null;
        // Both children are prepared, but their reported types are discarded.
        m_pLeft.prepareSExpr(ref t, p2);
        m_pRight.prepareSExpr(ref t2, p2);
        type = typeof(string);
    }

    public override object executeSExpr(object? o)
    {
        var left = m_pLeft.executeSExpr(o);


        if (left == null)
            left = string.Empty;


        var right = m_pRight.executeSExpr(o);


        if (right == null)
            right = string.Empty;


        // For example, a null left and a right of 42 give "42".
        return Convert.ToString(left) + Convert.ToString(right);
    }
}
