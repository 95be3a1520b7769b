/*
 * Defines the conflict records made when client and server sync data are compared, the collection
 * that holds them, and a default resolver that applies them. PnPSyncConflict describes one row
 * difference by type, client and server ids and the two item providers, and carries status, error,
 * data and resolved values filled in later; PnPSyncMetadataConflict does the same for table,
 * column or attribute differences. PnPSyncConflicts keeps both kinds in insertion order and
 * indexes row conflicts by client and server id. PnPSyncDefaultConflictResolver walks a collection
 * in index order and, per conflict type, updates, inserts or deletes items through the providers,
 * limited by its direction and winning side. The two item classes expose a relationship or a
 * deleted row through the item interface.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    //##########################################################################
    /// <summary>
    /// The conflict comparer
    /// </summary>
    //##########################################################################
    public class PnPConfictComparer : IComparer
    {
        public PnPConfictComparer()
        {
        }
        //##########################################################################
        /// <summary>
        /// Compare function
        /// </summary>
        //##########################################################################
        public int Compare(object x, object y)
        {
            // Both arguments must be PnPSyncConflict; any other type throws InvalidCastException
            // here.
            PnPSyncConflict cx = (PnPSyncConflict)x;
            PnPSyncConflict cy = (PnPSyncConflict)y;

            // Orders by client row id; conflicts without one hold -1 and sort before every
            // conflict with a row id of zero or more.
            return cx.ClientRowId.CompareTo(cy.ClientRowId);
        }
    }

    //##########################################################################
    /// <summary>
    /// The sync data comparer
    /// </summary>
    //##########################################################################
    public class PnPSyncDataComparer : IComparer
    {
        public PnPSyncDataComparer()
        {
        }
        //##########################################################################
        /// <summary>
        /// Compare function
        /// </summary>
        //##########################################################################
        public int Compare(object x, object y)
        {
            PnPSyncData cx = (PnPSyncData)x;
            PnPSyncData cy = (PnPSyncData)y;

            // Orders by SyncId, using the same CompareTo that the merge walk in PnPSyncChangeData
            // uses to pair entries.
            return cx.SyncId.CompareTo(cy.SyncId);
        }
    }

    /// <summary>
    /// One difference found for a single id; the client or server id is null when that side has no
    /// entry.
    /// </summary>
    public sealed class PnPSyncConflict
    {
        /// <summary>
        /// Status codes stored in Status; they are static fields, not constants.
        /// </summary>
        public static int SYNC_NOERROR = 0;
        public static int SYNC_ERROR = 1;
        public static int SYNC_ERROR_NOTABLE = 2;
        public static int SYNC_ERROR_NOCOLUMN = 3;
        public static int SYNC_ERROR_NOROWFORRELATIONSHIP = 4;
        public static int SYNC_CUSTOME_ERROR_BASE = 1000;

        private PnPSyncConflict() { }

        /// <summary>
        /// Table-level constructor used by the merge; the conflict starts unresolved, with no error
        /// and row id -1 until one is assigned.
        /// </summary>
        public PnPSyncConflict(PnPSyncConflictType conflictType, PnPSyncId clientSyncId, PnPSyncId serverSyncId, PnPSyncTable table, IPnPSyncItemProvider clientItemProvider, IPnPSyncItemProvider serverItemProvider)
        {
            m_conflictType = conflictType;
            m_clientSyncId = clientSyncId;
            m_serverSyncId = serverSyncId;
            m_table = table;
            m_clientItemProvider = clientItemProvider;
            m_serverItemProvider = serverItemProvider;
            m_resolved = false;
            m_status = SYNC_NOERROR;
            m_exception = null;
            m_data = null;
            m_clientRowId = -1;
        }

        /// <summary>
        /// Same as the constructor above but without a table; m_status is not assigned and stays at
        /// the int default 0, the value SYNC_NOERROR is initialized to.
        /// </summary>
        public PnPSyncConflict(PnPSyncConflictType conflictType, PnPSyncId clientSyncId, PnPSyncId serverSyncId, IPnPSyncItemProvider clientItemProvider, IPnPSyncItemProvider serverItemProvider)
        {
            m_conflictType = conflictType;
            m_clientSyncId = clientSyncId;
            m_serverSyncId = serverSyncId;
            m_table = null;
            m_clientItemProvider = clientItemProvider;
            m_serverItemProvider = serverItemProvider;
            m_resolved = false;
            m_exception = null;
            m_data = null;
            m_clientRowId = -1;
        }

        /// <summary>
        /// Builds a status-only record with no ids or providers; its type is NoChange and
        /// ConflictObjectType reports Unknown, so Status and Data carry its meaning.
        /// </summary>
        public PnPSyncConflict(int status, object data)
        {
            m_conflictType = PnPSyncConflictType.NoChange;
            m_clientSyncId = null;
            m_serverSyncId = null;
            m_table = null;
            m_clientItemProvider = null;
            m_serverItemProvider = null;
            m_resolved = false;
            m_exception = null;
            m_status = status;
            m_data = data;
            m_clientRowId = -1;
        }

        public PnPSyncConflictType ConflictType { get { return m_conflictType; } }
        public PnPSyncId ClientSyncId { get { return m_clientSyncId; } set { m_clientSyncId = value; } }
        public PnPSyncId ServerSyncId { get { return m_serverSyncId; } set { m_serverSyncId = value; } }
        public IPnPSyncItemProvider ClientItemProvider { get { return m_clientItemProvider; } }
        public IPnPSyncItemProvider ServerItemProvider { get { return m_serverItemProvider; } }
        public PnPSyncTable Table { get { return m_table; } }
        public PnPSyncObjectType ConflictObjectType
        {
            get
            {
                // Prefers the client id's object type, then the server id's, then Unknown when
                // neither is set.
                if (ClientSyncId != null) return ClientSyncId.ObjectType;
                else if (ServerSyncId != null) return ServerSyncId.ObjectType;
                return PnPSyncObjectType.Unknown;
            }
        }

        public bool Resolved { get { return m_resolved; } set { m_resolved = value; } }
        public int Status { get { return m_status; } set { m_status = value; } }
        public Exception Error { get { return m_exception; } set { m_exception = value; } }
        public object Data { get { return m_data; } set { m_data = value; } }
        /// <summary>
        /// -1 means no row id was assigned; PnPConfictComparer sorts on this value.
        /// </summary>
        public long ClientRowId { get { return m_clientRowId; } set { m_clientRowId = value; } }

        private PnPSyncConflictType m_conflictType;
        private PnPSyncTable m_table;
        private PnPSyncId m_clientSyncId;
        private PnPSyncId m_serverSyncId;
        private IPnPSyncItemProvider m_clientItemProvider;
        private IPnPSyncItemProvider m_serverItemProvider;
        private bool m_resolved;
        private int m_status;
        private Exception m_exception;
        private object m_data;
        private long m_clientRowId;
    }

    /// <summary>
    /// A schema difference between source and target providers naming a table and, depending on the
    /// constructor, a column and an attribute; names not given are empty strings rather than null.
    /// </summary>
    public class PnPSyncMetadataConflict
    {
        public PnPSyncMetadataConflict(PnPSyncMetadataConflictType type, string tabname, IPnPSyncProvider source, IPnPSyncProvider target)
        {
            m_type = type;
            m_tabname = tabname;
            m_colname = string.Empty;
            m_attrname = string.Empty;
            m_source = source;
            m_target = target;
            // Each conflict gets its own empty IgnoreColumns list; the property exposes it for
            // callers to fill and never replaces it.
            m_ignoreColumns = new StringCollection();
        }

        public PnPSyncMetadataConflict(PnPSyncMetadataConflictType type, string tabname, string colname, IPnPSyncProvider source, IPnPSyncProvider target)
        {
            m_type = type;
            m_tabname = tabname;
            m_colname = colname;
            m_attrname = string.Empty;
            m_source = source;
            m_target = target;
            m_ignoreColumns = new StringCollection();
        }

        public PnPSyncMetadataConflict(PnPSyncMetadataConflictType type, string tabname, string colname, string attrname, IPnPSyncProvider source, IPnPSyncProvider target)
        {
            m_type = type;
            m_tabname = tabname;
            m_colname = colname;
            m_attrname = attrname;
            m_source = source;
            m_target = target;
            m_ignoreColumns = new StringCollection();
        }

        public string TableName { get { return m_tabname; } }
        public string ColumnName { get { return m_colname; } }
        public string AttributeName { get { return m_attrname; } }
        public PnPSyncMetadataConflictType Type { get { return m_type; } }
        public IPnPSyncProvider SourceProvider { get { return m_source; } set { m_source = value; } }
        public IPnPSyncProvider TargetProvider { get { return m_target; } set { m_target = value; } }
        public bool Resolved { get { return m_resolved; } set { m_resolved = value; } }
        public Exception Error { get { return m_exception; } set { m_exception = value; } }
        public StringCollection IgnoreColumns { get { return m_ignoreColumns; } }

        private PnPSyncMetadataConflictType m_type;
        private string m_tabname;
        private string m_colname;
        private string m_attrname;
        private IPnPSyncProvider m_source;
        private IPnPSyncProvider m_target;
        private bool m_resolved;
        private Exception m_exception;
        private StringCollection m_ignoreColumns;
    }

    /// <summary>
    /// Ordered list of row conflicts plus a separate list of metadata conflicts. Two dictionaries
    /// map client and server ids to positions in the row list, using PnPSyncIdComparer for
    /// equality, and every method that changes the list keeps them in step.
    /// </summary>
    public class PnPSyncConflicts
    {
        public PnPSyncConflicts()
        {
            m_items = new ArrayList();
            m_byClient = new Dictionary<PnPSyncId, int>(PnPSyncIdComparer.Instance);
            m_byServer = new Dictionary<PnPSyncId, int>(PnPSyncIdComparer.Instance);
            m_metadataitems = new ArrayList();
        }
        /// <summary>
        /// Appends and records the new last index for each non-null id; if an id is already present
        /// its entry now points to the newer conflict while the older one stays in the list.
        /// Example: adding A then B with the same client id leaves Count 2 and FindByClientId
        /// returning B.
        /// </summary>
        public void Add(PnPSyncConflict conflict)
        {
            m_items.Add(conflict);
            if (conflict.ServerSyncId != null)
                m_byServer[conflict.ServerSyncId] = m_items.Count - 1;

            if (conflict.ClientSyncId != null)
                m_byClient[conflict.ClientSyncId] = m_items.Count - 1;
        }

        public void AddRange(PnPSyncConflicts conflicts)
        {
            for (int i = 0; i < conflicts.Count; i++)
                Add(conflicts[i]);
        }

        /// <summary>
        /// Removing from the list shifts later conflicts down one place, so the whole index is
        /// rebuilt; the rebuild also restores any remaining conflict that shares an id with the
        /// removed one.
        /// </summary>
        public void Remove(PnPSyncConflict c)
        {
            if (c.ServerSyncId != null)
                m_byServer.Remove(c.ServerSyncId);
            if (c.ClientSyncId != null)
                m_byClient.Remove(c.ClientSyncId);
            m_items.Remove(c);
            RebuildIndex();
        }

        public int Count { get { return m_items.Count; } }
        public PnPSyncConflict this[int idx] { get { return (PnPSyncConflict)m_items[idx]; } }

        /// <summary>
        /// Returns null when the id is not indexed, otherwise the conflict at the stored position,
        /// which is the last one added with that id.
        /// </summary>
        public PnPSyncConflict FindByClientId(PnPSyncId id)
        {
            int index = 0;
            if (m_byClient.TryGetValue(id, out index))
                return this[index];
            return null;
        }

        public PnPSyncConflict FindByServerId(PnPSyncId id)
        {
            int index = 0;
            if (m_byServer.TryGetValue(id, out index))
                return this[index];
            return null;
        }

        public void Clear()
        {
            // Empties the row list, the metadata list and both indexes together.
            m_items.Clear();
            m_metadataitems.Clear();
            m_byClient.Clear();
            m_byServer.Clear();
        }

        /// <summary>
        /// Metadata conflicts are kept apart: they are not indexed and Count does not include them.
        /// </summary>
        public void AddMetadataConflict(PnPSyncMetadataConflict conflict)
        {
            m_metadataitems.Add(conflict);
        }

        public int MetadataConflictsCount { get { return m_metadataitems.Count; } }
        public PnPSyncMetadataConflict GetMetadataConflict(int idx) { return (PnPSyncMetadataConflict)m_metadataitems[idx]; }
        public void RemoveMetadataConflict(PnPSyncMetadataConflict c)
        {
            m_metadataitems.Remove(c);
        }

        /// <summary>
        /// Reorders by ClientRowId, then rebuilds the indexes because positions change.
        /// ArrayList.Sort is not stable, so conflicts with equal row ids, such as several at -1,
        /// may change their relative order.
        /// </summary>
        public void SortItemsByRowId()
        {
            m_items.Sort(new PnPConfictComparer());
            RebuildIndex();
        }

        /// <summary>
        /// Walks the list in order, so when ids repeat the higher position wins, as it does after
        /// Add.
        /// </summary>
        private void RebuildIndex()
        {
            m_byClient.Clear();
            m_byServer.Clear();
            for (int i = 0; i < m_items.Count; i++)
            {
                PnPSyncConflict conflict = (PnPSyncConflict)m_items[i];
                if (conflict.ServerSyncId != null)
                    m_byServer[conflict.ServerSyncId] = i;
                if (conflict.ClientSyncId != null)
                    m_byClient[conflict.ClientSyncId] = i;
            }
        }


        private ArrayList m_items;
        private Dictionary<PnPSyncId, int> m_byClient;
        private Dictionary<PnPSyncId, int> m_byServer;

        private ArrayList m_metadataitems;
    }

    /// <summary>
    /// Applies conflicts with one fixed direction and one winning side; an action that would write
    /// to a side the direction excludes is skipped, but the conflict is still marked resolved.
    /// </summary>
    public class PnPSyncDefaultConflictResolver : IPnPSyncConflictResolver
    {
        public PnPSyncDefaultConflictResolver(PnPSyncDirection dir, PnPSyncConflictResolution resolution)
        {
            m_direction = dir;
            m_resolution = resolution;
        }

        //###########################################################################
        /// <summary>
        /// Return direction of sync
        /// </summary>
        //###########################################################################
        public PnPSyncDirection Direction
        {
            get { return m_direction; }
        }


        //###########################################################################
        /// <summary>
        /// Return conflict resolution: ClientWins or ServerWins
        /// </summary>
        //###########################################################################
        public PnPSyncConflictResolution Resolution
        {
            get { return m_resolution; }
        }

        //###########################################################################
        /// <summary>
        /// Start resolving conflicts
        /// </summary>
        //###########################################################################
        public virtual bool StartResolving(PnPSyncConflicts conflict)
        {
            // Hook for derived resolvers; the default returns true for every collection.
            return true;
        }

        //###########################################################################
        /// <summary>
        /// Done resolving conflicts
        /// </summary>
        //###########################################################################
        public virtual void DoneResolving(PnPSyncConflicts conflict, bool bCanceled)
        {
        }

        //###########################################################################
        /// <summary>
        /// Resolve a conflict
        /// </summary>
        //###########################################################################
        public virtual void Resolve(PnPSyncConflict conflict)
        {
            // Conflicts already resolved are skipped, so resolving a collection twice runs each
            // action once.
            if (conflict.Resolved)
                return;
            IPnPSyncItemProvider sp = conflict.ServerItemProvider;
            IPnPSyncItemProvider cp = conflict.ClientItemProvider;
            PnPSyncConflictType conf = conflict.ConflictType;
            switch (conf)
            {
                // Both items must still exist. The client version is written to the server only
                // when the direction allows server writes and ClientWins; the server version is
                // written to the client only when client writes are allowed and ServerWins.
                // Example: ToClientOnly with ClientWins makes no call. After an update,
                // UnchangedItem is called on the other provider with the two items in reverse
                // order.
                case PnPSyncConflictType.ClientUpdateServerUpdate:
                    IPnPSyncItem itc = cp.GetItem(conflict.ClientSyncId, false);
                    IPnPSyncItem its = sp.GetItem(conflict.ServerSyncId, false);
                    if (itc != null && its != null)
                    {
                        // update to server only
                        if (m_direction == PnPSyncDirection.ToServerOnly ||
                             m_direction == PnPSyncDirection.Bidirectional)
                        {
                            if (Resolution == PnPSyncConflictResolution.ClientWins)
                            {
                                sp.UpdateItem(itc, its);
                                cp.UnchangedItem(its, itc);
                                // This break skips the client-update block, so in Bidirectional
                                // mode only one side is written.
                                break;
                            }
                        }

                        // update to client
                        if (m_direction == PnPSyncDirection.ToClientOnly ||
                            m_direction == PnPSyncDirection.Bidirectional)
                        {
                            if (Resolution == PnPSyncConflictResolution.ServerWins)
                            {
                                cp.UpdateItem(its, itc);
                                sp.UnchangedItem(itc, its);
                            }
                        }
                    }
                    break;
                // If the server item is no longer found, nothing is inserted and the conflict is
                // only marked resolved.
                case PnPSyncConflictType.ServerItemNoClientItem: // New in server - insert to client
                    IPnPSyncItem its2 = sp.GetItem(conflict.ServerSyncId, false);
                    if (its2 != null)
                    {
                        // insert to client
                        if (m_direction == PnPSyncDirection.ToClientOnly || m_direction == PnPSyncDirection.Bidirectional)
                        {
                            cp.InsertItem(its2);
                        }
                    }
                    conflict.Resolved = true;
                    break;
                case PnPSyncConflictType.ClientItemNoServerItem: // New in client - insert to server
                    IPnPSyncItem itc2 = cp.GetItem(conflict.ClientSyncId, false);
                    if (itc2 != null)
                    {
                        // insert to server
                        if (m_direction == PnPSyncDirection.ToServerOnly || m_direction == PnPSyncDirection.Bidirectional)
                        {
                            sp.InsertItem(itc2);
                        }
                    }
                    conflict.Resolved = true;
                    break;
                // Resolution is not consulted: when client writes are allowed, the server's delete
                // is carried to the client.
                case PnPSyncConflictType.ClientUpdateServerDelete:
                    // delete client updated item
                    if (m_direction == PnPSyncDirection.Bidirectional || m_direction == PnPSyncDirection.ToClientOnly)
                    {
                        cp.DeleteItem(conflict.ClientSyncId, false);
                    }
                    break;
                // Likewise, when server writes are allowed the client's delete is carried to the
                // server regardless of Resolution.
                case PnPSyncConflictType.ClientDeleteServerUpdate:
                    // delete server updated item
                    if (m_direction == PnPSyncDirection.Bidirectional || m_direction == PnPSyncDirection.ToServerOnly)
                    {
                        sp.DeleteItem(conflict.ServerSyncId, false);
                    }
                    break;
                // The one-sided cases from here on ignore Resolution and only check that the
                // direction allows writing to the receiving side.
                case PnPSyncConflictType.ServerInsert:
                    if (m_direction == PnPSyncDirection.Bidirectional || m_direction == PnPSyncDirection.ToClientOnly)
                    {
                        IPnPSyncItem itsrv2 = sp.GetItem(conflict.ServerSyncId, false);
                        cp.InsertItem(itsrv2);
                    }
                    break;
                case PnPSyncConflictType.ClientInsert:
                    if (m_direction == PnPSyncDirection.ToServerOnly || m_direction == PnPSyncDirection.Bidirectional)
                    {
                        IPnPSyncItem itcli2 = cp.GetItem(conflict.ClientSyncId, false);
                        sp.InsertItem(itcli2);
                    }
                    break;
                case PnPSyncConflictType.ServerUpdate:
                    if (m_direction == PnPSyncDirection.ToClientOnly || m_direction == PnPSyncDirection.Bidirectional)
                    {
                        // Both lookups use the server id, passing true to the client provider and
                        // false to the server provider.
                        IPnPSyncItem itc3 = cp.GetItem(conflict.ServerSyncId, true);
                        IPnPSyncItem its3 = sp.GetItem(conflict.ServerSyncId, false);
                        cp.UpdateItem(its3, itc3);
                    }
                    break;
                case PnPSyncConflictType.ClientUpdate:
                    if (m_direction == PnPSyncDirection.ToServerOnly || m_direction == PnPSyncDirection.Bidirectional)
                    {
                        IPnPSyncItem itc4 = cp.GetItem(conflict.ClientSyncId, false);
                        IPnPSyncItem its4 = sp.GetItem(conflict.ClientSyncId, true);
                        sp.UpdateItem(itc4, its4);
                    }
                    break;
                case PnPSyncConflictType.ClientDelete:
                    if (m_direction == PnPSyncDirection.ToServerOnly || m_direction == PnPSyncDirection.Bidirectional)
                    {
                        sp.DeleteItem(conflict.ClientSyncId, true);
                    }
                    break;
                case PnPSyncConflictType.ServerDelete:
                    if (m_direction == PnPSyncDirection.ToClientOnly || m_direction == PnPSyncDirection.Bidirectional)
                    {
                        cp.DeleteItem(conflict.ServerSyncId, true);
                    }
                    break;
                // Both sides already agree, so nothing is written.
                case PnPSyncConflictType.ClientInsertServerInsert:
                    // Ignore
                    break;
                case PnPSyncConflictType.ClientDeleteServerDelete:
                    // Ignore
                    break;
            }
            // Every path that passes the Resolved check ends here, unlisted conflict types
            // included, so the conflict is left resolved even when no provider call was made.
            conflict.Resolved = true;
        }


        public virtual void Resolve(PnPSyncConflicts conflicts)
        {
            // Resolves in index order, so the row-id order given to FileNameFormat conflicts
            // decides the order in which their actions run.
            for (int i = 0; i < conflicts.Count; i++)
            {
                PnPSyncConflict conf = conflicts[i];
                Resolve(conf);
            }
        }

        /// <summary>
        /// Error hook for derived resolvers; the default ignores the error.
        /// </summary>
        public virtual void OnError(PnPSyncConflict conflict, Exception error)
        {

        }


        /// <summary>
        /// Protected so derived resolvers can read the settings fixed at construction.
        /// </summary>
        protected PnPSyncDirection m_direction;
        protected PnPSyncConflictResolution m_resolution;
    }

    /// <summary>
    /// Exposes a relationship through the sync item interface; every property reads the wrapped
    /// relationship at call time.
    /// </summary>
    public sealed class PnPSyncRelationshipItem : IPnPSyncItem
    {
        private PnPSyncRelationshipItem() { }

        public PnPSyncRelationshipItem(PnPRelationship rel)
        {
            m_rel = rel;
        }

        /// <summary>
        /// A new id is built on each access from the relationship type name, GUID and id, so two
        /// reads return separate id objects.
        /// </summary>
        public PnPSyncId SyncId { get { return new PnPSyncDbId(TableName, PnPSyncObjectType.Relationship, m_rel.RelationshipGuid, m_rel.RelationshipId); } }
        public object this[string strColumn] { get { return m_rel.GetPropertyValue(strColumn); } }
        /// <summary>
        /// The relationship timestamp is taken as a DateTime tick count.
        /// </summary>
        public DateTime Timestamp { get { return new DateTime(m_rel.Timestamp); } }
        public string TableName { get { return m_rel.RelationshipType.Name; } }
        public PnPRelationship Relationship { get { return m_rel; } }



        private PnPRelationship m_rel;
    }


    /// <summary>
    /// Wraps a DataRow of deleted-row data as a sync item; values are read from the row on each
    /// access.
    /// </summary>
    sealed internal class DeletedSyncItem : IPnPSyncItem
    {
        private DeletedSyncItem()
        { }

        public DeletedSyncItem(DataRow row)
        {
            m_row = row;
        }

        public PnPSyncId SyncId
        {
            get
            {
                // The id uses the base table's class name and GUID columns and always reports
                // object type Table; the string cast throws if the class name column holds DBNull.
                Guid g = PnPHelpers.GetGuid(m_row[PnPInformationSchema.PNPBASE_TABLE.PNPGUID]);
                return new PnPSyncId((string)m_row[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME],
                                   PnPSyncObjectType.Table, g);
            }
        }
        public object this[string strColumn]
        {
            get { return m_row[strColumn]; }
        }
        public DateTime Timestamp
        {
            // The timestamp column is converted to Int64 and taken as DateTime ticks.
            get { return new DateTime(Convert.ToInt64(m_row[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP])); }
        }
        public string TableName
        {
            // Reads the tombstone table's class name column, while SyncId reads the base table's,
            // so the row must contain both columns or the indexer throws.
            get { return (string)m_row[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME]; }
        }


        private DataRow m_row;
    }
}
