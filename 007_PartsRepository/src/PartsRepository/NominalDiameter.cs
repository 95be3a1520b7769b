/*
 * Value type for a pipe nominal diameter: a measure, a unit string, and a cached measure in the
 * other unit system. It parses display text, reads and writes database rows, and compares and
 * displays across mm and inch. For that it looks up an entry in a NominalDiameterMap, falling back
 * to NominalDiameterMap.DefaultMap when none is given. A measure of 0.0 means no value, so
 * default(NominalDiameter) is null. Unit conversions come from map entries; GetScale is the only
 * arithmetic conversion here.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using NominalUnits = Autodesk.ProcessPower.PartsRepository.Units;

namespace Autodesk.ProcessPower.PartsRepository;

/// <summary>
/// Nominal diameter type
/// </summary>
[Serializable]
[XmlType("ND", IncludeInSchema = false)]
[TypeConverter(typeof(NominalSizeConverter))]
public struct NominalDiameter : IComparable, IComparable<NominalDiameter>
{
    #region Constants
    public static string Metric   = "mm";
    public static string Imperial = "in";
    /// <summary>
    /// Sentinel for both the measure and the cached alternative, so a genuine 0.0 diameter cannot
    /// be told apart from no value.
    /// </summary>
    private const double NOMEASURE = 0.0;
    private static string ImperialShort = "\"";
    private const double InchToMm = 25.4;
    private const double MmToInch = 1.0 / InchToMm;
    #endregion Constants

    #region Fields
    private double m_measure;
    private string m_unit;
    /// <summary>
    /// Measure in the opposite unit system, filled lazily by GetAlternativeND from the default map.
    /// </summary>
    private double m_altmeasure;
    #endregion

    #region Public static methods

    /// <summary>
    /// Example: GetScale(Inch, Mm) is 25.4, so 2 in scales to 50.8 mm. Only Mm to Inch, and any
    /// other source to Mm, change the scale; every other pair gives 1.0.
    /// </summary>
    public static double GetScale(Units fromUnit, Units toUnit)
    {
        //table
        //   from   to    scale
        //   inch   mm    25.4
        //   mm     inch   1/25.4
        var scale = 1.0;


        switch (fromUnit)
        {
        case NominalUnits.Mm:
            if (toUnit == NominalUnits.Inch)
                scale = MmToInch;
            break;
        case NominalUnits.Inch:
        default:
            if (toUnit == NominalUnits.Mm)
                scale = InchToMm;
            break;
        }


        return scale;
    }

    /// <summary>
    /// Tries, in order: an exact display lookup in the map (or the default map), then the text
    /// inside the first parentheses, then a number with an optional unit suffix.
    /// </summary>
    public static bool TryParse(string val, NominalDiameterMap? ndmap, out NominalDiameter nd, bool UseMetricUnit = true)
    {
        var entry = GetNDMapEntry(ndmap, val);


        if (entry != null)
        {
            nd = entry.ND;
            return true;
        }


        var open = val.IndexOf('(');


        if (open >= 0)
        {
            var close = val.IndexOf(')');


            // This also covers a missing closing parenthesis (close is -1) and an empty pair "()";
            // both fail.
            if (close < open + 2)
            {
                nd = new NominalDiameter();
                return false;
            }


            // The recursion always passes true, so a bare number inside parentheses is read as mm
            // whatever the caller asked for.
            return TryParse(val.Substring(open + 1, close - open - 1), ndmap, out nd, true);
        }


        var unitpos = -1;
        // Without a suffix the unit follows UseMetricUnit: "50" gives 50 mm by default and 50 in
        // when it is false. Suffixes are matched ignoring case, so "2IN" is 2 in.
        var unit    = UseMetricUnit ? Metric : Imperial;


        if (val.EndsWith(Imperial, StringComparison.OrdinalIgnoreCase) == true)
        {
            unitpos = val.Length - Imperial.Length;
            unit    = Imperial;
        }
        else if (val.EndsWith(ImperialShort, StringComparison.OrdinalIgnoreCase) == true)
        {
            unitpos = val.Length - ImperialShort.Length;
            unit    = Imperial;
        }
        else if (val.EndsWith(Metric, StringComparison.OrdinalIgnoreCase) == true)
        {
            unitpos = val.Length - Metric.Length;
            unit    = Metric;
        }


        var number = val;


        if (unitpos >= 0)
            number = val.Substring(0, unitpos);


        // Uses the current culture's number format; text such as 3/4 does not parse, and the
        // method fails.
        if (double.TryParse(number, out var measure) == false)
        {
            nd = new NominalDiameter();
            return false;
        }


        nd = new NominalDiameter(unit, measure);
        return true;
    }

    public static NominalDiameter FromDisplayString(NominalDiameterMap? ndmap, string disp)
    {
        if (TryParse(disp, ndmap, out var nd, true) == false)
            throw new FormatException(string.Format("invalid ND format <{0}>", disp));


        return nd;
    }
    #endregion
    #region Constructors

    /// <summary>
    /// A bare value is taken as inches.
    /// </summary>
    public NominalDiameter(double val)
    {
        m_unit  = Imperial;
        m_measure = val;
        m_altmeasure = NOMEASURE;
    }

    public NominalDiameter(string units, double val)
    {
        m_unit  = units;
        m_measure = val;
        m_altmeasure = NOMEASURE;
    }

    public NominalDiameter(PnPRow row) : this("NominalDiameter", "NominalUnit", row)
    {
    }

    /// <summary>
    /// A null value column leaves the diameter null in inches, and a null unit column defaults to
    /// inches. The value column must hold a boxed double, because the cast unboxes and any other
    /// numeric type throws.
    /// </summary>
    public NominalDiameter(string vprop, string uprop, PnPRow row)
    {
        m_unit  = Imperial;
        m_measure = NOMEASURE;
        m_altmeasure = NOMEASURE;


        if (row.IsNull(vprop) == true)
            return;


        var val  = (double)row[vprop];
        var unit = Imperial;


        if (row.IsNull(uprop) == false)
            unit = (string)row[uprop];


        m_unit  = unit;
        m_measure = val;
    }
    #endregion
    #region Constructors (internal)
    /// <summary>
    ///     Load from data row object
    /// </summary>
    /// <param name="row"></param>
    internal NominalDiameter(DataRow row)
    {
        m_unit  = Imperial;
        m_measure = NOMEASURE;
        m_altmeasure = NOMEASURE;


        if (row.IsNull("NominalDiameter") == true)
            return;
        var val  = (double)row["NominalDiameter"];
        var unit = Imperial;


        if (row.IsNull("NominalUnit") == false)
            unit = (string)row["NominalUnit"];


        m_unit  = unit;
        m_measure = val;
    }

    #endregion

    #region Public methods
    public void ToPnPRow(PnPRow row)
    {
        ToPnPRow("NominalDiameter", "NominalUnit", row);
    }

    public void ToPnPRow(string vprop, string uprop, PnPRow row)
    {
        row[vprop] = m_measure;
        row[uprop] = m_unit;
    }

    public string ToDisplayString(NominalDiameterMap? ndmap)
    {
        var entry = GetNDMapEntry(ndmap);


        if (entry == null)
            return ToString();


        return entry.NDDisplay;
    }

    /// <summary>
    /// Example: a diameter in inches asked for in Mm, with bIncludeNativeString set, shows as
    /// "&lt;mm text&gt; (&lt;inch text&gt;)". When there is no alternative entry, when the units
    /// match, or when either unit is the zero enum value, the native text is returned.
    /// </summary>
    public string ToDisplayString(NominalDiameterMap? ndmap, Units targetUnit, bool bIncludeNativeString)
    {
        if (targetUnit != 0 && EUnits != 0 && targetUnit != EUnits)
        {
            var alt = GetAlternativeND(ndmap);


            if (alt.IsNull == false)
            {
                var altdisplay = alt.ToDisplayString(ndmap);


                if (bIncludeNativeString == true)
                    return string.Format("{0} ({1})", altdisplay, ToDisplayString(ndmap));


                return altdisplay;
            }
        }


        return ToDisplayString(ndmap);
    }
    #endregion

    #region Properties
    [XmlAttribute]
    public string Units
    {
        get { return m_unit; }
        set { m_unit = value; }
    }

    /// <summary>
    /// Only the exact, case-sensitive string mm reads as Mm; every other unit string, null
    /// included, reads as Inch. The setter ignores values other than Mm and Inch.
    /// </summary>
    [XmlIgnore] public Units EUnits
    {
        get
        {
            if (string.Compare(m_unit, Metric, StringComparison.Ordinal) == 0)
                return NominalUnits.Mm;


            return NominalUnits.Inch;
        }
        set
        {
            switch (value)
            {
            case NominalUnits.Mm:
                Units = Metric;
                break;
            case NominalUnits.Inch:
                Units = Imperial;
                break;
            }
        }
    }

    [XmlAttribute]
    public double Value
    {
        get { return m_measure; }
        set { m_measure = value; }
    }

    [XmlIgnore] public bool IsNull
    {
        get { return m_measure == NOMEASURE; }
    }
    #endregion

    #region IComparable Members
    /// <summary>
    /// Any object of another type compares as equal (0).
    /// </summary>
    public int CompareTo(object other)
    {
        if (other.GetType() == typeof(NominalDiameter))
            return CompareTo((NominalDiameter)other);


        return 0;
    }

    /// <summary>
    /// With the same unit string, the measures are compared directly. With different units, the
    /// other side is swapped for its default-map alternative when that is in this unit. Otherwise
    /// the ordinal unit-string comparison decides, which sorts every mm diameter after every in
    /// diameter.
    /// </summary>
    public int CompareTo(NominalDiameter other)
    {
        var cresult = string.Compare(m_unit, other.m_unit, StringComparison.Ordinal);


        if (cresult != 0)
        {
            var alt = other.GetAlternativeND(null);


            if (alt.IsNull == true)
                return cresult;


            if (string.Compare(Units, alt.Units, StringComparison.Ordinal) != 0)
                return cresult;


            other = alt;
        }


        if (m_measure < other.m_measure)
            return -1;


        if (m_measure > other.m_measure)
            return 1;


        return 0;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(obj, null) == true)
            return false;


        // Equality follows CompareTo, so an inch diameter and its mm alternative from the default
        // map count as equal.
        if (obj.GetType() == typeof(NominalDiameter))
            return CompareTo((NominalDiameter)obj) == 0;


        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return m_measure.GetHashCode();
    }
    #endregion

    #region Called by ToString
    /// <summary>
    ///     Internal representation
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return $"{m_measure}{m_unit}";
    }
    #endregion

    #region Called by CompareTo

    /// <summary>
    /// When a map is given, the entry's AltND is returned as it is. Without one, the default map's
    /// alternative measure is cached in m_altmeasure on the first successful call, and a diameter
    /// in the other unit is built from it. No matching entry yields a null diameter.
    /// </summary>
    public NominalDiameter GetAlternativeND(NominalDiameterMap? ndmap)
    {
        if (ndmap != null || m_altmeasure == NOMEASURE)
        {
            var entry = GetNDMapEntry(ndmap);


            if (entry == null)
                return new NominalDiameter();


            if (ndmap != null)
                return entry.AltND;


            m_altmeasure = entry.AltND.Value;
        }


        NominalDiameter alt;


        if (Units == Metric)
            alt = new NominalDiameter(Imperial, m_altmeasure);
        else
            alt = new NominalDiameter(Metric, m_altmeasure);


        // Storing this measure as the result's alternative lets the result convert back without
        // another lookup.
        alt.m_altmeasure = m_measure;
        return alt;
    }

    /// <summary>
    /// Returns null when no map is given and DefaultMap is also null.
    /// </summary>
    public NominalDiameterMapEntry? GetNDMapEntry(NominalDiameterMap? ndmap)
    {
        //use default map if not specified
        if (ndmap == null)
            ndmap = NominalDiameterMap.DefaultMap;


        NominalDiameterMapEntry? entry = null;


        if (ndmap != null)
            entry = ndmap.GetByND(this);


        return entry;
    }

    internal static NominalDiameterMapEntry? GetNDMapEntry(NominalDiameterMap? ndmap, string display)
    {
        //use default map if not specified
        if (ndmap == null)
            ndmap = NominalDiameterMap.DefaultMap;


        NominalDiameterMapEntry? entry = null;


        if (ndmap != null)
            entry = ndmap.GetByDisplay(display);


        return entry;
    }
    #endregion
}
