/*
 * Creates and copies PnP databases. Every creation path goes through CreateEmptyDatabase, which
 * builds the engine from the link, creates storage and opens the database shared; Create then adds
 * the base table and the reference relationship type if they are missing. The CreateCopy workers
 * copy the metadata tables in one engine transaction, reload the destination dataset, optionally
 * copy data, row relations, relationship tables and indexes, then commit, copy counters and
 * upgrade; a failure rolls back, drops the destination and rethrows. The row-id variant copies
 * only selected rows, in MAX_SELECT_BATCH batches. Descriptor-row properties expose id, type,
 * schema revision and a cached version.
 */
using System;
using System.Reflection;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.Resources;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Xml.Schema;

using Autodesk.ProcessPower.DataObjects.DbEngine;


namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase : IDisposable
    {
        private PnPDatabasePersistActionEventHandler m_OnDatabasePersistAction;
        private PnPSchemaChangedEventHandler m_OnSchemaChanged;
        private PnPOperationOccurredEventHandler m_OnOperationOccurred;
        private PnPRowConstraintsCheckEventHandler m_OnRowConstraintsCheck;

        /// <summary>
        /// Built last in the constructor from the engine and the cache flags; DBEngine and every
        /// adapter used by the copy code are reached through it.
        /// </summary>
        internal PnPPersistentCache m_dbCache;

        protected string m_name;

        protected PnPDatabaseLink m_dbparams;
        protected bool m_bOpen;
        /// <summary>
        /// Only nulled in Dispose and never assigned in the constructor, so IsDisposed reports true
        /// until something else assigns it.
        /// </summary>
        protected DataSet m_dataSet;
        protected bool m_bMetadataUpgraded;

        protected DataTable m_attributeTable;
        protected DataTable m_rowRelationsTable;

        protected PnPTables m_tablecoll;
        protected PnPRelationshipTypes m_rtypecoll;

        protected PnPTable m_basetable;
        protected PnPXDbReferenceManager m_xdbRefManager;

        /// <summary>
        /// Keyed case-insensitively, so names differing only in case map to the same attached
        /// database.
        /// </summary>
        protected Dictionary<string, PnPDatabase> m_attacheDbs;

        protected PnPStreamingContext m_ctx;
        protected PnPOperationObjectSerializer m_serializer;

        /// <summary>
        /// Keyed with ordinal, case-sensitive comparison, unlike the other string-keyed
        /// dictionaries here.
        /// </summary>
        protected Dictionary<string, Assembly> m_assemblies;
        protected System.Resources.ResourceManager m_rm;

        protected bool m_delayTableCreation;
        protected bool m_truncateLongStrings;

        protected PnPDatabaseMode m_mode;

        protected Dictionary<int, PnPTableRow> m_deletedRows;
        protected Dictionary<int, PnPRelationship> m_deletedRelationships;
        protected Dictionary<int, Dictionary<int, DataRow>> m_rowrelations;

        protected bool m_bReverting;

        /// <summary>
        /// Case-insensitive keys: two counter names differing only in case share one entry.
        /// </summary>
        protected Dictionary<string, int> m_offlineCounters;
        protected LinkedList<PnPOperationOccurredEventArgs> m_opStack;
        protected bool m_bCompletingOperation;

        /// <summary>
        /// Seeded with Environment.TickCount, the millisecond tick count since system start.
        /// </summary>
        protected int m_lastCollected;

        protected int m_maxCacheSize;
        protected int m_collectionInterval;

        protected PnPRowIdArray m_cachedrowids;

        protected bool m_bCacheAlways;
        protected bool m_bUsePersistentCache;

        /// <summary>
        /// -1 means not read yet; Version fills it from the descriptor row on first access and
        /// returns the cached value afterwards.
        /// </summary>
        protected int m_version;

        protected bool m_bWriteTombstones;
        protected Dictionary<string, bool> m_tableTombstone;
        protected PnPDbSelectCommand m_tombstoneSelectCmd;

        protected Dictionary<string, bool> m_exemptTables;

        /// <summary>
        /// Sets every field to its starting value; the persistent cache is created last, once all
        /// other fields have their defaults, and receives this instance together with the engine
        /// and flags.
        /// </summary>
        internal PnPDatabase(PnPDbEngine dbengine, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bFullCacheBuildOnCreate)
        {
            m_delayTableCreation = true;

            m_bOpen = false;
            m_name = string.Empty;

            m_mode = PnPDatabaseMode.Shared;

            m_attributeTable = null;
            m_rowRelationsTable = null;

            m_tablecoll = new PnPTables(this);
            m_rtypecoll = new PnPRelationshipTypes(this);

            m_xdbRefManager = new PnPXDbReferenceManager(this);

            m_assemblies = new Dictionary<string, Assembly>(StringComparer.Ordinal);
            
            m_ctx = new PnPStreamingContext(this);
            m_serializer = new PnPOperationObjectSerializer(m_ctx);

            m_deletedRows = new Dictionary<int, PnPTableRow>();
            m_deletedRelationships = new Dictionary<int, PnPRelationship>();

            m_rowrelations = new Dictionary<int, Dictionary<int, DataRow>>();

            m_offlineCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            m_attacheDbs = new Dictionary<string, PnPDatabase>(StringComparer.OrdinalIgnoreCase);
            
            m_basetable = null;

            m_opStack = null;
            m_bCompletingOperation = false;

            m_bMetadataUpgraded = false;

            m_lastCollected = Environment.TickCount;

            // Starting values only: 100000 cache entries, a collection interval of 30000, and no
            // forced caching.
            m_maxCacheSize = 100000;
            m_collectionInterval = 30000;
            m_cachedrowids = new PnPRowIdArray();
            m_bCacheAlways = false;
            // Set to true whatever bUsingPersistentCache is; that argument is passed only to the
            // PnPPersistentCache built below.
            m_bUsePersistentCache = true;

            // These are static, so constructing any database replaces the switches shared by all
            // instances and clears the shared listener.
            s_dataObjectsSwitch = new BooleanSwitch("DataObjectsSwitch", "Data Object Trace Excecution Switch");
            s_exceptionSwitch = new BooleanSwitch("DataObjectsExceptionsSwitch", "Data Object Exception Switch");
            s_dataObjectListener = null;

            m_tombstoneSelectCmd = null;
            m_bWriteTombstones = false;

            m_tableTombstone = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            // Long strings are truncated by default; TruncateLongStrings can change this.
            m_truncateLongStrings = true;

            m_version = -1;

            m_exemptTables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            m_dbCache = new PnPPersistentCache(this, dbengine, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bFullCacheBuildOnCreate);
        }

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern: the managed cleanup runs once here, and finalization is
        /// suppressed because the work is already done.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released; all cleanup below touches managed objects
        /// only.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                Close();

                m_attributeTable = null;
                m_rowRelationsTable = null;
                m_dataSet = null;
                m_basetable = null;

                // The listener is flushed before the tombstone command is disposed, so pending
                // trace output is written out.
                FlushListener();

                if (m_tombstoneSelectCmd != null)
                {
                    m_tombstoneSelectCmd.Dispose();
                    m_tombstoneSelectCmd = null;
                }
            }
        }

        /// <summary>
        /// Tied to the dataset reference rather than a separate flag, so any null m_dataSet counts
        /// as disposed.
        /// </summary>
        public bool IsDisposed { get { return (m_dataSet == null); } }

        #endregion

        public PnPDbEngine DBEngine { get { return PersistentCache.DBEngine; } }
        internal PnPPersistentCache PersistentCache { get { return m_dbCache; } }

        /// <summary>
        /// Guid.Empty is returned when there is no descriptor row.
        /// </summary>
        public Guid DbId
        {
            get
            {
                DataRow row = GetDatabaseDescriptorRow();
                if (row == null)
                    return Guid.Empty;

                return PnPHelpers.GetGuid(row[PnPInformationSchema.DATABASE_TABLE.DBID]);
            }
        }

        /// <summary>
        /// Returns an empty string when no descriptor row exists; otherwise the stored value is
        /// cast straight to string.
        /// </summary>
        public string DbType
        {
            get
            {
                DataRow row = GetDatabaseDescriptorRow();
                if (row == null)
                    return string.Empty;

                return (string)row[PnPInformationSchema.DATABASE_TABLE.DBTYPE];
            }
        }

        /// <summary>
        /// The getter reads 0 both when the descriptor row is absent and when its revision column
        /// is null.
        /// </summary>
        public int SchemaRevision
        {
            get
            {
                DataRow row = GetDatabaseDescriptorRow();
                if (row == null)
                    return 0;

                if (row.IsNull(PnPInformationSchema.DATABASE_TABLE.METADATAREVISION))
                    return 0;

                return (int)row[PnPInformationSchema.DATABASE_TABLE.METADATAREVISION];
            }

            // Unlike SetSchemaRevision, the setter calls AcceptChanges at once, so the row is no
            // longer marked modified and a later adapter update of the descriptor table will not
            // write this value; with no descriptor row the assignment is ignored.
            set
            {
                DataRow row = GetDatabaseDescriptorRow();
                if (row == null)
                    return;

                row[PnPInformationSchema.DATABASE_TABLE.METADATAREVISION] = value;
                row.AcceptChanges();
            }
        }

        /// <summary>
        /// The first call reads the descriptor row and caches the result in m_version; a missing
        /// row or null column gives DB_VERSION_0. Later edits to the row are not seen because the
        /// cached value is returned.
        /// </summary>
        public int Version
        {
            get
            {
                if (m_version == -1)
                {
                    DataRow row = GetDatabaseDescriptorRow();
                    if (row == null)
                        m_version = DB_VERSION_0;
                    else
                    {
                        if (row.IsNull(PnPInformationSchema.DATABASE_TABLE.VERSION))
                            m_version = DB_VERSION_0;
                        else
                            m_version = (int)row[PnPInformationSchema.DATABASE_TABLE.VERSION];
                    }
                }

                return m_version;
            }
        }

        /// <summary>
        /// Only an exact match with DB_VERSION_CURRENT passes; any other value, higher or lower,
        /// throws OlderDatabaseVersion with the version text in the exception parameters.
        /// </summary>
        internal void CheckVersion()
        {
            int version = Version;
            if (version != DB_VERSION_CURRENT)
            {
                PnPException ex = PnPException.Create(PnPCompletionStatus.OlderDatabaseVersion);
                ex.Parameters[PnPException.PARAM_VERSION] = Convert.ToString(version);
                throw ex;
            }
        }

        /// <summary>
        /// Reads through SchemaRevision, so a missing or null revision counts as 0 and the first
        /// increment writes 1; the row is left modified so a later adapter update persists it.
        /// </summary>
        internal void IncreamentSchemaRevision()
        {
            int rev = SchemaRevision;
            SetSchemaRevision(rev + 1);
        }

        /// <summary>
        /// Leaves the row in the modified state (no AcceptChanges), which lets CreateCopy push the
        /// value through the descriptor table's adapter before accepting it; does nothing when no
        /// descriptor row exists.
        /// </summary>
        internal void SetSchemaRevision(int rev)
        {
            DataRow row = GetDatabaseDescriptorRow();
            if (row == null)
                return;

            row[PnPInformationSchema.DATABASE_TABLE.METADATAREVISION] = rev;
        }

        public bool TruncateLongStrings
        {
            get { return m_truncateLongStrings; }
            set { m_truncateLongStrings = value; }
        }

        /// <summary>
        /// Always creates storage at DB_VERSION_CURRENT, then adds the base table and the reference
        /// relationship type only if the new database does not already have them, and finally
        /// accepts all changes so they do not appear as pending edits.
        /// </summary>
        public static PnPDatabase Create(PnPDatabaseLink dbparams, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bCreateFullCache)
        {
            PnPDatabase newdb = CreateEmptyDatabase(dbparams, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bCreateFullCache, DB_VERSION_CURRENT);

            if (!newdb.Tables.Contains(PnPInformationSchema.PNPBASE))
            {
                PnPTable table = null;

                table = new PnPTable(PnPInformationSchema.PNPBASE, null, true);

                PnPColumn column = null;
                DataColumn dbcol = null;

                // The id column is the only one whose DataColumn is captured; it becomes the
                // primary key constraint below.
                column = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.PNPID, typeof(long), true);
                column.IsSystem = true;
                dbcol = column.AsDataColumn();
                table.Columns.Add(column);

                // Class names get the default string length; the remaining system columns pass -1
                // as their length argument.
                column = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME, typeof(string), PnPDatabase.DefaultStringValueLength);
                column.IsSystem = true;
                table.Columns.Add(column);

                column = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.STATUS, typeof(short), -1);
                column.IsSystem = true;
                table.Columns.Add(column);

                
                column = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.REVISION, typeof(short), -1);
                column.IsSystem = true;
                table.Columns.Add(column);

                column = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.PNPGUID, typeof(Guid), -1);
                column.IsSystem = true;
                table.Columns.Add(column);

                column = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP, typeof(long), -1);
                column.IsSystem = true;
                table.Columns.Add(column);

                // The true flag makes this unique constraint the table's primary key, built on the
                // PNPID column captured above.
                table.AsDataTable().Constraints.Add("PK", dbcol, true);

                newdb.Tables.Add(table);

                PnPTable newtable = newdb.Tables[PnPInformationSchema.PNPBASE];
            }

            // The reference relationship type has two roles, referencing and referenced, both on
            // the base table and both with many cardinality.
            if (!newdb.RelationshipTypes.Contains("ReferenceRelationship"))
            {
                PnPRelationshipType rtype = new PnPRelationshipType("ReferenceRelationship");
                rtype.RoleTypes.Add(new PnPRoleType("Referencing", PnPInformationSchema.PNPBASE, RoleCardinality.Many));
                rtype.RoleTypes.Add(new PnPRoleType("Referenced", PnPInformationSchema.PNPBASE, RoleCardinality.Many));

                newdb.RelationshipTypes.Add(rtype);
            }

            newdb.AcceptChanges();
            return newdb;
        }

        /// <summary>
        /// Defaults: persistent cache requested, no forced use, no forced drop, no full cache
        /// build.
        /// </summary>
        public static PnPDatabase Create(PnPDatabaseLink dbparams)
        {
            return Create(dbparams, true, false, false, false);
        }

        /// <summary>
        /// A null link throws NullReferenceException directly. The engine is built from the link's
        /// engine string and must exist before the database object, because the constructor hands
        /// it to the persistent cache; storage is created at the given version before Open, which
        /// opens the new database in shared mode.
        /// </summary>
        static PnPDatabase CreateEmptyDatabase(PnPDatabaseLink dbparams, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bCreateFullCache, int version)
        {
            if (dbparams == null)
                throw new System.NullReferenceException();

            string connection = dbparams.DatabaseEngine;

            // verify we have an initial connection
            PnPDbEngine dbengine = PnPDbEngine.Create(ResolveEngineType(connection), connection);
            if (dbengine == null)
                throw PnPException.Create(PnPCompletionStatus.FailedToCreateDbEngine);

            // The password callback is copied onto the engine before the database and its storage
            // are created.
            dbengine.ProviderPasswordCallback = dbparams.ProviderPasswordCallback;

            PnPDatabase newdb = new PnPDatabase(dbengine, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bCreateFullCache);

            newdb.CreateStorage(dbparams, version);
            newdb.Open(PnPDatabaseMode.Shared);

            return newdb;
        }

        /// <summary>
        /// Opens the source from its link just for the copy; the finally block closes the source
        /// whether or not the copy succeeds, while the returned copy stays open.
        /// </summary>
        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabaseLink source, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            PnPDatabase dbsrc = null;
            try
            {
                dbsrc = Open(source);
                return CreateCopy(dbparams, dbsrc, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache);
            }
            finally
            {
                if (dbsrc != null)
                    dbsrc.Close();
            }
        }

        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabaseLink source)
        {
            return CreateCopy(dbparams, source, true, false, false);
        }

        /// <summary>
        /// Full copy (data included) without a full cache build.
        /// </summary>
        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabase dbsrc, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            return CreateCopy(dbparams, dbsrc, false, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, false);
        }

        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabase dbsrc, bool bMetadataOnly, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache)
        {
            return CreateCopy(dbparams, dbsrc, bMetadataOnly, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, false);
        }

        /// <summary>
        /// The destination is created at the source's version rather than the current one and
        /// upgraded only at the end. The empty database is created outside the transaction;
        /// metadata, data, indexes and the descriptor are written inside it, while counters and
        /// Upgrade run after the commit.
        /// </summary>
        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabase dbsrc, bool bMetadataOnly, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bFullCacheCreate)
        {
            PnPDatabase dest = null;

            Stopwatch watch = new Stopwatch();

            try
            {
                int version = dbsrc.Version;

                watch.Start();
                dest = CreateEmptyDatabase(dbparams, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bFullCacheCreate, version);
                watch.Stop();

                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Create Empty DB: {0}", watch.Elapsed));
                watch.Restart();

                // Everything written from here until CommitTransaction is undone by the rollback
                // in the catch block.
                dest.DBEngine.StartTransaction();

                dest.WriteDatabaseDescriptor(dest.GetDataSet());

                // Metadata tables are copied in a fixed order: tables and properties, attributes,
                // relationship and role types, then index definitions.
                CopyTable(dbsrc, dest, PnPInformationSchema.TABLES, PnPInformationSchema.TABLES);
                CopyTable(dbsrc, dest, PnPInformationSchema.PROPERTIES, PnPInformationSchema.PROPERTIES);

                CopyTable(dbsrc, dest, PnPInformationSchema.TABLEATTRIBUTES, PnPInformationSchema.TABLEATTRIBUTES);
                CopyTable(dbsrc, dest, PnPInformationSchema.COLUMNATTRIBUTES, PnPInformationSchema.COLUMNATTRIBUTES);

                CopyTable(dbsrc, dest, PnPInformationSchema.RELATIONSHIPTYPES, PnPInformationSchema.RELATIONSHIPTYPES);
                CopyTable(dbsrc, dest, PnPInformationSchema.ROLETYPES, PnPInformationSchema.ROLETYPES);
                CopyTable(dbsrc, dest, PnPInformationSchema.RELATIONSHIPPROPERTIES, PnPInformationSchema.RELATIONSHIPPROPERTIES);

                CopyTable(dbsrc, dest, PnPInformationSchema.INDEXES, PnPInformationSchema.INDEXES);
                CopyTable(dbsrc, dest, PnPInformationSchema.INDEXCOLUMNS, PnPInformationSchema.INDEXCOLUMNS);

                // Reloads the destination's in-memory schema from the metadata just copied, so the
                // data copy, relationship lookups and index names below see the source's tables.
                dest.FillDataset(false);

                watch.Stop();
                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy metadata DB: {0}", watch.Elapsed));
                watch.Restart();

                if (!bMetadataOnly)
                {
                    CopyDataTable(dbsrc, dest, PnPBase);

                    watch.Stop();
                    dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy data tables: {0}", watch.Elapsed));
                    watch.Restart();

                    CopyTable(dbsrc, dest, PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS);

                    watch.Stop();
                    dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy Row Relations: {0}", watch.Elapsed));
                    watch.Restart();

                    // Relationship tables are copied per relationship type of the source, one
                    // table per type name.
                    foreach (PnPRelationshipType reltype in dbsrc.RelationshipTypes)
                    {
                        CopyRelationshipTable(dbsrc, dest, reltype.Name);
                    }

                    watch.Stop();
                    dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy Relationships: {0}", watch.Elapsed));
                    watch.Restart();

                    // Physical indexes are built only after all data rows are in place, and only
                    // on the full-data path.
                    StringCollection names = dest.IndexNames(null);
                    foreach (string name in names)
                    {
                        dest.CreatePhysicalIndex(name);
                    }


                    // Pending in-memory changes to the tables table are written through its
                    // adapter and then accepted.
                    DataTable tablestable = dest.GetDataTable(PnPInformationSchema.TABLES);
                    if (tablestable != null)
                    {
                        dest.m_dbCache.GetAdapter(tablestable).UpdateTable(tablestable);
                        tablestable.AcceptChanges();
                    }
                }

                // Left modified on purpose so the descriptor update below writes the source's
                // schema revision into the destination.
                dest.SetSchemaRevision(dbsrc.SchemaRevision);

                DataTable dbdescstable = dest.GetDataTable(PnPInformationSchema.DATABASE);
                if ((dbdescstable != null) && (dest.DBEngine != null))
                    dest.m_dbCache.GetAdapter(dbdescstable).UpdateTable(dbdescstable);

                watch.Stop();
                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Extra work: {0}", watch.Elapsed));
                watch.Restart();

                dest.DBEngine.CommitTransaction();

                // Accepted only after the commit succeeds, so a failed commit leaves the
                // descriptor changes pending.
                if (dbdescstable != null)
                    dbdescstable.AcceptChanges();

                if (!bMetadataOnly)
                {
                    // Counters are copied after the commit, outside the transaction.
                    CopyCounters(dbsrc, dest);
                }

                dest.Upgrade();

                watch.Stop();
                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Commit {0}", watch.Elapsed));
                watch.Restart();
            }
            catch
            {
                if (dest != null)
                {
                    dest.DBEngine.RollbackTransaction();

                    try
                    {
                        dest.Drop();
                    }
                    catch { }
                }

                throw;
            }

            return dest;
        }

        /// <summary>
        /// Same sequence as the full copy, except that only the rows listed in rowids are copied
        /// and row relations and relationship rows are filtered to match them.
        /// </summary>
        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabase dbsrc, bool bMetadataOnly, bool bUsingPersistentCache, bool bForceUsingPersistentCache, bool bForceDropPersistentCache, bool bFullCacheCreate, PnPRowIdArray rowids)
        {
            PnPDatabase dest = null;

            Stopwatch watch = new Stopwatch();

            try
            {
                int version = dbsrc.Version;

                watch.Start();
                dest = CreateEmptyDatabase(dbparams, bUsingPersistentCache, bForceUsingPersistentCache, bForceDropPersistentCache, bFullCacheCreate, version);
                watch.Stop();

                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Create Empty DB: {0}", watch.Elapsed));
                watch.Restart();

                dest.DBEngine.StartTransaction();

                dest.WriteDatabaseDescriptor(dest.GetDataSet());

                CopyTable(dbsrc, dest, PnPInformationSchema.TABLES, PnPInformationSchema.TABLES);
                CopyTable(dbsrc, dest, PnPInformationSchema.PROPERTIES, PnPInformationSchema.PROPERTIES);

                CopyTable(dbsrc, dest, PnPInformationSchema.TABLEATTRIBUTES, PnPInformationSchema.TABLEATTRIBUTES);
                CopyTable(dbsrc, dest, PnPInformationSchema.COLUMNATTRIBUTES, PnPInformationSchema.COLUMNATTRIBUTES);

                CopyTable(dbsrc, dest, PnPInformationSchema.RELATIONSHIPTYPES, PnPInformationSchema.RELATIONSHIPTYPES);
                CopyTable(dbsrc, dest, PnPInformationSchema.ROLETYPES, PnPInformationSchema.ROLETYPES);
                CopyTable(dbsrc, dest, PnPInformationSchema.RELATIONSHIPPROPERTIES, PnPInformationSchema.RELATIONSHIPPROPERTIES);

                CopyTable(dbsrc, dest, PnPInformationSchema.INDEXES, PnPInformationSchema.INDEXES);
                CopyTable(dbsrc, dest, PnPInformationSchema.INDEXCOLUMNS, PnPInformationSchema.INDEXCOLUMNS);

                dest.FillDataset(false);

                watch.Stop();
                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy metadata DB: {0}", watch.Elapsed));
                watch.Restart();

                if (!bMetadataOnly)
                {
                    CopyDataTable(dbsrc, dest, PnPBase, rowids);

                    watch.Stop();
                    dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy data tables: {0}", watch.Elapsed));
                    watch.Restart();

                    // Returns, per relationship type, each relation id found for the selected rows
                    // with the number of row-relation entries that matched it.
                    Dictionary<string, Dictionary<int, int>> byrel = CreateRowRelationsTableCopy(dbsrc, dest, rowids);

                    watch.Stop();
                    dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy Row Relations: {0}", watch.Elapsed));
                    watch.Restart();

                    // A relation is copied only when its count exceeds 1, meaning at least two of
                    // its entries point at selected rows: if relation 7 has entries for rows 10
                    // and 20 and rowids holds only 10, its count is 1 and it is left out.
                    foreach (KeyValuePair<string, Dictionary<int,int>> reltype in byrel)
                    {
                        PnPRowIdArray relids = new PnPRowIdArray();
                        foreach (KeyValuePair<int, int> kvp in reltype.Value)
                        {
                            if (kvp.Value > 1)
                                relids.AddLast(kvp.Key);
                        }
                        
                        CopyRelationshipTable(dbsrc, dest, reltype.Key, relids);
                    }

                    watch.Stop();
                    dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Copy Relationships: {0}", watch.Elapsed));
                    watch.Restart();

                    StringCollection names = dest.IndexNames(null);
                    foreach (string name in names)
                    {
                        dest.CreatePhysicalIndex(name);
                    }


                    DataTable tablestable = dest.GetDataTable(PnPInformationSchema.TABLES);
                    if (tablestable != null)
                    {
                        dest.m_dbCache.GetAdapter(tablestable).UpdateTable(tablestable);
                        tablestable.AcceptChanges();
                    }
                }

                dest.SetSchemaRevision(dbsrc.SchemaRevision);

                DataTable dbdescstable = dest.GetDataTable(PnPInformationSchema.DATABASE);
                if ((dbdescstable != null) && (dest.DBEngine != null))
                    dest.m_dbCache.GetAdapter(dbdescstable).UpdateTable(dbdescstable);

                watch.Stop();
                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Extra work: {0}", watch.Elapsed));
                watch.Restart();

                dest.DBEngine.CommitTransaction();

                if (dbdescstable != null)
                    dbdescstable.AcceptChanges();

                if (!bMetadataOnly)
                {
                    CopyCounters(dbsrc, dest);
                }

                dest.Upgrade();

                watch.Stop();
                dbsrc.WriteToDatabaseListener(string.Format("CreateCopy - Commit {0}", watch.Elapsed));
                watch.Restart();
            }
            catch
            {
                if (dest != null)
                {
                    dest.DBEngine.RollbackTransaction();

                    try
                    {
                        dest.Drop();
                    }
                    catch { }
                }

                throw;
            }

            return dest;
        }

        #region Copy

        /// <summary>
        /// This call binds to the five-argument overload, so true here is bUsingPersistentCache;
        /// the result is a full copy with data, not a metadata-only one.
        /// </summary>
        public static PnPDatabase CreateCopy(PnPDatabaseLink dbparams, PnPDatabase dbsrc)
        {
            return CreateCopy(dbparams, dbsrc, true, false, false);
        }

        /// <summary>
        /// Returns without copying when the destination has no table of that name; the source table
        /// is looked up by its own name.
        /// </summary>
        internal static void CopyTable(PnPDatabase dbsrc, PnPDatabase dbdest, string stabname, string dtabname)
        {
            DataTable dtab = dbdest.GetDataTable(dtabname);
            if (dtab == null)
                return;

            DataTable stab = dbsrc.GetDataTable(stabname);
            CopyTable(dbsrc.DBEngine, dbdest.DBEngine, stab, dtab);
        }

        /// <summary>
        /// Same as the plain copy but limited to source rows whose PnPID is in rowids, done in
        /// batches by the row-id overload.
        /// </summary>
        internal static void CopyTable(PnPDatabase dbsrc, PnPDatabase dbdest, string stabname, string dtabname, PnPRowIdArray rowids)
        {
            DataTable dtab = dbdest.GetDataTable(dtabname);
            if (dtab == null)
                return;

            DataTable stab = dbsrc.GetDataTable(stabname);
            CopyTable(dbsrc.DBEngine, dbdest.DBEngine, stab, dtab, PnPID, rowids);
        }

        /// <summary>
        /// Copies by name: each insert parameter is filled from the source column named by its
        /// SourceColumn, and a missing source column gives DBNull. With a source adapter, rows
        /// stream from its select command; without one, the rows held in memory in stab are
        /// inserted. If both are missing, nothing happens.
        /// </summary>
        internal static void CopyTable(PnPDbEngine src, PnPDbEngine dest, DataTable stab, DataTable dtab)
        {
            DbDataAdapter dstadapter = dest.FindAdapter(dtab);
            DbDataAdapter srcadapter = src?.FindAdapter(stab);

            DbCommand insertcmd = dstadapter.InsertCommand;

            if (srcadapter != null)
            {
                DbCommand selectcmd = srcadapter.SelectCommand;
                DbDataReader reader = null;

                try
                {
                    try
                    {
                        reader = selectcmd.ExecuteReader();
                    }
                    catch { throw; }

                    // Bulk copy consumes the whole reader when the destination engine supports it;
                    // otherwise each row is inserted through the destination adapter's insert
                    // command.
                    if (dest.SupportsBulkCopy)
                        dest.BulkCopy(dtab, reader);
                    else
                    {
                        while ((reader != null) && reader.Read())
                        {
                            foreach (DbParameter parameter in insertcmd.Parameters)
                            {
                                object value = DBNull.Value;
                                // A failure to read the column, such as a name absent from the
                                // source, is swallowed and the parameter stays DBNull.
                                try { value = reader[parameter.SourceColumn]; }
                                catch { }

                                PnPHelpers.SetParameterValue(parameter, value);
                            }

                            insertcmd.ExecuteNonQuery();
                        }
                    }
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                }



                // After the stored rows, any pending in-memory changes of the source table are
                // applied through the destination adapter, so unsaved source edits also reach the
                // copy.
                DataTable changes = stab.GetChanges();
                if (changes != null)
                    dstadapter.Update(changes);
            }
            else if (stab != null)
            {
                foreach (DataRow srcrow in stab.Rows)
                {
                    foreach (DbParameter parameter in insertcmd.Parameters)
                    {
                        object value = DBNull.Value;
                        try { value = srcrow[parameter.SourceColumn]; }
                        catch { }

                        PnPHelpers.SetParameterValue(parameter, value);
                    }

                    insertcmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Scans the row relations for rowids in batches of MAX_SELECT_BATCH; if rowids holds one
        /// more id than a batch, one full batch is grouped inside the loop and the single leftover
        /// id after it. Relation ids counted more than once across all types are then copied from
        /// the row relations table by RELATIONID.
        /// </summary>
        internal static Dictionary<string, Dictionary<int,int>> CreateRowRelationsTableCopy(PnPDatabase src, PnPDatabase dest, PnPRowIdArray rowids)
        {
            PnPDbEngine srcengine = src.DBEngine;
            PnPDbEngine dstengine = dest.DBEngine;

            Stopwatch watch = new Stopwatch();
            watch.Start();

            PnPRowIdArray copiedrowids = new PnPRowIdArray();

            int count2 = 0;
            Dictionary<string, Dictionary<int,int>> byrel = new Dictionary<string, Dictionary<int,int>>();
            Dictionary<int,int> allrelidsset = new Dictionary<int, int>();

            foreach (int rowid in rowids)
            {
                copiedrowids.AddLast(rowid);
                count2++;

                if (count2 == MAX_SELECT_BATCH)
                {
                    GroupRowRelations(srcengine, dstengine, copiedrowids, byrel, allrelidsset);

                    copiedrowids.Clear();
                    count2 = 0;
                }
            }

            if (copiedrowids.Count > 0)
            {
                GroupRowRelations(srcengine, dstengine, copiedrowids, byrel, allrelidsset);
            }

            watch.Stop();
            src.WriteToDatabaseListener(string.Format("CreateRowRelationsTableCopy - Group: {0}", watch.Elapsed));
            watch.Restart();

            // With no matching relations nothing is copied and the empty grouping is returned.
            if (allrelidsset.Count == 0)
                return byrel;

            DataTable dtab = dest.GetDataTable(PnPInformationSchema.ROWRELATIONS);
            DataTable stab = src.GetDataTable(PnPInformationSchema.ROWRELATIONS);

            // The batch list is reused to collect the relation ids to copy.
            copiedrowids.Clear();            
            foreach (KeyValuePair<int, int> kvp in allrelidsset)
            {
                if (kvp.Value > 1)
                    copiedrowids.AddLast(kvp.Key);
            }

            CopyTable(srcengine, dstengine, stab, dtab, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, copiedrowids);

            watch.Stop();
            src.WriteToDatabaseListener(string.Format("CreateRowRelationsTableCopy - Copy: {0}", watch.Elapsed));
            watch.Restart();

            return byrel;
        }

        /// <summary>
        /// Reads type name and relation id for the given rows; the column order follows propnames,
        /// so ordinal 0 is the type name and 1 the relation id. Each matching entry adds one to the
        /// relation's count in its type's dictionary and in the all-types dictionary.
        /// </summary>
        internal static void GroupRowRelations(PnPDbEngine srcengine, PnPDbEngine dstengine, PnPRowIdArray rowids, Dictionary<string, Dictionary<int,int>> byrel, Dictionary<int,int> allrelidsset)
        {
            StringCollection propnames = new StringCollection();
            propnames.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME);
            propnames.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID);

            using (IDataReader reader = srcengine.GetReader(PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, rowids, null, propnames, false, null))
            {
                while (reader.Read())
                {
                    // The relation id is read as a 64-bit value and narrowed with an int cast for
                    // the dictionary keys.
                    long rel = reader.GetInt64(1);
                    string typename = reader.GetString(0);

                    Dictionary<int, int> coll;
                    if (!byrel.TryGetValue(typename, out coll))
                    {
                        coll = new Dictionary<int, int>();
                        byrel[typename] = coll;
                    }

                    // TryGetValue sets count to 0 when the key is absent, so the first sighting is
                    // stored as 1.
                    int count = 0;
                    if (!coll.TryGetValue((int)rel, out count))
                        count = 0;

                    coll[(int)rel] = ++count;

                    if (!allrelidsset.TryGetValue((int)rel, out count))
                        count = 0;

                    allrelidsset[(int)rel] = ++count;
                }
            }
        }

        /// <summary>
        /// Splits rowids into batches of MAX_SELECT_BATCH and hands each batch, plus any final
        /// partial one, to CopyTableHelper together with the filter column name; an empty rowids
        /// copies nothing.
        /// </summary>
        internal static void CopyTable(PnPDbEngine src, PnPDbEngine dest, DataTable stab, DataTable dtab, string colname, PnPRowIdArray rowids)
        {
            PnPRowIdArray copiedrowids = new PnPRowIdArray();

            int count = 0;

            foreach (int rowid in rowids)
            {
                copiedrowids.AddLast(rowid);
                count++;

                if (count == PnPDatabase.MAX_SELECT_BATCH)
                {
                    CopyTableHelper(src, dest, stab, dtab, colname, copiedrowids);

                    copiedrowids.Clear();
                    count = 0;
                }
            }

            if (copiedrowids.Count > 0)
                CopyTableHelper(src, dest, stab, dtab, colname, copiedrowids);
        }
        #endregion
    }
}
