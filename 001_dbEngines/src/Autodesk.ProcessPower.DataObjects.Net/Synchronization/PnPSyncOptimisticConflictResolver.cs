/*
 * Settles sync conflicts between a client and a server item provider. In update/update conflicts
 * the item with the newer timestamp wins, and in update/delete conflicts the delete wins. Each
 * write is allowed only if the table's sync direction permits writing to that side. The collection
 * overload just passes each conflict to the single-conflict overload.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public sealed class PnPSyncOptimisticConflictResolver :
        IPnPSyncConflictResolver
    {
        #region Constructors...

        /// <summary>
        /// Default constructor.
        /// </summary>
        public PnPSyncOptimisticConflictResolver()
        {
            ;
        }

        #endregion Constructors...

        #region IPnPSyncConflictResolver Members...

        #region Resolve...

        public void Resolve(
            PnPSyncConflicts conflicts)
        {
            if (conflicts.Count != 0)
                foreach (PnPSyncConflict conflict in conflicts)
                    Resolve(conflict);
        }

        public void Resolve(
            PnPSyncConflict conflict)
        {
            IPnPSyncItem clientItem, serverItem;
            PnPSyncId syncId;
            IPnPSyncItemProvider clientProvider, serverProvider;
            PnPSyncTable table;

            clientProvider = conflict.ClientItemProvider;
            serverProvider = conflict.ServerItemProvider;
            // The client sync id is used to find and delete items on both the client and the
            // server side.
            syncId = conflict.ClientSyncId;
            table = conflict.Table;

            // Conflict types without a case below are left unresolved.
            switch (conflict.ConflictType)
            {
                case PnPSyncConflictType.ClientUpdateServerUpdate:
                    clientItem = clientProvider.GetItem(syncId);
                    serverItem = serverProvider.GetItem(syncId);
                    // If either side's item is missing, neither side is changed.
                    if(clientItem != null && serverItem != null)
                    {
                        // Equal timestamps leave both items as they are. For example, with a
                        // client timestamp of 5 and a server timestamp of 3, the server is updated
                        // from the client, but only when the direction is Both or ToServerOnly.
                        if (clientItem.Timestamp > serverItem.Timestamp)
                        {
                            if (table.SyncDirection == PnPSyncDirection.Both ||
                                table.SyncDirection == PnPSyncDirection.ToServerOnly)
                                serverProvider.UpdateItem(clientItem, serverItem);
                        }
                        else if(clientItem.Timestamp < serverItem.Timestamp)
                        {
                            if (table.SyncDirection == PnPSyncDirection.Both ||
                                table.SyncDirection == PnPSyncDirection.ToClientOnly)
                                clientProvider.UpdateItem(serverItem, clientItem);
                        }

                    }

                    break;
                case PnPSyncConflictType.ClientUpdateServerDelete:
                    // The server deleted the item, so the client's update is discarded by deleting
                    // the client copy.
                    if (table.SyncDirection == PnPSyncDirection.Both ||
                        table.SyncDirection == PnPSyncDirection.ToClientOnly)
                        clientProvider.DeleteItem(syncId);
                    break;
                case PnPSyncConflictType.ClientDeleteServerUpdate:
                    // The client deleted the item, so the server's copy is deleted too.
                    if (table.SyncDirection == PnPSyncDirection.Both ||
                        table.SyncDirection == PnPSyncDirection.ToServerOnly)
                        serverProvider.DeleteItem(syncId);
                    break;
            }
        }

        #endregion Resolve...

        #region OnError...

        /// <summary>
        /// Errors passed here are ignored and not rethrown.
        /// </summary>
        public void OnError(
            PnPSyncConflict conflict,
            Exception error)
        {
            ;
        }

        #endregion OnError...

        #endregion IPnPSyncConflictResolver Members...
    }
}
