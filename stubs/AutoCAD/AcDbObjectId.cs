// Stand-in for the AutoCAD host: the native ObjectARX AcDbObjectId (one pointer), laid out as the pch files lay out native types.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
public struct AcDbObjectId
{
    private long id;
}
