/*
 * Holds one long-description formula per part type and evaluates it against parts. The formula
 * text is parsed by a parser whose production builds repository-aware nodes, then type-checked and
 * cached. Execute prepares the formula on first use and reuses the cached tree after that.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository;

[SuppressMessage("Microsoft.Design",
    "CA1052:StaticHolderTypesShouldBeSealed",
    Justification = "Serialization purposes")]
[SuppressMessage("Microsoft.Usage",
    "CA2214:DoNotCallOverridableMethodsInConstructors",
    Justification = "Serialization purposes")]
public class LongDescriptionFormula : PnPCollectionItem
{
    private PnPQryNode? m_node;
    private string m_formulatext;

    /// <summary>
    /// The parameterless form leaves FormulaText null until it is assigned.
    /// </summary>
    public LongDescriptionFormula()
    {
        m_node = null;
    }

    public LongDescriptionFormula(string name, string formulatext) : base(name)
    {
        m_formulatext = formulatext;
        m_node        = null;
    }

    public string FormulaText
    {
        get
        {
            return m_formulatext;
        }
        set
        {
            m_formulatext = value;
        }
    }

    /// <summary>
    /// Parses with the parser's default production; the tree is neither type-checked nor stored in
    /// m_node.
    /// </summary>
    public PnPQryNode ParseFormula()
    {
        var parser = new PnPQryParser();
        return parser.ParseExpression(FormulaText);
    }

    public void Prepare(PartsRepository prep)
    {
        var parser = new PnPQryParser();
        // Swapping the production turns property names, functions and concatenations into the
        // long-description node classes, bound to this formula and repository.
        parser.SetProduction(new LongDescriptionFormulaProduction(this, prep));
        var ast = parser.ParseExpression(FormulaText);
        Type? astType = null;
        ast.prepareSExpr(ref astType, null);
        m_node = ast;
    }

    public string Execute(Part part)
    {
        // The tree is prepared against the first part's repository, and later parts reuse it even
        // if they come from another repository.
        if (m_node == null)
            Prepare(part.Repository);


        var retVal = m_node!.executeSExpr(part);


        if (retVal == null || retVal == DBNull.Value)
            return string.Empty;


        return Convert.ToString(retVal) ?? string.Empty;
    }
}

public class LongDescriptionFormulas : PnPGenericNamedCollection<LongDescriptionFormula>
{
    internal LongDescriptionFormulas()
    {
    }
}
