/*
 * Static helpers copy class tables, relationship tables and counter seeds from one PnPDatabase to
 * another, while the instance members open, reconnect, change mode, drop and close a database
 * through its cache and engine. Most Open overloads build a PnPDatabaseLink, or take one, resolve
 * an engine from it, construct the PnPDatabase, then connect and fill the in-memory DataSet; the
 * XML-stream overload builds one with no engine at all. AcceptChanges writes pending in-memory
 * changes inside one engine transaction in a fixed order, then accepts the same changes in memory
 * and logs how long each stage took. Engine-less instances report themselves open and skip the
 * engine-guarded steps.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;

using Autodesk.ProcessPower.DataObjects.DbEngine;
using static Autodesk.ProcessPower.DataObjects.PnPHelpers;

namespace Autodesk.ProcessPower.DataObjects
{
    #region PnPDatabase
    public partial class PnPDatabase : IDisposable
    {
        #region Static Functions
        /// <summary>
        /// Streams rows of stab from the source engine into dtab on the destination engine, passing
        /// colname and rowids to the source reader. The destination adapter's InsertCommand drives
        /// the copy: with bulk copy the reader is handed over whole, otherwise each source row
        /// fills every insert parameter and runs the command once. A null src, or a source table
        /// with no adapter, copies nothing.
        /// </summary>
        internal static void CopyTableHelper(Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine src, Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine dest, DataTable stab, DataTable dtab, string colname, PnPRowIdArray rowids)
        {
            DbDataAdapter destAdapter = dest.FindAdapter(dtab);
            DbDataAdapter srcAdapter = src?.FindAdapter(stab);

            // InsertCommand is read before the source adapter is checked, so the destination
            // adapter must exist even when there is nothing to copy.
            DbCommand destcmd = destAdapter.InsertCommand;
            if (srcAdapter != null)
            {
                DbCommand cmd = srcAdapter.SelectCommand;
                DbDataReader reader = null;
                try
                {
                    try
                    {
                        reader = (DbDataReader)src.GetReader(stab.TableName, colname, rowids, null, null, false, null);
                    }
                    catch
                    {
                        // null reader is acceptable if the reference
                        // is NULL, which is why we don't throw the error
                    }
                    // With bulk copy the reader goes to BulkCopy as a whole and the per-parameter
                    // loop below is not used.
                    if (dest.SupportsBulkCopy)
                    {
                        dest.BulkCopy(dtab, reader);
                    }
                    else
                    {
                        // Caches each column's ordinal under the parameter's SourceColumn, so
                        // GetOrdinal runs once per column for the whole copy rather than once per
                        // row; a lookup that throws is not cached and is tried again on the next
                        // row.
                        Dictionary<string, int> colordinals = new Dictionary<string, int>();
                        while (reader != null && reader.Read())
                        {
                            foreach (DbParameter param in destcmd.Parameters)
                            {   // source column name for the param is the same as the SQL name
                                // Defaults to DBNull.Value, so a parameter whose column is missing
                                // from the reader, or whose read throws, is inserted as a database
                                // null instead of aborting the copy.
                                object paramvalue = DBNull.Value;
                                try
                                {
                                    int ordinal = -1;
                                    if (!colordinals.TryGetValue(param.SourceColumn, out ordinal))
                                    {
                                        ordinal = reader.GetOrdinal(param.SourceColumn);
                                        colordinals[param.SourceColumn] = ordinal;
                                    }
                                    if (ordinal >= 0)
                                    {
                                        paramvalue = reader[ordinal];
                                    }
                                }
                                catch { }
                                // Every parameter is set on every row, so no value from the
                                // previous row stays in the reused command.
                                Autodesk.ProcessPower.DataObjects.PnPHelpers.SetParameterValue(param, paramvalue);
                            }
                            // One ExecuteNonQuery per source row: copying 500 rows runs the insert
                            // 500 times.
                            destcmd.ExecuteNonQuery();
                        }
                    }
                }
                finally
                {
                    // The finally block runs whether the copy completes or throws, so the reader
                    // is closed and disposed before any exception leaves the helper.
                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose(); // necessary for MS driver to deal with CLOB
                    }
                }
            }
        }
        /// <summary>
        /// Copies one class table and then, recursively, each table in the destination's
        /// DerivedTables list. The destination physical table is created first, given its base
        /// table's schema unless it is a principal base. Because the recursion sits inside the
        /// HasRows check, a source table with no rows is skipped together with everything derived
        /// from it.
        /// </summary>
        internal static void CopyDataTable(PnPDatabase dbsrc, PnPDatabase dbdest, string pnptabname)
        {
            PnPTable preferrencesrctab = dbsrc.Tables[pnptabname];
            PnPTable preferencedesttab = dbdest.Tables[pnptabname];
            if (preferrencesrctab.HasRows)
            {
                DataTable desttable = preferencedesttab.AsDataTable();
                DataTable srctable = preferrencesrctab.AsDataTable();
                DataTable baseDt = preferencedesttab.IsPrincipalBase ? null : preferencedesttab.BaseTable.AsDataTable();
                dbdest.CreatePhysicalTable(pnptabname, desttable, baseDt, true);
                CopyTable(dbsrc, dbdest, srctable.TableName, desttable.TableName);
                foreach (string dername in preferencedesttab.DerivedTables)
                {
                    CopyDataTable(dbsrc, dbdest, dername);
                }
            }

        }
        /// <summary>
        /// Same walk as the overload above, but rowids is passed to CopyTable and down to every
        /// derived table, so only the listed rows are carried over at each level of the hierarchy.
        /// </summary>
        internal static void CopyDataTable(PnPDatabase dbsrc, PnPDatabase dbdest, string pnptabname, PnPRowIdArray rowids)
        {
            PnPTable preferrencesrctab = dbsrc.Tables[pnptabname];
            PnPTable preferencedesttab = dbdest.Tables[pnptabname];

            if (preferrencesrctab.HasRows)
            {
                DataTable desttable = preferencedesttab.AsDataTable();
                DataTable srctable = preferrencesrctab.AsDataTable();
                DataTable baseDt = preferencedesttab.IsPrincipalBase ? null : preferencedesttab.BaseTable.AsDataTable();
                dbdest.CreatePhysicalTable(pnptabname, desttable, baseDt, true);
                CopyTable(dbsrc, dbdest, srctable.TableName, desttable.TableName, rowids);
                foreach (string dername in preferencedesttab.DerivedTables)
                {
                    CopyDataTable(dbsrc, dbdest, dername, rowids);
                }
            }

        }
        /// <summary>
        /// Copies one relationship type's table: the physical table is created with no base table,
        /// filled via CopyTable, and only after the rows are inserted are the relationship indexes
        /// built. A type with no relationships in the source is skipped and gets no physical table
        /// in the destination.
        /// </summary>
        internal static void CopyRelationshipTable(PnPDatabase dbsrc, PnPDatabase dbdest, string rtname)
        {
            PnPRelationshipType rtsrc = dbsrc.RelationshipTypes[rtname];
            PnPRelationshipType rtdest = dbdest.RelationshipTypes[rtname];
            if (rtsrc.HasRelationships)
            {
                DataTable desttable = rtdest.AsDataTable();
                DataTable srctable = rtsrc.AsDataTable();
                dbdest.CreatePhysicalTable(rtname, desttable, null, false);
                CopyTable(dbsrc, dbdest, srctable.TableName, desttable.TableName);
                dbdest.CreateRelationshipIndexes(rtdest);
            }
        }
        /// <summary>
        /// Row-filtered form of the copy above; rowids reaches CopyTable only, while the create and
        /// index steps are unchanged.
        /// </summary>
        internal static void CopyRelationshipTable(PnPDatabase dbsrc, PnPDatabase dbdest, string rtname, PnPRowIdArray rowids)
        {
            PnPRelationshipType rtsrc = dbsrc.RelationshipTypes[rtname];
            PnPRelationshipType rtdest = dbdest.RelationshipTypes[rtname];
            if (rtsrc.HasRelationships)
            {
                DataTable desttable = rtdest.AsDataTable();
                DataTable srctable = rtsrc.AsDataTable();
                dbdest.CreatePhysicalTable(rtname, desttable, null, false);
                CopyTable(dbsrc, dbdest, srctable.TableName, desttable.TableName, rowids);
                dbdest.CreateRelationshipIndexes(rtdest);
            }
        }
        /// <summary>
        /// Carries counter positions from the source database to the destination so the
        /// destination's counters start from the source's current values. tablecounters and
        /// columncounters are parallel lists, and entry i of each names one counter.
        /// </summary>
        internal static void CopyCounters(PnPDatabase dbsrc, PnPDatabase dbdest)
        {
            // get the set of counters that need to be brought over
            StringCollection tablecounters = new StringCollection();
            StringCollection columncounters = new StringCollection();

            // Each PROPERTIES row whose ISCOUNTER column equals 'TRUE' adds one table/column pair;
            // for example rows (Pipe, Tag) and (Valve, Tag) become entries 0 and 1, and the
            // relationship counter appended below becomes entry 2.
            DataTable dtinfo = dbsrc.GetDataTable(PnPInformationSchema.PROPERTIES);
            string selectcrit = PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER + " = 'TRUE'";
            foreach (DataRow drinfo in dtinfo.Select(selectcrit))
            {
                string tabname = (string)drinfo[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME];
                string colname = (string)drinfo[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME];
                tablecounters.Add(tabname);
                columncounters.Add(colname);
            }
            // tables will bring over their own counters
            tablecounters.Add(RELATIONSHIPCOUNTER);
            // Added at the same index as RELATIONSHIPCOUNTER, keeping both lists the same length.
            columncounters.Add(PnPID);

            // get the counters as set in the source database
            int[] curcounterval = new int[tablecounters.Count];
            for (int i = 0; i < tablecounters.Count; i++)
            {
                int curval = dbsrc.GetCurrentCounterValue(tablecounters[i], columncounters[i]);
                curcounterval[i] = curval;
            }

            // set the next value for the table in the other database
            for (int i = 0; i < tablecounters.Count; i++)
            {
                // A pair listed twice in PROPERTIES is simply seeded twice with the same value.
                dbdest.SeedCounter(tablecounters[i], columncounters[i], curcounterval[i]);
            }

        }
        #endregion Static Functions

        #region Private Functions
        /// <summary>
        /// Marks every row of the named in-memory table as Added. DataRow.SetAdded only accepts
        /// rows in the Unchanged state and throws otherwise; a name for which GetDataTable returns
        /// null is ignored.
        /// </summary>
        private void SetTableRowsAdded(string tabname)
        {
            DataTable tab = GetDataTable(tabname);
            if (tab != null)
            {
                foreach (DataRow dr in tab.Rows)
                {
                    dr.SetAdded();
                }
            }
        }
        #endregion Private Functions

        #region Public Functions

        #region Constructors
        /// <summary>
        /// Name-based convenience overloads: unless given, the flags default to using the
        /// persistent cache without forcing it, dropping it or building the full cache.
        /// </summary>
        public static PnPDatabase Open(string dbname)
        {
            return PnPDatabase.Open(dbname, (string)null, (string)null, true, false, false);
        }
        public static PnPDatabase Open(string dbname, string userId, string password)
        {
            return PnPDatabase.Open(dbname, userId, password, true, false, false);
        }
        public static PnPDatabase Open(string dbname, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            return Open(dbname, null, null, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache);
        }
        public static PnPDatabase Open(string dbname, string userId, string password, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            return PnPDatabase.Open(dbname, userId, password, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, false);
        }
        /// <summary>
        /// Tries dbname first as a SQLite data source. If that open throws, dbname is read as an
        /// XML link file instead; if that read fails too, the first exception is the one thrown, so
        /// the caller sees why the SQLite open failed rather than the XML error.
        /// </summary>
        public static PnPDatabase Open(string dbname, string userId, string password, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bFullCacheCreate)
        {
            // allow this to work with creating a dbparams based on the name
            PnPDatabaseLink dbparams = null;
            try
            {
                dbparams = new PnPDatabaseLink();
                dbparams.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
                dbparams.Add("Data Source", dbname);
                dbparams.Name = dbname;
                return PnPDatabase.Open(dbparams, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bFullCacheCreate);
            }
            catch (Exception ex)
            {
                try
                {
                    dbparams = PnPDatabaseLink.FromXmlFile(dbname);
                }
                catch
                {
                    throw(ex);
                }
                // we need to always ensure the latest userid and password are set.
                if (!string.IsNullOrEmpty(userId))
                {
                    if (dbparams.Contains(PnPDatabaseLink.UserIDParam))
                    {
                        dbparams[PnPDatabaseLink.UserIDParam].Value = userId;
                    }
                    else
                    {
                        dbparams.Add(PnPDatabaseLink.UserIDParam, userId);
                    }
                }
                if (!string.IsNullOrEmpty(password))
                {
                    if (dbparams.Contains(PnPDatabaseLink.PasswordParam))
                    {
                        dbparams[PnPDatabaseLink.PasswordParam].Value = password;
                    }
                    else
                    {
                        dbparams.Add(PnPDatabaseLink.PasswordParam, password);
                    }
                }
                return PnPDatabase.Open(dbparams, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bFullCacheCreate);
            }
        }
        /// <summary>
        /// Link-based defaults match the name-based ones: persistent cache on, no forcing, no
        /// dropping, no full cache.
        /// </summary>
        public static PnPDatabase Open(PnPDatabaseLink dbparams)
        {
            return PnPDatabase.Open(dbparams, true, false, false, false);
        }
        public static PnPDatabase Open(PnPDatabaseLink dbparams, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            return PnPDatabase.Open(dbparams, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, false);
        }
        /// <summary>
        /// Central path for link-based opens: resolves the engine class named in the link, passes
        /// on its password callback, constructs the database with the cache flags, names it after
        /// the link, or 'tempname' when the link has no name, and connects in Shared mode. A null
        /// link raises NullReferenceException; an engine that can't be created raises
        /// FailedToCreateDbEngine.
        /// </summary>
        public static PnPDatabase Open(PnPDatabaseLink dbparams, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bCreateFullCache)
        {
            if (dbparams == null)
            {
                throw new NullReferenceException();
            }
            string dbengine = dbparams.DatabaseEngine;
            PnPDbEngine engine = PnPDbEngine.Create(ResolveEngineType(dbengine), dbengine);
            if (engine == null)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToCreateDbEngine);
            }

            // Assigned before dbase.Open connects, so the engine already holds the callback when
            // the connection is made.
            engine.ProviderPasswordCallback = dbparams.ProviderPasswordCallback;
            PnPDatabase dbase = new PnPDatabase(engine, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bCreateFullCache)
            {
                m_dbparams = dbparams
            };
            dbase.m_name = string.IsNullOrEmpty(dbparams.Name) ? "tempname" : dbparams.Name;
            dbase.Open(PnPDatabaseMode.Shared);
            return dbase;
        }
        /// <summary>
        /// Opens over a connection the caller already holds. All cache flags are false here, the
        /// open always asks FillDataset to upgrade, and takeOwnership is passed on to the cache's
        /// Connect.
        /// </summary>
        public static PnPDatabase Open(PnPDatabaseLink dbparams, System.Data.IDbConnection conn, bool takeOwnership)
        {
            if (dbparams == null)
            {
                throw new NullReferenceException();
            }
            string dbengine = dbparams.DatabaseEngine;

            PnPDbEngine engine = PnPDbEngine.Create(ResolveEngineType(dbengine), dbengine);
            if (engine == null)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToCreateDbEngine);
            }

            engine.ProviderPasswordCallback = dbparams.ProviderPasswordCallback;

            PnPDatabase dbase = new PnPDatabase(engine, false, false, false, false)
            {
                m_dbparams = dbparams
            };
            dbase.m_name = string.IsNullOrEmpty(dbparams.Name) ? "tempname" : dbparams.Name;
            dbase.Open(conn, PnPDatabaseMode.Shared, takeOwnership);
            return dbase;
        }
        public static PnPDatabase Open(string ConnectionString, string[] assemblies)
        {
            return PnPDatabase.Open(ConnectionString, assemblies, true, false, false, false);
        }
        public static PnPDatabase Open(string ConnectionString, string[] assemblies, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            return PnPDatabase.Open(ConnectionString, assemblies, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, false);
        }
        public static PnPDatabase Open(string ConnectionString, string[] assemblies, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bCreateFullCache)
        {
            // Always uses the SQLite engine class, whatever the connection string holds, and names
            // the database after the connection string. Listed assemblies are loaded before Open
            // runs; a failing load throws CannotUseAssembly and the database is never opened.
            PnPDatabase dbase = new PnPDatabase(PnPDbEngine.Create(ResolveEngineType(PnPDatabase.SQLiteEngineClass), PnPDatabase.SQLiteEngineClass), bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bCreateFullCache);
            if (assemblies != null)
            {
                foreach (string assembly in assemblies)
                {
                    dbase.UsingAssembly(assembly);
                }
            }
            dbase.m_name = ConnectionString;
            dbase.Open(PnPDatabaseMode.Shared);
            return dbase;
        }
        public static PnPDatabase Open(string name, System.IO.Stream xmlstream)
        {
            // Builds an engine-less database from XML with no persistent cache and no connection,
            // so IsOpen and Ping report true and engine-guarded calls such as Compress and
            // BackupDatabase do nothing.
            PnPDatabase dbase = new PnPDatabase(null, false, false, false, false);
            dbase.InitializeFromXmlStream(name, xmlstream);
            return dbase;
        }
        #endregion Constructors

        #region (Public) Open/Drop/Close

        public void Open()
        {
            Open(PnPDatabaseMode.Shared);
        }
        public void Open(PnPDatabaseMode mode)
        {
            Open(mode, false);
        }
        /// <summary>
        /// Runs only when the cache has an engine; otherwise it returns silently. The connection is
        /// made first and the mode recorded, then FillDataset loads the in-memory data and reports
        /// whether the cache must be upgraded, and the Connected event is raised only after
        /// m_dbCache.Open. PnPExceptions pass through unchanged; anything else becomes
        /// FailedToOpenDatabase with the original as inner exception.
        /// </summary>
        private void Open(PnPDatabaseMode mode, bool bUpgrade)
        {
            try
            {
                if (m_dbCache.HasEngine)
                {
                    // if an engine is already open
                    // change the mode before reopening the connection.
                    m_dbCache.Connect(m_dbparams.ToDictionary(), PnPDatabase.DatabaseToConnectionMode(mode));
                    m_mode = mode;
                    bool bForceUpgrade = FillDataset(bUpgrade);
                    m_dbCache.Open(bForceUpgrade);
                    OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Connected, null, this));
                }
            }
            catch (PnPException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToOpenDatabase, ex);
            }
        }
        /// <summary>
        /// Same sequence over a caller-supplied connection, except that FillDataset is always asked
        /// to upgrade.
        /// </summary>
        public void Open(IDbConnection conn, PnPDatabaseMode mode, bool takeOwnership)
        {
            try
            {
                if (m_dbCache.HasEngine)
                {
                    // if an engine is already open
                    // change the mode before reopening the connection.
                    m_dbCache.Connect(conn, m_dbparams.ToDictionary(), PnPDatabase.DatabaseToConnectionMode(mode), takeOwnership);
                    m_mode = mode;
                    bool bForceUpgrade = FillDataset(true);
                    m_dbCache.Open(bForceUpgrade);
                    OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Connected, null, this));
                }
            }
            catch (PnPException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToOpenDatabase, ex);
            }
        }
        /// <summary>
        /// An engine-backed database must be open to be dropped; a disconnected one raises
        /// DatabaseDisconnected. The current connection is closed, a fresh Exclusive connection is
        /// used for DropDatabase, and the finally block disconnects again even if the drop throws.
        /// The in-memory DataSet and collections stay in place until Close.
        /// </summary>
        public void Drop()
        {
            try
            {
                if (m_dbCache == null)
                {
                    return;
                }
                if (m_dbCache.HasEngine)
                {
                    if (this.IsOpen)
                    {
                        DisconnectDbEngine();
                    }
                    else
                    {
                        throw PnPException.Create(PnPCompletionStatus.DatabaseDisconnected);
                    }
                }
                // Checked again after the disconnect above; this reconnect is always Exclusive,
                // whatever m_mode holds.
                if (m_dbCache.HasEngine)
                {
                    m_dbCache.Connect(m_dbparams.ToDictionary(), PnPConnectionMode.Exclusive);
                    try
                    {
                        m_dbCache.DropDatabase();
                    }
                    finally
                    {
                        if (this.IsOpen)
                        {
                            DisconnectDbEngine();
                        }
                    }
                }
            }
            catch (PnPException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToDropDatabase, ex);
            }
        }
        /// <summary>
        /// Releases in reverse order of dependency: disconnect, then the cache, the table and
        /// relationship-type collections, and last the DataSet, after which the cached table
        /// references are cleared. Once m_dbCache is null, a repeated Close returns at the first
        /// check.
        /// </summary>
        public void Close()
        {
            if (m_dbCache == null)
            {
                // no need to throw exception
                return;
            }
            if (m_dbCache.HasEngine && this.IsOpen)
            {
                DisconnectDbEngine();
            }
            // the reverse of the dependency tree
            if (m_dbCache != null)
            {
                m_dbCache.Dispose();
                m_dbCache = null;
            }

            m_tablecoll.Dispose();
            m_tablecoll = null;

            m_rtypecoll.Dispose();
            m_rtypecoll = null;

            m_dataSet.Dispose();
            m_dataSet = null;

            m_attributeTable = null;
            m_rowRelationsTable = null;

            m_basetable = null;

        }
        /// <summary>
        /// Reconnects with the stored link and the last recorded mode; an already open or
        /// engine-less database is left as it is. Unlike Open, the DataSet is not refilled.
        /// </summary>
        public void Connect()
        {
            try
            {
                if (m_dbCache != null && m_dbCache.HasEngine && !this.IsOpen)
                {
                    m_dbCache.Connect(m_dbparams.ToDictionary(), PnPDatabase.DatabaseToConnectionMode(m_mode));
                    OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Connected, null, this));
                }
            }
            catch (PnPException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToConnect, ex);
            }
        }
        /// <summary>
        /// Disconnects only an open, engine-backed database; errors other than PnPException become
        /// FailedToDisconnect.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (m_dbCache != null && m_dbCache.HasEngine && this.IsOpen)
                {
                    DisconnectDbEngine();
                }
            }
            catch (PnPException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToDisconnect, ex);
            }
        }
        /// <summary>
        /// The transaction calls forward to the cache and do nothing once Close has set m_dbCache
        /// to null.
        /// </summary>
        public void StartTransaction()
        {
            if (m_dbCache != null)
            {
                m_dbCache.StartTransaction();
            }
        }
        public void CommitTransaction()
        {
            if (m_dbCache != null)
            {
                m_dbCache.CommitTransaction();
            }
        }
        public void RollbackTransaction()
        {
            if (m_dbCache != null)
            {
                m_dbCache.RollbackTransaction();
            }
        }
        /// <summary>
        /// Changing the mode requires an open database. With an engine the connection is dropped
        /// and reopened in the new mode; if that fails the previous mode's connection is restored
        /// and FailedToChangeDatabaseMode is thrown. Setting the current value again does nothing,
        /// and an engine-less database just records the new value.
        /// </summary>
        public PnPDatabaseMode Mode
        {
            get
            {
                return m_mode;
            }
            set
            {
                if (m_mode == value)
                {
                    return;
                }
                if (!IsOpen)
                {
                    throw PnPException.Create(PnPCompletionStatus.DatabaseDisconnected);
                }

                PnPDatabaseMode prevmode = m_mode;
                if (m_dbCache.HasEngine)
                {
                    try
                    {
                        DisconnectDbEngine();
                        m_dbCache.Connect(m_dbparams.ToDictionary(), PnPDatabase.DatabaseToConnectionMode(value));
                        m_mode = value;
                        OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Connected, null, this));
                    }
                    catch (Exception ex)
                    {
                        // The restore runs inside the catch; if this reconnect throws, its
                        // exception escapes instead of the wrapped one.
                        m_dbCache.Connect(m_dbparams.ToDictionary(), PnPDatabase.DatabaseToConnectionMode(prevmode));
                        m_mode = prevmode;
                        throw PnPException.Create(PnPCompletionStatus.FailedToChangeDatabaseMode, ex);
                    }
                }
                m_mode = value;
            }
        }
        /// <summary>
        /// Maps the two database modes one to one; any other value falls back to Shared.
        /// </summary>
        internal static PnPConnectionMode DatabaseToConnectionMode(PnPDatabaseMode mode)
        {
            PnPConnectionMode m;
            switch (mode)
            {
                case PnPDatabaseMode.Shared:
                    m = PnPConnectionMode.Shared;
                    break;
                case PnPDatabaseMode.Exclusive:
                    m = PnPConnectionMode.Exclusive;
                    break;
                default:
                    m = PnPConnectionMode.Shared;
                    break;
            }
            return m;
        }
        /// <summary>
        /// Listeners get Disconnecting while the connection is still open, before the tables and
        /// relationship types are told, and Disconnected only after the cache has disconnected.
        /// </summary>
        internal void DisconnectDbEngine()
        {
            if (m_dbCache.HasEngine)
            {
                OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Disconnecting, null, this));

                Tables.Disconnecting();
                RelationshipTypes.Disconnecting();
                m_dbCache.Disconnect();

                OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Disconnected, null, this));
            }
        }

        #endregion (Public) Open/Drop/Close

        #region Database Backup
        /// <summary>
        /// Backup is delegated to the engine; an engine-less database does nothing.
        /// </summary>
        public void BackupDatabase()
        {
            if (m_dbCache.HasEngine)
            {
                DBEngine.BackupDatabase();
            }
        }
        #endregion Database Backup

        #region Database Connections
        /// <summary>
        /// Both connection queries return null when there is no engine instead of throwing.
        /// </summary>
        public object GetCurrentConnectionId()
        {
            if (DBEngine != null)
            {
                return DBEngine.GetCurrentConnectionId();
            }
            return null;
        }
        public List<object> GetAllActiveConnectionIds()
        {
            if (DBEngine != null)
            {
                return DBEngine.GetAllActiveConnectionIds();
            }
            return null;
        }
        #endregion Database Connections

        #region Database Info
        /// <summary>
        /// Builds a separate engine from the given link just to ask where its data file lives; this
        /// instance's own engine and connection are not used. A null link raises
        /// NullReferenceException.
        /// </summary>
        public string GetDataFilename(PnPDatabaseLink dbparams)
        {
            if (dbparams == null)
            {
                throw new NullReferenceException();
            }
            string dbengine = dbparams.DatabaseEngine;
            PnPDbEngine engine = PnPDbEngine.Create(ResolveEngineType(dbengine), dbengine);
            return engine.DatabaseFileName(dbparams.ToDictionary());
        }
        #endregion Database Info

        #region Initial Database Creation
        // this is used on the read-only version of the database - OD Desktop
        private void InitializeFromXmlStream(string name, System.IO.Stream stream)
        {
            try
            {
                m_bUsePersistentCache = false;
                DataSet dset = new DataSet(name);
                dset.ReadXml(stream);
                // ReadXml leaves loaded rows in the Added state; accepting them at once makes them
                // Unchanged, so they are not reported as pending additions.
                dset.AcceptChanges();
                InitializeFromDataSet(name, dset);
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToOpenDatabase, ex);
            }
        }
        // same as above - OD Desktop Dataset
        private void InitializeFromDataSet(string name, DataSet dset)
        {
            try
            {
                // Swaps in the new DataSet and clears the attribute, row-relations and base table
                // references, so none of them still points into a previous DataSet.
                m_dataSet = dset;
                m_name = name;
                m_attributeTable = null;
                m_rowRelationsTable = null;
                m_basetable = null;
                // this will create read-only rowset tables
                Tables.Initialize(true, false);
                RelationshipTypes.Initialize(true, false);
                // Rebuilds the in-memory row-relation index from the ROWRELATIONS rows, keyed by
                // each row's ROWID converted to an int.
                foreach (DataRow dr in GetRowRelationsTable().Rows)
                {
                    int rowid = Convert.ToInt32(dr[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID]);
                    AddRowRelation(rowid, dr);
                }
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.FailedToOpenDatabase, ex);
            }
        }
        #endregion Initial Database Creation

        #region Misc
        /// <summary>
        /// Assemblies are keyed by the exact string passed in, so repeating the same string is a
        /// no-op, while a different spelling of the same path is added as a second entry. Load
        /// failures become CannotUseAssembly.
        /// </summary>
        public void UsingAssembly(string assembly)
        {
            try
            {
                // can only add an assembly once
                if (!m_assemblies.ContainsKey(assembly))
                {
                    Assembly asmbly = Assembly.LoadFrom(assembly);
                    m_assemblies.Add(assembly, asmbly);
                }
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.CannotUseAssembly, ex);
            }
        }

        /// <summary>
        /// CompactDatabase gets a single counter pair, the relationship counter with the PnPID
        /// column; an engine-less database skips the call. Any failure becomes
        /// DatabaseCompressionFailed.
        /// </summary>
        public void Compress()
        {
            try
            {
                var kvl = new LinkedList<KeyValuePair<string, string>>();
                if (m_dbCache.HasEngine)
                {
                    // relatinship counter is the same as the 
                    // table counter for the PnPBase table, which
                    // is the root 'class' of the persistent objects
                    var kv = new KeyValuePair<string, string>(RELATIONSHIPCOUNTER, PnPID);
                    kvl.AddLast(kv);
                    DBEngine.CompactDatabase(kvl);
                }
            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.DatabaseCompressionFailed, ex);
            }
        }

        #endregion Misc
        #region Public Properties

        ///<summary>
        /// Name of this database
        ///</summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        ///<summary>
        /// Indicates if the database is open (or TRUE of it is just an XML stream)
        ///</summary>
        public bool IsOpen
        {
            get
            {
                return !m_dbCache.HasEngine ? true :DBEngine.IsConnected;
            }
        }

        /// <summary>
        /// ping server
        /// </summary>
        public bool Ping()
        {
            // returning true because the db has no engine.
            if (!m_dbCache.HasEngine)
                return true;
            return DBEngine.PingServer();
        }

        #region Collections
        public PnPTables Tables
        {
            get
            {
                return m_tablecoll;
            }
        }
        public PnPRelationshipTypes RelationshipTypes
        {
            get
            {
                return m_rtypecoll;
            }
        }

        /// <summary>
        /// Plain settable reference; nothing in this class validates or disposes it.
        /// </summary>
        public PnPXDbReferenceManager XDbReferenceManager
        {
            get
            {
                return m_xdbRefManager;
            }
            set
            {
                m_xdbRefManager = value;
            }
        }
        #endregion Collections
        #endregion Public Properties



        #region Accept Changes
        /// <summary>
        /// Saves metadata only, inside a transaction when there is an engine. AcceptMetadataChanges
        /// and the PnPBase rowset cleanup run only when SaveMetadata returns true; any exception
        /// rolls back and is rethrown as FailedToAcceptChanged.
        /// </summary>
        public void AcceptSchemaChanges()
        {
            try
            {
                if (m_dbCache.HasEngine)
                {
                    this.m_dbCache.StartTransaction();
                }
                // stop at false because if this returns anything
                // other than false, we know that there was an
                // exception that was handled, and we don't
                // want to compound the error
                if (SaveMetadata())
                {
                    AcceptMetadataChanges();
                    Tables[PnPBase].CleanRowsetSchema();
                }
                if (m_dbCache.HasEngine)
                {
                    this.m_dbCache.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                if (m_dbCache.HasEngine)
                {
                    this.m_dbCache.RollbackTransaction();
                }
                throw PnPException.Create(PnPCompletionStatus.FailedToAcceptChanged, ex);
            }
        }
        /// <summary>
        /// Defaults: all changed rows, a full rather than shallow accept, and no metadata upgrade.
        /// </summary>
        public void AcceptChanges()
        {
            AcceptChanges(null);
        }
        public void AcceptChanges(PnPRowIdArray rowids)
        {
            AcceptChanges(rowids, false);
        }
        public void AcceptChanges(PnPRowIdArray rowids, bool bShallow)
        {
            AcceptChanges(rowids, bShallow, false);
        }
        /// <summary>
        /// Persists pending changes and then accepts them in memory. Inside one engine transaction
        /// it saves metadata, principal base tables, extension tables, relationships, row relations
        /// and metadata once more, then commits. Afterwards the in-memory DataSet is brought in
        /// line, deleted rows and relationships are removed, and in shallow mode rows with unsaved
        /// relationship changes are marked Modified. The stage timings are logged only when no
        /// exception escapes.
        /// </summary>
        public void AcceptChanges(PnPRowIdArray rowids, bool bShallow, bool bUpgradeMetadata)
        {
            // Millisecond timestamps and stage durations, written to the database listener at the
            // end.
            int starttime = 0, endclasstime = 0, endmetadatatime = 0, enddatatime = 0, endrelationshipstime = 0, endrelationschangestime = 0, endcommit = 0, endaccept = 0;
            int classtime = 0, metadatatime = 0, datatime = 0, relationshipstime = 0, relationschangestime = 0, committime = 0, accepttime = 0, memorytime = 0;
            int acceptpostmetatime = 0, acceptdatatime = 0, acceptrelationshipstime = 0, acceptrelationshipschangestime = 0;

            // Without a loaded DataSet there is nothing to save; the call returns without raising
            // any event.
            if (m_dataSet == null) return;
            CheckVersion();
            // The version check and EndEdits both run before any rows are collected or the
            // transaction begins.
            EndEdits();

            if (rowids == null)
            {
                // default to using all changed rows.
                rowids = GetChangedRowIds();
            }

            if (bUpgradeMetadata)
            {
                UpgradeMetadata();
            }

            // These maps stay null when there is no row list, and a null map stands for every row
            // in the save and accept calls below; PreprocessRowIdsForAccept fills them when rowids
            // is present.
            Dictionary<int, int> newrowidmap = null;
            Dictionary<int, int> deletedrowidmap = null;
            Dictionary<string, int> deletedtablerowcount = null;

            Dictionary<int, int> changedrowidmap = new Dictionary<int, int>();
            PnPRowIdArray deletedrelationships = new PnPRowIdArray();
            StringCollection principalTables = null;
            // Masking with int.MaxValue clears the sign bit of Environment.TickCount, keeping the
            // timestamps non-negative; a tick count of -5, for example, becomes 2147483643.
            starttime = (System.Environment.TickCount & int.MaxValue);
            if (rowids != null)
            {
                PreprocessRowIdsForAccept(rowids, out newrowidmap, out deletedrowidmap, out deletedtablerowcount);
            }
            else
            {
                // The Accepting event is raised from here only on the whole-database path.
                OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Accepting, null, this));
            }
            endclasstime = (System.Environment.TickCount & int.MaxValue);
            classtime = endclasstime - starttime;
            try
            {
                if (m_dbCache.HasEngine)
                {
                    this.m_dbCache.StartTransaction();
                }
                bool bAcceptMetadataChanges = false;
                if (!bShallow)
                {
                    // The first metadata save happens before any data is written; its result is
                    // overwritten by the second save, which decides whether AcceptMetadataChanges
                    // runs again after commit.
                    bAcceptMetadataChanges = SaveMetadata();
                    if (bAcceptMetadataChanges)
                    {
                        AcceptMetadataChanges();
                        Tables[PnPBase].CleanRowsetSchema();
                    }
                }
                endmetadatatime = (System.Environment.TickCount & int.MaxValue) ;
                metadatatime = endmetadatatime - endclasstime;

                // Data tables are saved when there is no row filter, the map being null, or when
                // the map has entries; an empty map skips every table. With a filter, only
                // principal base tables present as keys in deletedtablerowcount are saved.
                if (deletedrowidmap == null || deletedrowidmap.Count > 0)
                {
                    DataTable attributeTable = this.GetDataTable(PnPInformationSchema.TABLES);
                    principalTables = GetPrincipalBaseTables(attributeTable);
                    foreach (string baseTableName in principalTables)
                    {
                        // if rowids is null, we are checking all rows in the database, and so simply check the table name
                        // if the table has nothing to do with any of the rows in rowids, it will just return from
                        // the save
                        if (deletedtablerowcount == null || deletedtablerowcount.ContainsKey(baseTableName))
                        {
                            PnPTable basetable = this.Tables[baseTableName];
                            SaveDataTable(basetable, deletedrowidmap, deletedtablerowcount);
                        }
                    }
                }
                // Extension tables are accepted either for the tables keyed in
                // deletedtablerowcount, limited to rowids, or for every table with no filter.
                if (rowids != null)
                {
                    foreach (string tablename in deletedtablerowcount.Keys)
                    {
                        this.Tables[tablename].AcceptExtensionTableChanges(rowids);

                    }
                }
                else
                {
                    foreach (PnPTable table in Tables)
                    {
                        table.AcceptExtensionTableChanges(null);
                    }
                }
                endcommit = (System.Environment.TickCount & int.MaxValue);
                datatime = endcommit - endmetadatatime;
                // Relationships are skipped in shallow mode; otherwise each relationship type is
                // saved, sharing changedrowidmap and deletedrelationships with the row-relation,
                // accept and removal steps that follow.
                if (!bShallow)
                {
                    foreach (PnPRelationshipType rtype in this.RelationshipTypes)
                    {
                        SaveRelationships(rtype, newrowidmap, changedrowidmap, ref deletedrelationships);
                    }
                }
                endrelationshipstime = (System.Environment.TickCount & int.MaxValue);
                relationshipstime = endrelationshipstime - endcommit;

                // Row Relations
                bool bSaveRowRelations = false;
                if (!bShallow)
                {
                    bSaveRowRelations = SaveRowRelationChanges(newrowidmap, changedrowidmap);
                }
                endrelationschangestime = (System.Environment.TickCount & int.MaxValue);
                relationschangestime = endrelationschangestime - endrelationshipstime;

                // Metadata, again
                if (!bShallow)
                {
                    // Still inside the transaction; this result, not the first save's, decides the
                    // in-memory metadata accept after commit.
                    bAcceptMetadataChanges = SaveMetadata();
                }
                // Commit the transaction
                if (m_dbCache.HasEngine)
                {
                    this.m_dbCache.CommitTransaction();
                }
                endcommit = (System.Environment.TickCount & int.MaxValue);
                committime = endcommit - endrelationschangestime;
                // With no row map the whole DataSet is accepted at once; with one, metadata,
                // principal tables, relationships and row relations are accepted one by one using
                // the same maps as the save.
                if (newrowidmap == null)
                {
                    // This can only be null if every row is being accepted
                    m_dataSet.AcceptChanges();
                }
                else
                {
                    // Reorganize memory and set accept changes to memory resident dataset
                    // This part is for resyncing after commit
                    endaccept = (System.Environment.TickCount & int.MaxValue);
                    if (bAcceptMetadataChanges)
                        AcceptMetadataChanges();

                    endmetadatatime = (System.Environment.TickCount & int.MaxValue);
                    acceptpostmetatime = endmetadatatime - endaccept;

                    if (deletedrowidmap == null || deletedrowidmap.Count > 0)
                    {
                        foreach (string baseTableName in principalTables)
                        {
                            PnPTable basetable = this.Tables[baseTableName];
                            AcceptDataTableChanges(basetable, deletedrowidmap, deletedtablerowcount);
                        }
                    }
                    enddatatime = (System.Environment.TickCount & int.MaxValue);
                    acceptdatatime = enddatatime - endmetadatatime;

                    if (!bShallow)
                    {
                        foreach (PnPRelationshipType rtype in this.RelationshipTypes)
                        {
                            AcceptRelationshipsChanges(rtype, newrowidmap, changedrowidmap);
                        }
                    }
                    endrelationshipstime = (System.Environment.TickCount & int.MaxValue);
                    acceptrelationshipstime = endrelationshipstime - enddatatime;

                    if (!bShallow)
                    {
                        if (bSaveRowRelations)
                        {
                            AcceptRowRelationChanges(newrowidmap, changedrowidmap);
                        }
                    }
                    endrelationschangestime = (System.Environment.TickCount & int.MaxValue);
                    acceptrelationshipschangestime = endrelationschangestime - endrelationshipstime;
                }
                // With a row filter, only the deleted rows in the map and the relationships
                // collected during the save are removed; without one, the whole deleted-row and
                // deleted-relationship lists are cleared.
                if (deletedrowidmap != null)
                {
                    foreach (int rid in deletedrowidmap.Keys)
                    {
                        RemoveDeletedRow(rid);
                    }
                    foreach (int rid in deletedrelationships)
                    {
                        RemoveDeletedRelationship(rid);
                    }
                }
                else
                {
                    if (m_deletedRows != null)
                    {
                        m_deletedRows.Clear();
                    }
                    if (m_deletedRelationships != null)
                    {
                        m_deletedRelationships.Clear();
                    }
                }

                endaccept = (System.Environment.TickCount & int.MaxValue);
                accepttime = endaccept - endcommit;

                // Shallow mode saved no relationships, so any row in rowids that still has an
                // added, modified or deleted in-memory relationship is marked Modified and still
                // reports a change after this accept. One such relationship is enough, hence the
                // break.
                if (bShallow)
                {
                    foreach (int rid in rowids)
                    {
                        // this will now include deleted relationships since
                        // the memory relationship row doesn't get removed until
                        // the applicable PnPTable is accepted.
                        PnPRelationship[] rels = SelectRowRelationshipsInMemory(rid);
                        if (rels != null)
                        {
                            foreach (PnPRelationship rel in rels)
                            {
                                // this just deals with the scenario where the row
                                // is map and it's relationships are memory mapped
                                PnPMemoryRelationship mrel =
                                    rel as PnPMemoryRelationship;
                                if (mrel != null && (mrel.RelationshipState == DataRowState.Added ||
                                    mrel.RelationshipState == DataRowState.Modified ||
                                    mrel.RelationshipState == DataRowState.Deleted))
                                {
                                    // check that the row actually exists
                                    PnPRow row = GetRow(rid);
                                    if (row != null)
                                    {
                                        row.SetModified();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // ReleaseRows runs for the accepted rows as the last step before the Accepted
                // event, which carries newrowidmap and so carries null on the whole-database path.
                if (this.UsingPersistentLocalCache)
                {
                    this.ReleaseRows(rowids);
                }
                memorytime = (System.Environment.TickCount & int.MaxValue) - endaccept;
                OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction.Accepted, newrowidmap, this));

            }
            catch (PnPException pex)
            {
                // A lost connection is rethrown as it is, without rollback or wrapping, so the
                // caller sees DatabaseDisconnected; any other PnPException is rolled back and
                // wrapped as FailedToAcceptChanged.
                if (pex.ErrorCode == PnPCompletionStatus.DatabaseDisconnected)
                {   // we need to reconnect, so rollback()
                    // is partially irrelevant
                    throw;
                }
                else
                {
                    if (this.m_dbCache.HasEngine)
                    {
                        this.m_dbCache.RollbackTransaction();
                    }
                    throw PnPException.Create(PnPCompletionStatus.FailedToAcceptChanged, pex);
                }
            }
            catch (Exception ex)
            {
                // Non-PnP exceptions get the same rollback and wrapping.
                if (m_dbCache.HasEngine)
                {
                    this.m_dbCache.RollbackTransaction();
                }
                throw PnPException.Create(PnPCompletionStatus.FailedToAcceptChanged, ex);
            }
            // Reached only when the accept succeeds; durations are in milliseconds and the
            // indented entries break down the post-commit Accept phase.
            WriteToDatabaseListener($"----------------------------------------------\n");
            WriteToDatabaseListener($"Collected classnames {classtime}.\n");
            WriteToDatabaseListener($"Metadata save {metadatatime}.\n");
            WriteToDatabaseListener($"Data table save {datatime}.\n");
            WriteToDatabaseListener($"Relationship save {relationshipstime}.\n");
            WriteToDatabaseListener($"Row relations save {relationschangestime}.\n");
            WriteToDatabaseListener($"commit {committime}.\n");
            WriteToDatabaseListener($"Accept {accepttime}.\n");
            WriteToDatabaseListener($"    post metadata {acceptpostmetatime}.\n");
            WriteToDatabaseListener($"    data tables {acceptdatatime}.\n");
            WriteToDatabaseListener($"    relationships {acceptrelationshipstime}.\n");
            WriteToDatabaseListener($"    row relations {acceptrelationshipschangestime}.\n");
            WriteToDatabaseListener($"Release memory {memorytime}.\n");
        }
        #endregion Accept Changes
        #endregion Public Functions
    }
    #endregion PnPDatabase
}
