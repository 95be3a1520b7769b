/*
 * Managed view of a native annotation object: every property and method reaches the native
 * instance through GetImpObj and calls the matching native accessor, casting enums across the
 * boundary. Setters hand the native status to Interop.Check instead of discarding it.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.ProcessPower.PnPCommonDbx
{
  [WrapperAttribute("AcPpAnnotation")]
  public unsafe class Annotation : RXObject
  {
    protected Annotation(IntPtr unmanagedPointer, bool autoDelete)
      : base(unmanagedPointer, autoDelete)
    {
    }

    /// <summary>
    /// Reinterprets the pointer held by the base wrapper as the native annotation; hides the base
    /// version so members get the typed pointer.
    /// </summary>
    internal new unsafe AcPpAnnotation* GetImpObj()
    {
        return (AcPpAnnotation*)UnmanagedObject.ToPointer();
    }


    public int CacheId
    {
        get { return GetImpObj()->getCacheId(); }
    }

    public int TargetCacheId
    {
        get { return GetImpObj()->getTargetCacheId(); }
    }

    public bool FreeStanding
    {
        get { return GetImpObj()->freeStanding(); }
        set { Interop.Check((int)GetImpObj()->freeStanding(value)); }
    }

    public int NumFormatStrings
    {
        get { return GetImpObj()->numFormatStrings(); }
    }

    public bool RetainMinWidths
    {
        get { return GetImpObj()->retainMinWidths(); }
        set { Interop.Check((int)GetImpObj()->retainMinWidths(value)); }
    }


    public Autodesk.AutoCAD.DatabaseServices.Visibility Visibility
    {
        get { return (Autodesk.AutoCAD.DatabaseServices.Visibility)GetImpObj()->getVisibility(); }
        // Native and managed visibility values are cast directly, so the two enums must keep
        // matching numeric values.
        set { Interop.Check((int)GetImpObj()->setVisibility((Autodesk.AutoCAD.DatabaseServices.Visibility)value)); }
    }

    public AnnotationOrientationOptions AnnotationOrientationOptions
    {
        get { return (AnnotationOrientationOptions)GetImpObj()->getAnnotationOrientationOptions(); }
        set { Interop.Check((int)GetImpObj()->setAnnotationOrientationOptions((AcPpAnnotationStyle.OrientationOptions)value)); }
    }

    public String GetFormatString(int nIndex)
    {
        // The native text is copied into a new managed string; the index is not checked here, and
        // NumFormatStrings reports the count.
        return new String(value: GetImpObj()->getFormatString(nIndex));
    }

    public String GetPreProcFormatString(int nIndex)
    {
        return new String(value: GetImpObj()->getPreProcFormatString(nIndex));
    }
  }
}
