using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Xml;
using System.Windows.Forms;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.ProjectManager.Migration;
using System.Management;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// separated project object
    /// key properties are available from here
    /// </summary>
    public abstract partial class Project : System.Xml.XmlDocument
    {
        // Refresh the cache tables for which this class directly uses the cached
        // data.  This is implicitly called in a few different places.
        private void RefreshProjectTables()
        {
            if (m_dataLinkManager == null)
                return;
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            // Each table is refreshed only if it exists in the cache. Missing tables are skipped.
            if (db.Tables.Contains(PROJECTCATEGORIESTABLE))
            {
                db.Tables[PROJECTCATEGORIESTABLE].RefreshCachedRows();
                db.Tables[PROJECTCATEGORIESTABLE].Select();
            }
            if (db.Tables.Contains(DRAWINGCATEGORIESTABLE))
            {
                db.Tables[DRAWINGCATEGORIESTABLE].RefreshCachedRows();
                db.Tables[DRAWINGCATEGORIESTABLE].Select();
            }
            if (db.Tables.Contains(PROJECTTABLE))
            {
                db.Tables[PROJECTTABLE].RefreshCachedRows();
                db.Tables[PROJECTTABLE].Select();
            }
            if (db.Tables.Contains(DRAWINGSTABLE))
            {
                db.Tables[DRAWINGSTABLE].RefreshCachedRows();
                db.Tables[DRAWINGSTABLE].Select();
            }
            if (db.Tables.Contains(PICKLISTTABLE))
            {
                db.Tables[PICKLISTTABLE].RefreshCachedRows();
                db.Tables[PICKLISTTABLE].Select();
            }
            if (db.Tables.Contains(PICKLISTVALUESTABLE))
            {
                db.Tables[PICKLISTVALUESTABLE].RefreshCachedRows();
                db.Tables[PICKLISTVALUESTABLE].Select();
            }
            if (db.Tables.Contains(PROJECTVARIABLESTABLE))
            {
                db.Tables[PROJECTVARIABLESTABLE].RefreshCachedRows();
                db.Tables[PROJECTVARIABLESTABLE].Select();
            }
            if (db.Tables.Contains(ANNOTATIONFORMATSTABLE))
            {
                db.Tables[ANNOTATIONFORMATSTABLE].RefreshCachedRows();
                db.Tables[ANNOTATIONFORMATSTABLE].Select();
            }
            if (db.Tables.Contains(TAGFORMATSTABLE))
            {
                db.Tables[TAGFORMATSTABLE].RefreshCachedRows();
                db.Tables[TAGFORMATSTABLE].Select();
            }

            // Multiple projects can be (and are) in the cache.  Reload the
            // project-specific fields from the appropriate row
            LoadProjectNameFromCache();
            // These reloads overwrite the in-memory name and description whenever a project row
            // exists, unlike the lazy getters, which read only while the field is null.
            LoadProjectDescriptionFromCache();
        }

        /// <summary>
        /// Returns one time access to internal DataLinksManager instance
        /// </summary>
        public DataLinksManager DataLinksManager
        {
            get
            {
                // InitializeDataLinksManager is called on every access before the field is
                // returned.
                InitializeDataLinksManager();
                return m_dataLinkManager;
            }
        }

        private void CloseDataLinksManager()
        {
            if (m_dataLinkManager != null)
            {
                // The manager is closed before it is disposed. The field is cleared in every case,
                // so calling this again does nothing.
                m_dataLinkManager.Close();
                m_dataLinkManager.Dispose();
            }
            m_dataLinkManager = null;
        }

        private PnPDatabase CacheDatabase
        {
            get
            {
                // Since this is a convenience
                // method, we won't blow up but return null.
                DataLinksManager dataLinksManager = DataLinksManager;
                // With no DataLinksManager, null is returned instead of throwing.
                if (dataLinksManager == null)
                    return null;
                return dataLinksManager.GetPnPDatabase();
            }
        }

        internal int ProjectRowId
        {
            get
            {
                // The id is cached once it is positive. While it stays -1, every access queries
                // the cache again.
                if (m_prjId > 0)
                    return m_prjId;

                // We should only execute the following code once and only once per project.
                // If multiple DwgFilers are created, only the first will reach the following code.
                // m_prjId is still undefined at this stage and will be defined in the following code.
                // In order to protect MD, it is better to put the code inside try {} to protect
                // MD in the unlikely event that the project row is missing.
                try
                {
                    DataLinksManager dataLinksManager = DataLinksManager;
                    if (dataLinksManager == null)
                        return -1;

                    PnPDatabase cacheDatabase = dataLinksManager.GetPnPDatabase();

                    // set prjId to an invalid row id.  Update it in the following code if we
                    // successfully find a valid project id.
                    m_prjId = -1;
                    if (cacheDatabase.Tables.Contains(PROJECTTABLE))
                    {
                        PnPTable projectTable = cacheDatabase.Tables[PROJECTTABLE];
                        PnPRow[] rows = projectTable.Select();

                        if (rows.Length > 0)
                        {
                            // The first row of the project table is taken as this project's row.
                            m_prjId = rows[0].RowId;
                        }
                    }
                }
                catch (System.Exception)
                {
                }
                // This is -1 when there is no cache, no project table, no rows, or the lookup
                // threw.
                return m_prjId;
            }
        }

        internal PnPRow ProjectRow
        {
            get
            {
                // Reading ProjectRowId fills m_prjId before the Find below uses it.
                if (ProjectRowId <= 0)
                    return null;

                PnPDatabase cacheDatabase = CacheDatabase;
                // There is no need to blow up if the value is unavailable -- just
				// return null
                if (cacheDatabase == null)
                    return null;

                if (cacheDatabase.Tables.Contains(PROJECTTABLE))
                {
                    PnPTable projectTable = cacheDatabase.Tables[PROJECTTABLE];
                    return projectTable.Rows.Find(m_prjId);
                }
                return null;
            }
        }

        public CompressAuditError Compress()
        {
            PnPDatabase cacheDatabase = DataLinksManager.GetPnPDatabase();
            CompressAuditError error = CompressAuditError.eOk;

            PnPDatabaseMode originalMode = Mode;

            try
            {
                // The expected failure code is set before each step, so an exception from entering
                // exclusive mode returns eCannotOpenInExclusiveMode and one from compression
                // returns eCompressionFailed. eOk is returned only when both steps complete.
                error = CompressAuditError.eCannotOpenInExclusiveMode;
                Mode = PnPDatabaseMode.Exclusive;

                error = CompressAuditError.eCompressionFailed;
                cacheDatabase.Compress();
                error = CompressAuditError.eOk;
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // The caller's database mode is restored on every path, whether compression
                // succeeded or failed.
                Mode = originalMode;
            }
            return error;
        }

        public virtual CompressAuditError Audit()
        {
            PnPDatabase cacheDatabase = DataLinksManager.GetPnPDatabase();
            CompressAuditError error = CompressAuditError.eOk;

            PnPDatabaseMode originalMode = Mode;

            try
            {
                // The handler is removed in the finally block, including on the early return for
                // outstanding changes below, so repeated audits never stack subscriptions.
                DataLinksManager.AuditionEventOccurred += dlmAuditionEventOccurred;

                // do not audit if the project have outstanding changes
                if (cacheDatabase.HasChanges())
                    return CompressAuditError.eOutstandingChanges;

                // The error code is set before each risky step. If that step throws, the catch
                // leaves this code as the returned result, naming the step that failed. Mode is
                // always restored in finally.
                error = CompressAuditError.eCannotOpenInExclusiveMode;
                Mode = PnPDatabaseMode.Exclusive;

                error = CompressAuditError.eAuditFailed;

                // backup cache content
                cacheDatabase.BackupDatabase();

                // enlist all the drawings
                List<PnPProjectDrawing> drawingsInProject = GetPnPDrawingFiles();

                m_auditTagRegistry = string.Empty;
                m_auditDrawingName = string.Empty;
                m_auditRowCount = 0;

                // This holds ids of drawings that were already open when the audit started. The
                // second pass uses it to skip releasing their rows.
                PnPRowIdArray enlistedDrawingsToBeReleased = new PnPRowIdArray();
                // start with drawings first
                foreach (PnPProjectDrawing pprojDwg in drawingsInProject)
                {
                    bool wasOpen = false;
                    Database drawingDatabase = PnPProjectUtils.GetDatabase(pprojDwg.ResolvedFilePath, out wasOpen);
                    if (drawingDatabase == null)
                    {
                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                        eventArgs.Name = pprojDwg.ResolvedFilePath;
                        eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingNotFound;
                        FireAuditEvent(eventArgs);
                        continue;
                    }

                    int nDwgId = DataLinksManager.GetDrawingId(drawingDatabase);

                    // Enlist the drawing, if it has not been enlisted
                    if (nDwgId <= 0)
                    {
                        try
                        {
                            DataLinksManager.EnlistDrawing(drawingDatabase);
                            nDwgId = DataLinksManager.GetDrawingId(drawingDatabase);
                        }
                        catch (System.Exception)
                        {
                        }
                    }

                    if (nDwgId > 0)
                    {
                        DataLinksManager.GetDrawingGuid(nDwgId);
                        PnPRowIdArray rowids = DataLinksManager.SelectAcPpRowIds(nDwgId);
                        // The drawing name and row count are set before AuditDrawing because
                        // dlmAuditionEventOccurred reads these fields to attribute each
                        // DataLinksManager event to the drawing being audited.
                        m_auditDrawingName = pprojDwg.ResolvedFilePath;
                        m_auditRowCount = rowids.Count;
                        DataLinksManager.AuditDrawing(drawingDatabase);
                        if (wasOpen)
                        {
                            enlistedDrawingsToBeReleased.AddLast(nDwgId);
                        }
                    }
                    else
                    {
                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                        eventArgs.Name = pprojDwg.ResolvedFilePath;
                        eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingNotConsistent;
                        FireAuditEvent(eventArgs);
                    }

                    // Only databases opened by this loop are closed and disposed. A drawing that
                    // was already open is left to its owner.
                    if (!wasOpen)
                    {
                        drawingDatabase.CloseInput(true);
                        drawingDatabase.Dispose();
                    }
                }
                
                // cache TagRegistry
                string registryName = GetTagRegistryName(string.Empty, string.Empty);
                // The drawing name is cleared here because the event handler prefers a drawing
                // name over the registry name. Without clearing it, registry events would be
                // reported against the last drawing.
                m_auditTagRegistry = registryName;
                m_auditDrawingName = string.Empty;
                DataLinksManager.AuditTagRegistry(registryName);

                // finally check if there are any sparse tags in drawings or tags which
                // are supposed to be in other registries at all
                
                foreach (PnPProjectDrawing pprojDwg in drawingsInProject)
                {
                    // The second pass looks the drawing up by GUID. Drawings that could not be
                    // opened or enlisted in the first pass get an id of zero or less and are
                    // skipped here.
                    int dwgId = DataLinksManager.GetDrawingId(pprojDwg.DrawingGuid);
                    if (dwgId > 0)
                    {
                        // Rows are released only for drawings that were not already open before
                        // the audit. Drawings that were open were recorded in
                        // enlistedDrawingsToBeReleased during the first pass, and their rows are
                        // left loaded for the session that owns them.
                        bool needsRelease = !enlistedDrawingsToBeReleased.Contains(dwgId);
                        // Get rowids which has been changed if required, in order to
                        // release extra memory after it
                        PnPRowIdArray acPpRowIdsToBeReleased = new PnPRowIdArray();
                        PnPRowIdArray acPpRowIds = new PnPRowIdArray();
                        List<KeyValuePair<string, string>> enlistedColumns = DataLinksManager.GetTagEnlistedColumns(registryName);
                        // Tag can be enlisted only in columns, we need to find if any values in the
                        // columns conflict with the values enlisted for the drawing
                        foreach (KeyValuePair<string, string> tableColumn in enlistedColumns)
                        {
                            string tableName = tableColumn.Key;
                            string columnName = tableColumn.Value;
                            if (CacheDatabase.Tables.Contains(tableName))
                            {
                                PnPTable table = CacheDatabase.Tables[tableName];
                                if (table != null && table.Columns.Contains(columnName))
                                {
                                    PnPRowIdArray acPpRowIdsForTable = DataLinksManager.SelectAcPpRowIds(dwgId, tableName);
                                    // The filter is limited to this drawing's rows in this table
                                    // and to rows whose tag column has a value. Rows with a null
                                    // tag are never checked.
                                    PnPRow[] rows = table.Select(string.Format("{0} is not null", columnName), acPpRowIdsForTable);
                                    foreach (PnPRow row in rows)
                                    {
                                        int currentRowId = row.RowId;
                                        if (needsRelease)
                                        {
                                            acPpRowIdsToBeReleased.AddLast(currentRowId);
                                        }

                                        string tag2check = row[columnName].ToString();
                                        int tagedRowId = DataLinksManager.FindRowByTag(registryName, tag2check);
                                        // A tag that the registry assigns to a different row
                                        // conflicts with this one. The row's tag gets a '?'
                                        // appended (for example "P-101" becomes "P-101?"), so it
                                        // no longer clashes with the registered owner. A
                                        // fixed-error event then reports the original tag and this
                                        // row id.
                                        if (tagedRowId > 0 && tagedRowId != currentRowId)
                                        {
                                            row[columnName] = tag2check+'?';
                                            acPpRowIds.AddLast(row.RowId);
                                            PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                                            eventArgs.ObjectType = PnPAuditObjectType.eTag;
                                            eventArgs.State = PnPAuditState.FixedErrors;
                                            eventArgs.Name = tag2check;
                                            eventArgs.CustomObjectValue = currentRowId;
                                            FireAuditEvent(eventArgs);
                                        }
                                    }
                                }
                            }
                        }
                        // Only rows whose tag was changed above are committed, so unrelated
                        // pending edits in the cache stay unaccepted.
                        if (acPpRowIds.Count > 0)
                        {
                            CacheDatabase.AcceptChanges(acPpRowIds);
                        }
                        if (needsRelease)
                        {
                            CacheDatabase.ReleaseRows(acPpRowIdsToBeReleased);
                        }
                    }
                }

                // The acquisition audit's result replaces the eAuditFailed placeholder, so a
                // derived override decides the final status when the drawing and registry passes
                // complete.
                error = AuditAcquisition();
            }
            catch (System.Exception)
            {
            }
            finally
            {
                Mode = originalMode;
                DataLinksManager.AuditionEventOccurred -= dlmAuditionEventOccurred;
            }

            return error;
        }

        protected virtual CompressAuditError AuditAcquisition()
        {
            // This base check succeeds whenever a DataLinksManager is available. Derived projects
            // override it to add their own acquisition audit.
            if (DataLinksManager == null)
                return CompressAuditError.eAuditFailed;

            return CompressAuditError.eOk;
        }

        private static bool AddColumnToTable(PnPTable table, string colName, Type colType, int colLen, KeyValuePair<string, string>[] attributes)
        {
            // A null table, an empty name or a non-positive length makes this return false and
            // change nothing.
            if (table == null || string.IsNullOrEmpty(colName) || colLen <= 0)
                return false;

            // An existing column, checked across AllColumns, is left untouched and attributes are
            // not reapplied. This keeps repeated audits idempotent.
            if (table.AllColumns.Contains(colName))
                return false;

            PnPColumn col = new PnPColumn(colName, colType, colLen);
            table.Columns.Add(col);
            if (attributes != null)
            {
                foreach (KeyValuePair<string, string> attr in attributes)
                {
                    table.SetColumnAttribute(colName, attr.Key, attr.Value);
                }
            }
            return true;
        }

        protected CompressAuditError AuditAcquisitionModeColumn(string[] baseTables)
        {
            // A null table list means there is nothing to check and is not treated as a failure.
            if (baseTables == null)
                return CompressAuditError.eOk;

            if (DataLinksManager == null)
                return CompressAuditError.eAuditFailed;

            KeyValuePair<string, string>[] baseColAttributes = {
                    new KeyValuePair<string, string>("VALUE", ""),
                    new KeyValuePair<string, string>("TYPE", "PnPStringType"),
                    new KeyValuePair<string, string>(PnPDatabase.DisplayNameAttribute, "ACQUISITIONCOLUMN"),
                    new KeyValuePair<string, string>("ISREADONLY", "true"),
                    new KeyValuePair<string, string>("ISHIDDEN", "true"),
                    new KeyValuePair<string, string>("ISREMOVABLE", "false"),
                    new KeyValuePair<string, string>("ISNEWCREATION", "true"),
                    new KeyValuePair<string, string>("DESCRIPTION", "System property which can not be removed")
            };

            CompressAuditError error = CompressAuditError.eOk;
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            foreach (string tableName in baseTables)
            {
                // Tables that do not exist in the cache are skipped silently, with no event.
                if (db.Tables.Contains(tableName))
                {
                    PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                    eventArgs.ObjectType = PnPAuditObjectType.eAcquisition;
                    eventArgs.Name = tableName;
                    eventArgs.State = PnPAuditState.Processing;
                    FireAuditEvent(eventArgs);

                    PnPTable table = db.Tables[tableName];
                    bool succeeded = false;
                    try
                    {
                        // AddColumnToTable returns true only when the column was missing and has
                        // now been added, which is reported as FixedErrors. False means the column
                        // already existed (NoErrors).
                        succeeded = AddColumnToTable(table, ACQUISITIONCOLUMN, typeof(string), 256, baseColAttributes);
                    }
                    catch
                    {
                        // A failure on one table is reported and the loop moves on. Schema changes
                        // for the remaining tables are still accepted below.
                        succeeded = false;
                        error = CompressAuditError.eAuditFailed;
                        eventArgs.State = PnPAuditState.Failed;
                        FireAuditEvent(eventArgs);
                        continue;
                    }
                    eventArgs.State = succeeded ? PnPAuditState.FixedErrors : PnPAuditState.NoErrors;
                    FireAuditEvent(eventArgs);
                }
            }

            try
            {
                db.AcceptSchemaChanges();
            }
            catch
            {
                error = CompressAuditError.eAuditFailed;
            }

            return error;
        }

        void dlmAuditionEventOccurred(object sender, AuditionEventArgs e)
        {
            PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
            // Let the interface know that this is DataLinksManager error
            eventArgs.DataLinkManagerArgs = e;
            // A drawing name takes precedence over the registry name. If both are empty,
            // ObjectType and Name keep their defaults and only the DataLinksManager args and row
            // count are passed on.
            if (!string.IsNullOrEmpty(m_auditDrawingName))
            {
                eventArgs.ObjectType = PnPAuditObjectType.eDrawing;
                eventArgs.Name = m_auditDrawingName;
            }
            else if (!string.IsNullOrEmpty(m_auditTagRegistry))
            {
                eventArgs.ObjectType = PnPAuditObjectType.eTagRegistry;
                eventArgs.Name = m_auditTagRegistry;
            }
            eventArgs.RowsCount = m_auditRowCount;
            FireAuditEvent(eventArgs);
        }

        #region AuditEvent

        public event PnPProjectAuditionEventHandler AuditEvents
        {
            add
            {
                s_auditEventHandler += value;
            }
            remove
            {
                s_auditEventHandler -= value;
            }
        }

        protected void FireAuditEvent(PnPProjectAuditionEventArgs args)
        {
            // Events are raised only when at least one handler is registered, and the sender is
            // always this project.
            if (s_auditEventHandler != null)
                s_auditEventHandler(this, args);
        }

        #endregion

        #region SymbolAndStyleDwg accesors

        public Database SymbolAndStyleDwg
        {
            get
            {
                try
                {
                    string sSymbolAndStyleDwg = (m_SymbolAndStyleDwg != null) ? m_SymbolAndStyleDwg.Filename : SymbolAndStyleCacheFile;
                    // While timestamp checks are suppressed and a time has been recorded, the
                    // recorded time is reused. The file is not examined, so no reload is
                    // triggered.
                    DateTime filetime = m_bSuppressTimestampChecks && m_CurrentDwgTime != DateTime.MinValue
                        ? m_CurrentDwgTime
                        : File.GetLastWriteTime(sSymbolAndStyleDwg);

                    // When the file's write time no longer matches the time recorded at the last
                    // read, the setter disposes the cached drawing and a fresh copy is read below.
                    if ((m_SymbolAndStyleDwg != null) && (m_CurrentDwgTime != filetime))
                    {
                        SymbolAndStyleDwg = null;
                    }
                    if (m_SymbolAndStyleDwg == null)
                    {
                        m_SymbolAndStyleDwg = new Database(false, true);
                        string ext;
                        try
                        {
                            ext = System.IO.Path.GetExtension(sSymbolAndStyleDwg);
                        }
                        catch
                        {
                            ext = string.Empty;
                        }
                        // A .dxf extension is imported with DxfIn and any other extension is read
                        // as DWG. If the extension cannot be determined, the file is treated as
                        // DWG.
                        if (string.Equals(ext, ".dxf", StringComparison.InvariantCultureIgnoreCase))
                        {
                            m_SymbolAndStyleDwg.DxfIn(sSymbolAndStyleDwg, null);
                        }
                        else
                        {
                            m_SymbolAndStyleDwg.ReadDwgFile(sSymbolAndStyleDwg, FileShare.ReadWrite, false, null);
                        }
                        // CloseInput(true) loads the whole file into memory so that the file is
                        // not held open afterwards.
                        m_SymbolAndStyleDwg.CloseInput(true);

                        // The write time is recorded only after a successful read, so a failed
                        // read does not mark the drawing as current.
                        m_CurrentDwgTime = filetime;
                    }
                }
                catch (System.Exception)
                {
                }
                return m_SymbolAndStyleDwg;
            }
            set
            {
                // The project owns the cached drawing. Assigning any value, including null from
                // Close, disposes the previous database.
                if (m_SymbolAndStyleDwg != null)
                {
                    m_SymbolAndStyleDwg.Dispose();
                }
                m_SymbolAndStyleDwg = value;
                try
                {
                    if (m_SymbolAndStyleDwg != null)
                    {
                        m_CurrentDwgTime = System.IO.File.GetLastWriteTime(m_SymbolAndStyleDwg.Filename);
                    }
                    else
                    {
                        // A MinValue time never matches a real file time, so the next get reads
                        // the drawing again from disk.
                        m_CurrentDwgTime = DateTime.MinValue;
                    }
                }
                catch (System.Exception)
                {
                    m_CurrentDwgTime = DateTime.MinValue;
                }
            }
        }

        #endregion SymbolAndStyleDwg accesors

        public System.Xml.XmlDocument ProjectXmlDocument
        {
            get
            {
                // The returned object is this document itself, after assertLatestXmlState runs.
                assertLatestXmlState();
                return this;
            }
        }

        #region project accesors (properties)

        public string ProjectXmlFile
        {
            get { return m_strProjectXML; }
            set { m_strProjectXML = value; }
        }

        //-------------------------------------------------------------------------------------
        /**
         * declaration: setDefaultValues
         * description: Sets the default project values (currently AutoCAD drawing and symbols directories)
         * return: bool reflecting whether settings has changes values
         * ------------------------------------------------------------------------------------*/
        private bool setDefaultValues()
        {
            bool bChanged = false;

            AcadApplication app = (AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            string strAcadDir = app.Path;
            string strMyDocuments = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // Only empty settings are filled in. The return value is true if any setting was
            // filled.
            if (string.IsNullOrEmpty(ProjectDwgDirectory))
            {
                ProjectDwgDirectory = strMyDocuments;
                bChanged = true;
            }
            if (string.IsNullOrEmpty(ReportQueriesDirectory))
            {
                ReportQueriesDirectory = strAcadDir;
                bChanged = true;
            }
            if (string.IsNullOrEmpty(SymbolsDirectory))
            {
                SymbolsDirectory = strAcadDir;
                bChanged = true;
            }
            return bChanged;
        }

        #endregion project accesors (properties)

        #region general functions (open, close, load, save)

        //-------------------------------------------------------------------------------------
        /**
         * declaration: Load
         * description: load from xml
         * ------------------------------------------------------------------------------------*/
        public bool Load(string name)
        {
            m_strProjectXML = name;
            // Passing true requests a full load, including picklists, the DataLinksManager, rules,
            // triggers, data views and maps.
            return LoadContent(true);
        }

        //-------------------------------------------------------------------------------------
        /**
         * declaration: Reload
         * description: Reloads the XML project if it has changed.
         * ------------------------------------------------------------------------------------*/
        [BrowsableAttribute(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool Reload()
        {
            bool bResult = true;

            // Get the current time stamp from file...
            DateTime filetime = File.GetLastWriteTime(m_strProjectXML);
            // The project is reloaded only when the file's write time differs from the one
            // recorded at the last load or save. A missing file also differs, and its
            // FileNotFoundException is returned as false.
            if (filetime != m_timeStamp)
            {
                try
                {
                    bResult = LoadContent(true);
                }
                catch
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        //-------------------------------------------------------------------------------------
        /**
         * declaration: InitializeNewContent
         * description: Initializes a new, isolated project.
         * ------------------------------------------------------------------------------------*/
        public bool InitializeNewContent(string name)
        {
            m_strProjectXML = name;
            // A new project loads only the XML content, with no picklists, DataLinksManager or
            // rules.
            bool bResult = LoadContent(false); // Don't load picklists for a new project
            return bResult;
        }

        //-------------------------------------------------------------------------------------
        /**
         * declaration: LoadContent
         * description: load from xml
         * ------------------------------------------------------------------------------------*/
        protected virtual bool LoadContent(bool bFullload)
        {
            // The flag is cleared first so that Save refuses to write while a load has failed part
            // way through.
            m_bLoaded = false;
            if (!File.Exists(m_strProjectXML))
            {
                throw new FileNotFoundException(string.Format(LocalResources.IDS_ERR_PROJECT_NOT_EXISTS, m_strProjectXML));
            }

            bool bOldTimestamp = m_bSuppressTimestampChecks;
            try
            {
                // Timestamp checks are suppressed for the duration of the load, and the previous
                // setting is restored in finally. This keeps nested loads from overwriting the
                // caller's setting.
                m_bSuppressTimestampChecks = true;
                base.Load(m_strProjectXML);
                // The recorded write time is what Reload compares against to detect external
                // edits.
                m_timeStamp = File.GetLastWriteTime(m_strProjectXML);
                if (!PnPProjectMigrationHelper.IsSupportedVersion(Version))
                {
                    throw new System.Exception(LocalResources.IDS_ERR_UNSUPPORTED_PROJECT_VERSION);
                }
                m_ctx = new CustomContext((NameTable)NameTable);
                m_ctx.AddNamespace(@"s", "Autodesk.ProcessPower");
                setDefaultValues();
                // A partial load (new project) skips picklists, the DataLinksManager, rules,
                // triggers, data views and the map refresh.
                if (bFullload)
                {
                    ReloadPicklists();
                    InitializeDataLinksManager();
                }
                m_bLoaded = true;

                // NOTE: To avoid infinite recursion,
                // the attempted construction of the PnPImportExportMapCollection
                // needs to ocurr before we call refresh.
                if (ImportExportMaps == null)
                {
                    ImportExportMaps = new PnPImportExportMapCollection(this);
                }
                if (bFullload)
                {
                    LoadRules();
                    LoadTriggers();
                    LoadDataViews();
                    ImportExportMaps.Refresh(); // Calls LoadMaps() if no problems detected.
                }

                // Both flags start as read-only and are cleared only when a write-mode open
                // actually succeeds. Any failure leaves the project read-only.
                m_bReadOnly = true;
                m_bSchemaOrPssReadOnly = true;

                // 1. Validate that we can write to the project file
                try
                {
                    // Opening with ReadWrite access and ReadWrite sharing tests write permission
                    // without blocking other processes that hold the file open.
                    FileStream stream = new FileStream(m_strProjectXML, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    stream.Close();
                    m_bReadOnly = false;
                }
                catch { }

                // CAUTION:  All the default class Schemas must be single
                // transaction - otherwise we corrupt the cache because
                // the bom that contains the class schema data has been changed.

                // 2. Validate that we can write to the Schema file
                // We *always* set the write-able based on whether or not we can write to the
                // standard class schema file.  This is to ensure that we do not get into
                // a situation where data inside the cache does not match up with the schema
                bool bReadOnlySchema = true;
                try
                {
                    FileStream stream = new FileStream(ClassSchemaFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    stream.Close();
                    bReadOnlySchema = false;
                }
                catch
                {
                }

                // 3. Validate that we can write to the plant specific schema (cache)
                // This is somewhat complicated - since the cachefile may already be open in AutoCAD,
                // or as a file stream.
                // On some workstations the cachefile cannot be opened in any way, because it is
                // open and locked as a database in a database server.
                // Therefore -- the best way for us to determine write access is to use the filesystem
                // with sharing set to allow write access (hence the call to FileStream with ReadWrite file sharing)
                // If the filestream fails, we then check to see if the file is open
                // in AutoCAD.  Since this is *expensive*, we run through the normal tests first.
                bool bReadOnlyCacheFile = true;
                try
                {
                    FileStream stream = new FileStream(SymbolAndStyleCacheFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    stream.Close();
                    bReadOnlyCacheFile = false;
                }
                catch
                {
                    // Cache file may be open in AutoCAD on some machines...
                    if (File.Exists(SymbolAndStyleCacheFile))
                    {
                        // Perform the following expensive check and set the value (bReadOnlyCacheFile)
                        // to false only if the file is open in AutoCAD.
                        bool bIsOpenInAcad = false;
                        System.IO.FileInfo cacheFileInfo = new System.IO.FileInfo(SymbolAndStyleCacheFile);
                        foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
                        {
                            // This is a plain case-insensitive comparison of the document name
                            // with the configured path. The same file reached through a different
                            // path spelling is not recognised as open.
                            if (0 == string.Compare(doc.Name, SymbolAndStyleCacheFile, true/*ignore case*/))
                            {
                                bIsOpenInAcad = true;
                                break;
                            }
                        }

                        // An open AutoCAD document makes the cache writable only if the file's
                        // read-only attribute is also clear.
                        if (bIsOpenInAcad && !cacheFileInfo.IsReadOnly)
                        {
                            bReadOnlyCacheFile = false;
                        }
                    }
                }

                // Schema/PSS is treated as read-only only when both the class schema file and the
                // cache file are unwritable. Write access to either one is enough to clear it.
                m_bSchemaOrPssReadOnly = bReadOnlySchema && bReadOnlyCacheFile;

                LoadDefaultColumnOrder();
            }
            catch (System.Exception ex)
            {
                // The path is cleared on failure so the project no longer refers to the file that
                // could not be loaded.
                m_strProjectXML = null;
                throw ex;
            }
            finally
            {
                // Restore the timestamp validation for projects
                m_bSuppressTimestampChecks = bOldTimestamp;
            }
            return true;
        }

        //-------------------------------------------------------------------------------------
        /**
         * declaration: Close
         * description: closes project , termindate managers
         * ------------------------------------------------------------------------------------*/
        public void Close()
        {
            if (m_acquisitionManager != null)
            {
                m_acquisitionManager.Terminate();
            }
            if (m_ruleManager != null)
            {
                m_ruleManager.Terminate();
            }
            CloseDataLinksManager();
            // The id is reset so the next ProjectRowId access queries the cache again.
            m_prjId = -1; // Reset cached ID
            // Assigning null disposes the cached symbol and style drawing through the setter.
            SymbolAndStyleDwg = null;
        }

        private void CollectMetadataRowIds(string tablename, PnPRowIdArray rowids)
        {
            PnPDatabase dataLink = CacheDatabase;
            if ((dataLink != null) && dataLink.Tables.Contains(tablename))
            {
                foreach (PnPRow row in dataLink.Tables[tablename].Select())
                {
                    rowids.AddLast(row.RowId);
                }
                // These only exist on a few of the tables, but it will return
                // an empty list of rows if the table happens to not support
                // deletes.
                PnPRowIdArray deletedRowIds = dataLink.Tables[tablename].SelectDeletedRowIds();
                foreach (int deleteRow in deletedRowIds)
                {
                    rowids.AddLast(deleteRow);
                }
            }
        }
        private PnPRowIdArray CollectMetadataRowIds()
        {
            PnPRowIdArray metadataRowIds = new PnPRowIdArray();

            PnPDatabase dataLink = CacheDatabase;
            // Without a cache the array is empty, so accept and reject do nothing.
            if (dataLink == null)
                return metadataRowIds;

            // Only the project's own row is taken from the project table, and only once its id is
            // known.
            if (m_prjId > 0)
            {
                metadataRowIds.AddLast(m_prjId);
            }

            CollectMetadataRowIds(DRAWINGCATEGORIESTABLE, metadataRowIds);
            CollectMetadataRowIds(PROJECTCATEGORIESTABLE, metadataRowIds);
            CollectMetadataRowIds(DRAWINGSTABLE, metadataRowIds);
            CollectMetadataRowIds(PICKLISTTABLE, metadataRowIds);
            CollectMetadataRowIds(PICKLISTVALUESTABLE, metadataRowIds);
            CollectMetadataRowIds(ANNOTATIONFORMATSTABLE, metadataRowIds);
            CollectMetadataRowIds(TAGFORMATSTABLE, metadataRowIds);

            return metadataRowIds;
        }

        public override void Save(string filename)
        {
            m_strProjectXML = filename;
            Save();
        }

        public virtual bool Save()
        {
            if (!m_bLoaded)
            {
                return false;
            }
            try
            {
                if (m_bLoaded)
                {
                    SaveProjectNameDescriptionV0(); // These two fields are in v0 of the project file - save them as usual
                    SaveRules();
                    SaveTriggers();
                    SaveDataViews();

                    // Append any updated metadata records into the cache
                    PnPDatabase dataLink = CacheDatabase;
                    if (dataLink != null)
                    {
                        if (m_prjId > 0)
                        {
                            // Update the project name and description (these fields should not exist in v0 of project file)
                            PnPRow prjRow;
                            prjRow = ProjectRow;
                            if (prjRow != null)
                            {
                                // Values are compared before assignment, so an unchanged name or
                                // description does not mark the row as modified.
                                if (m_projName != null && (string)prjRow[PROJECTNAMECOLUMN] != m_projName)
                                    prjRow[PROJECTNAMECOLUMN] = m_projName;
                                // A null description column counts as an empty string for this
                                // comparison.
                                if (m_projDescription != null && (prjRow.IsNull(PROJECTDESCRIPTIONCOLUMN) ? string.Empty : (string)prjRow[PROJECTDESCRIPTIONCOLUMN]) != m_projDescription)
                                    prjRow[PROJECTDESCRIPTIONCOLUMN] = m_projDescription;
                            }
                        }
                        // The project row and all metadata rows, including deleted ones, are
                        // committed together before the XML is written.
                        PnPRowIdArray metadataRowIds = CollectMetadataRowIds();
                        dataLink.AcceptChanges(metadataRowIds);
                    }

                    // Save file after updateing content in cache
                    base.Save(m_strProjectXML);
                    // The new write time is stored so that Reload does not treat this save as an
                    // external change.
                    m_timeStamp = File.GetLastWriteTime(m_strProjectXML);

                    // Write out a copy of the metadata into the
                    // DCFX file if the environment variable has
                    // been explicitly set on this computer.
                    string writeDcfx = Environment.GetEnvironmentVariable("PnPWriteMetadataDcfx");
                    // Any non-empty value of the environment variable enables writing the .dcfx
                    // copy.
                    if (!string.IsNullOrEmpty(writeDcfx))
                    {
                        string dcfxFilename = Path.ChangeExtension(m_strProjectXML, "dcfx");
                        CreateDcfx(dcfxFilename, CacheDatabase, true);
                    }
                }
            }
            catch (System.Exception)
            {
                // Any exception makes Save return false. Changes already accepted into the cache
                // stay accepted.
                return false;
            }
            return true;
        }


        private void SaveProjectNameDescriptionV0()
        {
            XmlNode node = null;
            node = this.DocumentElement.SelectSingleNode("ProjectName");
            if (node == null)
            {
                // Missing nodes are created so that files without these elements gain them on
                // save.
                node = this.CreateElement("ProjectName");
                this.DocumentElement.AppendChild(node);
            }
            // A null name keeps the text already in the XML. The description is always
            // overwritten.
            node.InnerText = m_projName ?? node.InnerText; // a part with no data cache (Misc) has its name only here
            node = this.DocumentElement.SelectSingleNode("ProjectDescription");
            if (node == null)
            {
                node = this.CreateElement("ProjectDescription");
                this.DocumentElement.AppendChild(node);
            }
            node.InnerText = m_projDescription;
        }

        public virtual void DiscardChanges()
        {
            // Get the ids that were updated to global project XML
            PnPDatabase dataLink = CacheDatabase;
            if (dataLink != null)
            {
                PnPRowIdArray resetRowIds = CollectMetadataRowIds();
                // Pending metadata edits in the cache are rejected before the XML is reloaded, so
                // both sources return to their last saved state.
                dataLink.RejectChanges(resetRowIds);
            }

            this.AcquisitionManager.Terminate();
            this.RuleManager.Terminate();

            // Force a project reload to reset all values to ones previously stored.
            Load(m_strProjectXML);
        }

        #endregion general functions (open, close, load, save)

        #region ProjectName and Description
        private void LoadProjectNameFromCache()
        {
            PnPRow prjRow = ProjectRow;
            if (prjRow != null)
            {
                // If there is no project row, m_projName keeps its previous value, which may be
                // null.
                m_projName = (string)prjRow[PROJECTNAMECOLUMN];
            }
        }

        public PlantProject OwnerPlantProject
        {
            get
            {
                return m_OwnerPlantProject;
            }
            set
            {
                m_OwnerPlantProject = value;
            }
        }

        public string ProjectName
        {
            get
            {
                // Load information from cache only when it is not set already
                if (m_projName == null)
                {
                    LoadProjectNameFromCache();
                }
                return m_projName;
            }
            set
            {
                ProjectProperty prop = new ProjectProperty(GENERALCATEGORY, PROJECTNAMECOLUMN);
                SetProjectPropertyValue(prop, value);
            }
        }

        private void LoadProjectDescriptionFromCache()
        {
            PnPRow prjRow = ProjectRow;
            if (prjRow != null)
            {
                if (!prjRow.IsNull(PROJECTDESCRIPTIONCOLUMN))
                {
                    m_projDescription = (string)prjRow[PROJECTDESCRIPTIONCOLUMN];
                }
                else
                {
                    // A null column is stored as an empty string, so the getter stops going back
                    // to the cache.
                    m_projDescription = string.Empty;
                }
            }
        }

        public string ProjectDescription
        {
            get
            {
                // Load information from cache only when it is not set already
                if (m_projDescription == null)
                {
                    LoadProjectDescriptionFromCache();
                }
                return m_projDescription;
            }
            set
            {
                ProjectProperty prop = new ProjectProperty(GENERALCATEGORY, PROJECTDESCRIPTIONCOLUMN);
                SetProjectPropertyValue(prop, value);
            }
        }
        #endregion ProjectName and Description

        protected void LoadDefaultColumnOrder()
        {
            // Backward compatibility support
            string data = LocalResources.DefaultProjectColumnOrder;
            TextReader reader = new StringReader(data);
            try
            {
                // If parsing fails, the previous column order is kept. The reader is closed in
                // every case.
                m_projectDefaultColumnOrder = PnPDataGridColumnPersist.FromXmlTextReader(reader);
            }
            catch (System.Exception) { }
            finally
            {
                reader.Close();
            }
        }
    }
}
