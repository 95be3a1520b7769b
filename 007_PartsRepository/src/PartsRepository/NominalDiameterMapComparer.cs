/*
 * Equality for map lookups keyed by diameter: units must match exactly (ordinal) and values must
 * be equal, with no unit conversion, unlike NominalDiameter.Equals. One shared instance is created
 * on the first read of Default.
 */
using System;
using System.Collections.Generic;
namespace Autodesk.ProcessPower.PartsRepository;

internal class NominalDiameterMapComparer : IEqualityComparer<NominalDiameter>
{
    public virtual bool Equals(NominalDiameter x, NominalDiameter y)
    {
        if (string.Compare(x.Units, y.Units, StringComparison.Ordinal) != 0)
            return false;


        if (x.Value != y.Value)
            return false;


        return true;
    }

    public virtual int GetHashCode(NominalDiameter x)
    {
        return x.GetHashCode();
    }

    #region Properties

    public static NominalDiameterMapComparer Default
    {
        get
        {
            if (s_comp == null)
                s_comp = new NominalDiameterMapComparer();


            return s_comp;
        }
    }

    private static NominalDiameterMapComparer? s_comp;
    #endregion
}
