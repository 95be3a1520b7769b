using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Xml;
using System.IO;
using System.IO.Packaging;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.Common;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ProjectManager.Migration;

using System.Collections.Generic;
using Autodesk.ProcessPower.SchemaConverter;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// base project class from which all project types are derived
    /// </summary>
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// While this is true, assertLatestXmlState never reloads from disk, even if the XML file
        /// has changed.
        /// </summary>
        private bool m_bSuppressTimestampChecks = false;

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool SuppressTimestampChecks
        {
            get
            {
                return m_bSuppressTimestampChecks;
            }
            set
            {
                m_bSuppressTimestampChecks = value;
            }
        }
        protected bool assertLatestXmlState()
        {
            bool success = true;
            // This does nothing and returns true when checks are suppressed or the project is not
            // loaded. Otherwise it reloads whenever the file time differs from the stored
            // timestamp, in either direction.
            if (!m_bSuppressTimestampChecks && Isloaded())
            {
                DateTime xmlModifiedTime = File.GetLastWriteTime(m_strProjectXML);
                if (xmlModifiedTime != m_timeStamp)
                {
                    success = LoadContent(false);

                    if (success)
                    {

                        // Tables are refreshed only after a successful reload. A failed reload
                        // returns false and leaves them as they were.
                        this.RefreshProjectTables();
                    }
                }
            }
            return success;
        }

        private DateTime m_timeStamp = new DateTime();
        private int m_prjId = -1;
        private string m_strProjectXML;
        private string m_auditDrawingName = string.Empty;
        private string m_auditTagRegistry = string.Empty;
        private DateTime m_CurrentDwgTime = new DateTime();
        private bool m_bLoaded;
        private bool m_bReadOnly;
        private bool m_bSchemaOrPssReadOnly;
        private CustomContext m_ctx;
        private string m_projName;
        private string m_projDescription;
        private string m_toolPaletteGroupNameForPnid;
        private string m_toolPaletteGroupNameForPiping;
        private string m_substPalettesFile;
        PnPDataGridColumnPersist m_projectDefaultColumnOrder = null;
        PnPImportExportMapCollection m_importExportMaps = null;
        protected Autodesk.ProcessPower.DataLinks.DataLinksManager m_dataLinkManager = null;
        private PlantProject m_OwnerPlantProject;
        private int m_auditRowCount;
        private PnPProjectAuditionEventHandler s_auditEventHandler;
        private Database m_SymbolAndStyleDwg;

        internal static PnPDatabase GetPnPDatabaseFromDcfx(string dcfxPath)
        {
            PnPDatabase db = null;
            using (Package package = Package.Open(dcfxPath, FileMode.Open, FileAccess.Read))
            {
                PackagePart part = null;
                Uri targetUri = null;
                // The data part is found through the fixed relationship ID, not by its part name.
                // It is used only when the relationship type also matches. Otherwise the method
                // returns null.
                PackageRelationship rel = package.GetRelationship(DataCacheRelationshipID);
                if (rel != null && string.Compare(rel.RelationshipType, DataCacheRelationshipType) == 0)
                {
                    Uri sourceUri = rel.TargetUri;
                    // The relationship target is resolved against the package root to get an
                    // absolute part URI for GetPart.
                    targetUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
                    part = package.GetPart(targetUri);
                    db = PnPDatabase.Open(dcfxPath, part.GetStream());
                }
            }
            return db;
        }
        private void InitializeDataLinksManagerFromDcfx(string dcf)
        {
            using (Package package = Package.Open(dcf, FileMode.Open, FileAccess.Read))
            {
                PackagePart part = null;
                Uri targetUri = null;
                PackageRelationship rel = package.GetRelationship(DataCacheRelationshipID);
                if (rel != null && string.Compare(rel.RelationshipType, DataCacheRelationshipType) == 0)
                {
                    Uri sourceUri = rel.TargetUri;
                    targetUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
                    part = package.GetPart(targetUri);
                    m_dataLinkManager = Autodesk.ProcessPower.DataLinks.DataLinksManager.GetManager(dcf, part.GetStream());
                }
            }
        }
        
        internal static void CreateDcfx(string dcf, PnPDatabase db, bool bMetadataOnly)
        {
            // In metadata-only mode just these tables are written. Any of them missing from the
            // database is skipped by AppendTableRowIds rather than raising an error.
            string[] metadatatables = new string[] { PROJECTTABLE, PROJECTCATEGORIESTABLE,
                                            DRAWINGCATEGORIESTABLE, PICKLISTTABLE, PICKLISTVALUESTABLE, TAGREGISTRIES, TAGENLISTEDCOLUMNS };

            PnPRowIdArray rowIds = new PnPRowIdArray();
            if (!bMetadataOnly)
            {
                AppendTableRowIds(PnPDatabase.PnPBase, db, rowIds);
            }
            else
            {
                foreach (string tab in metadatatables)
                {
                    AppendTableRowIds(tab, db, rowIds);
                }
            }

            Uri uriCacheData = PackUriHelper.CreatePartUri(new Uri(@"content\data.xml", UriKind.Relative));
            // FileMode.Create overwrites an existing file. The relationship added below with
            // DataCacheRelationshipID is what GetPnPDatabaseFromDcfx and
            // InitializeDataLinksManagerFromDcfx look for.
            using (Package package = Package.Open(dcf, FileMode.Create))
            {
                PackagePart part = package.CreatePart(uriCacheData,
                   "text/xml", CompressionOption.Normal);

                using (MemoryStream dataset = new MemoryStream())
                {
                    db.WriteXml(rowIds, dataset);
                    // WriteXml leaves the stream at its end, so it must be rewound here or the
                    // copy would write an empty part.
                    dataset.Position = 0;
                    CopyStream(dataset, part.GetStream());
                }
                package.CreateRelationship(part.Uri, TargetMode.Internal, DataCacheRelationshipType, DataCacheRelationshipID);
            }
        }

        private static void AppendTableRowIds(string tabname, PnPDatabase db, PnPRowIdArray rids)
        {
            if (!db.Tables.Contains(tabname))
            {
                return;
            }

            PnPRow[] rows = db.Tables[tabname].Select();
            foreach (PnPRow r in rows)
            {
                rids.AddLast(r.RowId);
            }
        }

        private static void CopyStream(Stream source, Stream target)
        {
            // The buffer is 4096 bytes. Only bytesRead bytes are written each time, so short reads
            // are handled, and the loop stops when Read returns 0.
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        //Constructor Initialization
        protected Project()
        {
            RegisterCustomRule(typeof(PnPPropertyAcquisitionRule));
            
            m_strProjectXML = null;
            m_bLoaded = false;
            m_ctx = null;
            // A new project starts read-only and unloaded until content is loaded.
            m_bReadOnly = true;
            m_projectDefaultColumnOrder = null;
            m_picklists = null;
        }


        /// <summary>
        /// Determines if the project is in a loaded state.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if  the project is loaded
        ///     <c>false</c> if the project is NOT loaded
        /// </returns>
        public bool Isloaded()
        {
            // All three must hold: the loaded flag set, a root element present, and a non-empty
            // project file path.
            if (!this.m_bLoaded)
                return false;

            if (this.DocumentElement == null)
                return false;

            if (string.IsNullOrEmpty(this.m_strProjectXML))
                return false;

            return true;
        }

        /// <summary>
        /// Mode of operations with the database
        /// </summary>
        public Autodesk.ProcessPower.DataObjects.PnPDatabaseMode Mode
        {
            get
            {
                // With no data links manager or database, the getter reports Shared and the setter
                // silently does nothing.
                if (DataLinksManager != null)
                {
                    Autodesk.ProcessPower.DataObjects.PnPDatabase db = DataLinksManager.GetPnPDatabase();
                    if (db != null)
                    {
                        return db.Mode;
                    }
                }
                return Autodesk.ProcessPower.DataObjects.PnPDatabaseMode.Shared;
            }
            set
            {
                if (DataLinksManager != null)
                {
                    Autodesk.ProcessPower.DataObjects.PnPDatabase db = DataLinksManager.GetPnPDatabase();
                    if (db != null)
                    {
                        db.Mode = value;
                    }
                }
            }
        }
        /// <summary>
        /// A collection of import/export maps.
        /// </summary>
        public PnPImportExportMapCollection ImportExportMaps
        {
            get
            {
                return m_importExportMaps;
            }
            set
            {
                m_importExportMaps = value;
            }
        }

        /// <summary>
        /// Gets the project's default standard
        /// </summary>
        /// <value>ProjectStandardType</value>
        public virtual ProjectStandardType ProjectStandardType
        {
            // The base class always reports eUnknown and ignores assignment. Derived types
            // override it to supply a real standard.
            get { return ProjectStandardType.eUnknown; }

            set {}
        }

        #region CopyProject

        protected static void CreateCommonProject(string sProjDir,
                                                    Project resPrj, // For any project this must be a new project, for PnId Projects there are extra pre-requisites
                                                    PnPDatabaseLink sCacheDatabase,
                                                    Project tmpProj) // Project that is being copied
        {
            //Set the default values
            string sDataCache = resPrj.DataCacheFile;
            string sSchemaFile = resPrj.ClassSchemaFile;
            string sDataFile = resPrj.ClassDataFile;

            string sReportsDir = Path.Combine(sProjDir, "ReportTemplates");
            string sImportExportDir = Path.Combine(sProjDir, "ImportExportSettings");

            string stringTableSubDir = Path.Combine(sProjDir, "StringTables");
            // If the subfolder cannot be created, string tables fall back to the project directory
            // itself. The same fallback is used for the reports and import/export folders below.
            if (!Directory.Exists(stringTableSubDir))
            {
                // backup in case the project directory failed with an
                // exception, eg not enough privileges in root folder
                // as example
                try
                {
                    Directory.CreateDirectory(stringTableSubDir);
                }
                catch (System.Exception) // unable to create
                {
                    stringTableSubDir = sProjDir;
                }
            }
            string srcStringTableSubDir = Path.Combine(tmpProj.ProjectDirectory, "StringTables");
            if (Directory.Exists(srcStringTableSubDir))
            {
                // Only *.xml files are copied. A file already present in the target is kept, not
                // overwritten.
                string[] fileEntries = Directory.GetFiles(srcStringTableSubDir, "*.xml");
                string filename = string.Empty;
                string dstfilename = string.Empty;
                foreach (string src in fileEntries)
                {
                    // Only support xml files for now
                    filename = Path.GetFileName(src);
                    dstfilename = Path.Combine(stringTableSubDir, filename);
                    if (!File.Exists(dstfilename))
                    {
                        File.Copy(src, dstfilename);
                    }
                }
            }


            //Create the reports directory if it does not exist
            if (!Directory.Exists(sReportsDir))
            {
                // backup in case the project directory failed with an
                // exception, eg not enough privileges in root folder
                // as example
                try
                {
                    Directory.CreateDirectory(sReportsDir);
                }
                catch (System.Exception) // unable to create
                {
                    sReportsDir = sProjDir;
                }
            }
            resPrj.ReportQueriesDirectory = sReportsDir;

            //Copy the reports
            StringCollection sReports = tmpProj.GetReportNames();
            foreach (string sReport in sReports)
            {
                string sFileName = tmpProj.GetReportFileName(sReport);
                // A report with no file name is dropped from the new project instead of copied.
                if (string.IsNullOrEmpty(sFileName))
                {
                    resPrj.EraseReport(sReport);
                    continue;
                }

                string sTarget = Path.Combine(sReportsDir, sFileName);

                string sSource = tmpProj.GetReportResolvedPathName(sReport);
                // The copy overwrites any existing target file. The entry is then erased and
                // re-added so the new project points at the copied file and keeps the source's
                // system flag.
                File.Copy(sSource, sTarget, true);

                resPrj.EraseReport(sReport);
                bool systemFlag = tmpProj.IsReportSystem(sReport);
                resPrj.AddReport(sReport, sTarget, systemFlag);
            }

            //Create the import export settings directory if it does not exist
            if (!Directory.Exists(sImportExportDir))
            {
                // backup in case the project directory failed with an
                // exception, eg not enough privileges in root folder
                // as example
                try
                {
                    Directory.CreateDirectory(sImportExportDir);
                }
                catch (System.Exception) // unable to create
                {
                    sImportExportDir = sProjDir;
                }
            }
            resPrj.ImportExportSettingsDirectory = sImportExportDir;

            //Copy the import/export map settings
            foreach (PnPMap map in tmpProj.ImportExportMaps)
            {
                // Remove before Add so a map already present is replaced, not duplicated.
                resPrj.ImportExportMaps.Remove(map);
                resPrj.ImportExportMaps.Add(map);
            }

            //Create the DataLinksManager
            resPrj.m_dataLinkManager = Autodesk.ProcessPower.DataLinks.DataLinksManager.Create(sDataCache, sCacheDatabase);
            //Create the Data Cache
            if (!File.Exists(sDataCache))
            {
                sCacheDatabase.ToXmlFile(sDataCache);
            }

            // The owner is assigned before the schema is built, because the display-name lookups
            // read the string table reader through m_OwnerPlantProject.
            resPrj.OwnerPlantProject = tmpProj.OwnerPlantProject;
            PnPDatabase db = resPrj.DataLinksManager.GetPnPDatabase();
            // If copying object definition tables from the source fails, this falls back to
            // building the schema from the class schema and data files.
            if (!resPrj.CreateObjectDefinitonTablesInDataCache(tmpProj))
            {
                //didn't create the tables using the new format, so we'll go with the old file based method
                PnIdSchemaConverter.CreateCacheSchema(sSchemaFile, sDataFile, db, true);
            }

            resPrj.CreateProjectMetadataInDataCache();
            resPrj.CopyProperties(tmpProj);
            resPrj.CopyTagRegistryDefinitions(tmpProj);
            resPrj.SetVersion(PnPProjectMigrationHelper.VERSION_CURRENT);

            resPrj.CreateDrawingsStorage();
            resPrj.CreateHistoryStatus();

            // Rules, triggers and views are cleared and then filled with clones, so the new
            // project shares no instances with the source.
            resPrj.Rules.Clear();
            foreach (PnPRule rule in tmpProj.Rules)
            {
                resPrj.Rules.Add((PnPRule)rule.Clone());
            }
            resPrj.Triggers.Clear();
            foreach (PnPTrigger trigger in tmpProj.Triggers)
            {
                resPrj.Triggers.Add((PnPTrigger)trigger.Clone());
            }
            resPrj.Views.Clear();
            foreach (ProjectDataView dataV in tmpProj.Views)
            {
                resPrj.Views.Add((ProjectDataView)dataV.Clone());
            }
        }

        #endregion

        #region Project Utility functions
        /// <summary>
        /// Gets a unique name associated with the column.  Because some table schemas
        /// names are identical among different standards.
        /// </summary>
        /// <param name="colName">column name</param>
        /// <returns>string containing the unique prefix to the colName</returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string GetUniqueColumnDisplayName(string className, string colName)
        {
            PnPDatabase db = null;

            // Without a manager or database, the raw column name is returned. Any exception during
            // lookup also falls back to the raw name.
            if (DataLinksManager == null || (db = DataLinksManager.GetPnPDatabase()) == null)
            {
                //failed gracefully.
                return colName;
            }
            try
            {
                PnPTable pnptab = db.Tables[className];

                string name = GetColumnDisplayName(pnptab, colName);

                StringCollection allNames = GetAllColumnDisplayNames(className);
                int count = 0;
                foreach (string nme in allNames)
                {
                    if (nme == name)
                    {
                        count++;
                    }
                }
                // The count includes this column itself, so more than one match means another
                // column shares the display name. For example, two columns both shown as "Size"
                // give "Size-NomSize" for column NomSize.
                if (count > 1)
                {
                    return string.Format("{0}-{1}", name, colName);
                }
                else
                {
                    return name;
                }
            }
            catch (System.Exception)
            {
                //failed gracefully
                return colName;
            }
        }
        /// <summary>
        /// Gets collection of column names that is possible to exist within the class
        /// inlcuding the base system columns.
        /// </summary>
        /// <param name="className">table name</param>
        /// <returns>StringCollection containing the entire range of possible
        /// attributes that may exist within the class.</returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public StringCollection GetAllColumnDisplayNames(string className)
        {
            StringCollection colNames = new StringCollection();
            if (DataLinksManager == null)
            {
                //failed gracefully
                return colNames;
            }
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            if (db == null)
            {
                //failed gracefully
                return colNames;
            }

            try
            {
                PnPTable pnptab = db.Tables[className];

                string name;
                foreach (PnPColumn col in pnptab.AllColumns)
                {
                    name = GetColumnDisplayName(pnptab, col.Name);
                    colNames.Add(name);
                }
            }
            catch (System.Exception)
            {
                //failed gracefully
            }
            return colNames;
        }

        /// <summary>
        /// Gets the column display information.  This can be overridden in cases where
        /// a column needs special localized character names or other distinguishing
        /// information.
        /// </summary>
        /// <param name="pnptab">The PnP table object</param>
        /// <param name="colname">The column name associated with the column</param>
        /// <returns>The display information</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public string GetColumnDisplayName(PnPTable pnptab, string colname)
        {
            string ret = colname;
            // ITEMTAG always maps to the drawing-number resource string, whatever the table, even
            // when the table is null.
            if (PnPDatabase.CompareIdentifiers(colname, ColumnName.ITEMTAG) == 0)
            {
                ret = LocalResources.IDS_DrawingNo;
            }
            else if (pnptab != null)
            {
                try
                {
                    AppStringTableReader reader = m_OwnerPlantProject.GetStringTableReader();
                    // PnID projects look names up in the PnID string table. All other project
                    // types use the generic table.
                    bool generic = !(this is PnIdProject);
                    AppStringTableReader.StringTableType searchType = generic ?
                        AppStringTableReader.StringTableType.GenericTable : AppStringTableReader.StringTableType.PnIDTable;
                    // A column not in the table returns its raw name. Otherwise the string table
                    // is tried first, then the table's display-name attribute.
                    if (pnptab.AllColumns.Contains(colname))
                    {
                        if (!reader.FindLocalizedString(searchType, pnptab.Name, colname, ref ret))
                        {
                            ret = pnptab.GetColumnAttribute(colname, PnPDatabase.DisplayNameAttribute);
                        }
                    }
                }
                catch (System.Exception)
                {
                    //returned the invalid column name
                    ret = colname;
                }
            }
            return ret;
        }

        private void GetDerivedClassDisplayNames(PnPTable tab, ref StringCollection classDisplayNames)
        {
            // Nothing here catches exceptions. The only caller wraps this in its own handler, so a
            // failure ends the whole listing there.
            if (DataLinksManager == null || tab == null)
            {
                return;
            }
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            if (db == null)
            {
                return;
            }
            AppStringTableReader reader = m_OwnerPlantProject.GetStringTableReader();
            bool generic = !(this is PnIdProject);
            AppStringTableReader.StringTableType searchType = generic ?
                AppStringTableReader.StringTableType.GenericTable : AppStringTableReader.StringTableType.PnIDTable;
            // Depth-first: each class's display name comes directly before those of its
            // descendants.
            foreach (string derived in tab.DerivedTables)
            {
                PnPTable derivedTable = db.Tables[derived];
                string displayName = derived;
                if (!reader.FindLocalizedString(searchType, derived, ref displayName))
                {
                    displayName = derivedTable.GetTableAttributeValue(PnPDatabase.DisplayNameAttribute);
                }
                classDisplayNames.Add(displayName);
                GetDerivedClassDisplayNames(derivedTable, ref classDisplayNames);
            }

        }

        /// <summary>
        /// Gets the display names of all classes below the root tables.
        /// </summary>
        /// <returns>display names of the classes</returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public StringCollection GetAllClassDisplayNames()
        {
            StringCollection classDisplayNames = new StringCollection();
            if (DataLinksManager == null)
            {
                return classDisplayNames;
            }
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            if (db == null)
            {
                return classDisplayNames;
            }
            try
            {
                string displayName;
                AppStringTableReader reader = m_OwnerPlantProject.GetStringTableReader();
                bool generic = !(this is PnIdProject);
                AppStringTableReader.StringTableType searchType = generic ?
                    AppStringTableReader.StringTableType.GenericTable : AppStringTableReader.StringTableType.PnIDTable;
                foreach (PnPTable tab in db.Tables)
                {
                    // Only root tables are scanned. Their direct children are filtered through
                    // IsSystemTable, but descendants found by the recursion are not.
                    if (tab.BaseTable != null)
                    {
                        continue;//only want first level children
                    }
                    foreach (string subtab in tab.DerivedTables)
                    {
                        if (DataLinksManager.IsSystemTable(subtab))//need to filter of internal tables
                        {
                            continue;
                        }
                        PnPTable subTab = db.Tables[subtab];   
                        displayName = subtab;
                        if (!reader.FindLocalizedString(searchType, subtab, ref displayName))
                        {
                            displayName = subTab.GetTableAttributeValue(PnPDatabase.DisplayNameAttribute);
                        }
                        classDisplayNames.Add(displayName);
                        GetDerivedClassDisplayNames(subTab, ref classDisplayNames);
                    }
                }
            }
            catch (System.Exception)
            {
                //do nothing.  Passes an empty string collection
            }
            return classDisplayNames;
        }

        /// <summary>
        /// Gets the display name.  For classes that are in inheritance hierarchy this
        /// may not be guarenteed to be unique
        /// </summary>
        /// <param name="className">class name</param>
        /// <returns>display name</returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string GetClassDisplayName(string className)
        {
            string ret = className;
            try
            {
                AppStringTableReader reader = m_OwnerPlantProject.GetStringTableReader();
                bool generic = !(this is PnIdProject);
                AppStringTableReader.StringTableType searchType = generic ?
                    AppStringTableReader.StringTableType.GenericTable : AppStringTableReader.StringTableType.PnIDTable;

                // The string table takes priority. The table's display-name attribute is used only
                // when no localized string is found.
                if (!reader.FindLocalizedString(searchType, className, ref ret))
                {
                    PnPDatabase db = null;

                    if (DataLinksManager == null || (db = DataLinksManager.GetPnPDatabase()) == null)
                    {
                        //failed gracefully.
                        return className;
                    }
                    PnPTable pnptab = db.Tables[className];

                    ret = pnptab.GetTableAttributeValue(PnPDatabase.DisplayNameAttribute);
                }
            }
            catch (System.Exception)
            {
                ret = className;
            }
            return ret;
        }

        /// <summary>
        /// Gets a unique name associated with the class.  Because some table schemas
        /// names are identical among different standards.
        /// </summary>
        /// <param name="className">class name</param>
        /// <returns>string containing the unique prefix to the className</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public string GetUniqueClassDisplayName(string className)
        {
            string name = GetClassDisplayName(className);

            StringCollection allNames = GetAllClassDisplayNames();
            int count = 0;
            foreach (string nme in allNames)
            {
                if (nme == name)
                {
                    count++;
                }
            }
            // As with columns, the count includes this class. A duplicate display name gets "-"
            // and the class name appended, e.g. "Pump-CentrifugalPump".
            if (count > 1)
            {
                return string.Format("{0}-{1}", name, className);
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// This method is used to create the drawing files element of the project document.
        /// </summary>
        protected void CreateDrawingsStorage()
        {
            XmlNode root = this.DocumentElement;
            string baseXpath = string.Format("/{0}/", root.Name);
            string xpath = baseXpath + "ProjectName";

            xpath = baseXpath + "PnPDrawingFiles";
            // Any existing PnPDrawingFiles element is removed and an empty one appended, so
            // earlier drawing entries are discarded. This requires a loaded document with a root
            // element.
            XmlNode xmln = SelectSingleNode(xpath);
            if (null != xmln)
            {
                xmln.ParentNode.RemoveChild(xmln);
            }
            xmln = this.CreateElement("PnPDrawingFiles");
            root.AppendChild(xmln);

        }

        /// <summary>
        /// Creates metadata tables for object definitions and copies rows from the master to those tables
        /// </summary>
        /// <param name="prj">the master project, or one that contains the object definition tables that we want to copy from</param>
        /// <returns></returns>
        private bool CreateObjectDefinitonTablesInDataCache(Project prj)
        {
            // Returns false, without throwing, when there is no source project, no data links
            // manager, or the source database cannot be obtained.
            if (prj == null)
            {
                return false;
            }

            PnPDatabase masterDb = null;
            try
            {
                if (prj.DataLinksManager == null)
                {
                    return false;
                }
                masterDb = prj.DataLinksManager.GetPnPDatabase();
            }
            catch (System.Exception)
            {
                // The object definition schema is not available in the master so it cant be copied
                return false;
            }

            // Get the base table - PnP
            PnPTable masterBaseTab = null;
            PnPDatabase cacheDb = null;
            try
            {
                // A master without PnPBase returns false, and the caller then builds the schema
                // with the older file-based converter. Failures after this point are rethrown
                // instead.
                if (!masterDb.Tables.Contains(PnPDatabase.PnPBase))
                {
                    return false;
                }
                masterBaseTab = masterDb.Tables[PnPDatabase.PnPBase];
                if (masterBaseTab == null)
                {
                    return false;
                }
                cacheDb = DataLinksManager.GetPnPDatabase();

                // Create the tables - this code looks ugly but it's fairly derterministic, we should be able to 
                // ensure correct structure because the master contains both PnIDPRoject and PlantProject speciifc sections which 
                // would likely be silly in both cases
                AddDerivedTables(cacheDb, masterDb, masterBaseTab);

                CopyRelationshipTypes(cacheDb, masterDb);
            }
            catch (Exception exc)
            {
                // something bad happened, that we dint anticipate
                throw exc;
            }
            return true;
        }

        internal static void AddDerivedTables(PnPDatabase db, PnPDatabase sourceDb, PnPTable tab)
        {
            try
            {

                // Recursively iterate the tables
                StringCollection derivedTables = tab.DerivedTables;
                foreach (string derivedTableName in derivedTables)
                {
                    // Only names that do not start with "PnP" (case-insensitive) are copied, apart
                    // from PnPBase itself; other "PnP"-prefixed tables and their subtrees are
                    // skipped. The walk is depth-first, so a parent is always added to the target
                    // before its children look it up as their base table.
                    if (string.IsNullOrEmpty(derivedTableName) ||
                        !derivedTableName.StartsWith("PnP", StringComparison.InvariantCultureIgnoreCase) ||
                        derivedTableName.Equals(PnPDatabase.PnPBase,StringComparison.InvariantCultureIgnoreCase))
                    {
                        PnPTable derivedTable = sourceDb.Tables[derivedTableName];
                        string baseTableName = derivedTable.BaseTableName;
                        PnPTable parentTable = db.Tables[PnPDatabase.PnPBase];
                        // The parent is PnPBase unless the source table names another base. That
                        // base must already exist in the target, which the parent-before-child
                        // order of the recursion provides.
                        if (!string.IsNullOrEmpty(baseTableName) && string.Compare(baseTableName, PnPDatabase.PnPBase, true) != 0)
                        {
                            // if the table has a BaseTable (root of an object hierarchy)  use 
                            // that as the parent in the cache being created, otherwise use the 
                            // default (PnPBase)
                            parentTable = db.Tables[baseTableName];
                        }
                        PnPTable derivedTableCopy = null;
                        // An existing target table is reused rather than replaced. Only columns it
                        // lacks are added, so columns already there keep their definitions.
                        if (db.Tables.Contains(derivedTableName))
                        {
                            derivedTableCopy = db.Tables[derivedTableName];
                        }
                        else
                        {
                            derivedTableCopy = new PnPTable(derivedTableName, parentTable, derivedTable.IsAbstract); ;
                            db.Tables.Add(derivedTableCopy);
                        }
                        if (derivedTableCopy != null)
                        {
                            // Add all columns and attributes to the created table that don't already exist in the target table
                            foreach (PnPColumn derivedColumn in derivedTable.Columns)
                            {
                                if (!derivedTableCopy.Columns.Contains(derivedColumn.Name))
                                {
                                    derivedTableCopy.Columns.Add((PnPColumn)derivedColumn.Clone());
                                }
                            }

                            PnPColumn col = null;
                            string columnName = string.Empty;
                            StringCollection attribNames = new StringCollection();
                            for (int i = 0, size = derivedTable.AllColumns.Count; i < size; i++)
                            {
                                col = derivedTable.AllColumns[i];
                                if (col != null)
                                {
                                    columnName = col.Name;
                                    // System columns are skipped. For the other columns, each
                                    // local attribute value from the source overwrites the same
                                    // attribute on the copy, even where the copy already had that
                                    // column.
                                    if (!string.IsNullOrEmpty(columnName) && !col.IsSystem)
                                    {
                                        attribNames = derivedTable.GetColumnAttributeNamesLocal(columnName);
                                        foreach (string attrib in attribNames)
                                        {
                                            if (!string.IsNullOrEmpty(attrib))
                                            {
                                                derivedTableCopy.SetColumnAttribute(columnName,
                                                    attrib, derivedTable.GetColumnAttribute(columnName, attrib));
                                            }
                                        }
                                    }

                                }
                            }

                            // Copy the table attributes                            
                            StringCollection tableAttribNames = derivedTable.GetTableAttributeNamesLocal();
                            foreach (string tableAttrib in tableAttribNames)
                            {
                                if (!string.IsNullOrEmpty(tableAttrib))
                                {
                                    derivedTableCopy.SetTableAttribute(tableAttrib, derivedTable.GetTableAttributeValue(tableAttrib),
                                        derivedTable.GetTableAttributeType(tableAttrib));
                                }
                            }


                            // recurse with the child - as long as this is a metadata schema table
                            // NOTE:  This probably more  complicated than needed because we should be able to just add the correct PnPBase schema
                            // to a brand new, empty schema, then just a select * from that table into data cache
                            AddDerivedTables(db, sourceDb, derivedTable);


                        }


                    }
                }
            }
            catch (Exception exc)
            {
                // something bad happened, that we dint anticipate
                throw exc;
            }
        }

        internal static void CopyRelationshipTypes(PnPDatabase db, PnPDatabase sourceDb)
        {

            // Copy the logical relationship types.
            foreach (PnPRelationshipType type in sourceDb.RelationshipTypes)
            {
                // Types already present in the target are left as they are, even if the source
                // defines them differently. New types get fresh role type and property objects, so
                // the two databases share no instances.
                if (!(db.RelationshipTypes.Contains(type.Name)))
                {
                    PnPRelationshipType typeCopy = new PnPRelationshipType(type.Name);
                    foreach (PnPRoleType roleType in type.RoleTypes)
                    {
                        PnPRoleType roleTypeCopy = new PnPRoleType(roleType.Name, roleType.RelatedTable, roleType.Cardinality);
                        typeCopy.RoleTypes.Add(roleTypeCopy);
                    }
                    foreach (PnPRelationshipProperty prop in type.Properties)
                    {

                        PnPRelationshipProperty propCopy = new PnPRelationshipProperty(prop.Name, prop.PropertyType, prop.Length);
                        typeCopy.Properties.Add(propCopy);
                    }
                    db.RelationshipTypes.Add(typeCopy);


                }
            }
        }
        #endregion //#endregion

        /**
         * A derived class HAS TO override this function to supply the name of the tagregistry
         * defined for a given column. For example, the 'Model' column can have its tag stamped
         * by the "FIGMOD" tagregistry for PnID project, or "GeneralTagRegistry" for other industry
         * project. By default, it will be the column name.
         * If the returned string is NULL, tag stamping stops.
         */
        public abstract string GetTagRegistryName(string tabname, string colname);

        public abstract string TagColumnNameForTable(string tabname);
        /**
         * A derived class HAS TO override this function to report a tag registry change.
         */
        protected abstract void TagRegistryEventHandler(object sender, TagRegistryEventArgs e);

        /// <summary>
        /// Event that gets fired when a dwg is added or removed.
        /// </summary>
        private static AddOrRemoveDrawingEventHandler s_AddOrRemoveDwgEvent = null;

        /// <summary>
        /// Event that gets fired when a dwg is about to be removed.
        /// </summary>
        private static DrawingToBeRemovedEventHandler m_DrawingToBeRemovedEvent = null;

        private RuleManager m_ruleManager = null;

        private List<ProjectDataView> m_dataviews = new List<ProjectDataView>();
        private AcquisitionManager m_acquisitionManager;

        private PnPTriggersCollection m_triggers = new PnPTriggersCollection();
        private PnPRulesCollection m_rules = new PnPRulesCollection();

        /// <summary>
        /// These handler fields are static, so they are shared by every Project instance, not held
        /// per project.
        /// </summary>
        private static PnPObjectPropertyEventHandler s_objectPropertyEvent = null;

        private PnPPicklistCollection m_picklists = null;
    }
}
