/*
 * Reads and writes a plant project definition: an XML file that names the project and points to
 * one XML file per project part plus a set of named part directories. Load parses the header
 * elements, then, when the version needs no migration or is version 2, builds each part through
 * the factory registry, loads it and records the directories. After that it sets up the string
 * table reader, which needs the parts already loaded because the drawing standard comes from the
 * PnId part. Save rebuilds the XML from the current part and directory collections and also saves
 * each part. CreateProject builds a new project from a template project's parts and saves it at
 * once. The registry helpers find which project file the current process or user last had open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Globalization;
using Microsoft.Win32;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

//Import PnP Involved Namespace(s)
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.ProjectManager.Migration;

using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Provides way to create a Plant Project.
    /// </summary>
    public class PlantProject
    {
        #region Private members
        /// <summary>
        /// The definition file is always written under this name in the folder passed to
        /// CreateProject.
        /// </summary>
        private const string PROJECTXML = "Project.xml";
        private string m_strName = null;
        private string m_strDesc = null;
        private string m_strVersion = null;
        private string m_strFileName = null;
        private ProjectPartCollection m_projParts = null;
        private Dictionary<string, FileHelper> m_projPartDirs = null;
        private AppStringTableReader m_stringTable;
        /// <summary>
        /// Stays false until LoadStringsTableFile has run once, so later calls never rebuild the
        /// reader.
        /// </summary>
        private bool m_bIsStringTableLoaded;
        /// <summary>
        /// Empty until Load reaches InitializeStringReader; a project whose version needs migration
        /// keeps it empty.
        /// </summary>
        private string m_StringsTableDirectory = string.Empty;
        #endregion
        #region Private Methods
        /// <summary>
        /// private default contructor for PlantProject class
        /// </summary>
        private PlantProject()
            : base()
        {
            // Both collections are created here because Load and Save add to them and enumerate
            // them without null checks; the private constructor means instances come only from
            // LoadProject or CreateProject.
            m_projParts = new ProjectPartCollection();
            m_projPartDirs = new Dictionary<string, FileHelper>();
        }
        #endregion

        #region Public Methods and attributes
        /// <summary>
        /// Gets or sets the name of the project.
        /// </summary>
        public string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        /// <summary>
        /// Gets or sets the description for the project 
        /// for the project.
        /// </summary>
        public string Description
        {
            get { return m_strDesc; }
            set { m_strDesc = value; }
        }

        /// <summary>
        /// Gets or sets the version for the project 
        /// for the project.
        /// </summary>
        public string Version
        {
            get { return m_strVersion; }
            set { m_strVersion = value; }
        }

        /// <summary>
        /// Gets or sets the file name for the project definition.
        /// </summary>
        public string FileName
        {
            get { return m_strFileName; }
            set { m_strFileName = value; }
        }

        /// <summary>
        /// Gets the parts of the project. 
        /// </summary>
        public ProjectPartCollection ProjectParts
        {
            get { return m_projParts; }
        }

        /// <summary>
        /// Gets the project part directories
        /// </summary>
        public Dictionary<string, FileHelper> ProjectPartDirectories
        {
            get { return m_projPartDirs; }
        }

        /// <summary>
        /// Returns the project part name of the given project.
        /// </summary>
        /// <param name="prj">Project object</param>
        /// <returns>project part name</returns>
        public string ProjectPartName(Project prj)
        {
            // Returns empty for a null project as well as for a project that is not one of this
            // project's parts.
            string strName = String.Empty;
            if (prj != null)
                strName = m_projParts.ProjectPartName(prj);
            return strName;
        }

        /// <summary>
        /// Gets the project standard for the project.
        /// </summary>
        public ProjectStandardType StandardType
        {
            get 
            {
                // Stays eUnknown when no PnId part was loaded, for example before Load or when its
                // factory or file was missing.
                ProjectStandardType result = ProjectStandardType.eUnknown;
                // use PnId, which should always exist.
                if (m_projParts.Contains(ProjectPart.PnId.ToString()))
                    result = m_projParts[ProjectPart.PnId.ToString()].ProjectStandardType;
                return result;
            }
        }

        /// <summary>
        /// Each running process stores its current project under a value named after its process
        /// id, so two sessions can have different current projects.
        /// </summary>
        private static String ReadProjectPathFromRegistry()
        {
            Process proc = Process.GetCurrentProcess();
            string strID = proc.Id.ToString();
            string strKey = SystemObjects.DynamicLinker.ProductKey + "\\ProcessPower\\CurrentProject";

            // CreateSubKey opens the key and creates it when it is absent, so the lookup does not
            // fail on a first run; the key is disposed when the block ends.
            using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(strKey))
            {
                Object keyProjectData = subKey.GetValue(strID);
                // An empty string, rather than null, signals that this process has no entry.
                if (keyProjectData == null)
                    return String.Empty;
                return keyProjectData.ToString();
            }
        }

        /// <summary>
        /// Gets the default entry from the PlantProject RegistryKey
        /// </summary>
        public static String DefaultProject
        {
            // Prefers the entry for the current process and falls back to the key's default
            // (unnamed) value, which is shared by every process of the user.
            get
            {
                string strKey = SystemObjects.DynamicLinker.ProductKey + "\\ProcessPower\\CurrentProject";

                //  Try to find the current project for this instance of Plantproject
                string strProjectFile = PlantProject.ReadProjectPathFromRegistry();
                Object keyProjectData = null;
                // Only an empty or missing per-process entry triggers the fallback; a stale path
                // is returned as it is.
                if (String.IsNullOrEmpty(strProjectFile))
                {
                    using(RegistryKey subKey = Registry.CurrentUser.CreateSubKey(strKey))
                    {
                        keyProjectData = subKey.GetValue(null);
                        if (keyProjectData != null)
                            strProjectFile = keyProjectData.ToString();
                    }
                }
                // May be empty when neither value exists; the path is not checked for existence.
                return strProjectFile;                		
            }
        }

        /// <summary> 
        /// Gets whether the PlantProject file is a valid one or not.
        /// </summary>
        public static bool IsValidProjectFile(string strFileName, out string strVersion)
        {
            // Validity means the definition loads and each loaded part reports itself valid; a
            // project with zero parts counts as valid.
            bool bInvalid = false;
            PlantProject prj = PlantProject.LoadProject(strFileName);
            if (prj == null)
            {
                strVersion = String.Empty;
                // The out parameter must be assigned on every path, so a load failure reports an
                // empty version.
                return false;
            }
            strVersion = prj.Version;
            if (prj.ProjectParts.Count > 0)
            {
                foreach (Project partPrj in prj.ProjectParts)
                {
                    // Stops at the first invalid part and closes only that part; the check loads
                    // the whole project, with its parts, just to answer it.
                    if (!partPrj.IsValidProjectFile())
                    {
                        bInvalid = true;
                        partPrj.Close();
                        break;
                    }
                }
            }
            return !bInvalid;
        }

        /// <summary> 
        /// Gets whether the PlantProject file is a valid one or not.
        /// </summary>
        public static bool IsValidProjectFile(string strFileName)
        {
            // The version produced by the full overload is discarded here.
            string strVersion = String.Empty;            
            return IsValidProjectFile(strFileName,out strVersion);
        }

        /// <summary> 
        /// Gets the version value of the PlantProject file.
        /// </summary>
        public static string GetProjectVersion(string strFileName)
        {
            string strVersion = String.Empty;
            XmlNode node = null;

            // A missing file gives an empty string, which callers can tell apart from "0" (an old
            // file with no version element).
            if (!File.Exists(strFileName))
                return strVersion;
            try
            {
                //Create new [XmlDocument] instance
                XmlDocument doc = new XmlDocument();
                // With no resolver, the XmlDocument does not fetch external resources such as
                // referenced DTDs while loading the file.
                doc.XmlResolver = null;

                //Load the PlantProject Xml into the [XmlDocument]
                doc.Load(strFileName);

                // Only a direct child of the root element is searched, so a ProjectVersion nested
                // deeper is not found and the result is "0".
                node = doc.DocumentElement.SelectSingleNode("ProjectVersion");

                if (node != null)
                    strVersion = node.InnerText;
                else
                    strVersion = "0";

            }
            catch
            {
                // Malformed XML or an unreadable file also gives an empty string.
                return strVersion;
            }
            return strVersion;
        }

        /// <summary>
        /// Creates and returns a new PlantProject using the specified properties.
        /// </summary>
        /// <param name="strProjName">name of the project</param>
        /// <param name="strProjDesc">non-null project description string</param>
        /// <param name="strProjDir">non-null project folder path - project file path</param>
        public static PlantProject CreateProject(
                    string strProjName, string strProjDesc, string strProjDir, 
                    Dictionary<string, string> dwgDirs, Dictionary<string, PnPDatabaseLink> sCacheDatabases,
                    PlantProject tmpProj)
        {
            // The template's parts decide which parts the new project gets; the template itself is
            // never modified here.
            PlantProject prj = null;
            try
            {
                prj = new PlantProject();
                prj.Name = strProjName;
                prj.Description = strProjDesc;
                // The new definition always goes into the project folder, whatever drawing folders
                // are given per part.
                prj.FileName = Path.Combine(strProjDir, PROJECTXML);
                // New projects are stamped with the current version, so a later Load takes the
                // part-loading path.
                prj.Version = PnPProjectMigrationHelper.VERSION_CURRENT;
                foreach (Project obProj in tmpProj.ProjectParts)
                {
                    PnPDatabaseLink dbLink = null;
                    string strDwgDir = String.Empty;
                    // The part name is looked up in the template's own collection, for example
                    // "PnId", and the same key is used for the cache and drawing-folder
                    // dictionaries.
                    string strProjPartName = tmpProj.ProjectPartName(obProj);
                    // TryGetValue leaves dbLink null when no cached database is given for this
                    // part; the factory receives that null.
                    sCacheDatabases.TryGetValue(strProjPartName, out dbLink);
                    dwgDirs.TryGetValue(strProjPartName, out strDwgDir);
                    // A part with no drawing folder, or an empty one, puts its drawings in the
                    // project folder itself.
                    if (String.IsNullOrEmpty(strDwgDir))
                        strDwgDir = strProjDir;
                    PnPProjectPartFactory factory = PnPProjectPartFactoryRegistry.GetFactory(strProjPartName);
                    // Parts whose name has no registered factory are silently left out of the new
                    // project.
                    if (factory != null)
                    {
                        Project newProj = factory.CreateProject(
                                            strProjName, strProjDesc, strProjDir, strDwgDir, dbLink, obProj);
                        prj.ProjectParts.Add(strProjPartName, newProj);
                    }
                }
                // Saving writes the plant definition and also calls Save on every new part.
                prj.Save(prj.FileName);
            }
            catch(System.Exception e )
            {
                throw e;
            }
            return prj;
        }

        /// <summary>
        /// Loads a project definition from the given file.
        /// </summary>
        /// <param name="strFileName">non-null path to the project file</param>
        /// <returns>PlantProject instance or null if the project failed to load</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        public static PlantProject LoadProject(string strFileName)
        {
            // Any failure while loading, including missing header elements or a missing file, is
            // turned into a null result instead of an exception.
            PlantProject prj = null;
            try
            {
                prj = new PlantProject();
                prj.Load(strFileName);
            }
            catch 
            {
                prj = null;
            }
            return prj;
        }

        /// <summary>
        /// Gets or sets the StringsTableDirectory
        /// when xml load's the StringTableDirectory is set 
        /// Other wise it is same as Project Directory
        /// </summary>
        /// 
        public string StringsTableDirectory
        {
            // Holds the StringTables folder next to the definition file once Load has run.
            get
            {
                return m_StringsTableDirectory;
            }
            internal set
            {
                m_StringsTableDirectory = value;
            }
        }

        private bool InitializeStringReader(XmlDocument oXmlDoc, string sPlantProjectXmlFile)
        {
            // The string tables live in a StringTables folder beside the definition file, for
            // example a definition in a folder named Proj gives Proj\StringTables.
            DirectoryInfo di = Directory.GetParent(sPlantProjectXmlFile);
            StringsTableDirectory = Path.Combine(di.FullName, STRINGTABLES);

            // Must be set before CreateStringTableDir, which derives its folders from this field.
            m_strFileName = sPlantProjectXmlFile;
            CreateStringTableDir();
            // The result of creating the folder is ignored; the reader is set up even when the
            // folder could not be made.
            return LoadStringsTableFile();             
        }

        private bool CreateStringTableDir()
        {
            // Nothing is created when the string table path was never set.
            if (string.IsNullOrEmpty(StringsTableDirectory))
                return false;

            AcadApplication adApp = AcadApp.AcadApplication as AcadApplication;
            string sMainDir = Path.GetDirectoryName(m_strFileName);
            // A project whose definition sits in the application's own folder gets no StringTables
            // folder created there; the comparison ignores case.
            if ((string.Equals(adApp.Path, sMainDir, StringComparison.InvariantCultureIgnoreCase))
                )
            {
                return false;
            }

            DirectoryInfo di = Directory.GetParent(m_strFileName);
            // This resolves to the same path that InitializeStringReader stored in
            // StringsTableDirectory.
            string sSourceFolder = Path.Combine(di.FullName, STRINGTABLES);
            try
            {
                if (!Directory.Exists(sSourceFolder))
                {
                    Directory.CreateDirectory(sSourceFolder);
                }
            }
            catch (System.Exception )
            {
                // A failure to create the folder is reported only through the return value.
                return false;
            }
            return true;
        }

        public AppStringTableReader GetStringTableReader()
        {
            // Returns null until a Load has set up the reader.
            return m_stringTable;
        }

        private bool LoadStringsTableFile()
        {
            // Runs once per instance; later calls return false and keep the first reader.
            if (!m_bIsStringTableLoaded && !string.IsNullOrEmpty(StringsTableDirectory))
            {

                AcadApplication adApp = AcadApp.AcadApplication as AcadApplication;
                CultureInfo oCultureInfo = CultureInfo.CurrentUICulture;
                // The translation file comes from the application folder, with DisplayNames.xml
                // taking priority.
                string sPlantedCustomizationFile = Path.Combine(adApp.Path, "DisplayNames.xml");
                // The project's own customization file is named after the UI culture, for example
                // "en-US.xml" for the culture en-US.
                string sProjCustomizationFile = Path.Combine(this.StringsTableDirectory, oCultureInfo.Name + ".xml");

                if (!File.Exists(sPlantedCustomizationFile))
                {
                    // Without DisplayNames.xml the culture-specific file is used, for example
                    // "PnPen-US.xml"; its existence is not checked.
                    sPlantedCustomizationFile = Path.Combine(adApp.Path, "PnP" + oCultureInfo.Name + ".xml");
                }

                m_stringTable = new AppStringTableReader();

                string strStandard = string.Empty;
                // Reads the PnId part's standard, which is why Load initializes the reader only
                // after loading the parts.
                switch (this.StandardType)
                {
                    case ProjectStandardType.eDIN_Metric:
                        strStandard = "DIN";
                        break;
                    case ProjectStandardType.eISA_Imperial:
                        strStandard = "ISA";
                        break;
                    case ProjectStandardType.eISO_Metric:
                        strStandard = "ISO";
                        break;
                    case ProjectStandardType.eJIS_Metric:
                        strStandard = "JIS";
                        break;
                }
                // Unknown or unlisted standards leave the reader's override unset.
                if (!string.IsNullOrEmpty(strStandard))
                    m_stringTable.Override = strStandard;

                m_stringTable.TranslationFile = sPlantedCustomizationFile;
                m_stringTable.CustomizationFile = sProjCustomizationFile;
                m_bIsStringTableLoaded = true;
                return true;
            }
            return false;

        }

        /// <summary>
        /// Loads the project definition using the specified file.
        /// </summary>
        public void Load(string strFileName)
        {
            //Check if PlantProject file exists
            if (!File.Exists(strFileName))
            {
                // The missing path is formatted into the localized message.
                string strMsg = LocalResources.IDS_ERR_PROJECT_NOT_EXISTS;
                throw new System.Exception(String.Format(strMsg, strFileName));
            }

            //Create new [XmlDocument] instance
            XmlDocument doc = new XmlDocument();
            // Keeps the XmlDocument from fetching external resources referenced by the file.
            doc.XmlResolver = null;
            
            //Load the PlantProject Xml into the [XmlDocument]
            doc.Load(strFileName);

            // It is a valid PlantProject file still
            // retrieve project name and root nodes

            // project project data
            XmlNode node = null;
            // ProjectName and ProjectDescription are required: when either is missing,
            // SelectSingleNode returns null and reading InnerText throws, which LoadProject turns
            // into a null project.
            node = doc.DocumentElement.SelectSingleNode("ProjectName");
            m_strName = node.InnerText;
            node = doc.DocumentElement.SelectSingleNode("ProjectDescription");
            m_strDesc = node.InnerText;
            // Unlike the name and description, a missing version is allowed and read as "0".
            node = doc.DocumentElement.SelectSingleNode("ProjectVersion");
            if (node != null)
                m_strVersion = node.InnerText;
            else
                m_strVersion = "0";
            // directory for project part xml
            string strDir = Path.GetDirectoryName(strFileName);

            // Parts, directories and string tables are read only for versions needing no migration
            // or for version 2; for other versions only the header fields and the file name are
            // set.
            if(!PnPProjectMigrationHelper.IsVersionRequireMigration(m_strVersion)
                || m_strVersion == PnPProjectUtils.PRJ_VERSION_2)
            {
                // load project part xml
                XmlNodeList nodeList = doc.DocumentElement.SelectNodes("ProjectParts/ProjectPart");

                foreach (XmlNode projectPart in nodeList)
                {
                    XmlAttribute name = null;
                    // ProjectPart elements without a name attribute are skipped.
                    name = (XmlAttribute)projectPart.Attributes.GetNamedItem("name");
                    if (name != null)
                    {
                        // get the file in the directory strDir
                        string strFile = FileHelper.ResolveFileName(strDir, projectPart);
                        // check if it's not relative, then 
                        // see if we can find it in the directory
                        if (String.IsNullOrEmpty(Path.GetDirectoryName(strFile)))
                            strFile = Path.Combine(strDir, strFile);
                        // get the project type from the project part name
                        string strProjectPart = name.Value;
                        Project prj = null;
                        // The name attribute selects the factory, so a part name with no
                        // registered factory is skipped.
                        PnPProjectPartFactory factory = PnPProjectPartFactoryRegistry.GetFactory(strProjectPart);
                        if (factory != null)
                        {
                            prj = factory.CreateInstance();
                        }
                        try
                        {
                            // A part is added only when its own Load returns true; a missing part
                            // file is ignored, but other exceptions leave Load and abort the whole
                            // project load.
                            if (prj != null && prj.Load(strFile))
                            {
                                // The collection ignores empty names, but a second part with the
                                // same name makes the underlying dictionary throw.
                                m_projParts.Add(strProjectPart, prj);
                                // Back-references the owning plant project, set only after the
                                // part is in the collection.
                                prj.OwnerPlantProject = this;
                            }
                        }
                        catch (FileNotFoundException)
                        {
                        }
                    }
                }

                // load project part directories xml
                {
                    // Directory entries are independent of the parts list; each maps a name to a
                    // resolved folder.
                    XmlNodeList nodeList2 = doc.DocumentElement.SelectNodes("ProjectPartDirectories/ProjectPartDirectory");

                    foreach (XmlNode projectPartDir in nodeList2)
                    {
                        XmlAttribute name = null;
                        // Entries without a name attribute are skipped.
                        name = (XmlAttribute)projectPartDir.Attributes.GetNamedItem("name");
                        if (name != null)
                        {
                            // get the file in the directory strDir
                            string strFile = FileHelper.ResolveDirectoryName(strDir, projectPartDir);
                            // file exists, so, let us try to see if we can load it or not
                            if (!String.IsNullOrEmpty(strFile))
                            {
                                // Stores the folder relative to the definition's directory so Save
                                // can write it back the same way.
                                FileHelper fileHelper = new FileHelper(strDir, strFile);
                                // A duplicate directory name makes Dictionary.Add throw, ending
                                // the load.
                                m_projPartDirs.Add(name.Value, fileHelper);
                            }
                        }
                    }
                }

                // Must follow the part loop, since the reader's standard override comes from the
                // loaded PnId part.
                InitializeStringReader(doc, strFileName);
            }
                // Set on every successful load, including the migration path where no parts were
                // read.
                m_strFileName = strFileName;
        }

        /// <summary>
        /// Closes the Project.
        /// </summary>
        public void Close()
        {
            // Each part is closed before the collection is emptied; if any Close throws, the
            // exception is swallowed, so later parts stay open and the collection is not cleared.
            try
            {
                foreach (Project plantProject in this.ProjectParts)
                    plantProject.Close();
                m_projParts.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Saves the project definition using the current file path.
        /// </summary>
        public void Save()
        {
            try
            {
                // Writes to the file that was last loaded or saved; the catch rethrows, so errors
                // still reach the caller.
                Save(m_strFileName);
            }
            catch { throw; }
        }

        /// <summary>
        /// Saves the project definition using the specified file path.
        /// </summary>
        public void Save(string strFileName)
        {
            // Create an XML document
            XmlDocument newDoc = new XmlDocument();
            // Each save starts from an empty document, so only the elements written below end up
            // in the file, in this order.
            newDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Project xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />");
            // Add the project name and descripton
            XmlNode tmp = newDoc.CreateElement("ProjectName");
            tmp.InnerText = m_strName;
            newDoc.DocumentElement.AppendChild(tmp);
            tmp = newDoc.CreateElement("ProjectDescription");
            tmp.InnerText = m_strDesc;
            newDoc.DocumentElement.AppendChild(tmp);
            tmp = newDoc.CreateElement("ProjectVersion");
            // The version is written as held in memory, even when it is null.
            tmp.InnerText = m_strVersion;
            newDoc.DocumentElement.AppendChild(tmp);
            // Add the project parts
            XmlNode projParts = newDoc.CreateElement("ProjectParts");
            newDoc.DocumentElement.AppendChild(projParts);
                        
            // Add each project part to document
            foreach (Project project in m_projParts)
            {
                tmp = newDoc.CreateElement("ProjectPart");
                projParts.AppendChild(tmp);
                // Every part defaults to the PnId label unless one of the checks below matches.
                string strProjPart = ProjectPart.PnId.ToString();
                string strProjPartName = ProjectPartName(project);
                // A non-PnId part whose registered name matches Piping, Ortho or Iso, ignoring
                // case, is written with that canonical name, for example "piping" becomes
                // "Piping"; an unmatched MiscProject becomes Misc, and anything else keeps the
                // PnId label.
                if (!(project is PnIdProject))
                {
                    if (String.Compare(strProjPartName, ProjectPart.Piping.ToString(), true) == 0)
                        strProjPart = ProjectPart.Piping.ToString();
                    else if (String.Compare(strProjPartName, ProjectPart.Ortho.ToString(), true) == 0)
                        strProjPart = ProjectPart.Ortho.ToString();
                    else if (String.Compare(strProjPartName, ProjectPart.Iso.ToString(), true) == 0)
                        strProjPart = ProjectPart.Iso.ToString();
                    else if (project is MiscProject)
                        strProjPart = ProjectPart.Misc.ToString();
                }
                XmlAttribute partName = newDoc.CreateAttribute("name");
                partName.Value = strProjPart;
                tmp.Attributes.Append(partName);
                // The part's XML file path is written relative to the part's own project
                // directory.
                FileHelper.SetPathInXmlnode(newDoc, project.ProjectDirectory, ref tmp,
                                            project.ProjectXmlFile);
                // update the project part itself
                project.Save();
            }

            // Add the project part directories to document
            {
                XmlNode projPartDirs = newDoc.CreateElement("ProjectPartDirectories");
                newDoc.DocumentElement.AppendChild(projPartDirs);
                {
                    // Directory paths are written relative to the folder of the target file, which
                    // for a save-as can differ from the loaded one.
                    string strDir = Path.GetDirectoryName(strFileName);
                    foreach (KeyValuePair<string, FileHelper> kvp in m_projPartDirs)
                    {
                        tmp = newDoc.CreateElement("ProjectPartDirectory");
                        projPartDirs.AppendChild(tmp);
                        XmlAttribute projPartDir = newDoc.CreateAttribute("name");
                        projPartDir.Value = kvp.Key;
                        tmp.Attributes.Append(projPartDir);
                        FileHelper fileHelper = kvp.Value;
                        // Writes the stored folder name against that target folder.
                        FileHelper.SetDirectoryInXmlnode(newDoc, strDir, ref tmp,
                                                    fileHelper.FileName);
                    }
                    // Save the new document in the specified file and set it as the current file
                    newDoc.Save(strFileName);
                    // Each part has already been saved above, so a failing part save leaves the
                    // plant file unwritten; after success the target becomes the current file,
                    // which makes Save(path) act as a save-as.
                    m_strFileName = strFileName;
                }
            }
        }
        #endregion

        #region Private and Protected members

        /// <summary>
        /// Name of the folder, beside the definition file, that holds project string tables.
        /// </summary>
        protected static string STRINGTABLES = "StringTables";

        #region Constant XML Tags Used by PnP...No changes are required in the values of these constants

        /// <summary>
        /// These table and column names are static fields rather than constants, so any code in the
        /// assembly could reassign them.
        /// </summary>
        internal static string PICKLISTTABLE = "PnPPicklists";
        internal static string PICKLISTNAMECOLUMN = "PicklistName";
        internal static string PICKLISTDISPLAYNAMECOLUMN = "DisplayName";
        internal static string PICKLISTTYPECOLUMN = "PicklistType";
        internal static string PICKLISTVALUESTABLE = "PnPPicklistValues";
        internal static string PICKLISTIDCOLUMN = "PicklistId";
        internal static string PICKLISTVALUECOLUMN = "PicklistValue";
        internal static string PICKLISTVALUEDESCRIPTIONCOLUMN = "PicklistValueDescription";

        internal static string PROJECTTABLE = "PnPProject";
        protected static string PROJECTSTANDARDCOLUMN = "Project_Standard";

        private static string PROJECTCATEGORIESTABLE = "PnPProjectCategories";

        private static string DRAWINGCATEGORIESTABLE = "PnPDrawingCategories";
        internal static string DRAWINGSTABLE = "PnPDrawings";
        internal static string CONNECTORSTABLE = "Connectors";

        // Columns in the Drawings table
        internal static string TITLECOLUMN = "Title";
        internal static string PATHCOLUMN = "Path";
        internal static string DWGNAMECOLUMN = "Dwg Name";
        internal static string ACQUISITIONCOLUMN = "AcquisitionProperties";

        //Columns in the Categories table
        private static string CATEGORYNAME = "CategoryName";

        //Columns in the Categories table
        private static string DISPLAYNAME = "DisplayName";
        #endregion

        #region Default Values

        protected static string GENERALCATEGORY = "General";
        #endregion
        /// <summary>
        /// Picklist type strings; PicklistSymbol marks picklists that work as symbol selectors.
        /// </summary>
        public static String PicklistRegular = "Regular";
        public static String PicklistSymbol = "SymbolSelect";
        public static String PicklistEndConnection = "EndConnections";
        #endregion
    }
}
