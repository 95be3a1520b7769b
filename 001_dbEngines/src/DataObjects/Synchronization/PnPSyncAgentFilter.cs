/*
 * Compares the changed table rows and relationships reported by a client and a server filter
 * provider, turns each difference into a conflict, and, in the to-server direction, resolves those
 * conflicts. Collection runs in a fixed order: metadata conflicts first, then table rows, then
 * relationships, because the relationship pass reads the table conflicts already in the list to
 * choose whose relationships to fetch. Both change lists are walked as a sorted merge on SyncId.
 * In a first pass, ids found on one side only are looked up directly on the other side and merged
 * again with missing items collected. Rows from external drawings are handed back to the providers
 * as missing external parts instead of becoming conflicts, and the agent's flags choose which of
 * these paths run.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// Works only with PnPSyncProviderFilter providers on both sides; any other provider type makes
    /// the table and relationship pass throw "Invalid provider".
    /// </summary>
    public class PnPSyncAgentFilter : PnPSyncAgent
    {
        /// <summary>
        /// When true, the table pass treats rows missing on one side as final and raises insert or
        /// delete conflicts for them, instead of looking them up on the other side first.
        /// </summary>
        private bool m_bClosedSet;
        /// <summary>
        /// Lets the relationship pass also fetch relationships for rows whose table conflict is
        /// NoChange, not only for changed rows.
        /// </summary>
        private bool m_bHandleRelationshipForUnchangedRows;
        /// <summary>
        /// Makes rows of the PnPDrawings table with equal change times count as updates, but only
        /// while missing table items are being collected.
        /// </summary>
        private bool m_bUpdateExternalUnchangedDrawings;
        /// <summary>
        /// Plays the role of m_bClosedSet for the relationship pass; the ClosedSet setter
        /// overwrites it.
        /// </summary>
        private bool m_bRelClosedSet;
        /// <summary>
        /// When true, ResolveConflicts preloads the affected table rows before the resolver runs.
        /// </summary>
        private bool m_bCacheBeforeResolve;

        /// <summary>
        /// Installs a PnPSyncFilteredConflictResolver with the same direction and resolution, so
        /// this agent's conflicts go to it unless ConflictResolver is replaced afterwards.
        /// </summary>
        public PnPSyncAgentFilter( PnPSyncDirection dir, PnPSyncConflictResolution res)
            : base(dir, res)
        {
            // Providers start unset; Synchronize and EnsureCached dereference them, so they must
            // be assigned before either is called.
            m_client = null;
            m_server = null;
            m_bClosedSet = false;
            m_bHandleRelationshipForUnchangedRows = false;
            m_bUpdateExternalUnchangedDrawings = false;
            m_bRelClosedSet = false;
            this.ConflictResolver = new PnPSyncFilteredConflictResolver(dir, res);
            m_bCacheBeforeResolve = false;
        }

        public bool ClosedSet
        {
            get
            {
                return m_bClosedSet;
            }

            // Setting ClosedSet also overwrites RelClosedSet, so a different relationship value
            // has to be set after this.
            set
            {
                m_bClosedSet = value;
                m_bRelClosedSet = value;
            }
        }

        public bool RelClosedSet
        {
            get {
                return m_bRelClosedSet;
            }

            set {
                m_bRelClosedSet = value;
            }
        }

        public bool CacheBeforeResolve 
        {
            get {
                return m_bCacheBeforeResolve;
            }

            set {
                m_bCacheBeforeResolve = value;
            }
        }

        public bool CollectRelationshipsForUnchangedRows
        {
            get
            {
                return m_bHandleRelationshipForUnchangedRows;
            }
            set
            {
                m_bHandleRelationshipForUnchangedRows = value;
            }
        }

        public bool UpdateExternalUnchangedDrawings
        {
            get
            {
                return m_bUpdateExternalUnchangedDrawings;
            }
            set
            {
                m_bUpdateExternalUnchangedDrawings = value;
            }
        }

        public override void CollectConflicts()
        {
            // Clearing first keeps repeated calls from piling up duplicate conflicts.
            Conflicts.Clear();

            CollectMetadataConflicts( );

            // The Table pass must run before the Relationship pass, which picks its rows from the
            // table conflicts already in the list.
            ProcessSyncData(PnPSyncObjectType.Table, Conflicts);
            ProcessSyncData(PnPSyncObjectType.Relationship, Conflicts);
        }

        public override void Synchronize()
        {
            // Sessions open server first and close client first, the reverse of opening, and each
            // EndSession is given the opposite side.
            m_server.BeginSession();
            m_client.BeginSession();

            // Only the to-server direction collects and resolves anything here; other directions
            // just open and close the sessions.
            if (this.Direction == PnPSyncDirection.ToServerOnly)
            {
                ToServer();
            }

            m_client.EndSession(m_server);
            m_server.EndSession(m_client);
        }

        protected virtual void ToServer()
        {
            Conflicts.Clear();

            CollectMetadataConflicts( );

            ProcessSyncData(PnPSyncObjectType.Table, Conflicts);
            ProcessSyncData(PnPSyncObjectType.Relationship, Conflicts);

            // Resolution works on the list just collected in the same order as CollectConflicts.
            ResolveConflicts(Conflicts);
        }

        protected virtual void ProcessSyncData(PnPSyncObjectType objType, PnPSyncConflicts conflicts)
        {
            // The items providers of both filter providers supply the change lists used below.
            PnPSyncProviderFilter cprovider = this.ClientProvider as PnPSyncProviderFilter;
            PnPSyncProviderFilter sprovider = this.ServerProvider as PnPSyncProviderFilter;
            if (cprovider == null || sprovider == null)
            {
                throw new Exception("Invalid provider");
            }

            PnPSyncItemProviderFilter citmprovider = cprovider.ItemsProvider;
            PnPSyncItemProviderFilter sitmprovider = sprovider.ItemsProvider;

            PnPSyncData[] cdlst = null;
            PnPSyncData[] sdlst = null;

            // Tables compare the full changed-row lists of both sides; relationships are fetched
            // only for selected rows.
            if (objType == PnPSyncObjectType.Table)
            {
                cdlst = citmprovider.GetSyncTableData();
                sdlst = sitmprovider.GetSyncTableData();
            }
            else
            {
                // For the client provider, we need the relationship changes ONLY for internal parts.
                // For external parts, the relationship might get double-updated so we want to skip that.

                ArrayList internalCIds = new ArrayList();
                // Server ids whose conflict is ServerItemNoClientItem go to externalSIds and other
                // internal server ids to internalSIds; both are queried alike and merged below.
                ArrayList internalSIds = new ArrayList();
                ArrayList externalSIds = new ArrayList();

                // In some cases there are no changes between client and server so we want to handle the relationships only those changes.
                // Therefore storing parts & put aways & markers on drawings in the tables and then checking rather to process its relationships only for these ones (from those with differences).
                int count = conflicts.Count;
                // Only conflicts already in the list (metadata and table ones) are examined;
                // NoChange conflicts count only when CollectRelationshipsForUnchangedRows is set.
                for (int i = 0; i < count; i++)
                {
                    PnPSyncConflict c = conflicts[i];
                    if (c.ConflictType != PnPSyncConflictType.NoChange || this.CollectRelationshipsForUnchangedRows)
                    {
                        PnPSyncId cid = c.ClientSyncId;
                        PnPSyncId sid = c.ServerSyncId;
                        // Only ids the provider reports as internal parts contribute, so one
                        // conflict can add a client id, a server id, both or neither.
                        if (cid != null && cprovider.IsInternalPart(cid))
                        {
                            internalCIds.Add(cid);
                        }

                        if (sid != null && sprovider.IsInternalPart(sid))
                        {
                            if (c.ConflictType == PnPSyncConflictType.ServerItemNoClientItem)
                            {
                                externalSIds.Add(sid);
                            }
                            else
                            {
                                internalSIds.Add(sid);
                            }
                        }
                    }
                }

                PnPSyncId[] internalCIdsArr = (PnPSyncId[])internalCIds.ToArray(typeof(PnPSyncId));

                // Client relationships are fetched only for the internal client rows gathered
                // above.
                cdlst = citmprovider.GetSyncRelationshipDataByTableIds(internalCIdsArr);

                PnPSyncData[] uwdlst = null;
                PnPSyncData[] weakdlst = null;

                uwdlst = sitmprovider.GetSyncRelationshipDataByTableIds((PnPSyncId[])internalSIds.ToArray(typeof(PnPSyncId)));
                weakdlst = sitmprovider.GetSyncRelationshipDataByTableIds((PnPSyncId[])externalSIds.ToArray(typeof(PnPSyncId)));
                
                // MergeAndSort re-sorts the two server results with PnPSyncDataComparer so the
                // merge below can walk them in order; it reads Length on both arrays.
                sdlst = MergeAndSort(uwdlst, weakdlst);

                // Relationships of external parts recorded as missing by the table pass are
                // fetched, and the entries of cdlst whose ids also appear there are stored on the
                // provider instead of becoming conflicts.
                if (cprovider.MissingExternalParts.Length > 0)
                {
                    PnPSyncData[] extdlst = citmprovider.GetSyncRelationshipDataByTableIds(cprovider.MissingExternalParts);
                    PnPSyncData[] extCdlst = FindMatching(cdlst, extdlst);
                    cprovider.StoreMissingExternalRelationships(extCdlst);
                }

                // Same for the server, matched against the internal server relationships uwdlst
                // only.
                if (sprovider.MissingExternalParts.Length > 0)
                {
                    PnPSyncData[] extdlst = sitmprovider.GetSyncRelationshipDataByTableIds(sprovider.MissingExternalParts);
                    PnPSyncData[] extSdlst = FindMatching(uwdlst, extdlst);
                    sprovider.StoreMissingExternalRelationships(extSdlst);
                }

                PnPSyncData[] cCDlst = null;
                PnPSyncData[] sCDlst = null;
                // With both drawing ids and table ids on the client, drawing relationships are
                // kept only when the same id also appears among the table relationships.
                if (cprovider.DwgIds != null && cprovider.DwgIds.Count > 0 && cprovider.TableIds != null && cprovider.TableIds.Count > 0)
                {
                    PnPSyncData[] rel_cdwg = citmprovider.GetSyncRelationshipData(cprovider.DwgIds);
                    PnPSyncData[] rel_ctbl = citmprovider.GetSyncRelationshipData(cprovider.TableIds);
                    cCDlst = FindMatching(rel_cdwg, rel_ctbl);
                }

                if (sprovider.DwgIds != null && sprovider.DwgIds.Count > 0 && sprovider.TableIds != null && sprovider.TableIds.Count > 0)
                {
                    PnPSyncData[] rel_sdwg = sitmprovider.GetSyncRelationshipData(sprovider.DwgIds);
                    PnPSyncData[] rel_stbl = sitmprovider.GetSyncRelationshipData(sprovider.TableIds);
                    sCDlst = FindMatching(rel_sdwg, rel_stbl);
                }

                // These drawing/table relationships get their own merge before the main lists; a
                // side without such a list is passed as null and treated as empty.
                if (cCDlst != null || sCDlst != null)
                {
                    ProcessSyncData(cCDlst, sCDlst, objType, conflicts, m_bRelClosedSet);
                }
            }

            // Tables use ClosedSet and relationships use RelClosedSet to decide whether unmatched
            // ids become conflicts or are looked up on the other side.
            bool bCollectMissing = (objType==PnPSyncObjectType.Table) ? m_bClosedSet : m_bRelClosedSet;
            ProcessSyncData(cdlst, sdlst, objType, conflicts, bCollectMissing);
        }

        /// <summary>
        /// Merge-joins two lists sorted ascending by SyncId and emits one conflict per matched id:
        /// update or NoChange by ChangeTime. An id on one side only becomes an insert or delete
        /// conflict when bCollectMissing is set; otherwise it is queued for a lookup on the other
        /// side and a nested pass. Example: client [1,2], server [2,3], bCollectMissing false: 1 is
        /// queued for a server lookup, 2 is compared, and 3 is queued for a client lookup.
        /// </summary>
        protected virtual void ProcessSyncData(PnPSyncData[] cdlst, PnPSyncData[] sdlst, PnPSyncObjectType objType, PnPSyncConflicts conflicts, bool bCollectMissing)
        {
            PnPSyncProviderFilter cprovider = this.ClientProvider as PnPSyncProviderFilter;
            PnPSyncProviderFilter sprovider = this.ServerProvider as PnPSyncProviderFilter;

            PnPSyncItemProviderFilter citmprovider = cprovider.ItemsProvider;
            PnPSyncItemProviderFilter sitmprovider = sprovider.ItemsProvider;

            // Indices start at -1 because each turn pre-increments the index of the side it
            // advances.
            int i = -1;
            int j = -1;

            // These flags say which side to advance next; a side starting false keeps its item
            // null, so an empty or null list counts as exhausted.
            bool bNewCItem = (cdlst != null && cdlst.Length > 0);
            bool bNewSItem = (sdlst != null && sdlst.Length > 0);

            PnPSyncData citm = null;
            PnPSyncData sitm = null;

            PnPSyncConflict conflict = null;

            ArrayList lstCDataItems = new ArrayList();
            ArrayList lstCIds = new ArrayList();

            ArrayList lstSDataItems = new ArrayList();
            ArrayList lstSIds = new ArrayList();

            string dwgFullName = null;

            // for drawings we want to process any differences even if the
            // timestamp shows no changes - this just means that the drawing references items
            // that have to be deleted
            if (bCollectMissing && m_bUpdateExternalUnchangedDrawings && objType == PnPSyncObjectType.Table)
            {
                // The name is only compared with server table names below and stays null unless
                // unchanged drawings are to be reprocessed.
                dwgFullName = "PnPDrawings";
            }
            while (bNewCItem || bNewSItem)
            {
                conflict = null;

                if (bNewCItem)
                {
                    if (cdlst == null)
                    {
                        citm = null;
                    }
                    else
                    {
                        if ((++i) < cdlst.Length)
                        {
                            citm = cdlst[i];
                        }
                        else
                        {
                            citm = null;
                        }
                    }
                }

                if (bNewSItem)
                {
                    if (sdlst == null)
                    {
                        sitm = null;
                    }
                    else
                    {
                        if ((++j) < sdlst.Length)
                        {
                            sitm = sdlst[j];
                        }
                        else
                        {
                            sitm = null;
                        }
                    }
                }

                if (citm == null && sitm == null)
                {
                    // both lists should be empty
                    bNewCItem = false;
                    bNewSItem = false;
                }
                else if (citm != null && sitm != null && ((IComparable)citm.SyncId).CompareTo(sitm.SyncId) == 0)
                {
                    // present in both lists
                    int cmp = citm.ChangeTime.CompareTo(sitm.ChangeTime);
                    
                    // for drawings we want to process any differences even if the
                    // timestamp shows no changes - this just means that the drawing references items
                    // that have to be deleted (external copies - ONLY to copy to the server
                    // if bCollectMissing is true)
                    if (cmp == 0 && bCollectMissing && m_bUpdateExternalUnchangedDrawings && objType == PnPSyncObjectType.Table && String.Compare(sitm.SyncId.TableName, dwgFullName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Only cmp != 0 is tested next, so the value 1 just routes the row to
                        // ClientUpdateServerUpdate.
                        cmp = 1; // we just want to process the differences
                    }

                    // A ChangeTime difference in either direction gives the same conflict type;
                    // which side wins is left to the resolver.
                    if (cmp != 0)
                    {
                        conflict = new PnPSyncConflict(PnPSyncConflictType.ClientUpdateServerUpdate, citm.SyncId, sitm.SyncId, citmprovider, sitmprovider);
                    }
                    else
                    {
                        // need to make sure we process the db that the no-changes ids, since it might not have them
                        conflict = new PnPSyncConflict(PnPSyncConflictType.NoChange, citm.SyncId, sitm.SyncId, citmprovider, sitmprovider);
                    }

                    // A match consumes one item from each list.
                    bNewCItem = true;
                    bNewSItem = true;
                }
                else if (sitm == null || (citm != null && ((IComparable)sitm.SyncId).CompareTo(citm.SyncId) > 0))
                {
                    // Reached when the server list is exhausted or the server id sorts after the
                    // client id, so citm is non-null and has no partner.
                    if (bCollectMissing)
                    {
                        // Client rows from external drawings never become insert conflicts: table
                        // rows are stored as missing external parts for the relationship pass, and
                        // relationship rows are dropped.
                        if (cprovider.IsFromExternalDrawing(citm.SyncId))
                        {
                            if (objType == PnPSyncObjectType.Table)
                            {
                                cprovider.StoreMissingExternalPart(citm.SyncId);
                            }
                        }
                        else
                        {
                            conflict = new PnPSyncConflict(PnPSyncConflictType.ClientItemNoServerItem, citm.SyncId, null, citmprovider, sitmprovider);
                        }
                    }
                    else
                    {
                        // Without collection, the item waits for a direct lookup on the server
                        // after the loop.
                        lstCDataItems.Add(citm);
                        lstCIds.Add(citm.SyncId);
                    }

                    // Only the client advances; the current server item stays for the next
                    // comparison.
                    bNewSItem = false;
                    bNewCItem = true;
                }
                else if (citm == null || (sitm != null && ((IComparable)sitm.SyncId).CompareTo(citm.SyncId) < 0))
                {
                    // Mirror of the client case: the client list is exhausted or its id sorts
                    // after the server id, so sitm has no partner.
                    if (bCollectMissing)
                    {
                        if (sprovider.IsFromExternalDrawing(sitm.SyncId))
                        {
                            if (objType == PnPSyncObjectType.Table)
                            {
                                sprovider.StoreMissingExternalPart(sitm.SyncId);
                            }
                        }
                        else
                        {
                            // PnPSyncFilteredConflictResolver resolves this type by deleting the
                            // server item unless the resolution is ServerWins.
                            conflict = new PnPSyncConflict(PnPSyncConflictType.ServerItemNoClientItem, null, sitm.SyncId, citmprovider, sitmprovider);
                        }
                    }
                    else
                    {
                        lstSDataItems.Add(sitm);
                        lstSIds.Add(sitm.SyncId);
                    }

                    // Only the server advances; the current client item stays for the next
                    // comparison.
                    bNewSItem = true;
                    bNewCItem = false;
                }

                if (conflict != null)
                {
                    conflicts.Add(conflict);
                }
            }

            // Unmatched client items may still exist unchanged on the server, so exactly those ids
            // are fetched there and merged again with bCollectMissing true. That nested pass
            // queues nothing, so the recursion stops after one level.
            if (lstCDataItems.Count > 0)
            {
                PnPSyncData[] extsdlst;
                if (objType == PnPSyncObjectType.Table)
                {
                    extsdlst = sitmprovider.GetSyncTableData((PnPSyncId[])lstCIds.ToArray(typeof(PnPSyncId)));
                }
                else
                {
                    extsdlst = sitmprovider.GetSyncRelationshipData((PnPSyncId[])lstCIds.ToArray(typeof(PnPSyncId)));
                }

                ProcessSyncData((PnPSyncData[])lstCDataItems.ToArray(typeof(PnPSyncData)), extsdlst, objType, conflicts, true);
            }
            // Same for unmatched server items, looked up on the client.
            if (lstSDataItems.Count > 0)
            {
                PnPSyncData[] extcdlst;
                if (objType == PnPSyncObjectType.Table)
                {
                    extcdlst = citmprovider.GetSyncTableData((PnPSyncId[])lstSIds.ToArray(typeof(PnPSyncId)));
                }
                else
                {
                    extcdlst = citmprovider.GetSyncRelationshipData((PnPSyncId[])lstSIds.ToArray(typeof(PnPSyncId)));
                }

                ProcessSyncData(extcdlst, (PnPSyncData[])lstSDataItems.ToArray(typeof(PnPSyncData)), objType, conflicts, true);
            }
        }

        /// <summary>
        /// Concatenates both arrays and sorts the result with PnPSyncDataComparer; duplicate ids
        /// are kept.
        /// </summary>
        protected PnPSyncData[] MergeAndSort(PnPSyncData[] lst1, PnPSyncData[] lst2)
        {
            ArrayList allitems = new ArrayList();
            for (int i = 0; i < lst1.Length; i++)
            {
                allitems.Add(lst1[i]);
            }
            for (int i = 0; i < lst2.Length; i++)
            {
                allitems.Add(lst2[i]);
            }

            allitems.Sort(new PnPSyncDataComparer());

            return (PnPSyncData[])allitems.ToArray(typeof(PnPSyncData));
        }

        /// <summary>
        /// Returns the entries of cdlst whose SyncId also occurs in sdlst, in cdlst's order; both
        /// inputs must be sorted ascending by SyncId. Example: ids [1,3,5] and [3,4,5] give [3,5].
        /// </summary>
        protected virtual PnPSyncData[] FindMatching(PnPSyncData[] cdlst, PnPSyncData[] sdlst)
        {
            ArrayList lstFilteredClientData = new ArrayList();

            int i = -1;
            int j = -1;

            bool bNewCItem = (cdlst != null && cdlst.Length > 0);
            bool bNewSItem = (sdlst != null && sdlst.Length > 0);

            PnPSyncData citm = null;
            PnPSyncData sitm = null;

            while (bNewCItem || bNewSItem)
            {
                if (bNewCItem)
                {
                    if (cdlst == null)
                    {
                        citm = null;
                    }
                    else
                    {
                        if ((++i) < cdlst.Length)
                        {
                            citm = cdlst[i];
                        }
                        else
                        {
                            citm = null;
                        }
                    }
                }

                if (bNewSItem)
                {
                    if (sdlst == null)
                    {
                        sitm = null;
                    }
                    else
                    {
                        if ((++j) < sdlst.Length)
                        {
                            sitm = sdlst[j];
                        }
                        else
                        {
                            sitm = null;
                        }
                    }
                }

                if (citm == null && sitm == null)
                {
                    // both lists should be empty
                    bNewCItem = false;
                    bNewSItem = false;
                }
                else if (citm != null && sitm != null && ((IComparable)citm.SyncId).CompareTo(sitm.SyncId) == 0)
                {
                    // present in both lists
                    lstFilteredClientData.Add(citm);
                    bNewCItem = true;
                    bNewSItem = true;
                }
                else if (sitm == null || (citm != null && ((IComparable)sitm.SyncId).CompareTo(citm.SyncId) > 0))
                {
                    // An unmatched client entry is skipped by advancing only the client side.
                    bNewSItem = false;
                    bNewCItem = true;
                }
                else if (citm == null || (sitm != null && ((IComparable)sitm.SyncId).CompareTo(citm.SyncId) < 0))
                {
                    // An unmatched server entry is skipped by advancing only the server side.
                    bNewSItem = true;
                    bNewCItem = false;
                }
            }

            return (PnPSyncData[])lstFilteredClientData.ToArray(typeof(PnPSyncData));
        }

        protected virtual void ResolveConflicts(PnPSyncConflicts conflicts)
        {
            if (this.ConflictResolver != null)
            {
                // Stays true when StartResolving declines, so DoneResolving is told the run was
                // cancelled.
                bool bCanceled = true;

                if (this.ConflictResolver.StartResolving(conflicts))
                {
                    // Metadata is resolved before any row is cached or resolved.
                    ResolveMetadata(conflicts);

                    if (CacheBeforeResolve)
                    {
                        EnsureCached(conflicts);
                    }

                    ConflictResolver.Resolve(conflicts);
                    bCanceled = false;
                }

                // DoneResolving runs whether or not resolving started.
                ConflictResolver.DoneResolving(conflicts, bCanceled);
            }
        }

        /// <summary>
        /// Groups the row ids that resolution will touch by table, then caches each table's rows
        /// with one EnsureCached call per table.
        /// </summary>
        protected virtual void EnsureCached(PnPSyncConflicts conflicts)
        {
            PnPDatabase sdb = m_server.Database;
            PnPDatabase cdb = m_client.Database;
            Dictionary<PnPTable, PnPRowIdArray> idtable = new Dictionary<PnPTable, PnPRowIdArray>();

            for (int i = 0; i < conflicts.Count; i++)
            {
                PnPSyncConflict conflict = conflicts[i];
                if (conflict.ConflictObjectType == PnPSyncObjectType.Table)
                {
                    // Server rows are read from the server database for ServerItemNoClientItem and
                    // ClientUpdateServerUpdate conflicts.
                    if (conflict.ConflictType == PnPSyncConflictType.ServerItemNoClientItem ||
                        conflict.ConflictType == PnPSyncConflictType.ClientUpdateServerUpdate)
                    {
                        // The cast requires a PnPSyncDbId; any other id type throws
                        // InvalidCastException.
                        PnPSyncDbId id = (PnPSyncDbId)conflict.ServerSyncId;
                        PnPTable t = sdb.Tables[id.TableName];

                        PnPRowIdArray rows = null;

#pragma warning disable CS8604 // Possible null reference argument.
                        if (!idtable.TryGetValue(t, out rows))
#pragma warning restore CS8604 // Possible null reference argument.
                        {
                            rows = new PnPRowIdArray();
                            idtable[t] = rows;
                        }

                        rows.AddLast(id.RowId);
                    }
                }

                if (conflict.ConflictObjectType == PnPSyncObjectType.Table)
                {
                    // Client rows come from the client database for ClientItemNoServerItem and
                    // ClientUpdateServerUpdate, so an update conflict adds a row on each side.
                    if (conflict.ConflictType == PnPSyncConflictType.ClientItemNoServerItem ||
                        conflict.ConflictType == PnPSyncConflictType.ClientUpdateServerUpdate)
                    {
                        PnPSyncDbId id = (PnPSyncDbId)conflict.ClientSyncId;
                        PnPTable t = cdb.Tables[id.TableName];

                        PnPRowIdArray rows = null;

#pragma warning disable CS8604 // Possible null reference argument.
                        if (!idtable.TryGetValue(t, out rows))
#pragma warning restore CS8604 // Possible null reference argument.
                        {
                            rows = new PnPRowIdArray();
                            idtable[t] = rows;
                        }

                        rows.AddLast(id.RowId);
                    }
                }
            }

            // Each table receives all of its gathered row ids in one call.
            foreach (KeyValuePair<PnPTable, PnPRowIdArray> entry in idtable)
            {
                entry.Key.EnsureCached(entry.Value);
            }
        }
    }
}
