/*
 * Manages which rows stay in memory, bulk preloading and deletion, and the creation and version
 * upgrade of the backing storage. AddRowCache pushes each cached row's id onto the front of
 * m_cachedrowids. CollectCacheRows takes the excess ids from the back of that list and passes them
 * to ReleaseRows, which turns cascading off and calls RemoveCachedRow for each id. RemoveCachedRow
 * lets every table in the row's base chain veto the release, then removes the row's relationships
 * and each level of the row. FillDataset builds a new in-memory DataSet and reads the stored
 * version, running UpgradeMetadataStorage before the tables are filled and UpgradeDataStorage
 * after the table collections are initialized; CreateStorage sets up a new database with its
 * metadata tables and descriptor.
 */
using System;
using System.IO;
using System.Xml.XPath;
using System.Threading;
using System.Diagnostics;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase : IDisposable
    {
        #region Public methods

        // This method returns the rowids of modified rows since the last
        // AcceptChanges method.
        internal PnPRowIdArray GetChangedRowIds()
        {
            // Each row in the principal base table's change set adds one id, in the order of the
            // change table's rows, so an unchanged table gives an empty array.
            PnPRowIdArray rowids = new PnPRowIdArray();

            DataTable dtab = this.PrincipalBaseTable.AsDataTable();
            // GetChanges returns null rather than an empty table when no row is added, modified or
            // deleted, which is why the loop is guarded.
            DataTable changedtab = dtab.GetChanges();
            if (changedtab != null)
            {
                foreach (DataRow drow in changedtab.Rows)
                {
                    int rowid = -1;
                    // A deleted row has no current version and reading it throws, so its id must
                    // be taken from the Original version.
                    if (drow.RowState == DataRowState.Deleted)
                    {
                        rowid = Convert.ToInt32(drow[PnPDatabase.PnPID, DataRowVersion.Original]);
                    } else 
                    {
                        rowid = Convert.ToInt32(drow[PnPDatabase.PnPID]);
                    }
                    rowids.AddLast(rowid);
                }
            }

            return rowids;
        }

        public void ReleaseRows(PnPRowIdArray rowids)
        {
            // The public overload always passes UncachingRelease as the reason that subscribers
            // see in the first notification.
            this.ReleaseRows(rowids, PnPRowAction.UncachingRelease);
        }
        #endregion

        #region Runtime release rows of memory footprint

        /// <summary>
        /// Release rows of memory foot print.
        /// </summary>
        /// <param name="rowids">Row ids.</param>
        /// <param name="reason">Reason.</param>
        /// <remarks>
        /// The rows given have to be unchanged and not in edit mode. Otherwise,
        /// the release will automatically be cancelled.
        /// 
        /// There always will be two notifications sent to all subscribers. 
        /// The first notification from a request to cache status change
        /// which can be CANCELLED by any of the subscribers. This notification
        /// gives the subscriber the opportunity to decide if the row must 
        /// be persisted to database before removal.
        /// 
        /// The second notification is send after the row (and its relations) has got
        /// removed from the cache (and hence, the memory footprint).
        /// </remarks>
        internal void ReleaseRows(PnPRowIdArray rowids, PnPRowAction reason)
        {
            // With no dataset loaded nothing can be cached, so there is nothing to release.
            if (m_dataSet == null)
            {
                return;
            }

            // Every requested id is put into this set before any removal starts, and the set is
            // handed to each RemoveCachedRow call. Assigning through the indexer means an id
            // listed twice becomes one key.
            Dictionary<int, int> rowidset = new Dictionary<int, int>();
            foreach (int rowid in rowids)
            {
                rowidset[rowid] = 0;
            }

            // Cascading is turned off only while rows are removed from the cache and is restored
            // in finally, so the caller's setting comes back even if a removal throws.
            bool savecascading = this.EnableCascading;
            this.EnableCascading = false;
            try
            {
                foreach (int rowid in rowids)
                {
                    this.RemoveCachedRow(rowid, rowidset, reason);
                }
            }
            finally 
            {
                this.EnableCascading = savecascading;
            }
            rowidset.Clear();
        }

        /// <summary>
        /// Upper limit on the number of rows in the PnPBase table; CollectCacheRows releases the
        /// rows above this count.
        /// </summary>
        public int CacheSize
        {
            get
            {
                return m_maxCacheSize;
            }
            set
            {
                m_maxCacheSize = value;
            }
        }

        /// <summary>
        /// Milliseconds. CollectCacheRows compares this with the difference between
        /// Environment.TickCount and the time of the last collection.
        /// </summary>
        public int CacheCollectionInterval
        {
            get
            {
                return m_collectionInterval;
            }
            set
            {
                m_collectionInterval = value;
            }
        }

        public bool CacheAlways
        {
            get
            {
                return m_bCacheAlways;
            }
            set
            {
                m_bCacheAlways = value;
            }
        }

        /// <summary>
        /// True only when an engine exists and the persistent cache flag is set; PreloadRows and
        /// DeleteRows both choose their path from this value.
        /// </summary>
        public bool UsingPersistentLocalCache
        {
            get
            {
                return this.DBEngine != null && m_bUsePersistentCache;
            }
        }

        public bool CreatingTombstones
        {
            get
            {
                return m_bWriteTombstones;
            }
            set
            {
                m_bWriteTombstones = value;
            }
        }

        /// <summary>
        /// m_tableTombstone is used as a set of table names. Only its keys are read here, and
        /// adding a name twice just overwrites the entry.
        /// </summary>
        public void AddTableTombstoneTracking(string tablename)
        {
            m_tableTombstone[tablename] = false;
        }

        public void RemoveTableTombstoneTracking(string tablename)
        {
            if (m_tableTombstone.ContainsKey(tablename))
            {
                m_tableTombstone.Remove(tablename);
            }
        }

        /// <summary>
        /// Matches the exact name only, unlike TrackingTableTombstone, which also accepts any table
        /// for which IsKindOf holds against a tracked name.
        /// </summary>
        public bool TrackingConcreteTableTombstone(string tablename)
        {
            return m_tableTombstone.ContainsKey(tablename);
        }

        public bool TrackingTableTombstone(string tablename)
        {
            // An unknown table name gives false here instead of throwing from the Tables indexer.
            if (!this.Tables.Contains(tablename))
            {
                return false;
            }
            PnPTable curTable = this.Tables[tablename];
            // Stops at the first tracked name that curTable IsKindOf; with no tracked names the
            // result is false.
            foreach (string key in m_tableTombstone.Keys)
            {
                if (curTable.IsKindOf(key))
                {
                    return true;
                }
            }
            return false;
        }

        internal void AddRowCache(PnPBaseTableRow drow)
        {
            // The newest row goes to the front of the list, so the back holds the rows cached
            // earliest. The node is kept on the row so RemoveRowCache can unlink it directly,
            // without searching.
            LinkedListNode<int> node = m_cachedrowids.AddFirst(drow.RowId);
            drow.CacheNode = node;
        }

        internal void RemoveRowCache(PnPBaseTableRow drow)
        {
            // The row must hold a node of m_cachedrowids: LinkedList.Remove throws
            // ArgumentNullException on a null node and InvalidOperationException on a node from
            // another list.
            LinkedListNode<int> node = drow.CacheNode;
            m_cachedrowids.Remove(node);
            drow.CacheNode = null;
        }

        internal void CollectCacheRows()
        {
            // Runs at most once per interval. For example, with an interval of 5000 ms, a last
            // collection at tick 10000 and a current tick of 14000, the difference is 4000 and
            // nothing happens.
            if (Environment.TickCount - m_lastCollected > m_collectionInterval)
            {
                PnPTable basetab = this.Tables[PnPDatabase.PnPBase];
                // The count comes from the PnPBase table's rows, not from the length of
                // m_cachedrowids.
                int cachedcount = basetab.Rows.Count;
                if (cachedcount > m_maxCacheSize)
                {
                    PnPRowIdArray rowidarray = new PnPRowIdArray();
                    int slots = 0;
                    // Walks from the back of the list toward the front and stops after cachedcount
                    // minus m_maxCacheSize ids. For example, 1200 cached rows with a maximum of
                    // 1000 selects the 200 ids nearest the back. A shorter list ends the walk
                    // early at null.
                    for (LinkedListNode<int> curnode = m_cachedrowids.Last;
                            curnode != null;
                            curnode = curnode.Previous)
                    {
                        rowidarray.AddLast(curnode.Value);
                        slots++;
                        if (slots == cachedcount - m_maxCacheSize)
                        {
                            break;
                        }
                    }

                    long startheapsize = 0;
                    int starttime = 0;
                    // GetTotalMemory(true) forces a collection before it measures, so the baseline
                    // is only taken when the diagnostic switch is on.
                    if (IsBooleanSwitchOn)
                    {
                        starttime = Environment.TickCount;
                        startheapsize = GC.GetTotalMemory(true);
                    }

                    // Rows that are changed, in edit mode or vetoed by a subscriber stay cached,
                    // so after this the row count can still be above m_maxCacheSize.
                    ReleaseRows(rowidarray);
                    GC.Collect();

                    if (IsBooleanSwitchOn)
                    {
                        int endtime = Environment.TickCount;
                        long endheapsize = GC.GetTotalMemory(false);
                        string message = "Collected {0} rows {1} bytes in {2} ms. {3}/{4} rows left";
                        WriteToDatabaseListener(string.Format(message, slots, startheapsize-endheapsize, endtime-starttime, m_cachedrowids.Count, this.Tables[PnPDatabase.PnPBase].Rows.Count));
                    }
                }
                // The timestamp is updated whenever the interval has passed, even when the cache
                // was within its limit, so the next check waits a full interval.
                m_lastCollected = Environment.TickCount;
            }
        }

        public PnPRow RegetRow(int rowId)
        {
            return this.GetRow(rowId, true);
        }

        public void PreloadRows(PnPRowIdArray rowids)
        {
            // With the persistent cache, the given ids are synchronized against the principal base
            // table with no filter; otherwise they are loaded through table selects.
            if (this.UsingPersistentLocalCache)
            {
                m_dbCache.SynchronizePersistentCache(this.PrincipalBaseTable, rowids, (PnPSelectFilter)null);
            }
            else
            {
                PreloadRowsNoPersistentCache(rowids);
            }
        }

        internal void PreloadRowsNoPersistentCache(PnPRowIdArray rowids)
        {
            // Uses three rounds of selects: the requested base rows, then the base rows again
            // together with every related row, and finally each concrete table once with all of
            // its ids.
            try
            {
                // Preload all row ids in parameter
                Dictionary<int, int> rowidset = new Dictionary<int, int>();
                PnPRowIdArray baserowids = new PnPRowIdArray();
                PnPTable basetable = this.Tables[PnPDatabase.PnPBase];
                foreach (int rowid in rowids)
                {
                    // Removes duplicates while keeping the order in which ids are first seen; the
                    // set is reused below so related ids already present are not added twice.
                    if (!rowidset.ContainsKey(rowid))
                    {
                        rowidset.Add(rowid, 0);
                        baserowids.AddLast(rowid);
                    }
                }
                // The result is not kept. The call loads the requested base rows before their
                // relationships are read in the next loop.
                basetable.Select(null, baserowids);

                // Collect row ids of all members which need to be preloaded as well
                // and add them to the parameter set.
                foreach (int rowid in rowids)
                {
                    // Every role of every relationship of a requested row adds its row id. For
                    // example, row 5 in a relationship whose roles point to rows 5 and 9 adds only
                    // 9, because 5 is already in the set.
                    foreach (PnPRelationship rel in this.SelectRowRelationships(rowid))
                    {
                        foreach (PnPRoleType roletype in rel.RelationshipType.RoleTypes)
                        {
                            int layoutid = rel[roletype];
                            if (!rowidset.ContainsKey(layoutid))
                            {
                                rowidset.Add(layoutid, 0);
                                baserowids.AddLast(layoutid);
                            }
                        }
                    }
                }
                // These base rows give the ClassName, the concrete table, of every requested and
                // related id.
                PnPRow[] basedrows = basetable.Select(null, baserowids);

                // Now we have all the rows we need to cache.
                // create set of tables to select row ids from
                Dictionary<string, PnPRowIdArray> tabset = new Dictionary<string, PnPRowIdArray>(StringComparer.Ordinal);
                foreach(PnPRow drow in basedrows)
                {
                    if (!tabset.ContainsKey(drow.ClassName))
                    {
                        tabset.Add(drow.ClassName, new PnPRowIdArray());
                    }
                    tabset[drow.ClassName].AddLast(drow.RowId);
                }

                // For every table in the set, load all subrows at the same time to
                // reduce database accesses.
                foreach (KeyValuePair<string, PnPRowIdArray> kvp in tabset)
                {
                    // One Select per concrete table loads all of that table's rows in a single
                    // call instead of one access per row.
                    PnPTable curtable = this.Tables[kvp.Key];
                    curtable.Select(null, kvp.Value);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Optimized method for deleting a set of rows from the model
        /// </summary>
        /// <param name="rids">Array of rows to delete</param>
        public void DeleteRows(PnPRowIdArray rids)
        {
            if (!this.UsingPersistentLocalCache)
            {
                this.DeleteRowsNoPersistentCache(rids);
                return;
            }
            // Base rows are fetched only to learn each id's concrete class name, so the ids can be
            // grouped by table.
            PnPRow[] pnpBaseRows = Tables[PnPInformationSchema.PNPBASE].Select(null, rids, false, true, true);
            Dictionary<string, PnPRowIdArray> rowsPerConcreteTable = new Dictionary<string, PnPRowIdArray>(StringComparer.OrdinalIgnoreCase);
            foreach (PnPRow pnpBaseRow in pnpBaseRows)
            {
                PnPRowIdArray rowsOfConcreteTable = null;
                if (!rowsPerConcreteTable.TryGetValue(pnpBaseRow.ClassName, out rowsOfConcreteTable))
                {
                    rowsOfConcreteTable = new PnPRowIdArray();
                    rowsPerConcreteTable.Add(pnpBaseRow.ClassName, rowsOfConcreteTable);
                }
                rowsOfConcreteTable.AddLast(pnpBaseRow.RowId);
            }

            foreach (KeyValuePair<string, PnPRowIdArray> pnpConcreteTableRows in rowsPerConcreteTable)
            {
                // Each concrete row is deleted through its own table. Ids whose base row was not
                // returned above are never grouped and so are not deleted.
                PnPRow[] pnpConcreteRows = Tables[pnpConcreteTableRows.Key].Select(null, pnpConcreteTableRows.Value, false, false, false);
                foreach (PnPRow pnpConcreteRow in pnpConcreteRows)
                {
                    pnpConcreteRow.Delete();
                }
            }
        }

        internal void DeleteRowsNoPersistentCache(PnPRowIdArray rids)
        {
            // Loads the base rows, groups their ids by class name without regard to case, selects
            // each group so the concrete rows are cached, then deletes them.
            PnPRow[] basedrows = this.Tables[PnPInformationSchema.PNPBASE].Select(null, rids);
            Dictionary<string, PnPRowIdArray> rowsbytable = new Dictionary<string, PnPRowIdArray>(StringComparer.OrdinalIgnoreCase);
            foreach (PnPRow drow in basedrows)
            {
                PnPRowIdArray tabrows = null;
                if (!rowsbytable.TryGetValue(drow.ClassName, out tabrows))
                {
                    tabrows = new PnPRowIdArray();
                    rowsbytable.Add(drow.ClassName, tabrows);
                }
                tabrows.AddLast(drow.RowId);
            }

            foreach (KeyValuePair<string, PnPRowIdArray> kvp in rowsbytable)
            {
                PnPTable curtable = this.Tables[kvp.Key];
                // This select brings the concrete rows into the cache so FindCached below can find
                // them; an id that did not load gives null and is skipped.
                curtable.Select(null, kvp.Value);
            }

            m_dataSet.BeginInit();
            // With constraints suspended, rows can be deleted table by table in any order. Setting
            // EnforceConstraints back to true in finally checks them again and throws
            // ConstraintException if any is violated.
            m_dataSet.EnforceConstraints = false;
            try
            {
                foreach (KeyValuePair<string, PnPRowIdArray> kvp in rowsbytable)
                {
                    PnPTable curtable = this.Tables[kvp.Key];
                    foreach (int rowid in kvp.Value)
                    {
                        PnPRow drow = curtable.Rows.FindCached(rowid);
                        if (drow != null)
                        {
                            drow.Delete();
                        }
                    }
                }
            }
            finally
            {
                m_dataSet.EnforceConstraints = true;
                m_dataSet.EndInit();
            }
        }

        internal void RemoveCachedRow(int rowid, Dictionary<int, int> rowidset, PnPRowAction reason)
        {
            // Returns without doing anything when there is no engine, when the row is not cached,
            // when it is added, modified or deleted, or when it is in edit mode.
            if (!m_dbCache.HasEngine)
            {
                return;
            }

            PnPTableRow drow = this.GetCachedRow(rowid);
            if (drow == null)
            {
                return;
            }
            else if (drow.RowState != DataRowState.Unchanged || drow.InEditMode)
            {
                return;
            }

            // First pass: the request goes to the row's table and then to each base row's table up
            // the GetBaseRow chain. Any Cancel ends the method before anything is removed.
            for (PnPTableRow trow = drow; trow != null; trow = trow.GetBaseRow())
            {
                PnPTable parenttable = trow.Table;
                PnPRowCacheStatusChangedEventArgs args =
                    new PnPRowCacheStatusChangedEventArgs(rowid, trow, reason);
                parenttable.OnRowCacheStatusChanged(args);
                if (args.Cancel)
                {
                    return;
                }
            }

            // Relationships are removed while every level of the row is still cached.
            this.RemoveCachedRelationships(rowid);

            // Second pass, from the concrete level upward: remove the row from its table's
            // collection, raise Uncached, then fetch the base row before the current level is
            // taken out of the cache.
            while (drow != null)
            {
                PnPTable curtable = drow.Table;
                PnPTableRow parentrow = drow;
                curtable.Rows.RemoveItem(drow, rowid);
                curtable.OnRowCacheStatusChanged(new PnPRowCacheStatusChangedEventArgs(rowid, drow, PnPRowAction.Uncached));
                drow = drow.GetBaseRow();
                parentrow.RemoveFromCache();
            }
        }

        /// <summary>
        /// Only unchanged relation records are processed, so pending edits to a relationship stay
        /// in memory. The cached relationship object is dropped only when no other participant is
        /// still cached. For example, if rows 5 and 9 are related and 9 is cached, releasing 5
        /// deletes its relation record but keeps the relationship object.
        /// </summary>
        internal void RemoveCachedRelationships(int rowId)
        {
            LinkedList<DataRow> rowrelations = this.GetRowRelations(rowId);
            if (rowrelations == null)
            {
                return;
            }
            foreach (DataRow relation in rowrelations)
            {
                // Together these three tests mean the record must be Unchanged.
                if (relation.RowState != DataRowState.Deleted &&
                    relation.RowState != DataRowState.Detached &&
                    relation.RowState == DataRowState.Unchanged)
                {
                    int relationId = Convert.ToInt32(relation[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID]);
                    string relationshipTypeName = (string)relation[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME];
                    PnPRelationshipType rtype = this.RelationshipTypes[relationshipTypeName];
                    PnPMemoryRelationship prel = rtype.Relationships.FindCached(relationId) as PnPMemoryRelationship;
                    bool bRemoveCachedRelationship = false;
                    if (prel != null) 
                    {
                        bRemoveCachedRelationship = true;
                        // Checks every role other than the released row; one participant that is
                        // still cached keeps the relationship object in memory.
                        foreach (PnPRoleType roletype in rtype.RoleTypes)
                        {
                            int othrowid = prel[roletype];
                            if (othrowid != rowId)
                            {
                                if (this.GetCachedRow(othrowid) != null)
                                {
                                    bRemoveCachedRelationship = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (bRemoveCachedRelationship)
                    {
                        rtype.Relationships.RemoveItem(prel, relationId);
                        prel.RemoveFromCache();
                    }
                    // Delete followed by AcceptChanges removes the relation record from its table
                    // without leaving a pending deletion behind.
                    relation.Delete();
                    relation.AcceptChanges();
                }
            }
            // The row's relation lookup entry is cleared once all of its records have been
            // processed.
            this.ClearRowRelationEntry(rowId);
        }

        #endregion

        #region Protected Persistence Helper Methods

        internal void CreateDerivedTables(PnPTable tabname)
        {
            if (!m_dbCache.HasEngine)
            {
                return;
            }
            // Depth first: each derived table is created in the cache together with its base
            // table, or with no base table when it is the principal base, before any of its own
            // derived tables are created.
            StringCollection derivedtables = tabname.DerivedTables;
            if (derivedtables != null && derivedtables.Count > 0)
            {
                foreach (string curname in derivedtables)
                {
                    PnPTable curtab = this.Tables[curname];

                    // Create in the cache.
                    m_dbCache.CreateTable(
                            curtab.AsDataTable(),
                            (curtab.IsPrincipalBase) ? null : curtab.BaseTable.AsDataTable());

                    // Recursive create.
                    CreateDerivedTables(curtab);
                }
            }
        }

        internal void DropDerivedTables(string tname, DataTable droptab)
        {
            if (!m_dbCache.HasEngine)
            {
                return;
            }

            // Drops from the bottom up. For example, if B derives from A and C from B, a call for
            // A drops C before B, so no table is dropped while tables derived from it remain.
            StringCollection derivedtables = this.GetDerivedTables(droptab, tname);
            if (derivedtables != null && derivedtables.Count > 0)
            {
                foreach (string curname in derivedtables)
                {
                    // Drop all the ones below.
                    DropDerivedTables(curname, droptab);

                    // Drop the current one.
                    m_dbCache.DropTable(curname);
                }
            }
        }

        #endregion

        #region Database Persistence Functionality - shared

        internal void CreateStorage(PnPDatabaseLink dbparams, int version)
        {
            DataSet dbdataset = null;

            // The metadata is built in a temporary DataSet that is disposed in finally. Every
            // failure, including the null check below, is rethrown wrapped as
            // DatabaseCreationFailed.
            try
            {
                // Without an engine the method returns quietly, leaving m_name and m_dbparams
                // unchanged.
                if (!m_dbCache.HasEngine)
                {
                    return;
                }

                if (dbparams == null)
                {
                    throw new NullReferenceException();
                }

                dbdataset = new DataSet();
                CreateMetadataTables(dbdataset, version);
                CreateDatabaseDescriptor(dbdataset, version);

                Dictionary<string, object> parms = dbparams.ToDictionary();

                bool bCreated = DBEngine.CreateDatabase(parms);

                // Honestly wait for the connection to be fulfilled.
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Each failed Connect waits one second before the next try. The loop ends after 60
                // seconds even if no connection was made, and the method continues either way.
                while (!DBEngine.IsConnected && sw.ElapsedMilliseconds < 60 * 1000)
                {
                    try
                    {
                        DBEngine.Connect(parms);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                    }
                }
                sw.Stop();

                // The metadata tables and descriptor are written only when CreateDatabase returns
                // false. Doing this in one transaction means either all of them are written or
                // none are.
                if (!bCreated)
                {
                    DBEngine.StartTransaction();
                    try
                    {
                        // Create all the meta considered tables in the database
                        CreateMetadataTablesInStorage(DBEngine, dbdataset);

                        // Write the database descriptor.
                        WriteDatabaseDescriptor(dbdataset);
                        DBEngine.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        DBEngine.RollbackTransaction();
                        // After the rollback the exception is rethrown, and the outer catch wraps
                        // it as a creation failure.
                        throw;
                    }
                }

                DBEngine.Disconnect();

                m_name = dbparams.Name;
                // An empty or null link name falls back to a fixed name.
                if (String.IsNullOrEmpty(m_name)) m_name = "tempname";

                // Copy the database parameters
                m_dbparams = dbparams;
                m_bMetadataUpgraded = true;

            }
            catch (Exception ex)
            {
                throw PnPException.Create(PnPCompletionStatus.DatabaseCreationFailed, ex);
            } 
            finally
            {
                if (dbdataset != null)
                {
                    dbdataset.Dispose();
                }
            }
        }

        #endregion

        #region Database Persistence Functionality - Concrete

        internal static void CreateMetadataTablesInStorage(PnPDbEngine engine, DataSet dataSet)
        {
            // Creates the twelve metadata tables in a fixed order. Each one must already be
            // present in dataSet, as CreateMetadataTables provides.
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.DATABASE]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.TABLES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.TOMBSTONE]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.PROPERTIES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.RELATIONSHIPTYPES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.ROLETYPES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.RELATIONSHIPPROPERTIES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.TABLEATTRIBUTES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.COLUMNATTRIBUTES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.ROWRELATIONS]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.INDEXES]);
            engine.CreateTable(dataSet.Tables[PnPInformationSchema.INDEXCOLUMNS]);
        }

        internal void CreateDatabaseDescriptor(DataSet dataSet, int version)
        {
            DataTable dtab = dataSet.Tables[PnPInformationSchema.DATABASE];
            DataRow drow = null;
            bool bAdd = false;
            // The descriptor has one row. An existing first row is edited between BeginEdit and
            // EndEdit; otherwise a new row is filled and then added.
            if (dtab.Rows.Count == 0)
            {
                drow = dtab.NewRow();
                bAdd = true;
            }
            else 
            {
                drow = dtab.Rows[0];
                drow.BeginEdit();
            }
            // Every call gives the descriptor a new Guid and sets both revision counters back to
            // zero.
            drow[PnPInformationSchema.DATABASE_TABLE.DBID] = Guid.NewGuid();
            drow[PnPInformationSchema.DATABASE_TABLE.DBTYPE] = PnPDatabase.DB_TYPE_REGULAR;
            drow[PnPInformationSchema.DATABASE_TABLE.VERSION] = version;
            drow[PnPInformationSchema.DATABASE_TABLE.METADATAREVISION] = 0;
            drow[PnPInformationSchema.DATABASE_TABLE.DATAREVISION] = 0;
            if (bAdd)
            {
                dtab.Rows.Add(drow);
            }
            else 
            {
                drow.EndEdit();
            }
        }

        internal void WriteDatabaseDescriptor(DataSet dataSet)
        {
            WriteDatabaseDescriptor(this.DBEngine, dataSet);
        }

        internal static void WriteDatabaseDescriptor(PnPDbEngine dbEngine, DataSet dataSet)
        {
            DataTable dtab = dataSet.Tables[PnPInformationSchema.DATABASE];
            DbDataAdapter adapter = dbEngine.FindAdapter(dtab);
            // Update writes the pending change of the descriptor table: an added row is inserted
            // and an edited row is updated, using the adapter the engine keeps for that table.
            _ = adapter.Update(dtab);
        }

        internal DataRow GetDatabaseDescriptorRow()
        {
            DataTable dtab = this.GetDataTable(PnPInformationSchema.DATABASE);
            if (dtab == null)
            {
                return null;
            }

            // Returns null when the descriptor table is missing or empty, so callers can tell that
            // nothing has been loaded.
            return (dtab.Rows.Count == 0) ? null : dtab.Rows[0];
        }

        internal DataRow LoadDatabaseDescriptorRow()
        {
            try
            {
                // The row already in memory is returned first; only when there is none is the
                // table filled from storage and looked up again.
                DataRow row = GetDatabaseDescriptorRow();
                if (row != null)
                {
                    return row;
                }

                if (m_dbCache.HasEngine)
                {
                    DataTable dtab = m_dataSet.Tables[PnPInformationSchema.DATABASE];
                    DbDataAdapter adapter = DBEngine.FindAdapter(dtab);
                    _ = adapter.Fill(dtab);
                }

                return GetDatabaseDescriptorRow();
            }
            catch (Exception)
            {
                // Ignore all exceptions probably due to missing table.
            }
            return null;
        }

        // This is the call that actually upgrades the physical database given a meta dataset
        // and the two versions
        internal void UpgradeMetadataStorage(DataSet dataSet, int src, int trg)
        {
            // The upgrade steps add up: a source below version 1 runs both blocks, and a source
            // between version 1 and version 1.5 runs only the second. One transaction, started
            // lazily at the first storage change, covers both blocks and the final descriptor
            // write.
            if (src == trg)
            {
                return;
            }

            bool bTransaction = false;
            m_version = -1;
            try
            {
                // From version 0 to version 1 means a simple update to database descriptor.
                if (src < DB_VERSION_1)
                {
                    LoadDatabaseDescriptorRow();

                    // The old persistence layer had a 'version' in there,
                    // but the contents are unfortunate and will be updated.
                    CreateDatabaseDescriptor(dataSet, DB_VERSION_CURRENT);

                    // One time initialize this with a default implementation.
                    // The product may switch this on in a deliberate manner.
                    UpgradeMetadata();

                    if (m_dbCache.HasEngine)
                    {
                        // We have alterations
                        if (!bTransaction)
                        {
                            m_dbCache.StartTransaction();
                            bTransaction = true;
                        }

                        // Create the new descriptor.
                        m_dbCache.CreateTable(dataSet.Tables[PnPInformationSchema.DATABASE]);
                        this.WriteDatabaseDescriptor(dataSet);

                        // Only add the column if it doesn't exist already.
                        // This check is necessary for backwards compatibility to upgrade M3. The M3 version already created the PnPGuid column and the guidtimestampdropped property.
                        if (!m_dbCache.ColumnExists(PnPInformationSchema.TABLES, PnPInformationSchema.TABLES_TABLE.REVISION))
                        {
                            DataTable dtab = dataSet.Tables[PnPInformationSchema.TABLES];
                            m_dbCache.AlterTable(PnPInformationSchema.TABLES, dtab.Columns[PnPInformationSchema.TABLES_TABLE.REVISION]);
                        }
                    }
                }

                // From version 1 to version 2 we add new columns to the PnP_Base table as well
                // as the meta tables..
                if (src < DB_VERSION_1_5)
                {
                    if (m_dbCache.HasEngine)
                    {
                        // We have alterations
                        if (!bTransaction)
                        {
                            m_dbCache.StartTransaction();
                            bTransaction = true;
                        }

                        // Create the new PnP_Tombstone table
                        m_dbCache.CreateTable(dataSet.Tables[PnPInformationSchema.TOMBSTONE]);

                        DataTable dtab = null;
                        // Add timestamp columns to both tables
                        if (!m_dbCache.ColumnExists(PnPInformationSchema.TABLES, PnPInformationSchema.TABLES_TABLE.SYNCTIMESTAMP))
                        {
                            dtab = dataSet.Tables[PnPInformationSchema.TABLES];
                            m_dbCache.AlterTable(PnPInformationSchema.TABLES, dtab.Columns[PnPInformationSchema.TABLES_TABLE.SYNCTIMESTAMP]);
                        }
                        if (!m_dbCache.ColumnExists(PnPInformationSchema.RELATIONSHIPTYPES, PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP))
                        {
                            dtab = dataSet.Tables[PnPInformationSchema.RELATIONSHIPTYPES];
                            m_dbCache.AlterTable(PnPInformationSchema.RELATIONSHIPTYPES, dtab.Columns[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP]);
                        }
                    }
                }

                // The stored version is raised to the current one in the loaded descriptor row
                // before the descriptor is written.
                DataRow drow = LoadDatabaseDescriptorRow();
                if (drow != null)
                {
                    drow[PnPInformationSchema.DATABASE_TABLE.VERSION] = DB_VERSION_CURRENT;
                }
                this.WriteDatabaseDescriptor(dataSet);

                if (bTransaction)
                {
                    m_dbCache.CommitTransaction();
                    bTransaction = false;
                }
            } 
            catch (Exception)
            {
                // Rolls back only a transaction this method started, then rethrows.
                if (bTransaction)
                {
                    m_dbCache.RollbackTransaction();
                    bTransaction = false;
                }
                throw;
            }
        }

        // This is the call that actually upgrades the physical database given a meta dataset
        // and the two versions
        internal void UpgradeDataStorage(DataSet dataSet, int src, int trg)
        {
            if (src == trg)
            {
                return;
            }

            // Needs an engine, because every step changes storage; it runs after the tables are
            // filled because it works through this.Tables and RelationshipTypes.
            if (!m_dbCache.HasEngine)
            {
                return;
            }

            bool bTransaction = false;

            // Check to see if we are upgrading from version 0.
            // If so, we need to upgrade the changes made to indexes.
            // The new indexes drop and replace the existing indexes.
            if (src < DB_VERSION_1)
            {
                // Upgrading from below version 1 rebuilds the indexes of each relationship type
                // inside its own transaction.
                if (!bTransaction)
                {
                    m_dbCache.StartTransaction();
                    bTransaction = true;
                }
                try
                {
                    // Create new materialized indexes.
                    foreach (PnPRelationshipType reltype in this.RelationshipTypes)
                    {
                        CreateRelationshipIndexes(reltype);
                    }

                    if (bTransaction)
                    {
                        m_dbCache.CommitTransaction();
                        bTransaction = false;
                    }
                }
                catch (Exception)
                {
                    if (bTransaction)
                    {
                        m_dbCache.RollbackTransaction();
                        bTransaction = false;
                    }
                    throw;
                }
            }

            if (src < DB_VERSION_1_5)
            {
                // Add the pnpguid and timestamp columns, which the dataset upgrade will not do.
                PnPTable ptab = this.Tables[PnPInformationSchema.PNPBASE];
                PnPColumn pcolumn = null;
                if (!ptab.Columns.Contains(PnPInformationSchema.PNPBASE_TABLE.PNPGUID))
                {
                    pcolumn = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.PNPGUID, typeof(Guid), -1);
                    pcolumn.IsSystem = true;
                    ptab.Columns.Add(pcolumn);
                }

                if (!ptab.Columns.Contains(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP))
                {
                    pcolumn = new PnPColumn(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP, typeof(System.Int64), -1);
                    pcolumn.IsSystem = true;
                    ptab.Columns.Add(pcolumn);
                }

                foreach (PnPRelationshipType reltype in this.RelationshipTypes)
                {
                    DataTable dtab = reltype.AsDataTable();
                    // Add the pnpguid and pnptimestamp columns.
                    // The Guid fom M3 is a string so it needs to be changed.
                    DataColumn dcolumn = null;
                    // A Guid column that already exists is reused and is still passed to
                    // AlterTable.
                    if (dtab.Columns.Contains(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID))
                    {
                        dcolumn = dtab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID];
                    }
                    else 
                    {
                        dcolumn = PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, typeof(System.Guid), -1, false);
                        dtab.Columns.Add(dcolumn);
                    }
                    m_dbCache.AlterTable(reltype.Name, dcolumn);

                    if (dtab.Columns.Contains(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP))
                    {
                        dcolumn = dtab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP];
                    }
                    else 
                    {
                        dcolumn = PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, typeof(System.Int64), -1, false);
                        dtab.Columns.Add(dcolumn);
                    }
                    m_dbCache.AlterTable(reltype.Name, dcolumn);

                    // The view definition is dropped and created again from the DataTable that now
                    // holds the added columns.
                    m_dbCache.DropViewDefinition(dtab, null);
                    m_dbCache.CreateViewDefinition(dtab, null);
                }

                // These are necessary in order to perform the update below.
                this.AcceptSchemaChanges();
                if (!bTransaction)
                {
                    this.DBEngine.StartTransaction();
                    bTransaction = true;
                }

                try 
                {
                    DataTable msdalinksDataTable = ptab.AsDataTable();
                    UpgradeGuidTimestampHelper(msdalinksDataTable, ptab);

                    foreach (PnPRelationshipType reltype in this.RelationshipTypes)
                    {
                        msdalinksDataTable = reltype.AsDataTable();
                        UpgradeGuidTimestampHelper(msdalinksDataTable, null);
                    }

                    if (bTransaction)
                    {
                        this.DBEngine.CommitTransaction();
                        bTransaction = false;
                    }
                }
                catch (Exception)
                {
                    if (bTransaction)
                    {
                        this.DBEngine.RollbackTransaction();
                        bTransaction = false;
                    }
                    throw;
                }
            }
        }

        internal void UpgradeGuidTimestampHelper(DataTable dtab, PnPTable tbl)
        {
            // Reads every stored row with all of the table's columns and runs the adapter's
            // UpdateCommand once per row. Parameters are filled in column order, skipping PnPID,
            // whose value goes into the parameter after the last column; the command's parameters
            // must follow that order.
            DbDataAdapter adapter = this.DBEngine.FindAdapter(dtab);
            StringCollection fields = new StringCollection();
            foreach (DataColumn dcol in dtab.Columns)
            {
                fields.Add(dcol.ColumnName);
            }

            IDataReader reader = this.DBEngine.GetReader(dtab.TableName, null, null, null, fields, false, null);
            int nCol = dtab.Columns.Count;
            ReaderHelper rdrhelp = null;
            // The UpdateSelect setting of the engine decides which reader helper wraps the reader.
            if (!this.DBEngine.UpdateSelect)
                rdrhelp = new ReaderArrayHelper(reader, nCol);
            else
                rdrhelp = new ReaderDataHelper(reader);

            try
            {
                int[] columnmap = null;
                // A PnPTable gets its column map from BeginLoadData on the reader schema; a
                // relationship table maps each column to its own ordinal. A map entry of -1 marks
                // a column that takes no parameter.
                if (tbl != null)
                {
                    DataTable schematab = rdrhelp.GetSchemaTable();
                    if (schematab != null)
                    {
                        tbl.BeginLoadData(schematab);
                        columnmap = tbl.Ordinals;
                    }
                }
                else 
                {
                    columnmap = new int[dtab.Columns.Count];
                    foreach (DataColumn dcol in dtab.Columns)
                    {
                        columnmap[dcol.Ordinal] = dcol.Ordinal;
                    }
                }

                {
                    DbCommand stmt = adapter.UpdateCommand;
                    while (rdrhelp.Next())
                    {
                        int pnpid = -1;
                        int nparam = 0;
                        for (int i = 0; i < nCol; i++)
                        {
                            DataColumn dcol = dtab.Columns[i];
                            // PnPID is not set by the update; it is kept for the parameter that
                            // follows the last column.
                            if (String.Compare(PnPDatabase.PnPID, dcol.ColumnName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                int pnpidPos = columnmap[i];
                                pnpid = Convert.ToInt32(rdrhelp[pnpidPos]);
                                continue;
                            }
                            else
                            {
                                try
                                {
                                    int stmtParamPos = columnmap[i];
                                    if (stmtParamPos != -1)
                                    {
                                        // For example, with columns PnPID, Name and PnPGuid and an
                                        // identity map, a row with id 42 sets parameter 0 to the
                                        // stored Name, parameter 1 to a new Guid, and parameter 2
                                        // to 42.
                                        if (String.Compare(PnPInformationSchema.PNPBASE_TABLE.PNPGUID, dcol.ColumnName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            stmt.Parameters[nparam].Value = Guid.NewGuid();
                                        }
                                        else if (String.Compare(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP, dcol.ColumnName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            // The timestamp is the current UTC time in ticks,
                                            // which is why the column is Int64.
                                            stmt.Parameters[nparam].Value = DateTime.UtcNow.Ticks;
                                        }
                                        else 
                                        {
                                            object val = rdrhelp[stmtParamPos];
                                            stmt.Parameters[nparam].Value = val;
                                        }
                                        nparam++;
                                    }
                                }
                                catch { throw; }
                            }
                        }
                        stmt.Parameters[nparam].Value = pnpid;
                        stmt.ExecuteNonQuery();
                    }

                    if (tbl != null)
                        tbl.EndLoadData();
                }
            } 
            finally 
            {
                // The reader helper is closed whether or not an update fails.
                rdrhelp.Close();
            }
        }

        /// <summary>
        /// Fills the dataset from the storage.
        /// </summary>
        /// <returns>True if an upgrade happened.</returns>
        internal bool FillDataset(bool bUpgrade)
        {
            // Builds a new DataSet with constraints suspended, finds the stored version, and runs
            // the metadata upgrade before filling the tables and the data upgrade after the table
            // collections are initialized. The return value tells whether the stored version was
            // older, even when bUpgrade is false and no upgrade runs.
            m_dataSet = new System.Data.DataSet(m_name);
            m_dataSet.BeginInit();
            m_dataSet.EnforceConstraints = false;
            bool bUpgraded = false;
            try
            {
                CreateMetadataTables(m_dataSet, DB_VERSION_CURRENT);

                int srcversion = DB_VERSION_CURRENT;
                int trgversion = DB_VERSION_CURRENT;
                if (m_dbCache.HasEngine)
                {
                    // No descriptor table in storage means version 0. Otherwise the first
                    // descriptor row's version is used, and with no engine or no row the current
                    // version is assumed.
                    if (!DBEngine.TableExists(PnPInformationSchema.DATABASE))
                    {
                        srcversion = DB_VERSION_0;
                    }
                    else
                    {
                        StringCollection fields = new StringCollection();
                        fields.Add(PnPInformationSchema.DATABASE_TABLE.VERSION);
                        using (IDataReader reader = DBEngine.GetReader(PnPInformationSchema.DATABASE, null, null, null, fields, false, null))
                        {
                            if (reader != null)
                            {
                                if (reader.Read())
                                {
                                    srcversion = reader.GetInt32(0);
                                }
                                reader.Close();
                            }
                        }
                    }
                }

                // A database written by a newer version is refused, and the version that was found
                // is put into the exception's parameters.
                if (srcversion > DB_VERSION_CURRENT)
                {
                    PnPException ex = PnPException.Create(PnPCompletionStatus.UnrecognizedDatabaseVersion);
                    ex.Parameters[PnPException.PARAM_VERSION] = Convert.ToString(srcversion);
                    throw ex;
                }

                bUpgraded = (srcversion < trgversion);
                if (bUpgrade)
                {
                    UpgradeMetadataStorage(m_dataSet, srcversion, trgversion);
                }

                try
                {
                    if (m_dbCache.HasEngine)
                    {
                        DataTable dtab = m_dataSet.Tables[PnPInformationSchema.DATABASE];
                        // Rows created or loaded during the upgrade are cleared, so after the fill
                        // the table holds what storage has.
                        dtab.Rows.Clear();
                        DbDataAdapter adapter = DBEngine.FindAdapter(dtab);
                        _ = adapter.Fill(dtab);
                    }
                }
                catch (Exception)
                {
                    // Ignore all exceptions probably due to missing table.
                }

                FillMetaTables(m_dataSet);
                FillDataTables(m_dataSet, this.Version, m_assemblies);

                m_dataSet.EndInit();
                m_dataSet.EnforceConstraints = true;
                // The old base table reference belonged to the replaced DataSet, so it is cleared.
                m_basetable = null;

                m_tablecoll.Initialize(true, false);
                m_rtypecoll.Initialize(true, false);

                if (bUpgrade)
                {
                    UpgradeDataStorage(m_dataSet, srcversion, trgversion);
                }
            }
            catch
            {
                // On failure no half-built dataset is kept, so methods that test m_dataSet for
                // null, such as ReleaseRows, see that nothing is loaded.
                m_dataSet = null;
                throw;
            }
            finally
            {
                if (m_dataSet != null && !m_dataSet.EnforceConstraints)
                {
                    m_dataSet.EndInit();
                    m_dataSet.EnforceConstraints = true;
                }
            }

            return bUpgraded;
        }

        #endregion

    } // class PnPDatabase
}
