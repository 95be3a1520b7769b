/*
 * Declares value types whose byte size comes from StructLayout rather than their fields, so
 * managed code can hold and pass them as opaque blocks of native size. Each has one private long
 * that no code here reads.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace std
{
    /// <summary>
    /// Size = 64 makes this struct 64 bytes, though its long field covers only the first 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64), MiscellaneousBits(64), NativeCppClass, UnsafeValueType, DebugInfoInPDB]
    internal struct logic_error
    {
        private long sf;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64), UnsafeValueType, NativeCppClass, MiscellaneousBits(64), DebugInfoInPDB]
    internal struct length_error
    {
        private long sh;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64), NativeCppClass, MiscellaneousBits(64), UnsafeValueType, DebugInfoInPDB]
    internal struct out_of_range
    {
        private long si;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8), MiscellaneousBits(64), NativeCppClass, DebugInfoInPDB]
    internal struct _Container_base_aux
    {
        private long se;
    }

    [MiscellaneousBits(64), StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB]
    internal struct _Aux_cont
    {
        private long sd;
    }

    /// <summary>
    /// Size = 16 gives 16 bytes, with the long covering 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass, MiscellaneousBits(65), DebugInfoInPDB]
    internal struct _Fac_node
    {
        private long uy;
    }
}
