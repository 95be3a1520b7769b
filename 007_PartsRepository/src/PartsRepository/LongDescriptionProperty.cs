/*
 * Resolves a bare name in a long-description formula to either a part property or a principal-port
 * property of the formula's part type. Which of the two applies is decided during preparation, and
 * the value is read from the part at execution.
 */
using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository;

/// <summary>
/// Type specific reference to a property
/// </summary>
internal class LongDescriptionPropertyReference : PnPQryObjectRef
{
    public LongDescriptionPropertyReference(LongDescriptionFormula formula, PartsRepository rep)
    {
        m_formula = formula;
        m_rep = rep;
        m_bPort = false;
        m_name = string.Empty;
    }


    /// <summary>
    /// Part properties win over port properties with the same name. Lookup exceptions are
    /// swallowed, so a miss simply falls through; only when both lookups fail is a no-attribute
    /// syntax error thrown.
    /// </summary>
    public override void prepareSExpr(ref Type? type, object? p2)
    {
        type = null;
        m_bPort = false;
        var name = base.Name.Name.Body;
        try
        {
            var pp = m_rep.GetPartProperty(m_formula.Name, name, false);
            if (pp != null)
            {
                type = pp.Type;
                m_bPort = false;
            }
        }
        catch
        {
        }


        if (type == null)
            try
            {
                var pp = m_rep.GetPortProperty(m_formula.Name, name);
                if (pp != null)
                {
                    type = pp.Type;
                    m_bPort = true;
                }
            }
            catch
            {
            }


        if (type == null)
            throw new
                PnPExpressionException(EQryError.eQrySynErNoAttribute,
                                        "Property name does not exist.", 0);

        // m_name is set only after a lookup succeeds.
        m_name = name;
    }

    public override object executeSExpr(object? obj)
    {
        var part = obj as Part;


        // Anything other than a Part, including null, evaluates to DBNull, which enclosing LDITem
        // calls and Execute turn into empty text.
        if (part == null)
            return DBNull.Value;


        if (!m_bPort)
            return part[m_name];


        var port = part.GetPrincipalPort();


        if (port == null)
            return DBNull.Value;


        return port[m_name];
    }

    private LongDescriptionFormula m_formula;
    private PartsRepository m_rep;

    private string m_name;
    private bool   m_bPort;
}
