/*
 * Tests synchronizing a server data cache built by CreateServer with a client copied from it
 * through CreateCopy. Each test first diverges the two sides with ChangeBothSides, then runs
 * either a table agent from Agent, which is limited to the Pump table, or a filter agent built
 * inline. Both kinds of agent use client-wins conflict resolution. The tests then check which Pump
 * tags and Flow values each side holds. Pump looks rows up by Tag; AddPump appends rows that stay
 * pending until AcceptChanges.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ProcessPower.Tests
{
    // Synchronization of two SQLite data caches (PnPSyncAgentTable / PnPSyncAgentFilter and their providers), files in a temp folder.
    public class SyncTests : TempFolderTest
    {
        // The server holds Pump(Tag, Flow) rows P-1, P-2 and P-9 (and a relationship type Spare); the client is a copy of it (same schema, same rows).
        private PnPDatabase CreateServer()
        {
            PnPDatabase db = PnPDatabase.Create(Link("server.dcf"));
            PnPTable pump = new PnPTable("Pump", db.Tables[PnPDatabase.PnPBase], false);
            pump.Columns.Add(new PnPColumn("Tag", typeof(string), 32));
            pump.Columns.Add(new PnPColumn("Flow", typeof(double), -1));
            db.Tables.Add(pump);
            PnPRelationshipType rtype = new PnPRelationshipType("Spare");
            rtype.RoleTypes.Add(new PnPRoleType("Main", "Pump", RoleCardinality.One));
            rtype.RoleTypes.Add(new PnPRoleType("Standby", "Pump", RoleCardinality.One));
            db.RelationshipTypes.Add(rtype);
            AddPump(db, "P-1", 1.0);
            AddPump(db, "P-2", 2.0);
            AddPump(db, "P-9", 9.0);
            // Commits the three seed rows, so the client copied from this cache starts with the
            // same committed rows.
            db.AcceptChanges();
            return db;
        }

        private static void AddPump(PnPDatabase db, string tag, double flow)
        {
            PnPRow row = db.Tables["Pump"].NewRow();
            row["Tag"] = tag;
            row["Flow"] = flow;
            db.Tables["Pump"].Rows.Add(row);
        }

        private static PnPRow Pump(PnPDatabase db, string tag)
        {
            // Returns null when no row carries the tag, and callers index straight into the
            // result, so an unknown tag throws NullReferenceException.
            return db.Tables["Pump"].Select().FirstOrDefault(r => (string)r["Tag"] == tag);
        }

        private static PnPSyncAgentTable Agent(PnPDatabase client, PnPDatabase server, PnPSyncDirection dir)
        {
            // Configuration lists only the Pump table, so a Pump row changed on both sides is
            // settled in the client's favour.
            PnPSyncAgentTable agent = new PnPSyncAgentTable(dir, PnPSyncConflictResolution.ClientWins);
            agent.ClientProvider = new PnPSyncProviderTable(client, null);
            agent.ServerProvider = new PnPSyncProviderTable(server, null);
            agent.Configuration = new PnPSyncConfigurationTable();
            agent.Configuration.Tables.Add(new PnPSyncTable("Pump"));
            return agent;
        }

        // client: adds P-3, changes P-1 and P-2, deletes P-9; server: adds P-4, changes P-2 too
        private static void ChangeBothSides(PnPDatabase client, PnPDatabase server)
        {
            foreach (PnPDatabase db in new[] { client, server })
            {
                // Tombstone tracking is switched on before the changes below, so deleting P-9 is
                // recorded rather than simply lost.
                db.CreatingTombstones = true;   // deletions are recorded, as the host sets it up
                db.AddTableTombstoneTracking("Pump");
            }
            AddPump(client, "P-3", 3.0);
            Pump(client, "P-1")["Flow"] = 10.0;
            // P-2 is edited on both sides (20.0 here, 200.0 on the server), which is what produces
            // the update/update conflict the first test looks for.
            Pump(client, "P-2")["Flow"] = 20.0;
            Pump(client, "P-9").Delete();
            client.AcceptChanges();
            AddPump(server, "P-4", 4.0);
            Pump(server, "P-2")["Flow"] = 200.0;
            server.AcceptChanges();
        }

        [Fact]
        public void BidirectionalSyncExchangesRowsAndResolvesConflict()
        {
            using (PnPDatabase server = CreateServer())
            using (PnPDatabase client = PnPDatabase.CreateCopy(Link("client.dcf"), server))
            {
                ChangeBothSides(client, server);
                // The server's P-2 guid is captured before syncing so its conflict can be picked
                // out by ServerSyncId.RawGuid.
                Guid p2 = Pump(server, "P-2").RowGuid;

                PnPSyncAgentTable agent = Agent(client, server, PnPSyncDirection.Bidirectional);
                agent.Synchronize();
                // Commits what the sync wrote on both sides; the HasChanges check at the end
                // relies on nothing being left pending.
                client.AcceptChanges();
                server.AcceptChanges();

                // Conflicts is reached only by index and Count, so Enumerable.Range builds a
                // sequence, and Single requires exactly one conflict with P-2's server guid.
                PnPSyncConflict conflict = Enumerable.Range(0, agent.Conflicts.Count).Select(i => agent.Conflicts[i])
                    .Single(c => c.ServerSyncId != null && c.ServerSyncId.RawGuid == p2);
                Assert.Equal(PnPSyncConflictType.ClientUpdateServerUpdate, conflict.ConflictType);
                Assert.True(conflict.Resolved);
                foreach (PnPDatabase db in new[] { client, server })
                {
                    // Expected tags: P-9 is removed by the client's delete, P-3 comes from the
                    // client and P-4 from the server.
                    Assert.Equal(new[] { "P-1", "P-2", "P-3", "P-4" }, db.Tables["Pump"].Select().Select(r => (string)r["Tag"]).OrderBy(t => t));
                    Assert.Equal(10.0, (double)Pump(db, "P-1")["Flow"]);
                    // ClientWins keeps the client's 20.0 on both sides rather than the server's
                    // 200.0.
                    Assert.Equal(20.0, (double)Pump(db, "P-2")["Flow"]);
                }
                // Removing the first conflict must not break lookup of the last one, found by
                // server id or, when that is null, by client id.
                PnPSyncConflict last = agent.Conflicts[agent.Conflicts.Count - 1];
                agent.Conflicts.Remove(agent.Conflicts[0]);
                Assert.Same(last, last.ServerSyncId != null ? agent.Conflicts.FindByServerId(last.ServerSyncId) : agent.Conflicts.FindByClientId(last.ClientSyncId));

                // A new agent over caches that are already in step should raise no conflicts and
                // leave no pending changes.
                agent = Agent(client, server, PnPSyncDirection.Bidirectional);
                agent.Synchronize();
                Assert.Equal(0, agent.Conflicts.Count);
                Assert.False(client.HasChanges() || server.HasChanges());
            }
        }

        [Fact]
        public void ToServerOnlyCarriesNewColumnAndLeavesClientUnchanged()
        {
            using (PnPDatabase server = CreateServer())
            using (PnPDatabase client = PnPDatabase.CreateCopy(Link("client.dcf"), server))
            {
                // Maker exists only on the client; with SynchronizeMetadata set, the column and
                // P-3's value of it are expected to reach the server.
                client.Tables["Pump"].Columns.Add(new PnPColumn("Maker", typeof(string), 10));
                ChangeBothSides(client, server);
                Pump(client, "P-3")["Maker"] = "ACME";
                client.AcceptChanges();

                PnPSyncAgentTable agent = Agent(client, server, PnPSyncDirection.ToServerOnly);
                agent.SynchronizeMetadata = true;
                agent.Synchronize();
                client.AcceptChanges();
                server.AcceptChanges();

                // ToServerOnly leaves the client as it was: P-4 is not pulled down and P-2 keeps
                // 20.0.
                Assert.Equal(new[] { "P-1", "P-2", "P-3" }, client.Tables["Pump"].Select().Select(r => (string)r["Tag"]).OrderBy(t => t));
                Assert.Equal(20.0, (double)Pump(client, "P-2")["Flow"]);
                // The server's 200.0 is overwritten by the pushed client value.
                Assert.Equal(20.0, (double)Pump(server, "P-2")["Flow"]);
                Assert.Equal("ACME", Pump(server, "P-3")["Maker"]);
            }
        }

        [Fact]
        public void FilterAgentPushesClientToServer()
        {
            using (PnPDatabase server = CreateServer())
            using (PnPDatabase client = PnPDatabase.CreateCopy(Link("client.dcf"), server))
            {
                ChangeBothSides(client, server);
                PnPRelationshipType rtype = client.RelationshipTypes["Spare"];
                // Links P-1 as Main and P-3 as Standby using client row ids; the check at the end
                // compares against the server's own P-3 RowId.
                rtype.Relationships.Add(rtype.CreateRelationship(new[] {
                    new KeyValuePair<string, int>("Main", Pump(client, "P-1").RowId),
                    new KeyValuePair<string, int>("Standby", Pump(client, "P-3").RowId) }));
                client.AcceptChanges();

                PnPSyncAgentFilter agent = new PnPSyncAgentFilter(PnPSyncDirection.ToServerOnly, PnPSyncConflictResolution.ClientWins);
                agent.ClientProvider = new PnPSyncProviderFilter(client, null, null, false);
                agent.ServerProvider = new PnPSyncProviderFilter(server, null, null, false);
                agent.Synchronize();
                server.AcceptChanges();

                // After the push the server holds exactly the client's tags, so its own P-4 is no
                // longer present.
                Assert.Equal(new[] { "P-1", "P-2", "P-3" }, server.Tables["Pump"].Select().Select(r => (string)r["Tag"]).OrderBy(t => t));
                Assert.Equal(10.0, (double)Pump(server, "P-1")["Flow"]);
                PnPRelationship rel = server.RelationshipTypes["Spare"].GetRelationships(new KeyValuePair<string, int>("Main", Pump(server, "P-1").RowId)).Single();
                Assert.Equal(Pump(server, "P-3").RowId, rel["Standby"]);
            }
        }
    }
}
