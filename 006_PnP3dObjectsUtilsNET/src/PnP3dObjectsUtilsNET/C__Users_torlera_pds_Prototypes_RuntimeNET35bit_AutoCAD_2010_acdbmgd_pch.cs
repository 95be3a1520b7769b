/*
 * Declares opaque value types sized by StructLayout: AcCmEntityColor is 4 bytes, and
 * AcPp3dNominalDiameter is 32 bytes, though its long field covers only 8.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

[NativeCppClass, MiscellaneousBits(64), StructLayout(LayoutKind.Sequential, Size = 4), DebugInfoInPDB]
internal struct AcCmEntityColor
{
    private int sb;
}

[StructLayout(LayoutKind.Sequential, Size = 32), MiscellaneousBits(64), NativeCppClass, UnsafeValueType, DebugInfoInPDB]
internal struct AcPp3dNominalDiameter
{
    private long uu;
}
