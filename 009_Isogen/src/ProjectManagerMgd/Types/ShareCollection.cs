using System;
using System.Management;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// The disk shares of this computer.
    /// </summary>
    public class ShareCollection
    {
        /// <summary>
        /// Returns the UNC path of a local path that lies in a disk share of this computer,
        /// else the path itself.
        /// </summary>
        public static string PathToUnc(string sPath)
        {
            if (string.IsNullOrEmpty(sPath) || FileHelper.IsUNC(sPath))
                return sPath;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from win32_share"))
                {
                    foreach (ManagementObject share in searcher.Get())
                    {
                        string sSharePath = share["Path"] as string;
                        // Only disk shares with a path are considered.
                        if (Convert.ToInt64(share["Type"]) != (long)ShareType.Disk || string.IsNullOrEmpty(sSharePath))
                            continue;
                        // The share path must end at a separator in the local path. For example,
                        // share C:\Data named D maps C:\Data\a.dwg to \\<machine>\D\a.dwg, but
                        // C:\Database is not matched.
                        if (sPath.StartsWith(sSharePath, StringComparison.CurrentCultureIgnoreCase)
                            && (sPath.Length == sSharePath.Length || sSharePath.EndsWith("\\")
                                || sPath[sSharePath.Length] == '\\' || sPath[sSharePath.Length] == '/'))
                            return String.Format(@"\\{0}\{1}{2}", Environment.MachineName, share["Name"], sPath.Substring(sSharePath.Length));
                    }
                }
            }
            catch (System.Exception)
            {
            }
            // Also reached when WMI fails, so any error leaves the path unchanged.
            return sPath;
        }
    }
}
