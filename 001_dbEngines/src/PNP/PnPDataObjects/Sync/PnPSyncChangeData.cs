/*
 * Gathers one table's synchronization state from a client provider and a server provider and turns
 * the differences into conflict records. DefineChangedItems reads the last sync time from the
 * client provider and uses it to fetch changed and deleted items from both sides into the four
 * item properties. CollectConflicts instead reads the full sync data of both sides and merges the
 * two arrays in ProcessSyncData, adding the results to the Conflicts collection created in the
 * constructor. Both public methods return without doing anything unless both providers and the
 * table are set.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    internal sealed class PnPSyncChangeData
    {
        /// <summary>
        /// Private, so every instance goes through the public constructor, which creates the
        /// conflict collection.
        /// </summary>
        private PnPSyncChangeData()
        { }

        public PnPSyncChangeData(IPnPSyncItemProviderTable clientItemProvider, IPnPSyncItemProviderTable serverItemProvider, PnPSyncTable tbl)
        {
            m_table = tbl;
            m_serverItemProvider = serverItemProvider;
            m_clientItemProvider = clientItemProvider;
            // CollectConflicts only appends to this collection, so calling it twice without
            // replacing Conflicts lists every conflict twice.
            m_conflicts = new PnPSyncConflicts();
        }

        //###########################################################################
        /// <summary>
        /// Define changed items
        /// </summary>
        //###########################################################################
        public void DefineChangedItems()
        {
            if (m_serverItemProvider == null || m_clientItemProvider == null || m_table == null)
                return;

            // Get last sync datetime
            m_dtLastSync = m_clientItemProvider.GetLastSyncDateTime(m_table.Name);

            // Get server changed items
            m_serverItems = m_serverItemProvider.GetChangedItems(m_table.Name, m_dtLastSync);

            // Get changed items on client side
            m_clientItems = m_clientItemProvider.GetChangedItems(m_table.Name, m_dtLastSync);

            // Get server delete items
            m_delServerItems = m_serverItemProvider.GetDeletedItems(m_table.Name, m_dtLastSync);

            // Get delete items on client side
            m_delClientItems = m_clientItemProvider.GetDeletedItems(m_table.Name, m_dtLastSync);
        }

        //###########################################################################
        /// <summary>
        /// Collects conflicts between the client and server sync data of the table.
        /// </summary>
        //###########################################################################
        public void CollectConflicts(bool bIncludeSameItems)
        {
            if (m_serverItemProvider == null || m_clientItemProvider == null || m_table == null)
                return;

            // Unlike DefineChangedItems, this reads the table's complete sync data rather than
            // items changed since the last sync; a null or empty array counts as no items.
            PnPSyncData[] sdlst = m_serverItemProvider.GetSyncTableData(m_table.Name);
            PnPSyncData[] cdlst = m_clientItemProvider.GetSyncTableData(m_table.Name);
            ProcessSyncData(cdlst, sdlst, bIncludeSameItems, m_conflicts);
        }

        /// <summary>
        /// Walks both arrays in one pass, pairing entries by SyncId like a sorted merge, so pairs
        /// come out right only when both arrays are in ascending SyncId order. bC and bS say which
        /// cursor advances next; a cursor not advanced keeps its item for the next comparison.
        /// Example with client ids 1,3 and server ids 2,3: 1 is client-only, then 2 is server-only,
        /// then 3 pairs, then both read past the end and the loop stops.
        /// </summary>
        private void ProcessSyncData(PnPSyncData[] cdlst, PnPSyncData[] sdlst, bool bIncludeSameItems, PnPSyncConflicts conflicts)
        {
            // The IsItemDeleted checks below are called on the concrete provider type, so the
            // interface references are cast here.
            PnPSyncTableItemProvider cp = m_clientItemProvider as PnPSyncTableItemProvider;
            PnPSyncTableItemProvider sp = m_serverItemProvider as PnPSyncTableItemProvider;

            int c = -1;
            int s = -1;
            bool bC = cdlst != null && cdlst.Length > 0;
            bool bS = sdlst != null && sdlst.Length > 0;
            PnPSyncData cc = null;
            PnPSyncData ss = null;
            PnPSyncConflict conflict = null;

            PnPSyncConflicts rmConflicts = new PnPSyncConflicts();

            while (bC | bS)
            {
                conflict = null;

                //===========================================================
                // get client sync item
                //===========================================================
                if (bC)
                {
                    if (cdlst != null)
                    {
                        // Pre-increment moves from -1 to the first index; past the end cc becomes
                        // null, which marks this list as used up.
                        if (++c < cdlst.Length)
                            cc = cdlst[c];
                        else
                            cc = null;
                    }
                    else
                        cc = null;
                }

                //===========================================================
                // get server sync item
                //===========================================================
                if (bS)
                {
                    if (sdlst != null)
                    {
                        if (++s < sdlst.Length)
                            ss = sdlst[s];
                        else
                            ss = null;
                    }
                    else
                        ss = null;
                }

                //===========================================================
                // both lists exhausted
                //===========================================================
                if (cc == null && ss == null)
                {
                    bC = false;
                    bS = false;
                }

                //===========================================================
                // client and server changed - conflict
                //===========================================================
                else if (cc != null && ss != null && cc.SyncId.CompareTo(ss.SyncId) == 0)
                {
                    // Same id on both sides: different change times give an update-update
                    // conflict; equal times give NoChange only when the caller asks for it,
                    // otherwise no conflict is made for the pair.
                    if (cc.ChangeTime.CompareTo(ss.ChangeTime) != 0)
                        conflict = new PnPSyncConflict(PnPSyncConflictType.ClientUpdateServerUpdate, cc.SyncId, ss.SyncId, m_table, cp, sp);
                    else if (bIncludeSameItems)
                        conflict = new PnPSyncConflict(PnPSyncConflictType.NoChange, cc.SyncId, ss.SyncId, m_table, cp, sp);

                    bC = true;
                    bS = true;
                }

                //===========================================================
                // client item without matching server item, so it's either
                // a "client item, no server item" or a "client update, 
                // server delete" conflict
                //===========================================================
                else if (ss == null || (cc != null && ss.SyncId.CompareTo(cc.SyncId) > 0))
                {
                    // The client id sorts below the pending server id, or the server list is used
                    // up, so the server has no live entry for it; the server provider decides
                    // whether it was deleted there. bS is set false so ss is kept for the next
                    // comparison.
                    if (!sp.IsItemDeleted(cc.SyncId))
                        conflict = new PnPSyncConflict(PnPSyncConflictType.ClientItemNoServerItem, cc.SyncId, null, m_table, cp, sp);
                    else
                        conflict = new PnPSyncConflict(PnPSyncConflictType.ClientUpdateServerDelete, cc.SyncId, null, m_table, cp, sp);

                    bS = false;
                    bC = true;
                }

                //===========================================================
                // server only, deleted or not
                //===========================================================
                else if (cc == null || (ss != null && ss.SyncId.CompareTo(cc.SyncId) < 0))
                {
                    // Mirror of the client-only case: the server id sorts lower or the client list
                    // is used up, and the client provider decides whether the item was deleted
                    // there.
                    if (!cp.IsItemDeleted(ss.SyncId))
                        conflict = new PnPSyncConflict(PnPSyncConflictType.ServerItemNoClientItem, null, ss.SyncId, m_table, cp, sp);
                    else
                        conflict = new PnPSyncConflict(PnPSyncConflictType.ClientDeleteServerUpdate, null, ss.SyncId, m_table, cp, sp);

                    bS = true;
                    bC = false;
                }

                //===========================================================
                // store the conflict
                //===========================================================
                if (conflict != null)
                {
                    // bC is false after a server-only entry, so the pending client item is not
                    // tied to a conflict that does not concern it; only database ids carry a row
                    // id, all others keep -1.
                    if (cc != null && bC)
                    {
                        if (cc.SyncId is PnPSyncDbId id)
                            conflict.ClientRowId = id.RowId;
                    }

                    // Conflicts of the FileNameFormat table are held back and appended after all
                    // others, ordered by client row id.
                    if (String.Compare(this.Table.Name, "FileNameFormat", StringComparison.OrdinalIgnoreCase) == 0)
                        rmConflicts.Add(conflict);
                    else
                        conflicts.Add(conflict);
                }
            }

            // Conflicts that received no row id keep -1 and so sort ahead of those that have one.
            if (rmConflicts != null && rmConflicts.Count > 0)
            {
                // sort items by row ids, so we would process parents before access them 
                rmConflicts.SortItemsByRowId();

                for (int i = 0; i < rmConflicts.Count; i++)
                    conflicts.Add(rmConflicts[i]);
            }
        }


        public IPnPSyncItemProviderTable ClientItemProvider
        {
            get { return m_clientItemProvider; }
        }

        public IPnPSyncItemProviderTable ServerItemProvider
        {
            get { return m_serverItemProvider; }
        }

        public PnPSyncItems ClientItems
        {
            get { return m_clientItems; }
        }

        public PnPSyncItems ServerItems
        {
            get { return m_serverItems; }
        }

        public PnPSyncItems DeletedClientItems
        {
            get { return m_delClientItems; }
        }

        public PnPSyncItems DeletedServerItems
        {
            get { return m_delServerItems; }
        }

        public PnPSyncTable Table
        {
            get { return m_table; }
        }

        public PnPSyncConflicts Conflicts
        {
            get { return m_conflicts; }
            set { m_conflicts = value; }
        }

        private IPnPSyncItemProviderTable m_clientItemProvider;
        private IPnPSyncItemProviderTable m_serverItemProvider;
        private PnPSyncItems m_serverItems;
        private PnPSyncItems m_clientItems;
        private PnPSyncItems m_delServerItems;
        private PnPSyncItems m_delClientItems;
        private DateTime m_dtLastSync;
        private PnPSyncTable m_table;
        private PnPSyncConflicts m_conflicts;
    }
}
