// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Runtime.WrapperAttribute): names the native class a managed class wraps.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WrapperAttribute : Attribute
    {
        public WrapperAttribute(string className) { }
    }
}
