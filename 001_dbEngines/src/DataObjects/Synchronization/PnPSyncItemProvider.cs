using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using static Autodesk.ProcessPower.DataObjects.PnPInformationSchema;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// Selector providing the recieving part with "database context"
    /// This is a generic class that merely delegates all calls to the "actual provider"
    /// </summary>
    public class PnPSyncItemProviderFilter : IPnPSyncItemProvider
    {
        /// <summary>
        /// m_ididx is a set view of m_rowids, with unused values, for constant-time role checks.
        /// When m_rowids is null it stays null, which switches off both the relationship delete
        /// guard and the inner filter.
        /// </summary>
        protected PnPSyncProviderFilter m_sp;
        protected PnPRowIdArray m_rowids;
        protected Dictionary<int, int> m_ididx;
        protected bool m_bInner;

        public PnPSyncItemProviderFilter (PnPSyncProviderFilter sp, PnPRowIdArray rowids, bool bInnerRalationships)
        {
            m_sp = sp;
            m_rowids = rowids;
            m_ididx = null;
            m_bInner = bInnerRalationships;
            if (m_rowids != null)
            {
                m_ididx = new Dictionary<int, int>();
                // Duplicate rowids collapse into one key.
                foreach (int id in m_rowids)
                    m_ididx[id] = 0;
            }
        }

        #region IPnPSyncItemProvider Members

        /// <see cref="IPnPSyncItemProvider.BeginSession" />
        public virtual void BeginSession()
        {
        }

        /// <see cref="IPnPSyncItemProvider.EndSession" />
        public virtual void EndSession()
        {
        }

        /// <see cref="IPnPSyncItemProvider.GetItem" />
        public virtual IPnPSyncItem GetItem (PnPSyncId syncId, bool bForeign)
        {
            // The cast requires a PnPSyncDbId; any other PnPSyncId subtype throws
            // InvalidCastException.
            return m_sp.Find((PnPSyncDbId)syncId, bForeign);
        }

        /// <see cref="IPnPSyncItemProvider.UpdateItem(IPnPSyncItem,IPnPSyncItem)" />
        public virtual void UpdateItem(IPnPSyncItem src, IPnPSyncItem dst)
        {
            // Only Table and Relationship items are dispatched; any other object type is ignored
            // without error.
            if (src.SyncId.ObjectType == PnPSyncObjectType.Table)
                this.m_sp.Update((PnPSyncTableItem)src, (PnPSyncTableItem)dst);
            else if (src.SyncId.ObjectType == PnPSyncObjectType.Relationship)
                this.m_sp.Update((PnPSyncRelationshipItem)src, (PnPSyncRelationshipItem)dst);
        }

        /// <see cref="IPnPSyncItemProvider.UpdateItem(IPnPSyncItem, PnPSyncId)" />
        public virtual void UpdateItem(IPnPSyncItem src, PnPSyncId dstid)
        {
            // Same dispatch as the item overload, with the destination given by id.
            if (src.SyncId.ObjectType == PnPSyncObjectType.Table)
                this.m_sp.Update((PnPSyncTableItem)src, dstid);
            else if (src.SyncId.ObjectType == PnPSyncObjectType.Relationship)
                this.m_sp.Update((PnPSyncRelationshipItem)src, dstid);
        }
        /// <summary>
        /// The ids are passed through with src first, so the provider maps src's rowid to dst's.
        /// </summary>
        public virtual void UnchangedItemId (PnPSyncId src, PnPSyncId dst)
        {
            m_sp.Unchanged(src, dst);
        }

        /// <see cref="IPnPSyncItemProvider.UnchangedItem" />
        public virtual void UnchangedItem (IPnPSyncItem src, IPnPSyncItem dst)
        {
            if (src.SyncId.ObjectType == PnPSyncObjectType.Table)
                this.m_sp.Unchanged((PnPSyncTableItem)src,(PnPSyncTableItem) dst);
            else if (src.SyncId.ObjectType == PnPSyncObjectType.Relationship)
                this.m_sp.Unchanged((PnPSyncRelationshipItem)src, (PnPSyncRelationshipItem)dst);
        }

        /// <see cref="IPnPSyncItemProvider.DeleteItem" />
        public virtual void DeleteItem(PnPSyncId syncId, bool bForeign)
        {
            // if this SyncDbId is a Relationship, delete it properly only if ALL its roles are "within our control"
            if (m_ididx != null && syncId.ObjectType == PnPSyncObjectType.Relationship)
            {
                // A relationship that is already missing is treated as deleted.
                PnPSyncRelationshipItem existing_item = (PnPSyncRelationshipItem)m_sp.Find((PnPSyncDbId)syncId, bForeign);
                if (existing_item == null)
                    return;
                PnPRelationship pnpRel = existing_item.Relationship;
                // Every role rowid must be in the id set; one role outside it keeps the
                // relationship. Tables, and providers without an id set, are deleted
                // unconditionally.
                foreach (PnPRoleType erole in pnpRel.RelationshipType.RoleTypes)
                {
                    int rid_weak = pnpRel[erole];
                    if (!m_ididx.ContainsKey(rid_weak))
                    {
                        return; // ignore the syncId because it also has to appear as a role "out of our control"
                    }
                }
            }
            m_sp.Delete((PnPSyncDbId)syncId, bForeign);
        }

        /// <see cref="IPnPSyncItemProvider.InsertItem" />
        public virtual PnPSyncId InsertItem(IPnPSyncItem src)
        {
            return InsertItem(src, false);
        }

        /// <see cref="IPnPSyncItemProvider.InsertItem" />
        public virtual PnPSyncId InsertItem(IPnPSyncItem src, bool bNewGuid)
        {
            return InsertItem(src, null, bNewGuid);
        }

        /// <see cref="IPnPSyncItemProvider.InsertItem" />
        public virtual PnPSyncId InsertItem(IPnPSyncItem src, Dictionary<string, object> overrides, bool bNewGuid)
        {
            if (src.SyncId.ObjectType == PnPSyncObjectType.Table)
            return m_sp.Insert((PnPSyncTableItem)src, overrides, bNewGuid);
            else if (src.SyncId.ObjectType == PnPSyncObjectType.Relationship)
                return m_sp.Insert((PnPSyncRelationshipItem)src, overrides, bNewGuid);
            // Object types other than Table and Relationship give null rather than an exception.
            return null;
        }

        /// <see cref="IPnPSyncItemProvider.GetSyncTableData" />
        public virtual PnPSyncData[] GetSyncTableData() 
        {
            // A null filter selects every row of the principal base table, limited to m_rowids
            // when that is set.
            return GetSyncTableData(null, m_rowids);
        }

        /// <summary>
        /// Retrieves all Relationships that contain these RowIds in at least one role
        /// If "m_bInner" is true, only thos RelationshipIds are returned that have a role that
        /// is in the Id set
        /// if "m_bInner" is false, return all Relationships that have a role that is in the Id set
        /// </summary>
        /// <returns>information about Items changed Relationships</returns>
        public PnPSyncData[] GetSyncRelationshipData(PnPRowIdArray rowids)
        {
            // With m_bInner and an id set, a relationship is kept only if every one of its role
            // rowids is in the set. Otherwise any relationship touching one of the rowids is
            // returned.
            PnPDatabase db = this.m_sp.Database;
            ArrayList l_array = new ArrayList();
            Dictionary<int, int> added = new Dictionary<int, int>();

            // Prepare an IdArray to work with and call Database.SelectRowRelationships that takes an array 
            // as an argument. SelectRowRelationships will be much faster if we call it once.

            // PLDB Filter: get RELs for PLDC only if UsePersistentCacheOnly is false, otherwise
            // retrieve RELs for PLDB instead of PLDC.
            bool bSyncPldc = !this.m_sp.UsePersistentCacheOnly;

            // Call SelectRowReleationships on the entire idArray.
            foreach (PnPRelationship rel in db.SelectRowRelationships(rowids, bSyncPldc))
            {
                // don't return the same RelationshipId more than once: the Rowset may return multiple rows with the same RelationshipId because there are multiple Roles connected
                if (!added.ContainsKey(rel.RelationshipId))
                {
                    // if only Inner relationships are retrieved, filter out the Relationships that contain a Role outside the provided set
                    if (m_bInner && m_ididx != null)
                        {
                            bool b_has_outsider = false;
                            foreach (PnPRoleType erole in rel.RelationshipType.RoleTypes)
                            {
                                int rid_weak = rel[erole];
                                if (!m_ididx.ContainsKey(rid_weak))
                                {
                                    b_has_outsider = true;
                                    break;
                                }
                            }
                            if (b_has_outsider) continue;
                        }
                    // The timestamp is stored as ticks, so new DateTime(ticks) gives back the
                    // value Insert wrote from Timestamp.Ticks.
                    l_array.Add(new PnPSyncData(new PnPSyncDbId(rel.RelationshipType.Name, PnPSyncObjectType.Relationship, rel.RelationshipGuid, rel.RelationshipId), new DateTime(rel.Timestamp)));
                    added[rel.RelationshipId] = 0;
                }
            }
            
            // return a sorted array with ascending timestamps
            l_array.Sort(new PnPSyncDataComparer());
            return (PnPSyncData[]) l_array.ToArray(typeof(PnPSyncData));
        }

        /// <see cref="IPnPSyncItemProvider.GetSyncRelationshipData" />
        public virtual PnPSyncData[] GetSyncRelationshipData()
        {
            return GetSyncRelationshipData(m_rowids); 
        }

        public PnPSyncData[] GetSyncRelationshipDataByTableIds(PnPSyncId[] ids)
        {
            // Ids that are not PnPSyncDbId carry no rowid and are skipped. Empty input returns an
            // empty array without a query.
            if (ids == null || ids.Length == 0)
                return new PnPSyncData[0];
            // convert PnPSync-Ids to RowIds and return the other call
            PnPRowIdArray idArray = new PnPRowIdArray();
            for (int i = 0; i < ids.Length; i++)
            {
                PnPSyncDbId did = ids[i] as PnPSyncDbId;
                if (did != null) idArray.AddLast(did.RowId);
            }
            return GetSyncRelationshipData(idArray);
        }

        /// <see cref="IPnPSyncItemProvider.GetSyncTableData(PnPSyncId[])" />
        public virtual PnPSyncData[] GetSyncTableData(PnPSyncId[] ids)
        {
		    if (ids == null || ids.Length == 0)
                return new PnPSyncData[0];

            ArrayList l_array = new ArrayList();

            // Use 1000 as a maximum length of string of 'In guid'.
            const int maxCount = 1000;

            // Call the database in batches
            int outer = 0;
            // Works in batches of at most 1000 GUIDs. For example, 2500 ids give the calls
            // (0,1000), (1000,1000) and (2000,500). Each batch is a separate query, so the merged
            // list is sorted once at the end.
            for (outer = 0; outer < ids.Length; outer += Math.Min(maxCount, (ids.Length - outer)))
            {
                PnPSyncData[] result = this.GetSyncTableData(ids, outer, Math.Min(maxCount, (ids.Length - outer)));
                foreach(PnPSyncData e in result)
                    l_array.Add(e);
            }

            // return a sorted array with ascending timestamps
            l_array.Sort(new PnPSyncDataComparer());
            return (PnPSyncData[]) l_array.ToArray(typeof(PnPSyncData));
        }

        /// <summary>
        /// Returns the synchronization history for the given list of Guids
        /// Rows that are not in the IdArray (if defined) are not returned
        /// </summary>
        private PnPSyncData[] GetSyncTableData(PnPSyncId[] ids, int iStart, int iLength)
        {
            // iLength must be at least 1 and iStart + iLength must not exceed ids.Length; the
            // caller keeps both. A length of zero would leave an empty in-list.
            if (ids == null || ids.Length == 0)
                return new PnPSyncData[0];

            // PNPGUID in ('GUID1', 'GUID2', ...)
            StringBuilder filterBuilder = new StringBuilder(4096);
            filterBuilder.Append(string.Format("{0} in (", PnPDatabase.ToSQLIdentifier(PNPBASE_TABLE.PNPGUID)));
            bool b_comma_needed = false;
            for (int counter = iStart; counter < (iStart + iLength); counter++)
            {
                PnPSyncId id = ids[counter];
                if (b_comma_needed)
                    filterBuilder.Append(",");
                filterBuilder.Append(PnPDatabase.ToSQLLiteral(id.RawGuid));
                b_comma_needed = true;
            }
            filterBuilder.Append(")");

            // Null rowids means no rowid restriction, which always takes the single-query branch.
            return GetSyncTableData(filterBuilder.ToString(), null);    // don't need an id array
        }

        /// <see cref="IPnPSyncItemProvider.GetSyncRelationshipData(PnPSyncId[])" />
        public virtual PnPSyncData[] GetSyncRelationshipData(PnPSyncId[] ids)
        {
            if (ids == null || ids.Length == 0)
                return new PnPSyncData[0];

            // Relationship GUIDs must be retrieved one relationship type table at a time
            // Sort the requested GUIDs (in the array) by their relationship type
            Dictionary<string, ArrayList> relIds = new Dictionary<string, ArrayList>(StringComparer.Ordinal);
            // Ids are grouped by TableName with ordinal, case-sensitive keys, so names differing
            // only in case become separate queries.
            foreach (PnPSyncId id in ids)
            {
                ArrayList sublist = null;
                if (!relIds.TryGetValue(id.TableName, out sublist))
                {
                    sublist = new ArrayList();
                    relIds[id.TableName] = sublist;
                }
                sublist.Add(id);
            }

            ArrayList l_array = new ArrayList();

            // call the retriever by relationship type
            foreach (KeyValuePair<string, ArrayList> sublist in relIds)
                GetSyncRelationshipData(sublist.Key, sublist.Value, l_array);

            // sort
            l_array.Sort(new PnPSyncDataComparer());
            return (PnPSyncData[]) l_array.ToArray(typeof(PnPSyncData));
        }

        /// <summary>
        /// Null rowids or fewer than 10000 give one query whose rows keep the filter's GUID order.
        /// 10000 or more are split into chunks, and the merged result is sorted by timestamp.
        /// </summary>
        private PnPSyncData[] GetSyncTableData(string filterTxt, PnPRowIdArray rowids)
        {
            StringCollection fields = new StringCollection();
            fields.Add(PnPInformationSchema.PNPBASE_TABLE.PNPGUID);
            fields.Add(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP);
            fields.Add(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);

            List<PnPSortItem> sortorder = new List<PnPSortItem>();
            sortorder.Add(new PnPSortItem(PNPBASE_TABLE.PNPGUID, ListSortDirection.Ascending));

            PnPTable table = m_sp.Database.PrincipalBaseTable;
            bool bSyncPldc = !this.m_sp.UsePersistentCacheOnly;
            PnPSelectFilter filter = table.PrepareFilter(filterTxt, fields, sortorder);

            // for 10,000 ids or less we don't need to split the request
            if (rowids == null || rowids.Count < 10000)
            {
                // A null result is returned as an empty array, never as null.
                PnPRow[] data = filter.Execute(rowids, true, true, bSyncPldc);
                PnPSyncData[] l_array = null;
                if (data != null)
                {
                    l_array = new PnPSyncData[data.Length];
                    for (int i = 0; i < data.Length; i++)
                    {
                        PnPRow row = data[i];
                        l_array[i] = new PnPSyncData(new PnPSyncDbId(row.ClassName, PnPSyncObjectType.Table, row.RowGuid, row.RowId), new DateTime(row.Timestamp));
                    }
                }
                else
                    l_array = new PnPSyncData[0];
                return l_array;
            }
            else
            {
                // split the request into chunks of 10,000 rowids
                PnPRowIdArray chunk = new PnPRowIdArray();
                ArrayList resarray = new ArrayList();
                int r_idx = 0;

                // Chunks hold exactly 10000 ids. For example, 25000 rowids give 10000, 10000 and a
                // trailing 5000 sent after the loop. 20000 give two full chunks and no trailing
                // call.
                foreach( int id in rowids )
                {
                    chunk.AddLast(id);
                    r_idx++;
                    if (r_idx == 10000)
                    {
                        // chunk is cleared and refilled after this call, so the call must be
                        // finished with it on return.
                        GetSyncTableDataPart(filter, chunk, bSyncPldc, resarray);
                        r_idx = 0;
                        chunk.Clear();
                    }
                }
                if (chunk.Count > 0)
                    GetSyncTableDataPart( filter, chunk, bSyncPldc, resarray);

                // return a sorted array with ascending timestamps
                resarray.Sort(new PnPSyncDataComparer());
                return (PnPSyncData[]) resarray.ToArray(typeof(PnPSyncData));
            }
        }

        private void GetSyncTableDataPart(PnPSelectFilter filter, PnPRowIdArray rids, bool bSyncPldc, ArrayList resarray)
        {
            PnPRow[] result = filter.Execute(rids, true, true, bSyncPldc);
            if (result != null)
            {
                for (int resrow = 0; resrow < result.Length; resrow++)
                {
                    PnPRow row = result[resrow];
                    resarray.Add(new PnPSyncData(new PnPSyncDbId(row.ClassName, PnPSyncObjectType.Table, row.RowGuid, row.RowId), new DateTime(row.Timestamp)));
                }
            }        
        }

        // called by GetSyncRelationshipData(PnPSyncId[])
        private void GetSyncRelationshipData(string rname, ArrayList ids, ArrayList res)
        {
            // collect the Guids of the PnPSync-Ids
            Guid[] idArray = new Guid[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                PnPSyncId did = (PnPSyncId)ids[i];
                idArray[i] = did.RawGuid;
            }

            // Get the relationships using select call that takes array of guids as 
            // argument. This call will prepare a statement that takes an array of 
            // parameters as argument. Hence, it will be much faster and we can pass in 
            // as many guids as we want.
            foreach (PnPRelationship row in this.m_sp.Database.RelationshipTypes[rname].Select(idArray))
            {
                res.Add(new PnPSyncData(new PnPSyncDbId(row.RelationshipType.Name, PnPSyncObjectType.Relationship, 
                    row.RelationshipGuid, row.RelationshipId), new System.DateTime(row.Timestamp)));
            }
        }

        /// <see cref="IPnPSyncItemProvider.SyncProvider" />
        public virtual IPnPSyncProvider SyncProvider
        {
            get
            {
                return m_sp;
            }
        }
        #endregion

    }
}
