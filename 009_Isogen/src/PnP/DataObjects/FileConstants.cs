using System;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Security;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.Runtime;
using System.Management;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// move file helper here from DrawingProjects.cs
    /// </summary>
    /// 
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public class FileHelper
    {
        /// <summary>
        /// Holds one file path together with its form relative to a base directory and its UNC
        /// form, all fixed at construction.
        /// </summary>
        private string m_strRelativeFileName;
        private string m_strUNCFileName;
        private string m_strFileName;
        private string m_strCurrentDir;

        /// <summary>
        /// A relative name that cannot be built is stored as "". PathToUnc is not guarded here, so
        /// its exceptions reach the caller.
        /// </summary>
        public FileHelper(string sCurrentDir, string sPath)
        {
            m_strCurrentDir = sCurrentDir;
            m_strFileName = sPath;
            try
            {
                m_strRelativeFileName = RelativePathTo(m_strCurrentDir, m_strFileName);
            }
            catch (System.Exception)
            {
                m_strRelativeFileName = "";
            }
            m_strUNCFileName = ShareCollection.PathToUnc(m_strFileName);
        }

        public string FileName
        {
            get { return (m_strFileName); }
        }

        /// <summary>
        /// Writes fileName, relativeFileName and uncFileName on node, creating any that are
        /// missing. A failed relative conversion stores "". A failed UNC conversion keeps the
        /// attribute's previous value, or empty if it was just created.
        /// </summary>
        public static void SetPathInXmlnode(XmlDocument doc, String sDir, ref XmlNode node,String s)
        {
            XmlAttribute attr = node.Attributes.GetNamedItem("fileName") as XmlAttribute;
            if (null == attr)
            {
                attr = doc.CreateAttribute("fileName");
                node.Attributes.Append(attr);
            }
            attr.Value = s;
            attr = node.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
            if (null == attr)
            {
                attr = doc.CreateAttribute("relativeFileName");
                node.Attributes.Append(attr);
            }

            try
            {
                attr.Value = FileHelper.RelativePathTo(sDir, s);
            }
            catch (System.Exception)
            {
                attr.Value = "";
            }

            attr = node.Attributes.GetNamedItem("uncFileName") as XmlAttribute;
            if (null == attr)
            {
                attr = doc.CreateAttribute("uncFileName");
                node.Attributes.Append(attr);
            }
            try
            {
                attr.Value = ShareCollection.PathToUnc(s);
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// Same scheme as SetPathInXmlnode, using directoryName, relativeDirectoryName and
        /// uncDirectoryName.
        /// </summary>
        public static void SetDirectoryInXmlnode(XmlDocument doc, String sDir, ref XmlNode node, String s)
        {
            XmlAttribute attr = node.Attributes.GetNamedItem("directoryName") as XmlAttribute;
            if (null == attr)
            {
                attr = doc.CreateAttribute("directoryName");
                node.Attributes.Append(attr);
            }
            attr.Value = s;
            attr = node.Attributes.GetNamedItem("relativeDirectoryName") as XmlAttribute;
            if (null == attr)
            {
                attr = doc.CreateAttribute("relativeDirectoryName");
                node.Attributes.Append(attr);
            }
            
            try
            {
                attr.Value = FileHelper.RelativePathTo(sDir, s);
            }
            catch (System.Exception)
            {
                attr.Value = "";
            }
            attr = node.Attributes.GetNamedItem("uncDirectoryName") as XmlAttribute;
            if (null == attr)
            {
                attr = doc.CreateAttribute("uncDirectoryName");
                node.Attributes.Append(attr);
            }

            try
            {
                attr.Value = ShareCollection.PathToUnc(s);
            }
            catch (System.Exception)
            {
            }
        }

        public string RelativeFileName
        {
            get { return (m_strRelativeFileName); }
        }

        public string UNCFileName
        {
            get { return (m_strUNCFileName); }
        }

        /// <summary>
        /// Builds a path from fromDirectory to toPath, comparing segments without regard to case.
        /// For example, "C:\Proj\Dwg" to "C:\Proj\Iso\a.pcf" shares "C:" and "Proj", adds one "..",
        /// and gives "..\Iso\a.pcf". Returns "" for different roots and "." for equal paths, and
        /// throws when not even the first segment matches.
        /// </summary>
        public static string RelativePathTo(string fromDirectory, string toPath)
        {
            if (fromDirectory == null)
                throw new ArgumentNullException("fromDirectory");
            if (toPath == null)
                throw new ArgumentNullException("toPath");

            // The root comparison applies only when both paths are rooted; a relative argument
            // goes straight to segment matching.
            if (Path.IsPathRooted(fromDirectory) && Path.IsPathRooted(toPath))
            {
                if (string.Compare(Path.GetPathRoot(fromDirectory),
                         Path.GetPathRoot(toPath), true) != 0)
                {
                    return ("");
                }
            }

            // Without this check the loops would leave nothing to join and return "", the same
            // value as the different-root case.
            if (string.Equals(fromDirectory, toPath,
                StringComparison.InvariantCultureIgnoreCase))
            {
                return (".");
            }

            // AeccFileUtils.RelativePathTo fails when fromDirectory
            // and toDirectory are the same. So we can't use that directly
            StringCollection collection = new StringCollection();

            // Split the paths into an array of strings
            string[] arr1,
                arr2;

            // Only DirectorySeparatorChar splits, so a part written with '/' is compared as a
            // single segment.
            arr1 = fromDirectory.Split(Path.DirectorySeparatorChar);
            arr2 = toPath.Split(Path.DirectorySeparatorChar);

            // Iterate through entries that are common to
            // both paths
            int common = Math.Min(arr1.Length, arr2.Length);
            // -1 marks that not even the first segment matched.
            int commonEnd = -1;
            for (int i = 0; i < common; ++i)
            {
                if (string.Compare(arr1[i], arr2[i], true) != 0)
                    break;
                commonEnd = i;
            }

            // If there were no entries in common, throw
            // an ArgumentException. I'm not sure if this
            // is the right way to handle the condition.
            if (commonEnd == -1)
                throw new ArgumentException(String.Format(LocalResources.IDS_ERR_INVALID_PATH, fromDirectory, toPath));

            // Add each entry remaining entry in arr1
            // to the result
            for (int i = commonEnd + 1; i < arr1.Length; ++i)
            {
                // A trailing separator on fromDirectory yields an empty last segment, which must
                // not count as a level to climb.
                if (arr1[i].Length > 0)
                    collection.Add("..");
            }

            // Add each remaining entry from arr2
            for (int i = commonEnd + 1; i < arr2.Length; ++i)
                collection.Add(arr2[i]);

            // Create an array of the two,
            // and join the entries together
            string[] result = new string[collection.Count];
            collection.CopyTo(result, 0);
            string output = String.Join(Path.DirectorySeparatorChar.ToString(), result);

            return output;
        }

        /// <summary>
        /// set relative filename with one call.  returns null if unresolved
        /// </summary>
        public static string ResolveFileName(string sDir, XmlNode oFindNode)
        {
            // The existence flag from the full overload is discarded.
            bool t = true;
            return (ResolveFileName(sDir, oFindNode, ref t));
        }

        /// <summary>
        /// Returns null with fileExists false when the node is null or relativeFileName is missing
        /// or blank. Otherwise returns the full path whether or not the file exists.
        /// </summary>
        public static string ResolveRelativeFileName(string sDir, XmlNode oFindNode, ref bool fileExists)
        {
            fileExists = false;
            if (oFindNode == null)
                return null;
            string strFileName = null;

            // get the fileName attributes for */filename
            XmlAttribute pathAttr = oFindNode.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
            if ((null != pathAttr) && (pathAttr.Value.Trim() != ""))
            {
                // GetFullPath resolves against the process-wide current directory, so it is
                // switched to sDir for the call and restored afterwards. An empty or null sDir
                // leaves it unchanged, so the path resolves against whatever directory is current.
                string strOld = Directory.GetCurrentDirectory();
                SafeSetCurrentDirectory(sDir);
                strFileName = Path.GetFullPath(pathAttr.Value);
                SafeSetCurrentDirectory(strOld);
                fileExists = File.Exists(strFileName);
            }
            return strFileName;
        }

        /// <summary>
        /// set filename with one call.  returns null if unresolved
        /// </summary>
        public static string ResolveFileName(string sDir, XmlNode oFindNode, ref bool fileExists)
        {
            // An existing file is looked for in this order: resolved relativeFileName, fileName,
            // uncFileName. If none exists, fileExists becomes false and the first non-blank of
            // fileName, relative and UNC is returned unchecked. A null node returns null and
            // leaves fileExists unchanged.
            if (oFindNode != null)
            {
                fileExists = true;
                // get the fileName attributes for */filename
                XmlAttribute fileAttr = oFindNode.Attributes.GetNamedItem("fileName") as XmlAttribute;
                XmlAttribute pathAttr = oFindNode.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
                XmlAttribute uncAttr = oFindNode.Attributes.GetNamedItem("uncFileName") as XmlAttribute;
                string strFileName;
                bool loc = false;
                string strRelativeFileName = ResolveRelativeFileName(sDir, oFindNode, ref loc);
                if (loc)
                    return strRelativeFileName;
                // now, lets check the local disk first
                if ((null != fileAttr) && (fileAttr.Value.Trim() != ""))
                {
                    strFileName = fileAttr.Value.Trim();
                    if (File.Exists(strFileName))
                        return strFileName;
                }

                if ((null != uncAttr) && (uncAttr.Value.Trim() != ""))
                {
                    strFileName = uncAttr.Value.Trim();
                    if (File.Exists(strFileName))
                        return strFileName;
                }

                fileExists = false;

                // otherwise test for paths
                if ((null != fileAttr) && (!string.IsNullOrEmpty(fileAttr.Value.Trim())))
                    strFileName = fileAttr.Value.Trim();   // give 1st priority to file name
                else if ((null != pathAttr) && (!string.IsNullOrEmpty(pathAttr.Value.Trim())))
                    strFileName = strRelativeFileName;  // if we didn't resolve by way of *FileName, try relFileName
                else if ((null != uncAttr) && (!string.IsNullOrEmpty(uncAttr.Value.Trim())))
                    strFileName = uncAttr.Value.Trim();
                else
                    strFileName = null;

                return strFileName;

            }
            return (null);
        }

        /// <summary>
        /// Utility function to set the current directory properly.
        /// </summary>
        /// <param name="strDir"></param>
        private static void SafeSetCurrentDirectory(string strDir)
        {
            if (!String.IsNullOrEmpty(strDir))
                Directory.SetCurrentDirectory(strDir);
        }

        /// <summary>
        /// set directory name with one call.  returns null if unresolved
        /// </summary>
        public static string ResolveDirectoryName(string sDir, XmlNode oFindNode)
        {
            // Tries relativeDirectoryName, then directoryName, then uncDirectoryName, and returns
            // the first that exists as a directory. When none exists, strFileName holds the last
            // non-blank candidate tried, so the UNC value wins over the others, unlike
            // ResolveFileName, which prefers fileName. Returns null when the node is null or no
            // attribute is non-blank.
            string strFileName = null;
            if (oFindNode != null)
            {
                // get the fileName attributes for */filename
                XmlAttribute pathAttr = oFindNode.Attributes.GetNamedItem("relativeDirectoryName") as XmlAttribute;
                if ((null != pathAttr) && (pathAttr.Value.Trim() != ""))
                {
                    string strOld = Directory.GetCurrentDirectory();
                    SafeSetCurrentDirectory(sDir);
                    strFileName = Path.GetFullPath(pathAttr.Value);
                    SafeSetCurrentDirectory(strOld);
                    if (Directory.Exists(strFileName))
                        return strFileName;
                }

                // get the fileName attributes for */filename
                XmlAttribute fileAttr = oFindNode.Attributes.GetNamedItem("directoryName") as XmlAttribute;
                if ((null != fileAttr) && (fileAttr.Value.Trim() != ""))
                {
                    strFileName = fileAttr.Value.Trim();
                    if (Directory.Exists(strFileName))
                        return strFileName;
                }

                // get the fileName attributes for */filename
                XmlAttribute uncAttr = oFindNode.Attributes.GetNamedItem("uncDirectoryName") as XmlAttribute;
                if ((null != uncAttr) && (uncAttr.Value.Trim() != ""))
                {
                    strFileName = uncAttr.Value.Trim();
                    if (Directory.Exists(strFileName))
                        return strFileName;
                }
            }
            else
                return (null);

            // otherwise test for paths
            return strFileName;
        }


        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public enum ErrorStatus
        {
            /// <summary>
            /// Of these values, the validators in this class return only eOk, eNullFileName,
            /// eInvalidCharacters, eInvalidFileName and eInvalidLength.
            /// </summary>
            eOk,
            eNullFileName,
            eInvalidCharacters,
            eInvalidFileName,
            eInvalidLength,
            ePathNotFound,
            eFileNotFound,
            eFileAlreadyExists,
            eIsAFile,
            eIsADirectory,
            eIsUNC
        }

        /// <summary>
        /// Checks if the string contains characters not allowed in a file name
        /// </summary>
        /// <param name="target">The string to check</param>
        /// <returns>true if an invalid character is found</returns>
        private static bool ContainsInvalidFileCharacters(string target)
        {
            // all characters that might break the file name parser in windows
            char[] invalidChars = Path.GetInvalidFileNameChars();
            int iInvalidChars = invalidChars.Length;

            // The separators are added so that a name holding any path, drive or list separator is
            // rejected. Duplicates of entries already in the list do not change the IndexOfAny
            // result.
            char[] fileNameChars = new char[iInvalidChars + 4];
            System.Array.Copy(invalidChars, fileNameChars, iInvalidChars);
            fileNameChars[iInvalidChars] = Path.AltDirectorySeparatorChar;
            fileNameChars[iInvalidChars + 1] = Path.DirectorySeparatorChar;
            fileNameChars[iInvalidChars + 2] = Path.PathSeparator;
            fileNameChars[iInvalidChars + 3] = Path.VolumeSeparatorChar;

            return (target.IndexOfAny(fileNameChars) >= 0);
        }
        /// <summary>
        /// Checks if the filename string is valid
        /// </summary>
        /// <param name="Filename">The filename</param>
        /// <returns>ErrorStatus</returns>
        public static ErrorStatus IsValidFilename(String Filename)
        {
            // Filename must not be null. One trailing dot is dropped before the checks, so "aux."
            // is tested as "aux", and "." becomes empty and reports eNullFileName.
            int iNameLength = Filename.Length;

            // remove ending . if any
            if (Filename.EndsWith("."))
            {
                Filename = Filename.Substring(0, iNameLength - 1);
                iNameLength = Filename.Length;
            }
            // The 260 limit is checked after the trailing dot is removed.
            if ((Filename.Length > 260))
                return ErrorStatus.eInvalidLength;

            if (iNameLength == 0)
            {
                return ErrorStatus.eNullFileName;
            }

            if (ContainsInvalidFileCharacters(Filename))
            {
                return ErrorStatus.eInvalidCharacters;
            }

            // file names cannot be any of the dos devices
            switch (iNameLength)
            {
                // Device names match only the whole name; any other length returns eOk, so
                // "aux.txt" passes.
                case 3:
                    if ((0 == String.Compare(Filename, "aux", true)) ||
                        (0 == String.Compare(Filename, "con", true)) ||
                        (0 == String.Compare(Filename, "prn", true)) ||
                        (0 == String.Compare(Filename, "nul", true)))
                        return ErrorStatus.eInvalidFileName;
                    break;
                case 4:
                    // Only the digits 1 to 9 count, so "com0" passes.
                    char[] numbers = new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9' };
                    if ((0 == String.Compare(Filename.Substring(0, 3), "com", true)) ||
                        (0 == String.Compare(Filename.Substring(0, 3), "lpt", true)))
                    {
                        if (Filename.Substring(3, 1).IndexOfAny(numbers) >= 0)
                            return ErrorStatus.eInvalidFileName;
                    }
                    break;
                case 6:
                    if (0 == String.Compare(Filename, "clock$", true))
                        return ErrorStatus.eInvalidFileName;
                    break;
                default:
                    return ErrorStatus.eOk;
            }

            return ErrorStatus.eOk;
        }

        /// <summary>
        /// Checks if the Path string is valid
        /// </summary>
        /// <param name="Pathname">The Path</param>
        /// <returns>ErrorStatus</returns>
        public static ErrorStatus IsValidPathname(string Pathname)
        {
            // Pathname must not be null. Length is checked before emptiness.
            if ((Pathname.Length > 260))
                return ErrorStatus.eInvalidLength;

            if (Pathname.Length == 0)
            {
                return ErrorStatus.eNullFileName;
            }

            char[] chars = System.IO.Path.GetInvalidPathChars();
            if (Pathname.IndexOfAny(chars) >= 0)
            {
                return ErrorStatus.eInvalidCharacters;
            }

            // A colon is accepted only once and only at index 1, as in the drive letter of "C:".
            int pos = Pathname.IndexOf(':');
            if (pos != -1)
            {
                if (pos != 1)
                    return ErrorStatus.eInvalidFileName;
                if (Pathname.IndexOf(':', pos + 1) != -1)
                    return ErrorStatus.eInvalidFileName;
            }

            // The search starts at index 1, so the leading "\\" of a UNC path passes while a
            // doubled separator anywhere else, as in "C:\a\\b", is rejected.
            if (Pathname.IndexOf(@"\\", 1) >= 0)
                return ErrorStatus.eInvalidFileName;

            return ErrorStatus.eOk;
        }

        /// <summary>
        /// Will return whetehr or not the Path is a UNC, local or a network, and also returns the type
        /// </summary>
        /// <param name="s">Path to drawing</param>
        /// <returns></returns>
        public static bool IsLocal(string s)
        {
            // A drive-letter path is local unless WMI reports a network drive. A UNC path is local
            // only when it names this machine. Anything else is treated as relative and local. s
            // needs at least two characters, since IsHardDrive reads index 1.
            if (IsHardDrive(s))
                return !IsNetworkDrive(s);
            else if (IsUNC(s))
            {
                // Depending on whether your machine name is %computername% or
                // just the machine name. If it isn't returning the value because you're missing a "\" 
                // or the entire machine you can't check for it - its not accessible with this method 
                // you might have to use aeccfileutils.resolveuncname
                string compName = String.Format(@"\\{0}\", System.Environment.MachineName);
                // string starts with compName
                return s.StartsWith(compName, StringComparison.CurrentCultureIgnoreCase);
            }
            {
                return true;    //relative
            }
        }
        /// <summary>
        /// Returns the Path to what a UNC maps to on the local machine
        /// </summary>
        /// <param name="sUncPath">UNC Path to drawing</param>
        /// <param name="sDrivePath">The local path the UNC maps to</param>
        /// <returns></returns>
        public static bool UncToLocal(string sUncPath, ref string sDrivePath)
        {
            // Only UNC paths on this machine are mapped, and sDrivePath is left untouched when
            // nothing matches. For example, "\\PC\Proj\a.dwg" with share Proj at "D:\Work" gives
            // "D:\Work\a.dwg". The first share in WMI order whose \\machine\name starts the path
            // is used.
            bool bFound = false;
            string compName = String.Format(@"\\{0}\", System.Environment.MachineName);
            if (sUncPath.StartsWith(compName, StringComparison.CurrentCultureIgnoreCase))
            {
                // Get the remaining root portion of the UNC path
                // Get all files shared on the machine
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from win32_share"))
                {
                    // Use .Get<something> to discern which share in the UNC Path is being used
                    foreach (ManagementObject share in searcher.Get())
                    {
                        // Return the path of the UNCPath that actually is mapped to a local drive
                        if (sUncPath.StartsWith(String.Format(@"\\{0}\{1}", System.Environment.MachineName, share["Name"].ToString()), StringComparison.CurrentCultureIgnoreCase))
                        {
                            // This assumes the folder that is in the share path is hard coded path

                            // Return value
                            sDrivePath = ReplaceEx(sUncPath, (compName + share["Name"]), share["Path"].ToString());
                            // A share path ending in a separator would otherwise leave a doubled
                            // one, as in "D:\Work\" followed by "\a.dwg".
                            sDrivePath = sDrivePath.Replace(@"\\", @"\");
                            bFound = true;
                            break;
                        }
                    }
                }
            }

            return bFound;
        }

        /// <summary>
        /// Returns whether or not a Path is a HardDrive
        /// </summary>
        /// <param name="s">Path to drawing</param>
        /// <returns></returns>
        public static bool IsHardDrive(string s)
        {
            // Substring(1, 1) throws ArgumentOutOfRangeException for strings shorter than two
            // characters. Only the form is checked, not whether the drive exists.
            if (Convert.ToChar(s.Substring(1, 1)) != Path.VolumeSeparatorChar)
                return false;
            else
            {
                char cL = s.ToUpper().ToCharArray()[0];
                if (cL >= 'A' && cL <= 'Z')
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Returns whether or not a uncpath is a UNC
        /// </summary>
        /// <param name="s">Path to drawing</param>
        /// <returns></returns>
        public static bool IsUNC(string s)
        {
            if (s.StartsWith(@"\\"))
                return true;

            return false;
        }

        /// <summary>
        /// Returns whether or not a path is a UNC that maps to a local drive
        /// </summary>
        /// <param name="s">Path to drawing</param>
        /// <returns></returns>
        public static bool IsNetworkDrive(string s)
        {
            if (Convert.ToChar(s.Substring(1, 1)) != Path.VolumeSeparatorChar)
                return false;
            else
            {
                // The query key is the first two characters, such as "C:".
                ManagementObject d = new ManagementObject("Win32_LogicalDisk.DeviceID='" + s.Substring(0, 2) + "'");
                return (Convert.ToInt32(d["DriveType"]) == 4); //4 - network drive - 3 - local drive
            }
        }


        /// <summary>
        /// implementation of our own replace
        /// </summary>
        private static string ReplaceEx(string original, string pattern, string replacement)
        {
            int count = 0;
            int position0 = 0;
            int position1 = count;
            int start = count;
            position1 = count;
            position0 = count;

            string upperString = original.ToUpper();
            string upperPattern = pattern.ToUpper();
            // Upper bound on growth: at most original.Length / pattern.Length matches fit, and
            // each adds replacement.Length - pattern.Length chars. A shorter replacement needs no
            // extra room, hence Math.Max. For example, an original of 20 chars with a pattern of 8
            // and a replacement of 10 gives 2 * 2 = 4, so the buffer is 24. An empty pattern
            // divides by zero here.
            int inc = (original.Length / pattern.Length) * (replacement.Length - pattern.Length);
            char[] chars = new char[original.Length + Math.Max(0, inc)];
            while ((position1 = upperString.IndexOf(upperPattern, position0)) != -1)
            {
                for (int i = position0; i < position1; ++i) chars[count++] = original[i];
                for (int i = 0; i < replacement.Length; ++i) chars[count++] = replacement[i];
                position0 = position1 + pattern.Length;
            }
            // position0 only moves past 0 after a match, so with no match the original instance is
            // returned as it is.
            if (position0 == 0) return original;
            for (int i = position0; i < original.Length; ++i) chars[count++] = original[i];
            return new string(chars, 0, count);
        }
    }
}
