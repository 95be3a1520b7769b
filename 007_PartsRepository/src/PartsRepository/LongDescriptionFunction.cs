/*
 * Implements the single long-description function LDITem(prefix, value, suffix). Preparation
 * checks the name and the argument count and prepares each argument. Execution emits prefix, value
 * and suffix together, but only when the value is non-empty.
 */
using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository;

internal class LongDescriptionFunction : PnPQryFunction
{
    public LongDescriptionFunction()
    {
    }

    public override void prepareSExpr(ref Type? type, object? p2)
    {
        // The name match ignores case, so ldItem and LDITEM are accepted too; any other function
        // name raises a syntax error.
        if (string.Compare(Qualifier.Name.Body, "LDITem", StringComparison.OrdinalIgnoreCase) != 0)
            throw new PnPExpressionException(EQryError.eQrySynErFunctionNotExists);


        var actualpars = 0;


        if (ArgumentList != null)
            actualpars = ArgumentList.Count;


        // Exactly three arguments are accepted; two or four both fail with the
        // wrong-argument-count error.
        if (actualpars != 3)
            throw new PnPExpressionException(EQryError.eQrySynErWrongArgNumber);


        for (var i = 0; i < actualpars; i++)
        {
            var argument = ArgumentList[i] as PnPQryNode;


            if (argument == null)
                throw new Exception();


            Type? type1 = null;
            argument.prepareSExpr(ref type1, p2);
        }
    }

    public override object executeSExpr(object? o)
    {
        var builder = new System.Text.StringBuilder(256);
        var temp = ExecuteArg(ArgumentList[1] as PnPQryNode, o);


        // Example: prefix "DN ", value "50" and suffix " mm" give "DN 50 mm". An empty or DBNull
        // value gives "", which drops the prefix and suffix as well.
        if (string.IsNullOrEmpty(temp) == true)
            return string.Empty;


        var start = ExecuteArg(ArgumentList[0] as PnPQryNode, o);
        var end   = ExecuteArg(ArgumentList[2] as PnPQryNode, o);
        builder.Append(start);
        builder.Append(temp);
        builder.Append(end);
        return builder.ToString();
    }

    /// <summary>
    /// A missing node or a DBNull result becomes an empty string.
    /// </summary>
    private string ExecuteArg(PnPQryNode? n, object? o)
    {
        var ret = string.Empty;


        if (n != null)
        {
            var temp = n.executeSExpr(o);


            if (temp != DBNull.Value)
                ret = temp.ToString() ?? string.Empty;
        }


        return ret;
    }
}
