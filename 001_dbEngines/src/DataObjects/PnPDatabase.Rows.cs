/*
 * Keeps the database's in-memory record of deleted rows and relationships, its index of row
 * relation records, and the loading of rows and relationships from storage. Deleted rows and
 * relationships are held by id in m_deletedRows and m_deletedRelationships, so they can be
 * undeleted and so loading skips them. m_rowrelations maps a row id to its row relation records,
 * keyed by relationship id, and mirrors rows of the row relations table. A row is loaded in order:
 * its values, then its relation records through LoadRowRelations, then LoadPnPRelationships, which
 * reads only the relationships those records name. GetRow, RowExists and GetRowTableName resolve
 * an id through the principal base table.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase : IDisposable
    {
        #region Deleted rows and relationships
        // a row deleted while new leaves nothing to persist or restore
        internal void AddDeletedRow(int rowid, PnPTableRow row)
        {
            // A Detached data row was added and deleted without ever being stored, so any earlier
            // entry under its id is removed rather than kept.
            DataRow drow = row.GetDataRowNoCheck();
            if (drow != null && drow.RowState == DataRowState.Detached)
                m_deletedRows.Remove(rowid);
            else
                m_deletedRows[rowid] = row;
        }

        internal void RemoveDeletedRow(int rowid)
        {
            m_deletedRows.Remove(rowid);
        }

        internal PnPTableRow GetDeletedRow(int rowid)
        {
            PnPTableRow row = null;
            m_deletedRows.TryGetValue(rowid, out row);
            return row;
        }

        internal bool IsRowDeleted(int rowid)
        {
            return m_deletedRows.ContainsKey(rowid);
        }

        // brings back the data rows of a deleted row; a row that was new when deleted is gone for good
        internal PnPTableRow UndeleteRow(int rowid)
        {
            PnPTableRow row = GetDeletedRow(rowid);
            if (row == null)
                return null;

            // Every data row along the base chain is checked before any is changed. If one is
            // still live, nothing is restored and null is returned.
            for (PnPTableRow trow = row; trow != null; trow = trow.GetBaseRow())
            {
                DataRow drow = trow.GetDataRowNoCheck();
                if (drow != null && drow.RowState != DataRowState.Deleted)
                    return null;
            }
            // RejectDataRowChanges restores each level's deleted data row, starting with the
            // derived level.
            for (PnPTableRow trow = row; trow != null; trow = trow.GetBaseRow())
                trow.RejectDataRowChanges();

            RemoveDeletedRow(rowid);
            return row;
        }

        internal void AddDeletedRelationship(int relid, PnPRelationship rel)
        {
            m_deletedRelationships[relid] = rel;
        }

        internal void RemoveDeletedRelationship(int relid)
        {
            m_deletedRelationships.Remove(relid);
        }

        internal bool IsRelationshipDeleted(int relid)
        {
            return m_deletedRelationships.ContainsKey(relid);
        }

        internal bool HasDeletedRelationships()
        {
            return m_deletedRelationships.Count > 0;
        }

        internal PnPRelationship UndeleteRelationship(int relid)
        {
            PnPRelationship rel = null;
            if (!m_deletedRelationships.TryGetValue(relid, out rel))
                return null;

            // Only a memory relationship whose data row is still Deleted can be restored;
            // otherwise its entry stays and null is returned.
            PnPMemoryRelationship memrel = rel as PnPMemoryRelationship;
            DataRow drow = (memrel != null) ? memrel.GetDataRow() : null;
            if (drow == null || drow.RowState != DataRowState.Deleted)
                return null;

            drow.RejectChanges();
            // Once the relationship's data row is back, the row relation records of each role's
            // row are restored too.
            foreach (PnPRoleType role in rel.RelationshipType.RoleTypes)
                UndeleteRowRelations(rel[role], relid);

            RemoveDeletedRelationship(relid);
            return rel;
        }
        #endregion Deleted rows and relationships

        #region Row relations
        internal void AddRowRelation(int rowid, DataRow relation)
        {
            Dictionary<int, DataRow> drows = null;
            if (!m_rowrelations.TryGetValue(rowid, out drows))
            {
                drows = new Dictionary<int, DataRow>();
                m_rowrelations[rowid] = drows;
            }
            // Entries are keyed by the record's relation id, so a second record for the same row
            // and relationship replaces the first.
            drows[Convert.ToInt32(relation[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID])] = relation;
        }

        internal void ClearRowRelationEntry(int rowid)
        {
            m_rowrelations.Remove(rowid);
        }

        internal void ClearRowRelationEntry(int rowid, int relid)
        {
            Dictionary<int, DataRow> drows = null;
            if (!m_rowrelations.TryGetValue(rowid, out drows))
                return;
            drows.Remove(relid);
            // An emptied inner map is dropped, so GetRowRelations returns null for the row again,
            // just as for a row never indexed.
            if (drows.Count == 0)
                m_rowrelations.Remove(rowid);
        }

        // the live row relation records of a row, or null
        internal LinkedList<DataRow> GetRowRelations(int rowid)
        {
            Dictionary<int, DataRow> drows = null;
            if (!m_rowrelations.TryGetValue(rowid, out drows))
                return null;

            // Deleted and detached records are left out, so the list can be empty when every
            // indexed record of the row is deleted.
            LinkedList<DataRow> relations = new LinkedList<DataRow>();
            foreach (DataRow drow in drows.Values)
            {
                if (drow.RowState != DataRowState.Deleted && drow.RowState != DataRowState.Detached)
                    relations.AddLast(drow);
            }
            return relations;
        }

        private DataRow FindRowRelation(int rowid, int relid)
        {
            Dictionary<int, DataRow> drows = null;
            DataRow drow = null;
            if (m_rowrelations.TryGetValue(rowid, out drows))
                drows.TryGetValue(relid, out drow);
            // A record missing from the index, or detached since it was indexed, is looked up by
            // the table key (row id, relationship id) as longs and indexed again if found. The
            // result may be a Deleted record.
            if (drow == null || drow.RowState == DataRowState.Detached)
            {
                drow = GetRowRelationsTable().Rows.Find(new object[] { (long)rowid, (long)relid });
                if (drow != null)
                    AddRowRelation(rowid, drow);
            }
            return drow;
        }

        internal void InsertRowRelations(PnPRelationship rel)
        {
            DataTable rrtable = GetRowRelationsTable();
            int relid = rel.RelationshipId;
            foreach (PnPRoleType role in rel.RelationshipType.RoleTypes)
            {
                int rowid = rel[role];
                // Roles with no row (id zero or below) get no record.
                if (rowid <= 0)
                    continue;

                DataRow drow = FindRowRelation(rowid, relid);
                if (drow == null)
                {
                    drow = rrtable.NewRow();
                    drow[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID] = rowid;
                    drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID] = relid;
                    drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME] = rel.RelationshipType.Name;
                    rrtable.Rows.Add(drow);
                    AddRowRelation(rowid, drow);
                }
                else if (drow.RowState == DataRowState.Deleted)
                {
                    drow.RejectChanges();
                }
            }
        }

        internal void RemoveRowRelations(PnPRelationship rel)
        {
            int relid = rel.RelationshipId;
            foreach (PnPRoleType role in rel.RelationshipType.RoleTypes)
            {
                int rowid = rel[role];
                DataRow drow = FindRowRelation(rowid, relid);
                if (drow == null)
                {
                    // the record of a row that is not in memory is read to be deleted
                    m_dbCache.SynchronizePersistentCacheRow(rowid);
                    PnPRowIdArray rowids = new PnPRowIdArray();
                    rowids.AddLast(rowid);
                    LoadRowRelations(rowids);
                    drow = FindRowRelation(rowid, relid);
                }
                if (drow == null || drow.RowState == DataRowState.Deleted)
                    continue;

                // Deleting an added record detaches it, so its index entry is removed. A stored
                // record stays as Deleted until changes are accepted.
                drow.Delete();
                if (drow.RowState == DataRowState.Detached)
                    ClearRowRelationEntry(rowid, relid);
            }
        }

        // reads the row relation records of the rows from storage into the row relations table
        internal void LoadRowRelations(PnPRowIdArray rowids)
        {
            // With no engine, or no ids, there is nothing to read.
            if (!m_dbCache.HasEngine || rowids == null || rowids.Count == 0)
                return;

            DataTable rrtable = GetRowRelationsTable();
            StringCollection sellist = new StringCollection();
            sellist.Add(PnPInformationSchema.ROWRELATIONS_TABLE.ROWID);
            sellist.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID);
            sellist.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME);

            using (IDataReader reader = m_dbCache.GetReader(PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, rowids, null, sellist, false, null))
            {
                while (reader != null && reader.Read())
                {
                    int rowid = Convert.ToInt32(reader[0]);
                    int relid = Convert.ToInt32(reader[1]);
                    // Records of deleted relationships, or records already in memory in any state,
                    // are skipped, so in-memory deletions are not overwritten by storage.
                    if (IsRelationshipDeleted(relid) || FindRowRelation(rowid, relid) != null)
                        continue;

                    DataRow drow = rrtable.NewRow();
                    drow[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID] = rowid;
                    drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID] = relid;
                    drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME] = Convert.ToString(reader[2]);
                    rrtable.Rows.Add(drow);
                    // AcceptChanges marks the record Unchanged, so it counts as already stored
                    // rather than as a new record.
                    drow.AcceptChanges();
                    AddRowRelation(rowid, drow);
                }
            }
        }

        public PnPRelationship[] SelectRowRelationships(int rowid)
        {
            PnPRowIdArray rowids = new PnPRowIdArray();
            rowids.AddLast(rowid);
            return SelectRowRelationships(rowids, true);
        }

        /// <summary>
        /// Returns the relationships the rows take part in.
        /// </summary>
        public PnPRelationship[] SelectRowRelationships(PnPRowIdArray rowids, bool bSyncCache)
        {
            List<PnPRelationship> rels = new List<PnPRelationship>();
            Dictionary<int, bool> reldict = new Dictionary<int, bool>();

            // Without the persistent local cache, each base row is loaded, which brings its
            // relations and relationships into memory. With the cache, it is synchronized for
            // these rows only when bSyncCache is set.
            if (!UsingPersistentLocalCache)
            {
                foreach (int rowid in rowids)
                    LoadBaseRow(rowid);
            }
            else if (bSyncCache)
            {
                m_dbCache.SynchronizePersistentCache(PrincipalBaseTable, rowids, (PnPSelectFilter)null);
            }

            foreach (int rowid in rowids)
            {
                foreach (PnPRelationship rel in SelectRowRelationshipsInMemory(rowid))
                {
                    // reldict holds the ids already collected, so a relationship shared by several
                    // rows appears once.
                    if (reldict.ContainsKey(rel.RelationshipId))
                        continue;
                    reldict[rel.RelationshipId] = true;
                    rels.Add(rel);
                }
            }

            // With the persistent cache, SelectRelationships gathers further relationship ids by
            // type name, given reldict, and each known type then selects its ids; unknown type
            // names are skipped.
            if (UsingPersistentLocalCache)
            {
                Dictionary<string, PnPRowIdArray> relids = new Dictionary<string, PnPRowIdArray>(StringComparer.OrdinalIgnoreCase);
                SelectRelationships(rowids, relids, reldict);
                foreach (KeyValuePair<string, PnPRowIdArray> kvp in relids)
                {
                    if (RelationshipTypes.Contains(kvp.Key))
                        rels.AddRange(RelationshipTypes[kvp.Key].Select(kvp.Value, bSyncCache));
                }
            }
            return rels.ToArray();
        }
        #endregion Row relations

        #region Row loading
        internal bool IsBaseRowLoaded(int rowid)
        {
            return PrincipalBaseTable.Rows.IsLoaded(rowid);
        }

        // loads the base row with its relationships; false if there is no such row
        internal bool LoadBaseRow(int rowid)
        {
            // A loaded row is found without reading storage, and a deleted row is never read back.
            if (IsBaseRowLoaded(rowid))
                return true;
            if (IsRowDeleted(rowid))
                return false;
            return LoadBaseDataRow(PrincipalBaseTable, rowid) != null;
        }

        internal PnPRow LoadDerivedDataRow(PnPTable tab, int rowid)
        {
            return LoadBaseDataRow(tab, rowid);
        }

        internal PnPRow LoadBaseDataRow(PnPTable tab, int rowid)
        {
            PnPRowIdArray rowids = new PnPRowIdArray();
            rowids.AddLast(rowid);
            Exception exception = null;
            // FillPnPTableFast reports a failure through the ref exception, which is thrown once
            // it returns. The row is then taken from the cache, giving null if storage had none.
            FillPnPTableFast(tab, rowids, false, ref exception, true, true);
            if (exception != null)
                throw exception;
            return tab.Rows.FindCached(rowid);
        }

        // caches the values of a row read from the persistent cache, with its relations
        internal void LoadBaseDataRow(PnPTable tab, PnPDirectTableRow row)
        {
            // Values come first, then the row's relation records, and only then its relationships,
            // because LoadPnPRelationships takes the ids from those records.
            tab.LoadDataRowValues(row);

            PnPRowIdArray rowids = new PnPRowIdArray();
            rowids.AddLast(row.RowId);
            LoadRowRelations(rowids);
            LoadPnPRelationships(rowids);
        }

        /// <summary>
        /// Reads the rows of the table (all when rowids is null) from storage: into the table's
        /// DataTable when bCache, else into directTableRows. Returns the ids read.
        /// </summary>
        internal PnPRowIdArray LoadDataRowsFast(PnPTable tab, PnPRowIdArray rowids, bool bRefreshCached, ref Exception delayed_exception, Dictionary<int, PnPDirectTableRow> directTableRows, bool bCache)
        {
            PnPRowIdArray loaded = new PnPRowIdArray();
            // Without an engine, or when no reader is returned, the result is empty.
            if (!m_dbCache.HasEngine)
                return loaded;

            StringCollection sellist = tab.SelectListColumns;
            IDataReader reader = null;
            try
            {
                reader = m_dbCache.GetViewReader(tab.AsDataTable().TableName, PnPID, rowids, null, sellist, false, null);
                if (reader == null)
                    return loaded;

                // In cache mode, the table enters load mode with the reader's schema and leaves it
                // in the finally block, even after a failure.
                if (bCache)
                    tab.BeginLoadData(reader.GetSchemaTable());
                try
                {
                    int pkordinal = tab.GetSelectColumnOrdinal(PnPID);
                    while (reader.Read())
                    {
                        if (bCache)
                        {
                            loaded.AddLast(tab.LoadDataRow(reader, bRefreshCached, false));
                            continue;
                        }
                        // Direct rows keep values in select-list order. The id is read at the
                        // PnPID column's ordinal, and a later row with the same id replaces the
                        // earlier one.
                        object[] values = new object[sellist.Count];
                        for (int i = 0; i < values.Length; i++)
                            values[i] = reader[i];
                        int rowid = Convert.ToInt32(values[pkordinal]);
                        directTableRows[rowid] = new PnPDirectTableRow(tab, values);
                        loaded.AddLast(rowid);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading is stored in delayed_exception instead of being
                    // thrown, and the ids read before it are still returned.
                    delayed_exception = ex;
                }
                finally
                {
                    if (bCache)
                        tab.EndLoadData();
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
            return loaded;
        }

        internal PnPRowIdArray GetRowIdsToLoadByRowIds(PnPTable tab, PnPRowIdArray rowids, ref Dictionary<int, int> cacherowstatus)
        {
            PnPRowIdArray rowidsToLoad = new PnPRowIdArray();
            // cacherowstatus gets the revision of each cached row not added in memory. Added rows
            // have nothing stored to compare against, and an id already present keeps its first
            // revision.
            foreach (int rowid in rowids)
            {
                PnPRow row = tab.Rows.FindCached(rowid);
                if (row != null && row.RowState != DataRowState.Added && !cacherowstatus.ContainsKey(rowid))
                    cacherowstatus.Add(rowid, (int)row.RevisionNumber);
            }

            StringCollection selectlist = new StringCollection();
            selectlist.Add(PnPID);
            selectlist.Add(PnPInformationSchema.PNPBASE_TABLE.REVISION);

            IDataReader reader = null;
            try
            {
                // Only id and revision are read here, so full rows are fetched later just for the
                // ids that need them.
                reader = m_dbCache.GetViewReader(tab.AsDataTable().TableName, PnPID, rowids, null, selectlist, false, null);
                if (reader != null)
                    CollectRowidsFromReader(reader, rowidsToLoad, ref cacherowstatus);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
            return rowidsToLoad;
        }

        // adds the ids of the reader's rows that are not cached or cached in an older revision;
        // the cached rows found in the reader leave cacherowstatus, so it keeps those gone from storage
        internal void CollectRowidsFromReader(IDataReader reader, PnPRowIdArray rowidsToLoad, ref Dictionary<int, int> cacherowstatus)
        {
            int revordinal = -1;
            // A reader without a revision column leaves revordinal at -1, and cached rows are then
            // never reloaded.
            try { revordinal = reader.GetOrdinal(PnPInformationSchema.PNPBASE_TABLE.REVISION); }
            catch { }

            while (reader.Read())
            {
                int rowid = Convert.ToInt32(reader[PnPID]);
                int cachedrev = 0;
                if (cacherowstatus.TryGetValue(rowid, out cachedrev))
                {
                    cacherowstatus.Remove(rowid);
                    // A row cached at revision 3 is reloaded only if storage holds 4 or more; with
                    // 3, or a null revision, it is skipped. Uncached ids are added unless deleted
                    // in memory.
                    if (revordinal < 0 || reader.IsDBNull(revordinal) || cachedrev >= Convert.ToInt32(reader[revordinal]))
                        continue;
                }
                if (!IsRowDeleted(rowid))
                    rowidsToLoad.AddLast(rowid);
            }
        }

        // caches the relationships of the rows' loaded row relations
        internal void LoadPnPRelationships(PnPRowIdArray rowids)
        {
            // Relationship ids are grouped by type name, case-insensitively. An id shared by
            // several rows may appear more than once; FillPnPRelationship skips those already
            // loaded.
            Dictionary<string, PnPRowIdArray> relids = new Dictionary<string, PnPRowIdArray>(StringComparer.OrdinalIgnoreCase);
            foreach (int rowid in rowids)
            {
                LinkedList<DataRow> relations = GetRowRelations(rowid);
                if (relations == null)
                    continue;
                foreach (DataRow drow in relations)
                {
                    int relid = Convert.ToInt32(drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID]);
                    string reltypename = (string)drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME];
                    PnPRowIdArray ids = null;
                    if (!relids.TryGetValue(reltypename, out ids))
                    {
                        ids = new PnPRowIdArray();
                        relids[reltypename] = ids;
                    }
                    ids.AddLast(relid);
                }
            }

            foreach (KeyValuePair<string, PnPRowIdArray> kvp in relids)
            {
                // Type names not in RelationshipTypes are ignored.
                if (RelationshipTypes.Contains(kvp.Key))
                    FillPnPRelationship(RelationshipTypes[kvp.Key], kvp.Value);
            }
        }

        /// <summary>
        /// Reads the relationships (all when relIds is null) that are not in memory yet from storage.
        /// </summary>
        internal void FillPnPRelationship(PnPRelationshipType rtype, PnPRowIdArray relIds)
        {
            if (!m_dbCache.HasEngine)
                return;

            PnPRowIdArray toload = null;
            // A null relIds leaves toload null, which asks the reader for all relationships of the
            // type. An empty list after filtering means nothing is read.
            if (relIds != null)
            {
                toload = new PnPRowIdArray();
                foreach (int relid in relIds)
                {
                    if (!rtype.Relationships.IsLoaded(relid) && !IsRelationshipDeleted(relid))
                        toload.AddLast(relid);
                }
                if (toload.Count == 0)
                    return;
            }

            DataTable dtab = rtype.AsDataTable();
            PnPRowIdArray loaded = new PnPRowIdArray();
            using (IDataReader reader = m_dbCache.GetReader(dtab.TableName, PnPID, toload, null, rtype.SelectListColumns, false, null))
            {
                if (reader == null)
                    return;

                int[] ordinals = new int[dtab.Columns.Count];
                for (int i = 0; i < ordinals.Length; i++)
                    ordinals[i] = -1;
                // Reader columns are matched to the DataTable's columns by name after trimming
                // quote and bracket delimiters; unmatched DataTable columns receive DBNull.
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    DataColumn col = dtab.Columns[reader.GetName(i).Trim('"', '[', ']')];
                    if (col != null)
                        ordinals[col.Ordinal] = i;
                }

                object[] values = new object[ordinals.Length];
                while (reader.Read())
                {
                    for (int i = 0; i < ordinals.Length; i++)
                        values[i] = (ordinals[i] < 0) ? DBNull.Value : reader[ordinals[i]];

                    int relid = Convert.ToInt32(values[dtab.Columns[PnPID].Ordinal]);
                    if (IsRelationshipDeleted(relid))
                        continue;
                    // A relationship already in the table is not loaded again, but its id still
                    // goes into loaded. LoadDataRow with true accepts a new row as unchanged.
                    if (dtab.Rows.Find(relid) == null)
                        dtab.LoadDataRow(values, true);
                    loaded.AddLast(relid);
                }
            }
            // Initialize receives every id read. It is not reached when the reader is null.
            rtype.Relationships.Initialize(loaded);
        }
        #endregion Row loading

        #region Row access
        /// <summary>
        /// Returns the name of the table the row belongs to, or null.
        /// </summary>
        public string GetRowTableName(int rowid)
        {
            // Ids of zero or below, and deleted rows, have no table.
            if (rowid <= 0 || IsRowDeleted(rowid))
                return null;
            // With the persistent cache, an uncached row's class name comes from the cache without
            // loading the row; otherwise Find may load it.
            if (UsingPersistentLocalCache && PrincipalBaseTable.Rows.FindCached(rowid) == null)
                return m_dbCache.GetRowClassName(rowid);
            PnPRow row = PrincipalBaseTable.Rows.Find(rowid);
            return (row == null) ? null : row.ClassName;
        }

        public PnPRow GetRow(int rowid)
        {
            return GetRow(rowid, false);
        }

        /// <summary>
        /// Returns the row in its own table; bRefresh releases an unchanged cached row first.
        /// </summary>
        public PnPRow GetRow(int rowid, bool bRefresh)
        {
            if (bRefresh)
            {
                PnPRowIdArray rowids = new PnPRowIdArray();
                rowids.AddLast(rowid);
                ReleaseRows(rowids);
            }

            // The row is then found in its own class table rather than the base table; an unknown
            // table name gives null.
            string tabname = GetRowTableName(rowid);
            if (string.IsNullOrEmpty(tabname) || !Tables.Contains(tabname))
                return null;
            return Tables[tabname].Rows.Find(rowid);
        }

        public bool RowExists(int rowid)
        {
            // Checks run from cheapest to costliest: the deleted set, the cached base row, then
            // the persistent cache or a load from storage.
            if (rowid <= 0 || IsRowDeleted(rowid))
                return false;
            if (PrincipalBaseTable.Rows.FindCached(rowid) != null)
                return true;
            if (UsingPersistentLocalCache)
                return m_dbCache.RowExists(rowid);
            return LoadBaseRow(rowid);
        }

        /// <summary>
        /// Ends the edits of all rows in edit mode.
        /// </summary>
        public void EndEdits()
        {
            // The rows are gathered into a list before any EndEdit runs, so the loop walks a fixed
            // list while edits end.
            foreach (PnPTableRow trow in RowsInEditMode())
                trow.EndEdit();
        }

        /// <summary>
        /// Starts a group of edits; rows enter edit mode by BeginEdit, EndEdits/CancelEdits close them all.
        /// </summary>
        public void BeginEdits()
        {
        }

        /// <summary>
        /// Cancels the edits of all rows in edit mode.
        /// </summary>
        public void CancelEdits()
        {
            // Works from the same list as EndEdits, gathered before any CancelEdit runs.
            foreach (PnPTableRow trow in RowsInEditMode())
                trow.CancelEdit();
        }

        // the rows in edit mode, each in its own table
        private List<PnPTableRow> RowsInEditMode()
        {
            List<PnPTableRow> editrows = new List<PnPTableRow>();
            foreach (PnPRow row in PrincipalBaseTable.Rows)
            {
                PnPTableRow trow = row as PnPTableRow;
                if (trow != null && trow.InEditMode)
                    editrows.Add(GetCachedRow(trow.RowId) ?? trow);
            }
            return editrows;
        }
        #endregion Row access
    }
}
