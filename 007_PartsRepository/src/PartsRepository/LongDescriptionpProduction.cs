/*
 * Factory the parser calls while building a formula tree. Each object reference, concatenation and
 * function it creates is the long-description variant, and the references are bound to the same
 * formula and repository.
 */
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository;

/// <summary>
/// Production to build type specific ASTs
/// </summary>
internal class LongDescriptionFormulaProduction : PnPQryProduction
{
    private LongDescriptionFormula m_formula;
    private PartsRepository m_rep;

    public LongDescriptionFormulaProduction(LongDescriptionFormula formula, PartsRepository rep)
    {
        m_formula = formula;
        m_rep = rep;
    }

    public override PnPQryObjectRef makeObjectRef()
    {
        return new LongDescriptionPropertyReference(m_formula, m_rep);
    }

    public override PnPQryConcat makeConcat()
    {
        return new LongDescriptionConcat();
    }

    public override PnPQryFunction makeFunction()
    {
        return new LongDescriptionFunction();
    }
}
