/*
 * Provides the abstract managed base over a native AcPpStyle, exposed as a DBObject. Each property
 * makes a fresh native call through GetImpObj on every read, so nothing is cached. Strings are
 * copied into new managed strings, and enum values are cast without range checks.
 * UseDatabaseLinetypeScale is the only property with a setter.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

#pragma warning disable 1591
namespace Autodesk.ProcessPower.Styles
{
  [WrapperAttribute("AcPpStyle")]
  public abstract unsafe class Style : DBObject
  {
    internal AcPpStyle* GetImpObj()
    {
        return (AcPpStyle*)UnmanagedObject.ToPointer();
    }

    /// <summary>
    /// Protected, so only subclasses such as AnnotationStyle can create a wrapper around an
    /// existing native pointer.
    /// </summary>
    protected Style(IntPtr unmanagedPointer, bool autoDelete)
      : base(unmanagedPointer, autoDelete)
    {
    }

    /// <summary>
    /// style.GetImpObj resolves to this base method, so any subclass instance can be passed and
    /// gets read as an AcPpStyle.
    /// </summary>
    public void Assign(Style style)
    {
        GetImpObj()->Assign(style.GetImpObj());
    }

    public String Description
    {
        // new String copies the native null-terminated text on every read; a null native pointer
        // gives an empty string.
        get { return new String(GetImpObj()->getDescription()); }
    }

    public String ClassName
    {
        get { return new String(GetImpObj()->getClassName()); }
    }

    public LineWeight LineWeight
    {
        // The cast keeps any native integer even if LineWeight defines no member with that value.
        get { return (LineWeight)GetImpObj()->getLineweight(); }
    }

    public double LinetypeScale
    {
        get { return GetImpObj()->getLinetypeScale(); }
    }

    public String PlotStyleName
    {
        get { return new String(GetImpObj()->getPlotStyleName()); }
    }

    public String SymbolName
    {
        get { return new String(GetImpObj()->getSymbolName()); }
    }

    public String SymbolPath
    {
        get { return new String(GetImpObj()->getSymbolPath()); }
    }

    public bool UseDatabaseColor
    {
        get { return GetImpObj()->useDatabaseColor(); }
    }

    public bool UseDatabaseLayer
    {
        get { return GetImpObj()->useDatabaseLayer(); }
    }

    public bool UseDatabaseLinetype
    {
        get { return GetImpObj()->useDatabaseLinetype(); }
    }

    public bool UseDatabaseLinetypeScale
    {
        get { return GetImpObj()->useDatabaseLinetypeScale(); }
        // Writes the flag straight to the native object; the getter reads it back from there.
        set { GetImpObj()->useDatabaseLinetypeScale(value); }
    }

    public bool UseDatabasePlotStyle
    {
        get { return GetImpObj()->useDatabasePlotStyle(); }
    }

    public bool UseDatabaseLineWeight
    {
        get { return GetImpObj()->useDatabaseLineWeight(); }
    }

    public TagType TagType
    {
        get { return (TagType)GetImpObj()->tagType(); }
    }
  }
}
#pragma warning restore 1591
