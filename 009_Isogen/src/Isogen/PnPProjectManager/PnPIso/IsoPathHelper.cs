/*
 * Locates the Isogen folder of the currently open plant project and lists the iso types found in
 * it. GetIsoTypes depends on GetIsogenPath. Both give an empty result (null or an empty array)
 * when no project is open or the project has no Isogen folder.
 */
using Autodesk.ProcessPower.PlantInstance;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.ProcessPower.ProjectManager
{
    public static class PnPIsoPathHelper
    {
        /// <summary>
        /// Returns the project file's folder with an Isogen subfolder appended, including the
        /// trailing separator. Returns null when no project is current or when that folder does not
        /// exist on disk.
        /// </summary>
        public static string GetIsogenPath()
        {
            PlantProject currentProject = PlantApplication.CurrentProject;

            //get project directory
            if (currentProject == null)
                return null;
            string projectDirectory = Path.GetDirectoryName(currentProject.FileName);

            //get isogen implementation directory
            projectDirectory += "\\Isogen\\";
            if (!Directory.Exists(projectDirectory))
                return null;

            return projectDirectory;
        }

        public static string[] GetIsoTypes()
        {
            List<string> filteredDirectoryList = new List<string>();

            string path = GetIsogenPath();
            if (string.IsNullOrEmpty(path))
            {
                return new string[] { };
            }

            //getting all directories inside Isogen project path
            string[] directories = Directory.GetDirectories(path);

            foreach (string directory in directories)
            {
                //filtering out these directories which is not contain files with .ddf extension 
                string[] isoTypeFiles = Directory.GetFiles(directory, "*.ddf");
                // Only the top level of each subfolder is searched, so a folder whose .ddf files
                // sit deeper is not listed as an iso type.
                if (isoTypeFiles.Length > 0)
                {
                    filteredDirectoryList.Add(directory);
                }
            }

            {
                int size = filteredDirectoryList.Count;
                string[] result = new string[size];

                //get directory name from list, without path and extension.
                for (int loop = 0; loop < size; loop++)
                {
                    // GetFileNameWithoutExtension also strips anything after the last dot of a
                    // folder name, so a folder named Final.v2 yields Final.
                    result[loop] = Path.GetFileNameWithoutExtension(filteredDirectoryList[loop]);
                }
                return result;
            }
        }
    }
}
