using System;
using System.Collections;
using System.Collections.Generic;
using static Autodesk.ProcessPower.DataObjects.PnPInformationSchema;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// Selector providing the recieving part with "database context"
    /// This is a generic class that merely delegates all calls to the "actual provider"
    /// </summary>
    ///	<remarks>The following described who we must return IPnPSyncProvider objects, both for this and the SyncProvider : IPnPSyncProvider object. 
    /// This is because there may be different drivers available for each type of provider and object.</remarks>
    public class PnPSyncProvider : IPnPSyncProvider
    {
        /// <summary>
        /// Session state is null until BeginSession. Insert, Update, Unchanged, FindRowByGuid,
        /// GetMappedId and the missing-part members dereference it, so they need an open session.
        /// </summary>
        protected PnPDatabase m_db;
        protected IPnPSyncXlateProvider m_xlate;
        /// <summary>
        /// Maps a rowid in the coupled source database to the rowid here. -1 marks a source row
        /// that could not be inserted or resolved.
        /// </summary>
        protected Dictionary<int, int> m_rowIdMap;
        /// <summary>
        /// Rows written this session whose reference columns still hold source rowids; EndSession
        /// translates them.
        /// </summary>
        protected List<PnPSyncId> m_itemsInFlux;
        protected bool m_bPLDCOnly;
        /// <summary>
        /// Per table name, caches GUID to rowid for the session.
        /// </summary>
        protected Dictionary<string, Dictionary<Guid, int>> m_guidindex;
        protected PnPRowIdArray m_dwgIds;
        protected PnPRowIdArray m_tableIds;
        protected PnPRowIdArray m_externalIds;
        protected ArrayList m_missingExternalIds;
        protected PnPRowIdArray m_missingExternalRelIds;
        protected bool m_bIgnoreDrawingTombstones;
        protected bool m_bUpdateRelationships;

        protected PnPSyncProvider ()
        {
        }

        protected PnPSyncProvider (PnPDatabase db, IPnPSyncXlateProvider xlate)
        {
            m_db = db;
            m_xlate = xlate;
            m_rowIdMap = null;
            m_itemsInFlux = null;
            m_bPLDCOnly = false;
            m_guidindex = null;
            m_dwgIds = null;
            m_tableIds = null;
            m_externalIds = null;
            this.m_missingExternalIds = null;
            this.m_missingExternalRelIds = null;
            m_bIgnoreDrawingTombstones = false;
            m_bUpdateRelationships = false;
        }

        #region IPnPSyncProvider Members

        /// <summary>See (IPnPSyncProvider.BeginSession) for more information.</summary>
        public virtual void BeginSession ()
        {
            // Each session starts with empty maps, so mappings from an earlier session are never
            // reused.
            m_rowIdMap = new Dictionary<int, int>();
            m_itemsInFlux = new List<PnPSyncId>();
            m_guidindex = new Dictionary<string, Dictionary<Guid, int>>();
            // Constraints stay off until EndSession because rows are written while their reference
            // columns still hold source rowids.
            Database.EnforceConstraints = false;
            this.m_missingExternalIds = new ArrayList();
            this.m_missingExternalRelIds = new PnPRowIdArray();
        }

        public bool UsePersistentCacheOnly
        {
            get
            {
                return m_bPLDCOnly;
            }
            set
            {
                m_bPLDCOnly = value;
            }
        }

        public bool IgnoreDrawingTombstones
        {
            get
            {
                return m_bIgnoreDrawingTombstones;
            }
            set
            {
                m_bIgnoreDrawingTombstones = value;
            }
        }

        public bool UpdateRelationships
        {
            get
            {
                return m_bUpdateRelationships;
            }
            set
            {
                m_bUpdateRelationships = value;
            }
        }

        /// <summary>See (IPnPSyncProvider.EndSession) for more information.</summary>
        public virtual void EndSession(IPnPSyncProvider couple)
        {
            // Without a translation provider nothing is queued in m_itemsInFlux, and reference
            // columns keep their copied values.
            IPnPSyncXlateProvider xlate = XlateProvider;

            if (xlate != null)
            {
            // resolve all ids in all features of all Items that have changed
            foreach (PnPSyncDbId id in m_itemsInFlux)
            {
                PnPRow row = Database.GetRow(id.RowId);
                if (row != null)
                {
                    string rtname = row.Table.Name;
                    long timestamp = row.Timestamp;

                    bool bItemKnown = true; // the item is moved to the other system as "unknown", but it may contain internal references that need to be resolved, or it may have no more connections and need to be deleted 
                    bool bBeginEdit = false; // we can't call end edit if begin edit was not called

                    foreach (string iname in xlate.GetColumns(rtname))
                    {
                        // Each column named by the translation provider holds a rowid of the
                        // coupled database.
                        int orgid = Convert.ToInt32(row[iname]);
                        int newid = -1;
                        // Runs at most twice. The first pass stores a mapping, either a real rowid
                        // or -1, so the second TryGetValue succeeds.
                        while (!this.m_rowIdMap.TryGetValue(orgid, out newid)) // returns false if the rowid is not found in the map
                        {
                            IPnPSyncItem item = null;
                            IPnPSyncItem item2 = null;
                            // Only a coupled PnPSyncProvider can be searched; for any other couple
                            // the id ends up mapped to -1.
                            if (couple is PnPSyncProvider)
                            {
                                PnPSyncProvider couple2 = (PnPSyncProvider)couple;
                                // look up the row in the coupled database by its rowid to learn its GUID
                                PnPSyncDbId fid = new PnPSyncDbId("PnPBase", 
                                    PnPSyncObjectType.Table, Guid.Empty, orgid); 
                                item = couple2.Find(fid, false);
                            }

                            if (item != null)
                            {
                                PnPSyncId guidid = item.SyncId;
                                // The coupled row's GUID is then looked up here; FindByGuid
                                // handles Table ids only.
                                item2 = this.FindByGuid(guidid);
                            }

                            if (item2 != null)
                            {
                                // found a PNPGUID in PLDC
                                PnPSyncDbId sdid = item2.SyncId as PnPSyncDbId;
                                m_rowIdMap[orgid] = sdid.RowId;
                            }
                            else
                                this.m_rowIdMap[orgid] = -1; // not found in PLDC, either it will still be created or it should not have been copied in the first place
                        }

                        // Both -1 and 0 count as unresolved; only positive rowids are written.
                        if (newid > 0)
                        {
                            if (!bBeginEdit)
                            {
                                row.BeginEdit();
                                bBeginEdit = true;
                            }
                            
                            long user_timestamp = row.Timestamp; // remember the timestamp to reset it after setting the value in the record
                            row.SetPropertyValue(iname, newid); // don't consider this a change for synchronization
                            row.Timestamp = user_timestamp;
                        }
                        else // reference to a deleted item, instruct to delete the entire item
                        {
                            bItemKnown = false;
                        }

                        // The first unresolved column stops the scan. CancelEdit then also
                        // discards columns already rewritten on this row, so the row keeps its
                        // copied values.
                        if (!bItemKnown)
                            break;
                    }

                    if (bItemKnown)
                    {
                        if (bBeginEdit)
                        row.EndEdit();
                    }
                    else
                    {
                        if (bBeginEdit)
                            row.CancelEdit();
                    }
                }
            }
            }
            // Clearing the map ends the session; GetMappedId, Insert and Update fail until the
            // next BeginSession.
            m_rowIdMap = null;
            m_itemsInFlux = null;

            // evaluate constraints
            Database.EnforceConstraints = true; 
        }

        /// <summary>See (IPnPSyncProvider.Database) for more information.</summary>
        public PnPDatabase Database
        {
            get
            {
                return m_db;
            }
        }

        /// <summary>See (IPnPSyncProvider.XlateProvider) for more information.</summary>
        public IPnPSyncXlateProvider XlateProvider
        {
            get
            {
                return m_xlate;
            }
        }

        /// <summary>
        /// Returns -1 both for an unknown rowid and for one recorded as failed or unresolved.
        /// </summary>
        public int GetMappedId (int rowid)
        {
            int mapped = -1;
            if (!m_rowIdMap.TryGetValue(rowid, out mapped))
                return -1;
            return mapped;
        }

        /// <see cref="IPnPSyncProvider.Find( PnPSyncId id, bool bForeign )" />
        public virtual IPnPSyncItem Find (PnPSyncDbId id, bool bForeign)
        {
            // Only Table and Relationship ids are handled; other object types give null.
            if (id.ObjectType == PnPSyncObjectType.Table)
            {
                return FindRow(id, bForeign);
            }
            else if (id.ObjectType == PnPSyncObjectType.Relationship)
            {
                return FindRelationship(id, bForeign);
            }
            return null;
        }

        /// <see cref="IPnPSyncProvider.FindByGuid( PnPSyncId id )" />
        public virtual IPnPSyncItem FindByGuid (PnPSyncId id)
        {
            // Relationships are not found by GUID here; only Table ids are looked up.
            if (id.ObjectType == PnPSyncObjectType.Table)
            {
                return FindRowByGuid(id);
            }

            return null;
        }

        // Finds the PnPRow object associated with the synchronization id and wraps it into a PnPSyncItem object
        // Input: id [out], the PnPSyncDbId of the relationship
        private PnPSyncTableItem FindRow (PnPSyncDbId id, bool bForeign)
        {
            if (bForeign) // search by guid requires table name - if not set, it will be "PnPBase" - in which case neither the strongly nor the weakly typed search will find the PNPGUID
                return FindRowByGuid(id);

            PnPRow row = Database.Tables[id.TableName].Rows.Find(id.RowId);
            if (row != null)
                return new PnPSyncTableItem(row);

            return null;
        }

        /// <summary>
        /// Get the data alredy in the database to synchronize with the data
        /// in the input stream.
        /// </summary>
        /// <param name="id">Id of the item under query, usually PnPSyncId.</param>
        /// <param name="Returns">The data in the database that will be synchronized with the input data.</param>
        public PnPSyncTableItem FindRowByGuid(PnPSyncId id)
        {
            PnPTable table = Database.Tables[id.TableName];

            // attempt to get the index from the cache
            Dictionary<System.Guid, Int32> idx = null;
            // Once an index for PnPDatabase.PnPBase is cached, it is used for every table name.
            // Otherwise each table name gets its own index.
            if (!m_guidindex.TryGetValue(PnPDatabase.PnPBase, out idx))
                if (!m_guidindex.TryGetValue(id.TableName, out idx))
                {
                    // index not created yet => create index
                    idx = new Dictionary<System.Guid, Int32>();
                    // The index is a snapshot taken on first use in a session, so rows inserted
                    // afterwards are not in it. With duplicate GUIDs, the last row selected wins.
                    foreach (PnPRow row in table.Select())
                        idx[row.RowGuid] = row.RowId;
                    m_guidindex[id.TableName] = idx;
                }

            // we have created the index now or it was here
            int rowid = -1;
            if (!idx.TryGetValue(id.RawGuid, out rowid))
                return null;

            // return the row
            PnPRow resrow = table.Rows.Find(rowid);
            if (resrow != null)
                return new PnPSyncTableItem(resrow);

            return null;
        }

        // Finds the PnPRow object associated with the synchronization id and wraps it into a PnPSyncItem object
        // Input: id [out], the PnPSyncDbId of the relationship
        private PnPSyncRelationshipItem FindRelationship (PnPSyncDbId id, bool bForeign)
        {
            if (bForeign)
                throw new NotImplementedException("FindRelationship (PnPSyncDbId  id, bool bForeign) by forign key");
            PnPRelationship relationship = Database.RelationshipTypes[id.TableName].Relationships.Find (id.RowId);
            if (relationship != null)
                return new PnPSyncRelationshipItem(relationship);

            return null;
        }


        // Input: id [in], the PnPSyncDbId of the item to insert
        // Output: the ID of the copied row
        /// <summary>See (IPnPSyncProvider.Insert) for more information.</summary>
        public virtual PnPSyncDbId Insert (PnPSyncTableItem item)
        {
            return Insert(item, false);
        }

        /// <summary>See (IPnPSyncProvider.Insert) for more information.</summary>
        public virtual PnPSyncDbId Insert (PnPSyncTableItem item, bool bNewGuid)
        {
            return Insert(item, null, bNewGuid);
        }

        /// <see cref="IPnPSyncProvider.Insert" />
        public virtual PnPSyncDbId Insert(PnPSyncTableItem item, Dictionary<string, object> overrides, bool bNewGuid )
        {
            // On success the source PNPID is mapped to the new rowid. On any failure it is mapped
            // to -1 before the exception is rethrown. Later relationship inserts then treat the
            // row as unresolved and throw RowNotFound instead of returning null.
            string tablename = item.SyncId.TableName;
            PnPRow row = null;
            Exception exc = null;
            try
            {
                PnPTable table = Database.Tables[tablename];
                row = table.NewRow();
                foreach (PnPColumn column in table.AllColumns)
                {
                    if (!column.IsAutogenerated)
                    {
                        try
                        {
                            object value = null;
                            // An override is used only when its key equals the column name;
                            // otherwise the item's value is read.
                            if (overrides == null || !(overrides.TryGetValue(column.Name, out value)))
                                value  = item[column.Name];
                            row[column] = value;
                        }
                        catch (Exception)
                        {
                            // it doesn't matter, standard values might have been assigned
                            // this is relevant, for example, for the vector properties added by ADO
                        }
                    }
                }
                // With bNewGuid the source GUID is never copied. Otherwise it is copied unless the
                // table tracks tombstones and a tombstone for that GUID exists.
                // IgnoreDrawingTombstones lifts that check for PnPDrawings only.
                if (!bNewGuid)
                {
                    // if the table does not track deletions, do not change the guid - this will increase the chance of
                    // being able to resolve references to that table even if records have been recreated
                    // (2011-09-26) if the Guid is the same as one we have recently deleted, use a new one
                    if (Database.TrackingTableTombstone(tablename) && // item NOT in Tombstone table (OR in the Drawings table and the ignore tombstones flag is up
                        !(this.IgnoreDrawingTombstones && string.Compare(tablename, "PnPDrawings", StringComparison.OrdinalIgnoreCase) == 0) && 
                        Database.TombstoneExists(item.SyncId.RawGuid)) // tombstone exists).
                    {
                        // Some object classes require unique guids. This is true for all types that occur only once per drawing, since they use the guid in their name.
                        // Reuse the guid if the table was deleted completely.
                        // When we don't track tombstones we don't know if this Guid was once present and we intended to prevent it from being inserted.
                    }
                    else
                    {
                        // initialize guid field after value initialization so it won't be overwritten
                        row.RowGuid = item.SyncId.RawGuid;
                    }
                }
                // The timestamp is copied from the source except for PnPDataLinks while
                // UpdateRelationships is set.
                if (!(this.UpdateRelationships && (string.Compare(tablename, "PnPDataLinks", StringComparison.OrdinalIgnoreCase) == 0)))
                {
                    // the timestamp of DataLinks is not considered as load starts, 
                    // so we can unconditionally set the timestamps without affecting
                    // the process
                    row.Timestamp = item.Timestamp.Ticks;
                }
                // A failure in Add still leaves exc set, so the id is mapped to -1.
                table.Rows.Add(row);
            }
            catch (Exception exception)
            {
                exc = exception;
            }

            // remember the mapping between the new and old id, even if the insert is still pending commit
            int newRowId = -1;
            if (row != null && exc == null)
                newRowId = row.RowId;

            // Keyed by the source row's PNPID, which is the rowid that relationship roles and
            // reference columns refer to.
            int rowid = Convert.ToInt32(item[PNPBASE_TABLE.PNPID]);
            this.m_rowIdMap[rowid] = newRowId;

            // return the most accurate information available
            if (row != null && exc == null)
            {
                PnPSyncDbId result = new PnPSyncDbId(item.SyncId.TableName, PnPSyncObjectType.Table, item.SyncId.RawGuid, row.RowId);
                // we must update internal ids in table with new internal ids in database - this has should be done by the 
                // objects themselves - so we must identify what items has been changed in order for the process to
                // apply to the correct items
                IPnPSyncXlateProvider xlate = XlateProvider;
                // Only tables the translation provider applies to are queued for reference
                // rewriting in EndSession.
                if (xlate != null && xlate.IsApplicable(tablename))
                    this.m_itemsInFlux.Add(result);

                return result;
            }
            else
                throw exc;
        }

        /// <summary>See (IPnPSyncProvider.Insert) for more information.</summary>
        public virtual PnPSyncDbId Insert (PnPSyncRelationshipItem item) 
        {
            return Insert(item, false);
        }

        /// <summary>See (IPnPSyncProvider.Insert) for more information.</summary>
        public virtual PnPSyncDbId Insert (PnPSyncRelationshipItem item, bool bNewGuid)
        {
            return Insert(item, null, bNewGuid);
        }

        /// <see cref="IPnPSyncProvider.Insert" />
        public virtual PnPSyncDbId Insert(PnPSyncRelationshipItem item, Dictionary<string, object> overrides, bool bNewGuid)
        {
            // Roles arrive as source rowids and are translated through m_rowIdMap. Each role row
            // must already have been inserted, updated or marked unchanged in this session.
            string relname = item.SyncId.TableName;
            PnPRelationshipType relType = Database.RelationshipTypes[relname];

            // roles is filled in RoleTypes order, one entry per role type.
            int roleRight = relType.RoleTypes.Count;
            KeyValuePair<string, int>[] roles = new KeyValuePair<string, int>[roleRight];

            bool bKnown = true;
            List<System.Tuple<PnPRow, long>> backup = new List<System.Tuple<PnPRow, long>>();

            // retrieve the old timestamps of all participating rows because adding a relationship will sometimes change row timstamps through triggers
            for (int iRoleType = 0; iRoleType < roleRight; iRoleType++)
            {
                string sRoleTypeName = relType.RoleTypes[iRoleType].Name;
                int rowId = Convert.ToInt32(item[sRoleTypeName]);
                
                // if the rowid is not in m_rowIdMap (mapping between rowids in the deesign and project databases),
                // we know that the row was not copied from the design database - inserting it is unlawful
                int resolvedRowId = -1;
                if (!m_rowIdMap.TryGetValue(rowId, out resolvedRowId))
                    return null; // in "bDeep=false" mode, SyncRelationship makes sure that is will never get here
                
                // if the item is in the map, check if the resolved rowid is unsolved (has 0 value)
                if (resolvedRowId <= 0)
                {
                    // if there is an unresolved reference in the item, it can not be copied (since this item specified the existance of the relationship)
                    bKnown = false;
                    break; // no need to check the rest
                }

                // Only existing rows are backed up; a missing role row is still passed to
                // CreateRelationship.
                PnPRow row = Database.GetRow(resolvedRowId);
                if (row != null)
                    backup.Add(new Tuple<PnPRow,long>(row, row.Timestamp));
                roles[iRoleType] = new KeyValuePair<string, int>(sRoleTypeName, resolvedRowId);
            }

            if (bKnown)
            {
                PnPRelationship rel = relType.CreateRelationship(roles);

                foreach (PnPRelationshipProperty relProp in relType.Properties)
                {
                    try
                    {
                        // Override if available
                        object value = null;
                        if (overrides == null || !overrides.TryGetValue(relProp.Name, out value))
                            value = item[relProp.Name];
                        rel.SetPropertyValue(relProp.Name, value); // this can fail because ADO spatial columns are read-only, but this is a vector property
                    }
                    catch (Exception)
                    {
                        // it doesn't matter, standard values might have been assigned
                        // this is relevant, for example, for the vector properties added by ADO
                    }
                }
                // The source GUID is copied only when bNewGuid is false and UpdateRelationships is
                // not set.
                if (!bNewGuid)
                {
                    if (!this.UpdateRelationships)
                        rel.RelationshipGuid = item.SyncId.RawGuid;
                }
                // Unlike the GUID, the relationship timestamp is always copied.
                rel.Timestamp = item.Timestamp.Ticks;
                relType.Relationships.Add(rel);
                // Restored after Add, so the role rows keep their pre-insert timestamps and are
                // not seen as changed by the next sync.
                foreach (Tuple<PnPRow, long> reverttime in backup)
                {
                    reverttime.Item1.Timestamp = reverttime.Item2;
                }

                // the relationship id gets mapped here, since the mapping process assumes
                // that the relationship does not rely on data that might span across drawings
                return new PnPSyncDbId(relname, PnPSyncObjectType.Relationship, rel.RelationshipGuid, rel.RelationshipId);
            }
            else
                throw PnPException.Create(PnPCompletionStatus.RowNotFound);
        }

        /// <summary>See (IPnPSyncProvider.Unchanged) for more information.</summary>
        public virtual void Unchanged (PnPSyncTableItem src, PnPSyncTableItem dst)
        {
            Unchanged(src.SyncId, dst.SyncId);
        }

        /// <see cref="IPnPSyncProvider.Unchanged" />
        public virtual void Unchanged (PnPSyncId src, PnPSyncId dst)
        {
            // Both ids must be PnPSyncDbId. For tables the source rowid is mapped to the existing
            // destination rowid. For example, client row 57 unchanged as server row 912 gives
            // map[57] = 912.
            PnPSyncDbId srcdid = src as PnPSyncDbId;
            PnPSyncDbId dstdid = dst as PnPSyncDbId;
            if (dstdid.ObjectType == PnPSyncObjectType.Table)
                this.m_rowIdMap[srcdid.RowId] = dstdid.RowId;
            // relationships do not need to be checked
        }

        /// <summary>See (IPnPSyncProvider.Unchanged) for more information.</summary>
        public virtual void Unchanged (PnPSyncRelationshipItem src, PnPSyncRelationshipItem dst)
        {
        }

        /// <summary>See (IPnPSyncProvider.Update) for more information.</summary>
        public virtual void Update (PnPSyncTableItem src, PnPSyncId dstid)
        {
            // A destination that no longer exists is skipped without error.
            PnPSyncTableItem dst = Find((PnPSyncDbId)dstid, false) as PnPSyncTableItem;
            if (dst != null)
                Update(src, dst);
        }

        /// <summary>See (IPnPSyncProvider.Update) for more information.</summary>
        public virtual void Update (PnPSyncTableItem src, PnPSyncTableItem dst)
        {
            // Columns come from the destination table and are read from the source row by name. A
            // column that fails to copy keeps its current value.
            PnPTable dtable = Database.Tables[dst.TableName];
            PnPRow srow = src.Row;
            PnPRow drow = dst.Row;

            drow.BeginEdit();

            foreach (PnPColumn dcolumn in dtable.AllColumns)
            {
                if (!dcolumn.IsAutogenerated)
                {
                    try
                    {
                        drow.SetPropertyValue(dcolumn.Name, srow[dcolumn.Name]);
                    }
                    catch (Exception)
                    {
                        // it doesn't matter, standard values might have been assigned
                        // this is relevant, for example, for the vector properties added by ADO
                    }
                }
            }

            // save the original rowid in the product data database and the mapping will always be straight forward
            this.m_rowIdMap[srow.RowId] = drow.RowId;
            // Set after the column writes, so the destination ends with the source timestamp
            // rather than one left by the edits.
            drow.Timestamp = srow.Timestamp;

            drow.EndEdit();

            IPnPSyncXlateProvider xlate = XlateProvider;
            if (xlate != null && xlate.IsApplicable(dst.TableName))
                this.m_itemsInFlux.Add(dst.SyncId);
        }

        /// <summary>See (IPnPSyncProvider.Update) for more information.</summary>
        public virtual void Update (PnPSyncRelationshipItem src, PnPSyncId dstid)
        {
            PnPSyncRelationshipItem dst = Find((PnPSyncDbId)dstid, false) as PnPSyncRelationshipItem;
            if (dst != null)
                Update(src, dst);
        }

        /// <summary>See (IPnPSyncProvider.Update) for more information.</summary>
        public virtual void Update (PnPSyncRelationshipItem src, PnPSyncRelationshipItem dst)
        {
            // A role is rewritten only when its source rowid is mapped to a different rowid;
            // unmapped roles keep the destination's value. Relationships are never queued for
            // EndSession.
            string tablename = dst.SyncId.TableName;
            PnPRelationshipType reltype = null;
            reltype = Database.RelationshipTypes[tablename];
            PnPRelationship srel = src.Relationship;
            PnPRelationship drel = dst.Relationship;

            // update roles
            int roleRight = reltype.RoleTypes.Count;
            for (int iRoleType = 0; iRoleType < roleRight; iRoleType++)
            {
                string sRoleTypeName = reltype.RoleTypes[iRoleType].Name;
                int srowid = srel[sRoleTypeName];
                
                // try to find the new rowid - if not found, keep the original because there is nothing to resolve
                int drowid = -1;
                if (this.m_rowIdMap.TryGetValue(srowid, out drowid) && (srowid != drowid))
                {
                    drel[sRoleTypeName] = Convert.ToInt32(drowid);
                }
            }

            // update other properties
            foreach (PnPRelationshipProperty relProp in reltype.Properties)
            {
                try
                {
                    drel.SetPropertyValue(relProp.Name, srel.PropertyValues[relProp.Name]);
                }
                catch (Exception)
                {
                    // it doesn't matter, standard values might have been assigned
                    // this is relevant, for example, for the vector properties added by ADO
                }
            }

            drel.Timestamp = srel.Timestamp;
            // no sync item for relationships
        }

        /// <see cref="IPnPSyncProvider.Delete" />
        public virtual void Delete (PnPSyncDbId id, bool bForeign)
        {
            // Ids of other object types are ignored.
            if (id.ObjectType == PnPSyncObjectType.Table)
            {
                DeleteRow(id, bForeign);
            }
            else if (id.ObjectType == PnPSyncObjectType.Relationship)
            {
                DeleteRelationship(id, bForeign);
            }
        }


        // Delete the row in the supplied id
        // Input: id [in], the PnPSyncDbId of the row
        private void DeleteRow (PnPSyncDbId id, bool bForeign)
        {
            // Foreign ids come from the coupled database, so the row is found by GUID; local ids
            // are found by rowid. A row that is not found is not an error.
            PnPRow row = null;
            if (bForeign)
            {
                PnPSyncTableItem item = this.FindRowByGuid(id);
                if (item != null)
                    row = item.Row;
            }
            else
                row = Database.Tables[id.TableName].Rows.Find(id.RowId);
            if (row != null)
		row.Delete();
        }

        // Delete the relationship in the supplied id
        // Input: id [in], the PnPSyncDbId of the relationship
        private void DeleteRelationship (PnPSyncDbId id, bool bForeign)
        {
            PnPRelationshipType rt = Database.RelationshipTypes[id.TableName];
            PnPRelationship rel = null; 
            if (bForeign)
            {
                // A foreign relationship is found by GUID, and only the first match is deleted.
                PnPRelationship[] fRel = rt.Select(new Guid[] {id.RawGuid}, false);
                if (fRel != null && fRel.Length > 0)
                    rel = fRel[0];
            }
            else
                rel = rt.Relationships.Find(id.RowId);

            if (rel != null)
            {
                int roleRight = rt.RoleTypes.Count;
                List<System.Tuple<PnPRow, long>> backup = new List<System.Tuple<PnPRow, long>>();

                // retrieve the old timestamps of all participating rows because removing a relationship will sometimes change row timstamps through triggers
                for (int iRoleType = 0; iRoleType < roleRight; iRoleType++)
                {
                    string sRoleTypeName = rt.RoleTypes[iRoleType].Name;
                    int rowId = Convert.ToInt32(rel[sRoleTypeName]);

                    PnPRow row = Database.GetRow(rowId);
                    if (row != null)
                        backup.Add(new Tuple<PnPRow, long>(row, row.Timestamp));
                }
                // Role timestamps were saved before the delete and are restored after it, as in
                // Insert.
                rel.Delete();
                foreach (Tuple<PnPRow, long> revert in backup)
                {
                    revert.Item1.Timestamp = revert.Item2;
                }
            }
        }

        /// <summary>
        /// Informs the database provider as to what RowIds belong to this drawing and what RowIds were copied from an external drawing.
        /// </summary>
        /// <param name="dwgIds">List of RowIds of all drawing objects in the drawing copied into PLDB. </param>
        /// <param name="tableIds">List of RowIds of all table (meta) objects in the drawing copied into PLDB.</param>
        /// <param name="externalIds">List of RowIds of all objects that were not in the drawing copied into PLDB. These objects may already exist in PLDC!</param>
        public virtual void SetupExtraInfo(PnPRowIdArray dwgIds, PnPRowIdArray tableIds, PnPRowIdArray externalIds)
        {
            // Any of the lists may be null; IsInternalPart and IsFromExternalDrawing skip a null
            // list.
            this.m_dwgIds = dwgIds;
            this.m_tableIds = tableIds;
            this.m_externalIds = externalIds;
        }

        public PnPRowIdArray DwgIds
        {
            get
            {
                return this.m_dwgIds;
            }
        }

        public PnPRowIdArray TableIds
        {
            get
            {
                return this.m_tableIds;
            }
        }

        public PnPRowIdArray ExternalIds
        {
            get
            {
                return this.m_externalIds;
            }
        }

        /// <summary>
        /// True unless the id is a PnPSyncDbId whose rowid is in one of the three lists. For
        /// example, a rowid in dwgIds gives false. Ids of other types always count as internal.
        /// </summary>
        public virtual bool IsInternalPart(PnPSyncId id)
        {
            PnPSyncDbId did = id as PnPSyncDbId;
            if (did != null)
            {
                if (this.m_dwgIds != null && this.m_dwgIds.Contains(did.RowId))
                    return false;
                if (this.m_tableIds != null && this.m_tableIds.Contains(did.RowId))
                    return false;
                if (this.m_externalIds != null && this.m_externalIds.Contains(did.RowId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Informs us whether the drawing part identified by this Id
        /// is a part that belongs to an external drawing). Some drawing
        /// objects will be copied into PLDB in order to resolve weak
        /// references. This call helps determine the fact that this drawing
        /// part is used in existance, rather than replacement, by a drawing
        /// object that was loaded from an external drawing. 
        /// 
        /// NOTE: This method can be used to determine if what comes so far
        /// is enough to classify this part as an external part.
        /// </summary>
        /// <param name="id">Id of the drawing part.</param>
        /// <returns>true if the drawing part is found in the replacement
        /// list (from the point when the IDs were provided with PreLinkData and LinkData on)</returns>
        public virtual bool IsFromExternalDrawing(PnPSyncId id)
        {
            // Tables are checked against externalIds from SetupExtraInfo. Relationships are
            // checked against rowids stored by StoreMissingExternalRelationships in this session.
            // Anything else gives false.
            PnPSyncDbId did = id as PnPSyncDbId;
            if (did != null)
            {
                if (id.ObjectType == PnPSyncObjectType.Table)
                {
                    if (this.m_externalIds != null && this.m_externalIds.Contains(did.RowId))
                        return true;
                }else if (id.ObjectType == PnPSyncObjectType.Relationship)
                {
                    if (this.m_missingExternalRelIds != null && this.m_missingExternalRelIds.Contains(did.RowId))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Informs the server that this object ID is weakly referenced by an
        /// object that was copied to the storage database.
        /// </summary>
        /// <param name="id">Id of the touched object.</param>
        public virtual void StoreMissingExternalPart(PnPSyncId id)
        {
            // Requires BeginSession, and duplicates are kept.
            this.m_missingExternalIds.Add(id);
        }

        /// <summary>
        /// Retrieves the PnPSyncIds of all Table (meta) objects (and external relationships? that need to be resolved from the design database.
        /// <see cref="StoreMissingExternalPart(PnPSyncId)" />
        /// </summary>
        public PnPSyncId[] MissingExternalParts
        {
            get
            {
                // Returns a copy, in the order the parts were stored.
                return (PnPSyncId[])this.m_missingExternalIds.ToArray(typeof(PnPSyncId));
            }
        }

        /// <summary>
        /// Informs the server that this relationship object is in some roles weakly referenced by an
        /// object that was copied to the storage database and is therefore considered an "External Relationship".
        /// </summary>
        /// <param name="id">Id of the touched object.</param>
        public virtual void StoreMissingExternalRelationships(PnPSyncData[] ids)
        {
            // A null array is ignored, and only PnPSyncDbId entries are kept. Only the rowid is
            // stored, not the relationship type.
            if (ids != null)
            {
                foreach (PnPSyncData e in ids)
                {
                    PnPSyncDbId id = e.SyncId as PnPSyncDbId;
                    if (id != null)
                        this.m_missingExternalRelIds.AddLast(id.RowId);
                }
            }
        }
        #endregion
    }
}
