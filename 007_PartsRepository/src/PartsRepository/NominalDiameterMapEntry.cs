/*
 * Plain holder that pairs a nominal diameter and its display text with the matching diameter and
 * text in the other unit system, plus a user display string, an id and a scope. NominalDiameter
 * reads ND, AltND and NDDisplay from it when parsing, converting and displaying.
 */
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository;

public class NominalDiameterMapEntry
{
    private NominalDiameter m_nd;
    private NominalDiameter m_altnd;
    private string m_display;
    private string m_altdisplay;
    private string m_userdisplay;
    private int m_id;
    private int m_scope;

    /// <summary>
    /// Argument order alternates values and texts: nd, its display, altnd, its display. ndid and
    /// ndscope are stored in Id and Scope.
    /// </summary>
    public NominalDiameterMapEntry(NominalDiameter nd, string display,
                                    NominalDiameter altnd, string altdisplay,
                                    string userdisplay, int ndid, int ndscope)
    {
        m_nd        = nd;
        m_altnd     = altnd;
        m_display   = display;
        m_altdisplay = altdisplay;
        m_userdisplay = userdisplay;
        m_id        = ndid;
        m_scope     = ndscope;
    }

    #region Accessors
    public NominalDiameter ND
    {
        get { return m_nd; }
        set { m_nd = value; }
    }

    /// <summary>
    /// GetAlternativeND returns this value directly when a map is passed to it.
    /// </summary>
    public NominalDiameter AltND
    {
        get { return m_altnd; }
        set { m_altnd = value; }
    }

    public string NDDisplay
    {
        get { return m_display; }
        set { m_display = value; }
    }

    public string AltNDDisplay
    {
        get { return m_altdisplay; }
        set { m_altdisplay = value; }
    }

    public string UserDisplay
    {
        get { return m_userdisplay; }
        set { m_userdisplay = value; }
    }

    public int Id
    {
        get { return m_id; }
        set { m_id = value; }
    }

    public int Scope
    {
        get { return m_scope; }
        set { m_scope = value; }
    }
    #endregion
}
