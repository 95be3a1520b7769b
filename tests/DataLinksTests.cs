/*
 * Exercises DataLinksManager against a new data cache file made in the temp folder. The
 * constructor creates the cache, adds a Pump table based on PnPBase with Tag and Flow columns, and
 * accepts that schema. Each test then builds in-memory drawings whose named-objects-dictionary
 * xrecords serve as the linked objects, links them to Pump rows, and checks lookups, properties,
 * relationships, the tag registry, project items, saving, offline merging and accept/reject. The
 * shared manager in m_dlm is replaced by Reopen, which reopens the same file so a test can see
 * what was persisted.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Xunit;

namespace ProcessPower.Tests
{
    // DataLinksManager (003) on a new SQLite data cache, with stand-in drawings whose xrecords are the linked objects.
    public class DataLinksTests : TempFolderTest
    {
        /// <summary>
        /// Cache path taken from the link's Name; Reopen and the offline copies in the merge tests
        /// go through it.
        /// </summary>
        private readonly string m_file;
        /// <summary>
        /// Not readonly because Reopen swaps in a fresh manager for the same file.
        /// </summary>
        private DataLinksManager m_dlm;

        public DataLinksTests()
        {
            PnPDatabaseLink link = Link("cache.dcf");
            m_file = link.Name;
            // The link's Name is the same path that GetManager later reopens.
            m_dlm = DataLinksManager.Create(m_file, link);
            PnPDatabase db = m_dlm.GetPnPDatabase();
            PnPTable pump = new PnPTable("Pump", db.Tables[PnPDatabase.PnPBase], false);
            pump.Columns.Add(new PnPColumn("Tag", typeof(string), 32));
            pump.Columns.Add(new PnPColumn("Flow", typeof(double), -1));
            db.Tables.Add(pump);
            // Committing the schema here puts Pump in the file, so Reopen and the File.Copy copies
            // made by later tests see the table.
            db.AcceptChanges();
        }

        public override void Dispose()
        {
            // Close then Dispose, in the same order Reopen uses, before the base class's own
            // disposal runs.
            m_dlm.Close();
            m_dlm.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Adds one empty Xrecord per key to the named objects dictionary and returns the ObjectIds
        /// SetAt hands back, in key order, so ids[k] belongs to keys[k].
        /// </summary>
        private static ObjectId[] AddObjects(Database dwg, params string[] keys)
        {
            using (Transaction tr = dwg.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // ToArray runs the lazy Select while the transaction is still open; deferred, the
                // SetAt calls would happen after the using block ended.
                return keys.Select(k => nod.SetAt(k, new Xrecord())).ToArray();
            }
        }

        /// <summary>
        /// The manager takes names and values as StringCollections that pair up by position, so
        /// Strings("Tag","Flow") goes with Strings("P-1","12.5").
        /// </summary>
        private static StringCollection Strings(params string[] values)
        {
            StringCollection sc = new StringCollection();
            sc.AddRange(values);
            return sc;
        }

        /// <summary>
        /// Drops the in-memory manager so the next calls read only what was accepted into the file.
        /// </summary>
        private void Reopen()
        {
            m_dlm.Close();
            m_dlm.Dispose();
            m_dlm = DataLinksManager.GetManager(m_file);
        }

        [Fact]
        public void ManagerOnNewDataCacheHasItsTables()
        {
            // Reopening first proves the tables come from the file, not from the constructor's
            // in-memory schema.
            Reopen();
            PnPDatabase db = m_dlm.GetPnPDatabase();
            Assert.True(db.Tables.Contains("PnPDrawings") && db.Tables.Contains("PnPDataLinks") && db.Tables.Contains("Pump"));
            // PnPDataLinks counts as a system table; the user-defined Pump does not.
            Assert.True(DataLinksManager.IsSystemTable("PnPDataLinks"));
            Assert.False(DataLinksManager.IsSystemTable("Pump"));
        }

        [Fact]
        public void LinkedObjectsAndRowsFindEachOther()
        {
            Database dwg = new Database(true, true);
            ObjectId[] ids = AddObjects(dwg, "A", "B");
            // The drawing id is positive and resolves from the Database, from its FingerprintGuid
            // and back to the very same Database instance.
            m_dlm.AddDrawing(dwg, Path.Combine(m_dir, "p1.dwg"), true);
            int dwgId = m_dlm.GetDrawingId(dwg);
            Assert.True(dwgId > 0);
            Assert.Equal(dwgId, m_dlm.GetDrawingId(dwg.FingerprintGuid));
            Assert.Same(dwg, m_dlm.GetDrawing(dwgId));

            // Each CreateLink makes a new Pump row and returns its row id.
            int row1 = m_dlm.CreateLink(ids[0], "Pump");
            int row2 = m_dlm.CreateLink(ids[1], "Pump");
            PpObjectId oid2 = m_dlm.MakeAcPpObjectId(ids[1]);
            Assert.Equal(row1, m_dlm.FindAcPpRowId(m_dlm.MakeAcPpObjectId(ids[0])));
            Assert.Equal(new[] { oid2 }, m_dlm.FindAcPpObjectIds(row2).ToArray());
            // Sorted first because the order SelectAcPpRowIds returns the rows in is not asserted.
            Assert.Equal(new[] { row1, row2 }, m_dlm.SelectAcPpRowIds(dwgId, "Pump").OrderBy(r => r).ToArray());

            // Once unlinked, the object's row lookup throws with NotLinked, and the row it left
            // reports no links.
            m_dlm.Unlink(oid2, false);
            DLException ex = Assert.Throws<DLException>(() => m_dlm.FindAcPpRowId(oid2));
            Assert.Equal(DLStatus.NotLinked, ex.ErrorCode);
            Assert.False(m_dlm.HasLinks(row2));
        }

        [Fact]
        public void PropertiesAreSetAndReadThroughALink()
        {
            Database dwg = new Database(true, true);
            ObjectId id = AddObjects(dwg, "A")[0];
            m_dlm.AddDrawing(dwg, true);
            // Values go in as strings, including the double Flow column; "12.5" is read back as
            // "12.5".
            m_dlm.CreateLinkSetProperties(id, "Pump", Strings("Tag", "Flow"), Strings("P-1", "12.5"));
            PpObjectId oid = m_dlm.MakeAcPpObjectId(id);
            // Only Tag is named, so Flow keeps 12.5 while Tag becomes P-2.
            m_dlm.SetProperties(oid, Strings("Tag"), Strings("P-2"));

            // GetProperties returns values in the order the names were asked for.
            Assert.Equal(new[] { "P-2", "12.5" }, m_dlm.GetProperties(oid, Strings("Tag", "Flow"), true).Cast<string>().ToArray());
            Assert.Contains(m_dlm.GetAllProperties(oid, true), p => p.Key == "Tag" && p.Value == "P-2");
            Assert.Equal("Pump", m_dlm.GetObjectClassname(oid));
        }

        [Fact]
        public void RelatedObjectsAreReadBack()
        {
            Database dwg = new Database(true, true);
            ObjectId[] ids = AddObjects(dwg, "A", "B");
            m_dlm.AddDrawing(dwg, true);
            int row1 = m_dlm.CreateLink(ids[0], "Pump");
            int row2 = m_dlm.CreateLink(ids[1], "Pump");
            PpObjectId oid1 = m_dlm.MakeAcPpObjectId(ids[0]), oid2 = m_dlm.MakeAcPpObjectId(ids[1]);

            // One Relate call is seen from both ends: row1 lists row2, and oid2 lists oid1.
            m_dlm.Relate(oid1, oid2);
            Assert.Equal(new[] { row2 }, m_dlm.GetRelatedRowIds(row1).ToArray());
            Assert.Equal(new[] { oid1 }, m_dlm.GetRelatedAcPpObjectIds(oid2).ToArray());
            // Unrelate by row ids removes the relation from row2's side too.
            m_dlm.Unrelate(row1, row2);
            Assert.Empty(m_dlm.GetRelatedRowIds(row2));
            // A row related to itself is refused with SelfRelationship.
            Assert.Equal(DLStatus.SelfRelationship, Assert.Throws<DLException>(() => m_dlm.Relate(row1, row1)).ErrorCode);
            // Same drawing id as a real object but an object key no link was made for, so Relate
            // fails with NotLinked before anything else is checked.
            PpObjectId never = new PpObjectId(oid1.DwgId, 999);
            Assert.Equal(DLStatus.NotLinked, Assert.Throws<DLException>(() => m_dlm.Relate(never, never)).ErrorCode);
        }

        [Fact]
        public void TagRegistryReservesChecksAndDeletesTags()
        {
            m_dlm.CreateTagRegistry("PnPTagRegistry");
            m_dlm.EnlistColumnInTagRegistry("PnPTagRegistry", "Pump", "Tag");
            // The registry and the enlisted Pump.Tag column are accepted before any tag is
            // reserved.
            m_dlm.AcceptChanges();
            Assert.Contains("PnPTagRegistry", m_dlm.TagRegistryNames.Cast<string>());

            // The first reservation succeeds and a repeat fails. Updating another tag to the taken
            // P-100 also fails and leaves P-100 reserved until it is deleted.
            Assert.True(m_dlm.ReserveServerTag("P-100"));
            Assert.False(m_dlm.IsServerTagUnique("P-100"));
            Assert.False(m_dlm.ReserveServerTag("P-100"));
            Assert.False(m_dlm.UpdateServerTag("P-???", "P-100"));
            Assert.False(m_dlm.IsServerTagUnique("P-100"));
            m_dlm.DeleteServerTag("P-100");
            Assert.True(m_dlm.IsServerTagUnique("P-100"));

            Database dwg = new Database(true, true);
            ObjectId[] ids = AddObjects(dwg, "A", "B");
            m_dlm.AddDrawing(dwg, true);
            // Writing Tag through the enlisted column registers P-1, so FindRowByTag maps it back
            // to this row.
            int row = m_dlm.CreateLinkSetProperties(ids[0], "Pump", Strings("Tag"), Strings("P-1"));
            Assert.Equal(row, m_dlm.FindRowByTag("PnPTagRegistry", "P-1"));
            // A second object with the same tag fails with TagRegistryFailed.
            DLException ex = Assert.Throws<DLException>(() => m_dlm.CreateLinkSetProperties(ids[1], "Pump", Strings("Tag"), Strings("P-1")));
            Assert.Equal(DLStatus.TagRegistryFailed, ex.ErrorCode);
            // The failed call leaves no extra row: Pump holds only the first one.
            Assert.Equal(new[] { row }, m_dlm.GetPnPDatabase().Tables["Pump"].Select().Select(r => r.RowId));
            // Enlisted columns come back as table/column pairs.
            Assert.Equal(new[] { new System.Collections.Generic.KeyValuePair<string, string>("Pump", "Tag") }, m_dlm.GetTagEnlistedColumns("PnPTagRegistry"));
        }

        [Fact]
        public void ProjectItemsAndFoldersAreKept()
        {
            // Items are addressed by their row guid in "B" format, with braces; "" stands for the
            // root.
            Func<int, string> guid = id => m_dlm.GetPnPDatabase().GetRow(id).RowGuid.ToString("B");
            int area = m_dlm.CreateFolder("", "Area");
            int unit = m_dlm.CreateFolder(guid(area), "Unit");
            int dwg = m_dlm.CreateItem("Dwg", "P-001.dwg");
            // A folder can be created only under a folder, so creating one under a drawing item
            // returns -1.
            Assert.Equal(-1, m_dlm.CreateFolder(guid(dwg), "not under a folder"));
            Assert.Equal(unit, m_dlm.GetFolderId(guid(unit)));
            // GetFolderId returns -1 for an item that is not a folder, while GetItemId finds it.
            Assert.Equal(-1, m_dlm.GetFolderId(guid(dwg)));
            Assert.Equal(dwg, m_dlm.GetItemId(guid(dwg)));
            // Unit sits under Area, so the root holds only Area and the drawing.
            Assert.Equal(new[] { area, dwg }, m_dlm.GetChildrenItemIds("").OrderBy(r => r));
            Assert.Equal(new[] { dwg }, m_dlm.GetItemIdsByType("Dwg"));

            // Reparenting moves the drawing under Unit, leaving Area as the only root child.
            m_dlm.SetItemParent(dwg, guid(unit));
            Assert.Equal(new[] { dwg }, m_dlm.GetChildrenItemIds(guid(unit)));
            Assert.Equal(new[] { area }, m_dlm.GetChildrenItemIds(""));
            m_dlm.AcceptChanges();
            // Removing Area leaves no Folder or Dwg items, so the removal takes Unit and the
            // drawing moved under it as well.
            m_dlm.RemoveItem(guid(area));
            Assert.Empty(m_dlm.GetItemIdsByType("Folder").Concat(m_dlm.GetItemIdsByType("Dwg")));
        }

        // A drawing with one pump P-1 (flow 1), added to the manager and saved through it into its file.
        private Database SavedDrawing(string file, out int row)
        {
            Database dwg = new Database(true, true);
            ObjectId id = AddObjects(dwg, "A")[0];
            m_dlm.AddDrawing(dwg, file, true);
            row = m_dlm.CreateLinkSetProperties(id, "Pump", Strings("Tag", "Flow"), Strings("P-1", "1"));
            // EndSaveDwg runs before SaveAs; the next test shows the drawing then carries a blob
            // and a save timestamp that matches the cache's.
            m_dlm.EndSaveDwg(dwg, true);
            dwg.SaveAs(file, DwgVersion.AC1024);
            return dwg;
        }

        [Fact]
        public void DrawingSavedThroughManagerCarriesItsBlobAndTimestamp()
        {
            int row;
            Database dwg = SavedDrawing(Path.Combine(m_dir, "p1.dwg"), out row);
            int dwgId = m_dlm.GetDrawingId(dwg);
            Assert.True(DataLinksManager.DrawingHasBlob(dwg));
            Assert.Equal(DataLinksManager.GetDwgSaveTimestampGuidFromDrawing(dwg), m_dlm.GetDwgSaveTimestampGuidFromCache(dwgId));
            // The blob is a data cache of its own, holding the Pump row under the same row id with
            // Tag P-1.
            using (PnPDatabase blob = m_dlm.GetDrawingBlobDatabase(dwg))
                Assert.Equal("P-1", blob.Tables["Pump"].Rows.Find(row)["Tag"]);
            string dump = Path.Combine(m_dir, "dump.xml");
            // The dump is a file PnPDatabase.Open can read, holding one PnPDrawings row for the
            // one drawing id asked for.
            m_dlm.DumpDrawingBlobsToFile(new PnPRowIdArray(new[] { dwgId }), dump);
            using (PnPDatabase blobs = PnPDatabase.Open("dump", File.OpenRead(dump)))
                Assert.Equal(dwgId, blobs.Tables["PnPDrawings"].Select().Single().RowId);
        }

        // Away from the data cache: the drawing file edited with a manager on a copy of the data cache (the flow of the pump set) and saved.
        private static void EditOffline(string file, string offlineFile, int row, string flow)
        {
            using (DataLinksManager offline = DataLinksManager.GetManager(offlineFile))
            using (Database dwg = new Database(false, true))
            {
                // The database is created without default content so the saved file can be read
                // into it.
                dwg.ReadDwgFile(file, FileShare.Read, true, null);
                offline.AddDrawing(dwg, file, true);
                // The change goes into the offline copy by row id; the main cache still holds the
                // old flow.
                offline.SetProperties(row, Strings("Flow"), Strings(flow));
                // Recording the save puts the offline change into the drawing file, which is where
                // the main cache later picks it up.
                offline.EndSaveDwg(dwg, true);
                dwg.SaveAs(file, DwgVersion.AC1024);
                offline.Close();
            }
        }

        /// <summary>
        /// Reads one column of one row; values come back as strings, for example "10".
        /// </summary>
        private string Flow(int row)
        {
            return m_dlm.GetProperties(row, Strings("Flow"), true)[0];
        }

        [Fact]
        public void OfflineEditIsMergedBackByUpdateDrawings()
        {
            string file = Path.Combine(m_dir, "p1.dwg"), offlineFile = Path.Combine(m_dir, "offline.dcf");
            int row;
            int dwgId = m_dlm.GetDrawingId(SavedDrawing(file, out row));
            // Copied after SavedDrawing, so the offline cache already knows the drawing and its
            // Pump row.
            File.Copy(m_file, offlineFile);
            EditOffline(file, offlineFile, row, "10");
            PnPSyncConflicts conflicts = null;
            // UpdateDrawings returns the ids of the drawings it merged; conflicts goes in null.
            Assert.Equal(new[] { dwgId }, m_dlm.UpdateDrawings(Strings(file), ref conflicts));
            Assert.Equal("10", Flow(row));
            // Accepting the merged value lets the second round start from a committed flow of 10.
            m_dlm.AcceptChanges();

            // both edit the flow; the data cache's edit is the more recent and wins
            EditOffline(file, offlineFile, row, "20");
            // Offline sets 20 and the cache then sets 30; the cache's edit is the later one and
            // wins.
            m_dlm.SetProperties(row, Strings("Flow"), Strings("30"));
            m_dlm.AcceptChanges();
            MergeConflictsEventArgs reported = null;
            // Captures the arguments raised when conflict merging starts, so the Pump conflict can
            // be looked up in them.
            m_dlm.ConflictResolver.StartConflictMerging += (sender, e) => reported = e;
            conflicts = null;
            m_dlm.UpdateDrawings(Strings(file), ref conflicts);
            // Conflicts may cover other tables too, so the Pump one is picked out by its client
            // table name.
            PnPSyncConflict conflict = Enumerable.Range(0, conflicts.Count).Select(k => conflicts[k]).Single(c => c.ClientSyncId.TableName == "Pump");
            Assert.Equal(PnPSyncConflictType.ClientUpdateServerUpdate, conflict.ConflictType);
            Assert.True(conflict.Resolved);
            Assert.NotNull(reported.Conflicts.FindByClientId(conflict.ClientSyncId));
            Assert.Equal("30", Flow(row));
        }

        [Fact]
        public void DrawingNewToTheDataCacheBringsItsRowsWhenAdded()
        {
            string file = Path.Combine(m_dir, "p1.dwg"), otherFile = Path.Combine(m_dir, "other.dcf");
            // Copied before the drawing is saved, so the other cache has neither the drawing nor
            // its row.
            File.Copy(m_file, otherFile);
            int row;
            SavedDrawing(file, out row);
            using (DataLinksManager other = DataLinksManager.GetManager(otherFile))
            using (Database dwg = new Database(false, true))
            {
                dwg.ReadDwgFile(file, FileShare.Read, true, null);
                PnPSyncConflicts conflicts = null;
                // Adding the drawing fills conflicts and brings its Pump row in from the blob. The
                // row is found through the drawing rather than by the old row id.
                other.AddDrawing(dwg, file, true, true, ref conflicts);
                Assert.NotNull(conflicts);
                int pump = other.SelectAcPpRowIds(other.GetDrawingId(dwg), "Pump").Cast<int>().Single();
                Assert.Equal("P-1", other.GetProperties(pump, Strings("Tag"), true)[0]);
                other.Close();
            }
        }

        [Fact]
        public void DrawingSavedElsewhereIsMergedAtSaveOnceMultiDrawingMergeEnds()
        {
            string file = Path.Combine(m_dir, "p1.dwg"), offlineFile = Path.Combine(m_dir, "offline.dcf");
            int row;
            SavedDrawing(file, out row);
            File.Copy(m_file, offlineFile);
            EditOffline(file, offlineFile, row, "10");
            Database dwg = new Database(false, true);
            dwg.ReadDwgFile(file, FileShare.Read, true, null);
            m_dlm.AddDrawing(dwg, file, true);
            // After the offline save, the drawing's timestamp no longer matches the one the main
            // cache holds.
            Assert.NotEqual(DataLinksManager.GetDwgSaveTimestampGuidFromDrawing(dwg), m_dlm.GetDwgSaveTimestampGuidFromCache(m_dlm.GetDrawingId(dwg)));

            // Inside a multi-drawing merge the save does not merge yet (flow stays 1).
            // EndMultiDrawingMerge merges it (flow 10) and brings the timestamps back into
            // agreement.
            m_dlm.BeginMultiDrawingMerge();
            m_dlm.EndSaveDwg(dwg, true);
            Assert.Equal("1", Flow(row));
            m_dlm.EndMultiDrawingMerge();
            Assert.Equal("10", Flow(row));
            Assert.Equal(DataLinksManager.GetDwgSaveTimestampGuidFromDrawing(dwg), m_dlm.GetDwgSaveTimestampGuidFromCache(m_dlm.GetDrawingId(dwg)));
        }

        [Fact]
        public void LinksStandOnADrawingReadBackFromItsFile()
        {
            string file = Path.Combine(m_dir, "p2.dwg");
            int[] rows;
            // The drawing is disposed after saving, so the second half can only see the links
            // through the file.
            using (Database dwg = new Database(true, true))
            {
                ObjectId[] ids = AddObjects(dwg, "A", "B");
                m_dlm.AddDrawing(dwg, file, true);
                // rows[k] belongs to ids[k]: A gets P-1 and B gets P-2.
                rows = new[] { "P-1", "P-2" }.Select((tag, k) => m_dlm.CreateLinkSetProperties(ids[k], "Pump", Strings("Tag"), Strings(tag))).ToArray();
                m_dlm.EndSaveDwg(dwg, true);
                dwg.SaveAs(file, DwgVersion.AC1024);
            }
            // Reopen so the cache side also comes from the file.
            Reopen();
            using (Database dwg = new Database(false, true))
            {
                dwg.ReadDwgFile(file, FileShare.Read, true, null);
                m_dlm.AddDrawing(dwg, file, true);
                m_dlm.AuditDrawing(dwg);
                using (Transaction tr = dwg.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = (DBDictionary)tr.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // The reread dictionary entries A and B resolve to the same rows, in the same
                    // order.
                    Assert.Equal(rows, new[] { "A", "B" }.Select(k => m_dlm.FindAcPpRowId(nod.GetAt(k))).ToArray());
                }
            }
        }

        [Fact]
        public void AcceptChangesPersistsAndRejectChangesDrops()
        {
            Database dwg = new Database(true, true);
            ObjectId[] ids = AddObjects(dwg, "A", "B");
            m_dlm.AddDrawing(dwg, true);
            int dwgId = m_dlm.GetDrawingId(dwg);
            int kept = m_dlm.CreateLinkSetProperties(ids[0], "Pump", Strings("Tag"), Strings("P-1"));
            PpObjectId oid = m_dlm.MakeAcPpObjectId(ids[0]);
            // Only the changes up to this point are accepted for this drawing.
            m_dlm.AcceptChanges(dwgId);
            int dropped = m_dlm.CreateLink(ids[1], "Pump");
            // RejectChanges drops the later link, so its row reports no links.
            m_dlm.RejectChanges();
            Assert.False(m_dlm.HasLinks(dropped, false));

            Reopen();
            // After reopening, the accepted link and its Tag are there, and the rejected row does
            // not exist.
            Assert.Equal(new[] { oid }, m_dlm.FindAcPpObjectIds(kept, false).ToArray());
            Assert.Equal("P-1", m_dlm.GetProperties(kept, Strings("Tag"), true)[0]);
            Assert.Null(m_dlm.GetPnPDatabase().GetRow(dropped));
        }
    }
}
