/*
 * Reports whether the current process runs with 8-byte pointers, that is, as a 64-bit process; a
 * 32-bit process on a 64-bit system gets false.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class OS
    {
        public static bool IsOS64Bits()
        {
            return IntPtr.Size == 8;
        }
    }
}
