/*
 * Implements the P&ID part of a plant project on top of the Project base class. It creates new
 * projects from a template by copying the project XML, schema and symbol-style files. It migrates
 * an existing project to the current version using the installed dictionary and template. It also
 * exposes settings kept either in the GeneralSettings element of the project XML or in the user's
 * registry profile. The gap flag, gap width and stand-off distance are cached in nullable fields
 * after the first read, and LoadContent, DiscardChanges and Save clear that cache so the next read
 * goes back to the XML. On a GetTagValue registry event, nozzle tags are rebuilt from the owning
 * asset found through the AssetOwnership relationship.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Collections.Specialized;

using Autodesk.AutoCAD.Interop;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Win32 = Microsoft.Win32;

using Autodesk.ProcessPower.Common;	// for PnPCommonMgdHelper

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// P&amp;ID form of Project: the base class's loading, saving and property storage are reused,
	/// and the overrides below add cache resets, standard-type handling, auditing of extra tables
	/// and tag rules.
	/// </summary>
	public class PnIdProject : Project
	{
        /// <summary>
        /// Caches for values read from GeneralSettings; null means not read yet or cleared by
        /// ResetCachedValues, so the matching getter goes back to the XML.
        /// </summary>
        private bool? m_nbGapLoop = null;
        private double? m_ndblGapWidth = null;
        private double? m_ndblStandOffDistance = null;

        /// <summary>
        /// Table, column and registry names used to resolve tag columns and nozzle owners; every
        /// tag column named here is Tag.
        /// </summary>
        internal static string SIGNALLINEGROUPTABLE = "SignalLineGroup";
        internal static string PIPELINESTABLE = "PipeLines";
        private static string TAGREGISTRYNAME = "PnPTagRegistry";
        private static string EQUIPMENTTAGCOLUMN = "Tag";

        private static string NOZZLESTABLE = "Nozzles";
        private static string NOZZLESTAGCOLUMN = "Tag";

        private static string HANDVALVESTABLE = "HandValves";
        private static string HANDVALVESTAGCOLUMN = "Tag";

        private static string INSTRUMENTATIONTABLE = "Instrumentation";
        private static string INSTRUMENTATIONTAGCOLUMN = "Tag";

        internal static string PIPELINEGROUPTABLE = "PipeLineGroup";
        private static string PIPELINEGROUPTAGCOLUMN = "Tag";

        /// <summary>
        /// Relationship used by TagRegistryEventHandler: a nozzle row plays the Owned role and the
        /// asset that holds it plays the Owner role.
        /// </summary>
        private static string ASSERTOWNERSHIPRELNAME = "AssetOwnership";
        private static string ASSERTOWNERSHIPOWNEDROLE = "Owned";
        private static string ASSERTOWNERSHIPOWNERROLE = "Owner";

		/// <summary>
		/// Constructor
		/// </summary>
		public PnIdProject() : base()
		{
		}

        /// <summary>
        /// Migrates this project to the current version
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public bool MigrateToCurrentVersion(out string errMsg)
        {
            // errMsg stays null on every path except the outer catch, so a false return with a
            // null errMsg means a step reported failure rather than threw.
            errMsg = null;
            try
            {
                /// read the new dictionary
                AcadApplication acadApp = (AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                // The AutoCAD install folder supplies the schema, the standard-specific dictionary
                // and the template projects that migration copies from.
                string dictionaryPath = acadApp.Path;
                string newDictionaryXsdFile = Path.Combine(dictionaryPath, "ProcessPower.xsd");
                // ProcessPower.xml stays in use for ePIP_Imperial and for any standard not matched
                // by the branches below.
                string newDictionaryXmlFile = dictionaryPath + "\\ProcessPower.xml";
                if (ProjectStandardType == ProjectStandardType.eISA_Imperial)
                {
                    newDictionaryXmlFile = dictionaryPath + "\\ISA_ProcessPower.xml";
                }
                else if (ProjectStandardType == ProjectStandardType.eISO_Metric)
                {
                    newDictionaryXmlFile = dictionaryPath + "\\ISO_ProcessPower.xml";
                }
                else if (ProjectStandardType == ProjectStandardType.ePIP_Metric)
                {
                    newDictionaryXmlFile = dictionaryPath + "\\PIP_Metric_ProcessPower.xml";
                }
                else if (ProjectStandardType == ProjectStandardType.eDIN_Metric)
                {
                    newDictionaryXmlFile = dictionaryPath + "\\DIN_ProcessPower.xml";
                }
                else if (ProjectStandardType == ProjectStandardType.eJIS_Metric)
                {
                    newDictionaryXmlFile = dictionaryPath + "\\JIS_ProcessPower.xml";
                }
                // The converter works on this project's own cache database; a false result stops
                // migration before the project file, reports or rules are touched.
                PnPDatabase newCacheDb = DataLinksManager.GetPnPDatabase();


                // compare the old and new dictionaries and modify adding new stuff
                if (!Autodesk.ProcessPower.SchemaConverter.PnIdSchemaConverter.CreateCacheSchema(newDictionaryXsdFile, newDictionaryXmlFile, newCacheDb, false))
                {
                    return false;
                }

                /// use the dictionary to create a temporary project
                string strPrjFilePath        = null;
                // Picks the template project for the standard; eUnknown and any unlisted value
                // fall back to the PIP Imperial template.
                switch(ProjectStandardType)
			    {
				    case ProjectStandardType.ePIP_Imperial:
					    strPrjFilePath        = PnIdProjectTemplateHelper.PIP_Imperial;
					    break;
				    case ProjectStandardType.eISO_Metric:
					    strPrjFilePath        = PnIdProjectTemplateHelper.ISO_Metric;
					    break;
                    case ProjectStandardType.eISA_Imperial:
                        strPrjFilePath        = PnIdProjectTemplateHelper.ISA_Imperial;
                        break;
                    case ProjectStandardType.ePIP_Metric:
                        strPrjFilePath        = PnIdProjectTemplateHelper.PIP_Metric; 
                        break;
                    case ProjectStandardType.eDIN_Metric:
                        strPrjFilePath        = PnIdProjectTemplateHelper.DIN_Metric;
                        break;
                    case ProjectStandardType.eJIS_Metric:
                        strPrjFilePath        = PnIdProjectTemplateHelper.JIS_Metric;
                        break;
                    default:
				        strPrjFilePath        = PnIdProjectTemplateHelper.PIP_Imperial;
				        break;
			    }

                strPrjFilePath            = Path.Combine(dictionaryPath, strPrjFilePath);
                // The template is loaded as a whole plant project and only its PnId part is used;
                // if that part is not loaded, migration returns false.
                PlantProject tempPrj = PlantProject.LoadProject(strPrjFilePath);
                Project tmpProj = tempPrj.ProjectParts["PnId"];
                if (!tmpProj.Isloaded())
                {
                    return false;
                }

                /// copy all metadata to the previous cache
                CreateProjectMetadataInDataCache();

                /// copy the settings properties
                CopyProperties(tmpProj);
                // Called first with the template part and then with this project, and both calls
                // run before AcceptChanges commits the data-cache changes.
                CopyProperties(this);

                /// save the modification
                DataLinksManager.AcceptChanges();

                /// replace the old project xml by the new for this PnIdProject
                string strProjName = ProjectName;
                // Name, description and standard are captured before SetVersion and written back
                // after it, so they keep their pre-migration values whatever SetVersion does to
                // the project XML.
                string strProjDesc = ProjectDescription;
                ProjectStandardType projType = this.ProjectStandardType;
                SetVersion(Autodesk.ProcessPower.ProjectManager.Migration.PnPProjectMigrationHelper.VERSION_CURRENT);
                ProjectName = strProjName;
                ProjectDescription = strProjDesc;
                this.ProjectStandardType = projType;

                /// update the report files
                string strDistReportDir = ReportQueriesDirectory;
                // Each template report is copied into this project's report folder, overwriting
                // any file of the same name, then registered again with the template's system
                // flag.
                StringCollection repNames = tmpProj.GetReportNames();
                foreach (string repName in repNames)
                {
                    string repFileN = tmpProj.GetReportFileName(repName);
                    if (string.IsNullOrEmpty(repFileN))
                    {
                        // A template report with no file name is only erased from this project,
                        // and the loop moves on to the next name.
                        EraseReport(repName);
                        continue;
                    }

                    // The destination keeps the template's file name under this project's
                    // ReportQueriesDirectory; for example, a report file A.xml is copied to
                    // ReportQueriesDirectory\A.xml.
                    string dest = strDistReportDir + "\\" + repFileN;
                    string src = tmpProj.GetReportResolvedPathName(repName);

                    try
                    {
                        // If the copy throws, EraseReport and AddReport are skipped, so that
                        // report keeps its old registration; the error is swallowed.
                        File.Copy(src, dest, true);
                        EraseReport(repName);
                        AddReport(repName, dest, tmpProj.IsReportSystem(repName));
                    }
                    catch (System.Exception) { }
                }
                
                /// reset column order and history status
                CreateHistoryStatus();

                // This project's rules are replaced by the objects returned from each template
                // rule's Clone.
                Rules.Clear();
                foreach(PnPRule r in tmpProj.Rules)
                {
                    Rules.Add((PnPRule)r.Clone());
                }

                // Column order is reloaded after rules and history status are reset, and all of it
                // is written by one Save; a failed Save returns false and leaves the old palette
                // files in place.
                LoadDefaultColumnOrder();

                /// save everything
                if (!Save())
                {
                    return false;
                }

                // Cleanup the old substitution palette and image directory
                try
                {
                    // The old SubstitutionPalettes.xml and Images folder are removed only after
                    // the migrated project has been saved; errors here are ignored and do not
                    // change the true result.
                    string oldImgDir = ProjectDirectory + "\\SubstitutionPalettes.xml";
                    if (File.Exists(oldImgDir))
                    {
                        File.Delete(oldImgDir);
                    }
                            
                    oldImgDir = ProjectDirectory + "\\Images";
                    if (Directory.Exists(oldImgDir))
                    {
                        Directory.Delete(oldImgDir, true);
                    }
                }
                catch (System.Exception) { }
            }
            catch (System.Exception e)
            {
                // Any exception in the steps above ends migration with its message in errMsg;
                // changes already committed by AcceptChanges and files already copied are not
                // undone here.
                errMsg = e.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Convenience overload: builds a Jet engine link whose Data Source is ProcessPower.dcf in
        /// the project root (a root Proj gives Proj\ProcessPower.dcf) and delegates to the overload
        /// that takes a link.
        /// </summary>
        public static PnIdProject CreateProject(
            string sProjName,		      // name of project
			string sProjDesc,		      // description of project
			string sProjDir,		      // root directory
			string sDrawingDir,		      // legacy	drawing directory
			PnIdProject tmpProj)
        {
            string sDataCacheFile = Path.Combine(sProjDir, "ProcessPower.dcf");
            PnPDatabaseLink dbLink = new PnPDatabaseLink();
            dbLink.DatabaseEngine = PnPDatabase.JetEngineClass;
            dbLink.Add("Data Source", sDataCacheFile);
            return CreateProject(sProjName, sProjDesc, sProjDir, sDrawingDir, dbLink, tmpProj);
        }
        /// <summary>
        /// Creates a new project in sProjDir from the template tmpProj. It copies the template's
        /// files, initializes a new PnIdProject from the copied XML, points it at the copies, then
        /// saves. Returns null when initialization or Save fails; other exceptions reach the
        /// caller.
        /// </summary>
        public static PnIdProject CreateProject(
            string sProjName,		      // name of project
			string sProjDesc,		      // description of project
			string sProjDir,		      // root directory
			string sDrawingDir,		      // legacy	drawing directory
			PnPDatabaseLink sCacheDatabase,
			PnIdProject tmpProj)
        {
            // store the info of the template
            string sSchemaFile = tmpProj.ClassSchemaFile;
            string sSymbolStyleFile = tmpProj.SymbolAndStyleCacheFile;
            string sProjXmlFile = tmpProj.ProjectXmlFile;

            // This path is recorded as DataCacheFile, while the cache link handed to
            // CreateCommonProject is the separate sCacheDatabase argument.
            string sDataCacheFile = Path.Combine(sProjDir, "ProcessPower.dcf");
            string subPaletteFile = tmpProj.SubstitutionPalettesFile;
            try
            {
                /// first copy to the new directory the files
                /// if already exists then delete it
                if (File.Exists(sDataCacheFile))
                {
                    // An existing data cache file in the target folder is deleted before anything
                    // is copied.
                    File.Delete(sDataCacheFile);
                }

                /// Copy project 3.9 and 
                string sFilename = Path.GetFileName(sProjXmlFile);
                string sDestFile = Path.Combine(sProjDir, sFilename);
                File.Copy(sProjXmlFile, sDestFile, true);
                // Initialization below is given the copied XML in the new folder, not the
                // template's own file.
                string sProjFile = sDestFile;	/// This normally is from template

                sFilename = "ProcessPower.dcfx";
                sDestFile = Path.Combine(sProjDir, sFilename);
                // The schema copy is always named ProcessPower.dcfx, and the symbol-style copy
                // projSymbolStyle.dwg, whatever the template's files are called.
                File.Copy(sSchemaFile, sDestFile, true);
                sSchemaFile = sDestFile;	/// Schema file for the new project

                sFilename = "projSymbolStyle.dwg";
                sDestFile = Path.Combine(sProjDir, sFilename);
                File.Copy(sSymbolStyleFile, sDestFile, true);
                sSymbolStyleFile = sDestFile;	/// Symbol and Style cache file for the new project

                /// Create a Base Project
                PnIdProject bproj = new PnIdProject();
                // Initialization failure, whether it returns false or throws, returns null, and
                // the files already copied stay in sProjDir.
                try
                {
                    if (!bproj.InitializeNewContent(sProjFile))
                    {
                        return null;
                    }
                }
                catch (System.Exception)
                {
                    return null;
                }

                // Paths are set after initialization so they point at the copies in the new
                // folder; the tool palette directory is taken from the template rather than
                // copied.
                bproj.ProjectDirectory = sProjDir;
                bproj.ClassSchemaFile = sSchemaFile;
                bproj.SymbolAndStyleCacheFile = sSymbolStyleFile;
                bproj.ProjectDwgDirectory = sDrawingDir;
                bproj.ToolPaletteDirectory = tmpProj.ToolPaletteDirectory;
                bproj.DataCacheFile = sDataCacheFile;

                /// Complete the project creation
                CreateCommonProject(sProjDir, bproj, sCacheDatabase, tmpProj);

                // Name, description and standard are assigned after CreateCommonProject and before
                // Save, so the saved project carries these values.
                bproj.ProjectName = sProjName;
                bproj.ProjectDescription = sProjDesc;
                bproj.ProjectStandardType = tmpProj.ProjectStandardType;

                // Copy the substitution palette file if it is defined
                if (File.Exists(subPaletteFile))
                {
                    // Runs only when the template's palette file exists; it is copied as
                    // SubstitutionPalettes.xml, the name migration later deletes. Any failure in
                    // this block is ignored and creation continues.
                    try
                    {
                        string destSubPale = Path.Combine(bproj.ProjectDirectory, "SubstitutionPalettes.xml");
                        File.Copy(subPaletteFile, destSubPale, true);

                        // copy the images
                        string imgDir = Path.Combine(tmpProj.ProjectDirectory, "Images");
                        if (Directory.Exists(imgDir))
                        {
                            string dstDir = Path.Combine(bproj.ProjectDirectory, "Images");
                            if (!Directory.Exists(dstDir))
                            {
                                Directory.CreateDirectory(dstDir);
                            }

                            DirectoryInfo srcDI = new DirectoryInfo(imgDir);
                            DirectoryInfo dstDI = new DirectoryInfo(dstDir);
                            // Only files directly under Images are copied, not subfolders, and
                            // files with the same name in the destination are overwritten.
                            FileInfo[] files = srcDI.GetFiles();     // image files
                            foreach (FileInfo fi in files)
                            {
                                fi.CopyTo(Path.Combine(dstDI.ToString(), fi.Name), true);
                            }
                        }
                    }
                    catch (System.Exception) { }
                }

                /// Still need to load default column order
                bproj.LoadDefaultColumnOrder();

                /// Save it
                if (bproj.Save())
                {
                    return bproj;
                }
            }
            catch (System.Exception se)
            {
                // Exceptions from the outer block propagate to the caller instead of turning into
                // a null result.
                throw se;
            }

            // Reached only when Save returns false.
            return null;
        }

        /// <summary>
        /// Clears all three cached GeneralSettings values so the next getter call re-reads the
        /// project XML.
        /// </summary>
        private void ResetCachedValues()
        {
            m_nbGapLoop = null;
            m_ndblGapWidth = null;
            m_ndblStandOffDistance = null;
        }

        /// <summary>
        /// Reads the gap attribute of GeneralSettings, where only a case-insensitive true gives
        /// true. The parsed value is cached, but a missing element or attribute returns false
        /// without caching, so later calls look again; an unloaded project also gives false.
        /// </summary>
        public bool GapLoop()
        {
            if (!Isloaded())
            {
                return false;
            }

            bool bGap = false;
            if (m_nbGapLoop != null)
            {
                bGap = m_nbGapLoop.Value;
            }
            else
            {
                XmlElement docElem = this.DocumentElement;
                XmlNode parent = docElem.SelectSingleNode("//GeneralSettings");
                if (parent == null)
                {
                    return false;
                }

                XmlNode node = parent.Attributes.GetNamedItem("gap");
                if (node == null)
                {
                    return false;
                }
                string sValue = node.Value;
                if (sValue.ToLower().CompareTo("true") == 0)
                {
                    bGap = true;
                }
                else
                {
                    bGap = false;
                }

                m_nbGapLoop = bGap;
            }

            return bGap;
        }

        /// <summary>
        /// Returns the cached value if there is one, otherwise gapWidth from GeneralSettings. Text
        /// that does not parse yields 0 and that 0 is cached, while a missing attribute yields 0
        /// without caching.
        /// </summary>
        public double GapWidth
        {
            get
            {
                if (!Isloaded())
                {
                    return 0.0;
                }

                double dblWidth = 0.0;
                if (m_ndblGapWidth != null)
                {
                    dblWidth = m_ndblGapWidth.Value;
                }
                else
                {
                    XmlElement docElem = this.DocumentElement;
                    XmlNode parent = docElem.SelectSingleNode("//GeneralSettings");
                    if (parent == null)
                    {
                        return 0.0;
                    }

                    XmlNode node = parent.Attributes.GetNamedItem("gapWidth");
                    if (node != null)
                    {
                        string sValue = node.Value;
                        Double.TryParse(sValue, out dblWidth);
                        m_ndblGapWidth = dblWidth;
                    }
                }

                return dblWidth;
            }
            set
            {
                // The cache is updated even when the project is not loaded, but the XML is written
                // only when loaded, creating GeneralSettings under the document element if it is
                // absent.
                m_ndblGapWidth = value;

                if (Isloaded())
                {
                    XmlElement docElem = this.DocumentElement;
                    XmlElement parent = (XmlElement)docElem.SelectSingleNode("//GeneralSettings");
                    if (parent == null)
                    {
                        parent = CreateElement("GeneralSettings");
                        docElem.AppendChild(parent);
                    }

                    if (parent != null)
                    {
                        // Written with ToString and read back with Double.TryParse; both use the
                        // current culture.
                        parent.SetAttribute("gapWidth", value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Never cached: each get reads gapSymbolName from the XML and returns empty when the
        /// project is not loaded or the element or attribute is absent.
        /// </summary>
        public string GapSymbolName
        {
            get
            {
                string sGapSymbolName = string.Empty;
                if (!Isloaded())
                {
                    return sGapSymbolName;
                }

                XmlElement docElem = this.DocumentElement;
                XmlNode parent = docElem.SelectSingleNode("//GeneralSettings");
                if (parent == null)
                {
                    return sGapSymbolName;
                }

                XmlNode node = parent.Attributes.GetNamedItem("gapSymbolName");
                if (node != null)
                {
                    sGapSymbolName = node.Value;
                }

                return sGapSymbolName;
            }
            set
            {
                if (Isloaded())
                {
                    XmlElement docElem = this.DocumentElement;
                    XmlElement parent = (XmlElement)docElem.SelectSingleNode("//GeneralSettings");
                    if (parent == null)
                    {
                        parent = CreateElement("GeneralSettings");
                        docElem.AppendChild(parent);
                    }

                    if (parent != null)
                    {
                        // Requires a non-null value when the project is loaded, since ToString is
                        // called on it.
                        parent.SetAttribute("gapSymbolName", value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Same caching and write rules as GapWidth, using the standoffDistance attribute and its
        /// own cache field.
        /// </summary>
        public double StandOffDistance
        {
            get
            {
                if (!Isloaded())
                {
                    return 0.0;
                }

                double dblDistance = 0.0;
                if (m_ndblStandOffDistance != null)
                {
                    dblDistance = m_ndblStandOffDistance.Value;
                }
                else
                {
                    XmlElement docElem = this.DocumentElement;
                    XmlNode parent = docElem.SelectSingleNode("//GeneralSettings");
                    if (parent == null)
                    {
                        return 0.0;
                    }

                    XmlNode node = parent.Attributes.GetNamedItem("standoffDistance");
                    if (node != null)
                    {
                        string sValue = node.Value;
                        Double.TryParse(sValue, out dblDistance);
                        m_ndblStandOffDistance = dblDistance;
                    }
                }

                return dblDistance;
            }
            set
            {
                m_ndblStandOffDistance = value;

                if (Isloaded())
                {
                    XmlElement docElem = this.DocumentElement;
                    XmlElement parent = (XmlElement)docElem.SelectSingleNode("//GeneralSettings");
                    if (parent == null)
                    {
                        parent = CreateElement("GeneralSettings");
                        docElem.AppendChild(parent);
                    }

                    if (parent != null)
                    {
                        parent.SetAttribute("standoffDistance", value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Per-user flag stored as text in the registry profile rather than in the project. A
        /// missing value reads as 0 and a missing key gives null; both, and any non-integer text,
        /// return false.
        /// </summary>
        public static bool MaintainInlineConnection
        {
            get
            {
                try
                {
                    string strtextInllineDistancceDimensionValue = (string)Win32.Registry.GetValue(
                        Project.sRegUserFixedProfile,
                        "MaintainInlineConnection",
                        "0");
                    int iValue = 0;
                    if (!string.IsNullOrEmpty(strtextInllineDistancceDimensionValue) && Int32.TryParse(strtextInllineDistancceDimensionValue, out iValue))
                    {
                        if (iValue == 0)
                        {
                            //No Inline Connection
                            return false;
                        }
                        else
                        {
                            // Any non-zero integer, such as a stored 5, is rewritten as 1 before
                            // true is returned.
                            if (iValue != 0)
                            {
                                Win32.Registry.SetValue(
                                    Project.sRegUserFixedProfile,
                                    "MaintainInlineConnection",
                                    "1");
                            }
                        }
                        //Inline Connection
                        return true;
                    }
                }
                catch
                {
                }

                // Reached on text that is not an integer, and when the registry read or the string
                // cast throws, for example on a value stored as a DWORD.
                return false;
            }
            set
            {
                // Writes 1 or 0 as text; registry errors are not caught here and reach the caller.
                if (value)
                {
                    Win32.Registry.SetValue(
                       Project.sRegUserFixedProfile,
                       "MaintainInlineConnection",
                       "1");
                }
                else
                {
                    Win32.Registry.SetValue(
                       Project.sRegUserFixedProfile,
                       "MaintainInlineConnection",
                       "0");
                }
            }
        }

        /// <summary>
        /// Class names are saved in the registry hive, based on the registry profile, of the user
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public static string GetLastUsedClassName(ClassType type)
        {
            // Maps the class type to a registry value name. Line and classification types default
            // to Primary when the value is absent, and the other supported types default to empty.
            string regKey = string.Empty;
            string defValIsAsset = string.Empty;
            if (type == ClassType.eLine)
            {
                regKey = "LineLastUsedClassName";
                defValIsAsset = "Primary";
            }
            else if (type == ClassType.eAsset)
            {
                regKey = "AssetLastUsedClassName";
            }
            else if (type == ClassType.eClassification)
            {
                regKey = "ClassificationLastUsedClassName";
                defValIsAsset = "Primary";
            }
            else if (type == ClassType.eHandValve)
            {
                regKey = "HandValveLastUsedClassName";
            }
            else if (type == ClassType.eActuator)
            {
                regKey = "ActuatorLastUsedClassName";
            }
            else
            {
                // Unsupported types return empty without touching the registry.
                return string.Empty;
            }

            try
            {
                string sLastUsedClass = (string)Win32.Registry.GetValue(
                    Project.sRegUserFixedProfile,
                    regKey,
                    defValIsAsset);
                // GetValue returns null when the profile key itself is missing, so callers can
                // receive null as well as a name.
                return sLastUsedClass;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Class names are saved in the registry hive, based on the registry profile, of
        /// the user
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public static bool SetLastUsedClassName(ClassType type, string sClassName)
        {
            // Uses the same type-to-name mapping as GetLastUsedClassName; the two must stay in
            // step or a saved name will not be found.
            string regKey = string.Empty;

            if (type == ClassType.eLine)
            {
                regKey = "LineLastUsedClassName";
            }
            else if (type == ClassType.eAsset)
            {
                regKey = "AssetLastUsedClassName";
            }
            else if (type == ClassType.eClassification)
            {
                regKey = "ClassificationLastUsedClassName";
            }
            else if (type == ClassType.eHandValve)
            {
                regKey = "HandValveLastUsedClassName";
            }
            else if (type == ClassType.eActuator)
            {
                regKey = "ActuatorLastUsedClassName";
            }
            else
            {
                // Returns false for unsupported types and for any registry write failure, and true
                // once the value is written.
                return false;
            }

            try
            {
                Win32.Registry.SetValue(
                    Project.sRegUserFixedProfile,
                    regKey,
                    sClassName);
                return true;
            }
            catch
            {
            }
            return false;
        }

        public override ProjectStandardType ProjectStandardType
        {
            get
            {
                // Returns eUnknown when not loaded; otherwise the stored text is parsed
                // case-insensitively, and empty or unrecognised text also gives eUnknown.
                if (!Isloaded())
                {
                    return ProjectStandardType.eUnknown;
                }

                string sValue = string.Empty;

                ProjectProperty catProName = new ProjectProperty (GENERALCATEGORY, PROJECTSTANDARDCOLUMN);
                sValue = GetProjectPropertyValue(catProName);

                return GetStandardTypeEnumFromString(sValue);
            }
            set
            {
                // Writes only when loaded and the value is one of the six supported standards;
                // eUnknown and other values are ignored without error.
                if (Isloaded() && ValidateStandardType(value))
                {
                    string sType = GetStandardTypeStringFromEnum(value);

                    ProjectProperty catProName = new ProjectProperty(GENERALCATEGORY, PROJECTSTANDARDCOLUMN);
                    SetProjectPropertyValue(catProName, sType);
                }
            }
        }

        protected override bool LoadContent (bool bFullload)
        {
            // LoadContent, DiscardChanges and Save each clear the cache before delegating, so
            // cached gap settings are re-read after a reload, a discard or a save.
            ResetCachedValues();

            return base.LoadContent (bFullload);
        }

        public override void DiscardChanges()
        {
            ResetCachedValues();

            base.DiscardChanges ();
        }

        public override bool Save()
        {
            ResetCachedValues ();

            return base.Save ();
        }

        public override string GetFingerprintGuid (string sFile, string sTitle, ref bool bSameFileAlreadyExists)
        {
            // Passes PnId as the part name to the base helper.
            return GetFingerprintGuid (sFile, sTitle, "PnId", ref bSameFileAlreadyExists);
        }

        protected override CompressAuditError AuditAcquisition ()
        {
            // Tables whose acquisition-mode column is audited, only after the base audit succeeds.
            string [] sTables = new string[] {
                "EngineeringItems",
                "NonEngineeringItems",
                "PipeLineGroup",
                "SignalLineGroup" };

            // The base audit runs first; any result other than eOk is returned at once and the
            // column audit is skipped.
            CompressAuditError err = base.AuditAcquisition();
            if (err != CompressAuditError.eOk)
            {
                return err;
            }

            return AuditAcquisitionModeColumn (sTables);
        }

        public override bool SupportRevisionClouds { get { return true; } }

        /// <summary>
        /// Case-insensitive match of the stored text against the enum member names, so eiso_metric
        /// gives eISO_Metric; null, empty or other text gives eUnknown.
        /// </summary>
        private static ProjectStandardType GetStandardTypeEnumFromString(string sType)
        {
            ProjectStandardType type = ProjectStandardType.eUnknown;
            if (string.IsNullOrEmpty (sType))
            {
                return type;
            }

            if (string.Compare (sType, "ePIP_Imperial", true) == 0)
            {
                type = ProjectStandardType.ePIP_Imperial;
            }
            else if (string.Compare (sType, "eISA_Imperial", true) == 0)
            {
                type = ProjectStandardType.eISA_Imperial;
            }
            else if (string.Compare (sType, "eISO_Metric", true) == 0)
            {
                type = ProjectStandardType.eISO_Metric;
            }
            else if (string.Compare (sType, "eDIN_Metric", true) == 0)
            {
                type = ProjectStandardType.eDIN_Metric;
            }
            else if (string.Compare (sType, "ePIP_Metric", true) == 0)
            {
                type = ProjectStandardType.ePIP_Metric;
            }
            else if (string.Compare (sType, "eJIS_Metric", true) == 0)
            {
                type =  ProjectStandardType.eJIS_Metric;
            }
            return type;
        }

        /// <summary>
        /// Inverse of GetStandardTypeEnumFromString for the six supported standards; any other
        /// value gives empty text, which parses back to eUnknown.
        /// </summary>
        private static string GetStandardTypeStringFromEnum(ProjectStandardType type)
        {
            if (type == ProjectStandardType.ePIP_Imperial)
            {
                return "ePIP_Imperial";
            }
            else if (type == ProjectStandardType.eISA_Imperial)
            {
                return "eISA_Imperial";
            }
            else if (type == ProjectStandardType.eISO_Metric)
            {
                return "eISO_Metric";
            }
            else if (type == ProjectStandardType.eDIN_Metric)
            {
                return "eDIN_Metric";
            }
            else if (type == ProjectStandardType.ePIP_Metric)
            {
                return "ePIP_Metric";
            }
            else if (type == ProjectStandardType.eJIS_Metric)
            {
                return "eJIS_Metric";
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts exactly the six standards that have a text form, so the property setter never
        /// stores the empty text from GetStandardTypeStringFromEnum.
        /// </summary>
        private static bool ValidateStandardType(ProjectStandardType type)
        {
            // We need to check project type is supported by this particular LOB; check validity
            if (type != ProjectStandardType.ePIP_Imperial
                && type != ProjectStandardType.eISA_Imperial
                && type != ProjectStandardType.eISO_Metric
                && type != ProjectStandardType.eDIN_Metric
                && type != ProjectStandardType.ePIP_Metric
                && type != ProjectStandardType.eJIS_Metric)
            {
                return false;
            }
            
            return true;
        }
        public override string GetTagRegistryName(string tabname, string colname)
        {
            // The same registry name is returned for every table and column.
            return TAGREGISTRYNAME;
        }

        public override string TagColumnNameForTable(string tabname)
        {
            // Tests table kinds in order: PnPTagRegistry, nozzles, hand valves, instrumentation,
            // then pipeline groups, and the first IsKindOf match wins. Returns empty when there is
            // no data links manager, the table is absent or no kind matches.
            if (this.DataLinksManager == null)
            {
                return string.Empty;
            }

            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains(tabname))
            {
                return string.Empty;
            }
            PnPTable table = db.Tables[tabname];
            if (table.IsKindOf(TAGREGISTRYNAME))
            {
                return EQUIPMENTTAGCOLUMN;
            }
            else if (table.IsKindOf(NOZZLESTABLE))
            {
                return NOZZLESTAGCOLUMN;
            }
            else if (table.IsKindOf(HANDVALVESTABLE))
            {
                return HANDVALVESTAGCOLUMN;
            }
            else if (table.IsKindOf(INSTRUMENTATIONTABLE))
            {
                return INSTRUMENTATIONTAGCOLUMN;
            }
            else if (table.IsKindOf(PIPELINEGROUPTABLE))
            {
                return PIPELINEGROUPTAGCOLUMN;
            }
            return string.Empty;
        }

        protected override void TagRegistryEventHandler(object sender, TagRegistryEventArgs e)
        {
            // Only GetTagValue requests are handled; every other action returns without touching
            // the event.
            if (e.Action != TagRegistryAction.GetTagValue)
            {
                // It is not the event we are interested in
                return;
            }

            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();

            // Casting to object makes this a plain reference null test that ignores any overloaded
            // == on PnPDatabase; a table missing from this database means the request belongs to
            // another project.
            if ((object)db == null || !db.Tables.Contains(e.TableName))
            {
                // The database for this project does not exists in this request is for another project
                return;
            }
            // The table is fetched only after Contains succeeds. The test below limits changes to
            // the PnPTagRegistry registry, a nozzle-kind table, the Tag column and a non-empty tag
            // value, comparing names case-insensitively.
            PnPTable table = db.Tables[e.TableName];

            // Only handles the Nozzle tag registry
            if (string.Compare(e.TagRegistryName, TAGREGISTRYNAME, true) == 0 &&
               table.IsKindOf(NOZZLESTABLE) &&
               string.Compare(e.ColumnName, NOZZLESTAGCOLUMN, true) == 0 &&
               !string.IsNullOrEmpty(e.TagValue))
            {
                // If the Nozzle is connected to an unit the tag will be added with the unit node
                PnPRowIdArray rowIds = m_dataLinkManager.GetRelatedRowIds(
                    ASSERTOWNERSHIPRELNAME,
                    ASSERTOWNERSHIPOWNEDROLE,
                    e.RowId,
                    ASSERTOWNERSHIPOWNERROLE);
                // Owners are found with the nozzle row in the Owned role. When there is at least
                // one, the first owner's row id and the nozzle's own value build the candidate
                // tag; otherwise the event is left unchanged.
                if (rowIds.Count > 0)
                {
                    string sTagValue = PnPCommonMgdHelper.BuildNozzleTag(e.TagValue, rowIds.First.Value);
                    e.CandidateTagValue = sTagValue;
                }
            }
        }
	}
}
