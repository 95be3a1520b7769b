/*
 * Wraps a native AcPpAnnotationStyle as a managed Style subclass. Every member reaches native code
 * through GetImpObj, which casts the inherited UnmanagedObject pointer to the annotation-style
 * type, so an instance must really wrap that native type. All properties are read-only, and their
 * native values are cast straight to managed enums or returned as is.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

#pragma warning disable 1591
namespace Autodesk.ProcessPower.Styles
{
  [WrapperAttribute("AcPpAnnotationStyle")]
  public unsafe class AnnotationStyle : Style
  {
    /// <summary>
    /// Hides the base GetImpObj with a narrower pointer type; members inherited from Style still
    /// use the base version.
    /// </summary>
    internal new AcPpAnnotationStyle* GetImpObj()
    {
        return (AcPpAnnotationStyle*)UnmanagedObject.ToPointer();
    }

    /// <summary>
    /// autoDelete is passed to DBObject, which decides from it whether this wrapper owns and
    /// deletes the native object.
    /// </summary>
    internal AnnotationStyle(IntPtr unmanagedPointer, bool autoDelete)
      : base(unmanagedPointer, autoDelete)
    {
    }

    /// <summary>
    /// Copies the settings of another annotation style natively; a null argument throws
    /// NullReferenceException.
    /// </summary>
    public void Assign(AnnotationStyle annotationstyle)
    {
        GetImpObj()->Assign(annotationstyle.GetImpObj());
    }

    public AnnotationAutoInsertOptions AnnotationAutoInsertOptions
    {
        get { return (AnnotationAutoInsertOptions)GetImpObj()->getAnnotationAutoInsertOptions(); }
    }

    public bool Linked
    {
        get { return GetImpObj()->getLinked(); }
    }

    public bool UseTargetProps
    {
        get { return GetImpObj()->useTargetProps(); }
    }

    public ScaleMode ScaleMode
    {
        get { return (ScaleMode)GetImpObj()->getScaleMode(); }
    }

    public bool ScaleOnInsert
    {
        get { return GetImpObj()->getScaleOnInsert(); }
    }

    public double ScaleFactor
    {
        get { return GetImpObj()->getScaleFactor(); }
    }

    public AnnotationOrientationOptions AnnotationOrientationOptions
    {
        get { return (AnnotationOrientationOptions)GetImpObj()->getAnnotationOrientationOptions(); }
    }

    public AnnotationLeaderOptions AnnotationLeaderOptions
    {
        get { return (AnnotationLeaderOptions)GetImpObj()->getAnnotationLeaderOptions(); }
    }
  }
}
#pragma warning restore 1591
