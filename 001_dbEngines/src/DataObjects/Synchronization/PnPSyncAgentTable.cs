/*
 * Synchronizes tables and relationships one configured table at a time, using a
 * PnPSyncConfigurationTable and letting PnPSyncChangeData find the changes for each table.
 * Conflicts for all configured tables gather in the agent's shared list and are resolved first.
 * Each configured relationship table is then resolved per direction, and the client stores a
 * last-sync time for it in client-bound directions. Both providers' sessions are opened once
 * around the run; the private CollectConflicts overload can skip opening them so Synchronize
 * doesn't nest sessions.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public class PnPSyncAgentTable : PnPSyncAgent
    {
        /// <summary>
        /// Must be set before CollectConflicts or Synchronize, which read its Tables and
        /// Relationships lists.
        /// </summary>
        private PnPSyncConfigurationTable m_config;

        public PnPSyncAgentTable(PnPSyncDirection dir, PnPSyncConflictResolution resolution) : base(dir, resolution)
        {
        }

        public PnPSyncConfigurationTable Configuration
        {
            get
            {
                return m_config;
            }

            set
            {
                m_config = value;
            }
        }

        public override void CollectConflicts()
        {
            CollectConflicts(true);
        }

        private void CollectConflicts(bool bStartEndSession)
        {
            Conflicts.Clear();

            PnPSyncProviderTable cprovider = this.ClientProvider as PnPSyncProviderTable;
            PnPSyncProviderTable sprovider = this.ServerProvider as PnPSyncProviderTable;
            if (cprovider == null || sprovider == null)
            {
                throw new Exception("Invalid provider");
            }

            if (bStartEndSession)
            {
                m_server.BeginSession();
                m_client.BeginSession();
            }

            CollectMetadataConflicts( );

            int ctr = 0;

            int ctot = m_config.Tables.Count;

            for (int i = 0; i < m_config.Tables.Count; i++)
            {
                PnPSyncTable reltable = m_config.Tables[i];

                PnPSyncChangeData data = new PnPSyncChangeData(cprovider.TableItemProvider, sprovider.TableItemProvider, reltable);
                // Each PnPSyncChangeData appends to the agent's single list, so the conflicts of
                // all tables accumulate there.
                data.Conflicts = this.Conflicts;
                data.CollectConflicts(false);

                ctr++;

                // Percent done, truncated to int: with 3 tables the events report 33, 66 and 100;
                // with no tables the loop never divides.
                PnPSyncProgressEventArgs args = new PnPSyncProgressEventArgs((int)((double)ctr / (double)ctot * 100));
                FireSyncProgress(args);
            }

            if (bStartEndSession)
            {
                m_client.EndSession(m_server);
                m_server.EndSession(m_client);
            }
        }

        public override void Synchronize()
        {
            Synchronize(true);
        }

        public void Synchronize(bool bCollectConflicts)
        {
            PnPSyncProviderTable cprovider = this.ClientProvider as PnPSyncProviderTable;
            PnPSyncProviderTable sprovider = this.ServerProvider as PnPSyncProviderTable;
            if (cprovider == null || sprovider == null)
            {
                throw new Exception("Invalid provider");
            }

            m_server.BeginSession();
            m_client.BeginSession();

            // With false, the conflicts already in the list from an earlier CollectConflicts are
            // resolved as they stand.
            if (bCollectConflicts)
            {
                Conflicts.Clear();
                CollectConflicts(false);
            }
            
            Resolve(Conflicts);

            int ctr = 0;
            int ctot = m_config.Relationships.Count;
            for (int i = 0; i < m_config.Relationships.Count; i++)
            {
                PnPSyncTable reltable = m_config.Relationships[i];

                PnPSyncChangeData data = new PnPSyncChangeData(cprovider.RelationshipItemProvider, sprovider.RelationshipItemProvider, reltable);
                data.DefineChangedItems();

                // In Bidirectional mode both ServerToClient and ClientToServer run, each calling
                // Resolve on the same data.Conflicts.
                if (Direction == PnPSyncDirection.Bidirectional || Direction == PnPSyncDirection.ToClientOnly)
                {
                    ServerToClient(data);
                }

                if (Direction == PnPSyncDirection.Bidirectional || Direction == PnPSyncDirection.ToServerOnly)
                {
                    ClientToServer(data);
                }

                if (Direction == PnPSyncDirection.Bidirectional || Direction == PnPSyncDirection.ToClientOnly)
                {
                    // Only the client provider records the sync time, in UTC.
                    cprovider.RelationshipItemProvider.SetLastSyncDateTime(reltable.Name, DateTime.UtcNow);
                }

                ctr++;
                PnPSyncProgressEventArgs args = new PnPSyncProgressEventArgs((int)((double)ctr / (double)ctot * 100));
                FireSyncProgress(args);
            }

            m_client.EndSession(m_server);
            m_server.EndSession(m_client);
        }


        private void ServerToClient(PnPSyncChangeData data)
        {
            Resolve(data.Conflicts);
        }

        private void ClientToServer(PnPSyncChangeData data)
        {
            Resolve(data.Conflicts);
        }
    }
}
