/*
 * Named styles map part types to long-description formulas, and the styles collection saves and
 * loads the whole set as XML. A style finds a part's formula by exact part type first, then by
 * walking the database table inheritance chain upward. The collection serializes through one
 * shared XmlSerializer and turns unreadable input into an empty collection.
 */
using System;
using System.IO;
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
public class LongDescriptionStyle : PnPCollectionItem, ICloneable
{
    /// <summary>
    /// Formulas are keyed by part type name, because each formula's Name is the part type passed to
    /// AddFormula.
    /// </summary>
    private LongDescriptionFormulas m_formulas;

    public LongDescriptionStyle()
    {
        m_formulas = new LongDescriptionFormulas();
    }

    public LongDescriptionStyle(string name) : base(name)
    {
        m_formulas = new LongDescriptionFormulas();
    }

    /// <summary>
    /// Copies formula names and texts only. Prepared trees are not carried over, so each cloned
    /// formula reparses on its first Execute, and the style's own name is not passed to the clone.
    /// </summary>
    public object Clone()
    {
        var clone = new LongDescriptionStyle();


        foreach (LongDescriptionFormula formula in Formulas)
        {
            clone.AddFormula(formula.Name, formula.FormulaText);
        }


        return clone;
    }

    public LongDescriptionFormulas Formulas
    {
        get { return m_formulas; }
    }

    public LongDescriptionFormula FindFormulaForPartType(PartsRepository rep, string parttype)
    {
        if (Formulas.Contains(parttype) == true)
            return Formulas[parttype];


        var db = rep.Database;


        // A part type without a table has no base chain to search, so null is returned.
        if (db.Tables.Contains(parttype) == false)
            return null;


        var t        = db.Tables[parttype];
        string basetype = null;


        // Example: for type A whose table's base is B, and whose base in turn is C, formulas are
        // tried for B and then C. A null or empty base name, or a base with no table, ends the
        // walk.
        do
        {
            basetype = t.BaseTableName;


            if (basetype == null || string.IsNullOrEmpty(basetype) == true)
                break;


            if (Formulas.Contains(basetype) == true)
                return Formulas[basetype];
        }
        while ((t = db.Tables[basetype]) != null);


        return null;
    }

    public LongDescriptionFormula AddFormula(string parttype, string formulatext)
    {
        var formula = new LongDescriptionFormula(parttype, formulatext);
        m_formulas.Add(formula);
        return formula;
    }
}

[Serializable]
[XmlType("LongDescriptionStyles", IncludeInSchema = false)]
public class LongDescriptionStyles : PnPGenericNamedCollection<LongDescriptionStyle>
{
    public LongDescriptionStyles()
    {
    }

    public void ToXmlFile(string filename)
    {
        var writer = new StreamWriter(filename);
        ToXmlStreamWriter(writer);
        writer.Close();
    }

    /// <summary>
    /// The writer is not closed here, so the caller keeps ownership of the stream.
    /// </summary>
    public void ToXmlStream(System.IO.Stream stream)
    {
        var writer = new StreamWriter(stream);
        ToXmlStreamWriter(writer);
    }

    /// <summary>
    /// The serializer is created on first use and shared by reads and writes.
    /// </summary>
    public void ToXmlStreamWriter(StreamWriter writer)
    {
        if (s_serializer == null)
            s_serializer = new XmlSerializer(typeof(LongDescriptionStyles));


        s_serializer.Serialize(writer, this);
    }

    public static LongDescriptionStyles? FromXmlFile(string filename)
    {
        var reader   = new StreamReader(filename);
        LongDescriptionStyles? styles = null;


        try
        {
            styles = FromXmlStreamReader(reader);
        }
        finally
        {
            reader.Close();
        }


        return styles;
    }

    /// <summary>
    /// Closing the reader also closes the stream that was passed in.
    /// </summary>
    public static LongDescriptionStyles? FromXmlStream(System.IO.Stream stream)
    {
        var reader   = new StreamReader(stream);
        LongDescriptionStyles? styles = null;


        try
        {
            styles = FromXmlStreamReader(reader);
        }
        finally
        {
            reader.Close();
        }


        return styles;
    }

    public static LongDescriptionStyles? FromXmlStreamReader(StreamReader reader)
    {
        if (s_serializer == null)
            s_serializer = new XmlSerializer(typeof(LongDescriptionStyles));


        LongDescriptionStyles? styles = null;


        // Any deserialization failure is swallowed and an empty collection is returned, so callers
        // cannot tell a bad file from one with no styles.
        try
        {
            styles = (LongDescriptionStyles)s_serializer.Deserialize(reader)!;
        }
        catch (Exception)
        {
            styles = new LongDescriptionStyles();
        }


        return styles;
    }

    private static XmlSerializer? s_serializer;
}
