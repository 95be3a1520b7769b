/*
 * Tests the PnPDatabase data cache. The areas covered are schema storage, column and attribute
 * changes, accepting and rejecting rows, filtered selects, relationships, joined and aggregated
 * queries, data views, undo and redo, local caches, attached copies, error codes, XML export,
 * counters and tombstones. CreatePlant builds the Pump and Line tables on PnPBase with the
 * PumpLine relationship type. AddRow fills a row from name/value pairs, and CreateRelatedPlant
 * saves one pump with two related lines for the tests that reopen it. Link, m_dir, m_cached and
 * CacheFiles come from the TempFolderTest base class.
 */
using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace ProcessPower.Tests
{
    // The data cache (PnPDatabase) on the SQLite engine of 010_C, on files in a temp folder.
    public class DataCacheTests : TempFolderTest
    {
        // Pump(Tag, Flow) and Line(Tag, PumpTag) on PnPBase, related by PumpLine(Pump 1 - Line many).
        private PnPDatabase CreatePlant(string name)
        {
            PnPDatabase db = PnPDatabase.Create(Link(name));
            // Pump derives from the PnPBase table; CreatedSchemaIsReadBackAfterReopen reads that
            // base name back after reopening.
            PnPTable pump = new PnPTable("Pump", db.Tables[PnPDatabase.PnPBase], false);
            pump.Columns.Add(new PnPColumn("Tag", typeof(string), 32));
            pump.Columns.Add(new PnPColumn("Flow", typeof(double), -1));
            db.Tables.Add(pump);
            PnPTable line = new PnPTable("Line", db.Tables[PnPDatabase.PnPBase], false);
            line.Columns.Add(new PnPColumn("Tag", typeof(string), 32));
            line.Columns.Add(new PnPColumn("PumpTag", typeof(string), 32));
            db.Tables.Add(line);
            PnPRelationshipType rtype = new PnPRelationshipType("PumpLine");
            // Each role names its table, and the role names are what relationships and
            // FindRelatedRows use as keys.
            rtype.RoleTypes.Add(new PnPRoleType("Pump", "Pump", RoleCardinality.One));
            rtype.RoleTypes.Add(new PnPRoleType("Line", "Line", RoleCardinality.Many));
            db.RelationshipTypes.Add(rtype);
            // The schema is committed before any row is added.
            db.AcceptChanges();
            return db;
        }

        private static PnPRow AddRow(PnPDatabase db, string table, params object[] namesAndValues)
        {
            PnPRow row = db.Tables[table].NewRow();
            // Names sit at even indexes and values at odd ones. An odd-length array throws
            // IndexOutOfRangeException when it reaches the last name.
            for (int i = 0; i < namesAndValues.Length; i += 2)
                row[(string)namesAndValues[i]] = namesAndValues[i + 1];
            // Callers read RowId straight after this, before AcceptChanges, so a row has its id
            // once it is added.
            db.Tables[table].Rows.Add(row);
            return row;
        }

        private static void Relate(PnPDatabase db, int pump, int line)
        {
            PnPRelationshipType rtype = db.RelationshipTypes["PumpLine"];
            // CreateRelationship builds the relationship from role name/row id pairs, and only
            // adding it to Relationships stores it.
            rtype.Relationships.Add(rtype.CreateRelationship(new[] {
                new KeyValuePair<string, int>("Pump", pump), new KeyValuePair<string, int>("Line", line) }));
        }

        // Pump P-1 (rowid 1) related to lines L-1 (rowid 2) and L-2 (rowid 3) of P-1, saved; returns the file name.
        private string CreateRelatedPlant()
        {
            using (PnPDatabase db = CreatePlant("rel.dcf"))
            {
                int pump = AddRow(db, "Pump", "Tag", "P-1").RowId;
                foreach (string tag in new[] { "L-1", "L-2" })
                    Relate(db, pump, AddRow(db, "Line", "Tag", tag, "PumpTag", "P-1").RowId);
                db.AcceptChanges();
                // The name is read while the database is still open, after its rows are committed.
                return db.Name;
            }
        }

        private static PnPRelationship LineRelationship(PnPDatabase db, int line)
        {
            // Takes the first PumpLine relationship in which the row plays the Line role. In these
            // tests each line has at most one.
            return db.RelationshipTypes["PumpLine"].GetRelationships(new KeyValuePair<string, int>("Line", line))[0];
        }

        private static string[] Tags(IEnumerable<PnPRow> rows)
        {
            return rows.Select(r => (string)r["Tag"]).ToArray();
        }

        [Fact]
        public void CreatedSchemaIsReadBackAfterReopen()
        {
            string fname;
            using (PnPDatabase db = CreatePlant("schema.dcf"))
            {
                fname = db.Name;
                db.CreateIndex(new PnPTableIndex("PumpTagIdx", "Pump", new StringCollection { "Tag" }));
                AddRow(db, "Pump", "Tag", "P-1");   // the table and its index are stored with its first row
                db.AcceptChanges();
            }
            using (PnPDatabase db = PnPDatabase.Open(fname))
            {
                PnPTable pump = db.Tables["Pump"];
                Assert.Equal(PnPDatabase.PnPBase, pump.BaseTableName);
                Assert.Equal(typeof(double), pump.Columns["Flow"].ColumnType);
                Assert.Equal(32, pump.Columns["Tag"].Length);
                // The index is checked both in the cache's own list and in the storage engine.
                Assert.Contains("PumpTagIdx", db.IndexNames("Pump").Cast<string>());
                Assert.True(db.DBEngine.IndexExists("PumpTagIdx", "Pump"));
                Assert.Equal(2, db.RelationshipTypes["PumpLine"].RoleTypes.Count);
            }
        }

        [Fact]
        public void StoredTablesTakeColumnChangesAndDrops()
        {
            string fname;
            using (PnPDatabase db = CreatePlant("alter.dcf"))
            {
                fname = db.Name;
                PnPTable big = new PnPTable("BigPump", db.Tables["Pump"], false);
                big.Columns.Add(new PnPColumn("Power", typeof(double), -1));
                db.Tables.Add(big);
                AddRow(db, "BigPump", "Tag", "P-1", "Power", 3.0);
                db.AcceptChanges();
                // Maker is added to the base table after BigPump already has a row, so that stored
                // row reads Maker as null after reopening.
                db.Tables["Pump"].Columns.Add(new PnPColumn("Maker", typeof(string), 10));
                // Flow is dropped from the base table while its derived table holds data.
                db.Tables["Pump"].Columns.Remove("Flow");
                db.AcceptChanges();
            }
            using (PnPDatabase db = PnPDatabase.Open(fname))
            {
                PnPRow row = db.Tables["BigPump"].Select().Single();
                Assert.Equal(3.0, row["Power"]);
                Assert.True(row.IsNull("Maker"));
                Assert.False(db.Tables["Pump"].Columns.Contains("Flow"));
                // Removing the table and accepting drops it from the engine as well.
                db.Tables.Remove(db.Tables["BigPump"]);
                db.AcceptChanges();
                Assert.False(db.DBEngine.TableExists("BigPump"));
            }
        }

        [Fact]
        public void ClearedAttributeOfDerivedTableGivesTheBaseValue()
        {
            using (PnPDatabase db = CreatePlant("attr.dcf"))
            {
                PnPTable pump = db.Tables["Pump"];
                // Example: the base table says "base" and Pump says "pump", so Pump gives "pump".
                // After Pump's value is set to empty, it gives "base". An attribute that neither
                // table has gives an empty string.
                db.Tables[PnPDatabase.PnPBase].SetTableAttribute("Group", "base", "String");
                pump.SetTableAttribute("Group", "pump", "String");
                Assert.Equal("pump", pump.GetTableAttributeValue("Group"));
                pump.SetTableAttribute("Group", "", "String");
                Assert.Equal("base", pump.GetTableAttributeValue("Group"));
                Assert.Equal(string.Empty, pump.GetTableAttributeValue("NoSuchAttribute"));
            }
        }

        [Fact]
        public void RowChangesPersistOnAcceptAndDropOnReject()
        {
            string fname;
            int kept, changed, deleted;
            using (PnPDatabase db = CreatePlant("rows.dcf"))
            {
                fname = db.Name;
                kept = AddRow(db, "Pump", "Tag", "P-1", "Flow", 1.5).RowId;
                changed = AddRow(db, "Pump", "Tag", "P-2", "Flow", 2.0).RowId;
                deleted = AddRow(db, "Pump", "Tag", "P-3", "Flow", 3.0).RowId;
                db.AcceptChanges();
                // Example: after this accept, P-2 has Flow 20 and P-3 is gone, both committed. The
                // later P-4 and Flow 99 are rejected, so P-1 keeps 1.5 and the file keeps P-1 and
                // P-2.
                db.Tables["Pump"].Rows.Find(changed)["Flow"] = 20.0;
                db.Tables["Pump"].Rows.Find(deleted).Delete();
                db.AcceptChanges();
                Assert.False(db.HasChanges());
                AddRow(db, "Pump", "Tag", "P-4");
                db.Tables["Pump"].Rows.Find(kept)["Flow"] = 99.0;
                Assert.True(db.HasChanges());
                db.RejectChanges();
                Assert.False(db.HasChanges());
                Assert.Equal(1.5, (double)db.Tables["Pump"].Rows.Find(kept)["Flow"]);
            }
            using (PnPDatabase db = PnPDatabase.Open(fname))
            {
                Assert.Equal(new[] { "P-1", "P-2" }, Tags(db.Tables["Pump"].Select()).OrderBy(t => t));
                Assert.Equal(20.0, (double)db.Tables["Pump"].Rows.Find(changed)["Flow"]);
                Assert.Null(db.Tables["Pump"].Rows.Find(deleted));
            }
        }

        [Fact]
        public void SelectFiltersWithParameterAndSorts()
        {
            string fname;
            Guid guid;
            using (PnPDatabase db = CreatePlant("select.dcf"))
            {
                fname = db.Name;
                AddRow(db, "Pump", "Tag", "P-b", "Flow", 5.0);
                guid = AddRow(db, "Pump", "Tag", "P-a", "Flow", 7.0).RowGuid;
                AddRow(db, "Pump", "Tag", "P-c", "Flow", 1.0);
                db.AcceptChanges();
            }
            using (PnPDatabase db = PnPDatabase.Open(fname))
            {
                // Example: P-a (7) and P-b (5) pass Flow > 4, P-c (1) does not, and the tag test
                // removes P-b.
                Assert.Equal(new[] { "P-a" }, Tags(db.Tables["Pump"].Select("Flow > 4 and Tag <> 'P-b'")));
                // A row is found by its PnPGuid column through a GUID literal.
                Assert.Equal(new[] { "P-a" }, Tags(db.Tables["Pump"].Select("PnPGuid = GUID'" + guid + "'")));

                // The named parameter :minflow needs its type and value set before Execute.
                // Example: Flow >= 2 keeps P-b (5) and P-a (7), and the descending Tag sort gives
                // P-b, P-a.
                PnPSelectFilter filter = db.Tables["Pump"].PrepareFilter("Flow >= :minflow",
                    new List<PnPSortItem> { new PnPSortItem("Tag", ListSortDirection.Descending) });
                filter.Parameters["minflow"].ParamType = typeof(double);
                filter.Parameters["minflow"].Value = 2.0;
                Assert.Equal(new[] { "P-b", "P-a" }, Tags(filter.Execute()));
            }
        }

        [Fact]
        public void RelatedRowsAreFoundThroughTheRelationshipType()
        {
            using (PnPDatabase db = PnPDatabase.Open(CreateRelatedPlant()))
            {
                PnPRelationshipType rtype = db.RelationshipTypes["PumpLine"];
                // The related row ids come back in no fixed order, so they are sorted before the
                // comparison.
                Assert.Equal(new[] { 2, 3 }, rtype.FindRelatedRows(new KeyValuePair<string, int>("Pump", 1), "Line").OrderBy(i => i));
                Assert.Equal(new[] { 1 }, rtype.FindRelatedRows(new KeyValuePair<string, int>("Line", 3), "Pump"));
                Assert.Equal(1, LineRelationship(db, 2)["Pump"]);

                // a second role of the same name is refused and leaves the first one's column
                Assert.Throws<PnPException>(() => rtype.RoleTypes.Add(new PnPRoleType("Pump", "Pump", RoleCardinality.One)));
                Assert.Equal(new[] { 1 }, rtype.FindRelatedRows(new KeyValuePair<string, int>("Line", 3), "Pump"));
            }
        }

        [Fact]
        public void QueryJoinsFiltersAndAggregatesOverRelationship()
        {
            using (PnPDatabase db = PnPDatabase.Open(CreateRelatedPlant()))
            {
                // P-2 and L-3 match only by tag. No PumpLine relationship links them.
                AddRow(db, "Pump", "Tag", "P-2");
                AddRow(db, "Line", "Tag", "L-3", "PumpTag", "P-2");
                db.AcceptChanges();

                PnPQuerySpecification join = new PnPEqualJoinQuerySpecification(JoinType.Inner,
                    new StringCollection { "Tag" }, new StringCollection { "PumpTag" },
                    new PnPTableQuerySpecification("Pump"), new PnPTableQuerySpecification("Line"));
                // Example: the join on Pump.Tag = Line.PumpTag pairs L-1 and L-2 with P-1 and L-3
                // with P-2. The filter drops L-1, and the descending sort gives L-3, L-2.
                Assert.Equal(new[] { "L-3", "L-2" }, QueryColumn(db, new PnPQueryDefinition(new StringCollection { "Line.Tag" }, join,
                    "Line.Tag <> 'L-1'", new List<PnPSortItem> { new PnPSortItem("Line.Tag", ListSortDirection.Descending) }), "Line.Tag"));

                PnPQuerySpecification rel = new PnPRelationshipQuerySpecification(new StringCollection { "PumpLine" }, "Pump", "Line",
                    new PnPTableQuerySpecification("Pump"), new PnPTableQuerySpecification("Line"));
                // The relationship query groups by Pump.Tag and counts Line.Tag per group.
                PnPQueryDefinition count = new PnPQueryDefinition(new StringCollection { "Pump.Tag", "Lines" }, rel,
                    new List<PnPDerivedProperty> { new PnPDerivedProperty("Lines", new PnPAggregateFunction(AggregateType.Count, "Line.Tag")) },
                    null, new StringCollection { "Pump.Tag" }, null);
                // a pump without lines is a row of its own (the relationship join keeps the left row)
                Assert.Equal(new object[] { "P-1", "P-2" }, QueryColumn(db, count, "Pump.Tag"));
                Assert.Equal(new object[] { 2, 1 }, QueryColumn(db, count, "Lines"));
            }
        }

        [Fact]
        public void UnionWithoutAllGivesEachValueOnce()
        {
            using (PnPDatabase db = CreatePlant("union.dcf"))
            {
                // Example: Pump holds P-1, P-2, P-2 and Line holds P-2, P-3, P-3. A union without
                // ALL returns each of P-1, P-2, P-3 once.
                foreach (string tag in new[] { "P-1", "P-2", "P-2" })
                    AddRow(db, "Pump", "Tag", tag);
                foreach (string tag in new[] { "P-2", "P-3", "P-3" })
                    AddRow(db, "Line", "Tag", tag, "PumpTag", tag);
                db.AcceptChanges();
                // Tag and PumpTag hold the same values in Line, so the union must give the same
                // result whichever Line column is paired with Pump.Tag.
                foreach (string linecol in new[] { "Tag", "PumpTag" })
                {
                    PnPQuerySpecification union = new PnPSetQuerySpecification(new PnPTableQuerySpecification("Pump"),
                        new PnPTableQuerySpecification("Line"), SetOpType.Union, false, new StringCollection { "Tag" }, new StringCollection { linecol });
                    Assert.Equal(new object[] { "P-1", "P-2", "P-3" }, QueryColumn(db, new PnPQueryDefinition(new StringCollection { "Tag" }, union), "Tag"));
                }
            }
        }

        public void FullAndUnionJoinsPairOnlyEqualKeys()
        {
            using (PnPDatabase db = CreatePlant("fulljoin.dcf"))
            {
                // This pump has no tag, so it matches no line.
                AddRow(db, "Pump", "Flow", 1.0);
                AddRow(db, "Pump", "Tag", "P-1");
                AddRow(db, "Pump", "Tag", "P-3");
                AddRow(db, "Line", "Tag", "L-1", "PumpTag", "P-1");
                AddRow(db, "Line", "Tag", "L-2", "PumpTag", "P-2");
                AddRow(db, "Line", "Tag", "L-3", "PumpTag", "P-3");
                db.AcceptChanges();

                // Example: the untagged pump gives "/", P-1 and P-3 pair with L-1 and L-3, and L-2
                // has no pump, giving "/L-2". A union join keeps only the unpaired rows. With the
                // pump filter only P-1 is left, and it pairs with L-1, so L-2 and L-3 remain.
                Assert.Equal(new[] { "/", "P-1/L-1", "/L-2", "P-3/L-3" }, JoinedTags(db, JoinType.FullJoin, null));
                Assert.Equal(new[] { "/", "/L-2" }, JoinedTags(db, JoinType.UnionJoin, null));
                Assert.Equal(new[] { "/L-2", "/L-3" }, JoinedTags(db, JoinType.UnionJoin, "Tag = 'P-1'"));
            }
        }

        private static string[] JoinedTags(PnPDatabase db, JoinType jointype, string pumpFilter)
        {
            PnPQuerySpecification join = new PnPEqualJoinQuerySpecification(jointype,
                new StringCollection { "Tag" }, new StringCollection { "PumpTag" },
                new PnPTableQuerySpecification("Pump", pumpFilter), new PnPTableQuerySpecification("Line"));
            PnPQueryDefinition qdef = new PnPQueryDefinition(new StringCollection { "Pump.Tag", "Line.Tag" }, join);
            object[] pumps = QueryColumn(db, qdef, "Pump.Tag");
            object[] lines = QueryColumn(db, qdef, "Line.Tag");
            // The two columns come from two runs of the same query, so pairing them by index
            // relies on both runs returning rows in the same order.
            return pumps.Select((p, i) => p + "/" + lines[i]).ToArray();
        }

        private static object[] QueryColumn(PnPDatabase db, PnPQueryDefinition qdef, string column)
        {
            List<object> values = new List<object>();
            // Both the query and its results are disposed once every row has been read.
            using (PnPQuery query = new PnPQuery(db, qdef))
            using (PnPQueryResults results = query.Execute())
            {
                while (results.Next())
                    values.Add(results.CurrentRow[column]);
            }
            return values.ToArray();
        }

        [Fact]
        public void DataViewFiltersAndSorts()
        {
            using (PnPDatabase db = CreatePlant("view.dcf"))
            {
                AddRow(db, "Pump", "Tag", "P-1", "Flow", 1.0);
                AddRow(db, "Pump", "Tag", "P-2", "Flow", 2.0);
                AddRow(db, "Pump", "Tag", "P-3", "Flow", 3.0);
                db.AcceptChanges();
                using (PnPDataView view = new PnPDataView(db.Tables["Pump"], "Flow > 1"))
                {
                    // The sort takes the Flow property descriptor from the view's ITypedList. Flow
                    // > 1 keeps P-2 and P-3, and the descending sort gives P-3, P-2.
                    view.ApplySort(((ITypedList)view).GetItemProperties(null)["Flow"], ListSortDirection.Descending);
                    Assert.Equal(new object[] { "P-3", "P-2" }, view.Cast<PnPRowView>().Select(r => r["Tag"]));

                    // a new row taken out of the view before it is committed is disposed without error
                    PnPRowView added = (PnPRowView)view.AddNew();
                    view.Remove(added);
                    added.Dispose();
                    // The view still holds only the two filtered rows.
                    Assert.Equal(2, view.Count);
                }
            }
        }

        [Fact]
        public void UndoAndRedoRevertRowOperations()
        {
            using (PnPDatabase db = CreatePlant("undo.dcf"))
            using (PnPDatabaseUndoRecorder recorder = new PnPDatabaseUndoRecorder(db))
            {
                recorder.WriteStartMark("add");
                int rowid = AddRow(db, "Pump", "Tag", "P-1").RowId;
                recorder.WriteStartMark("edit");
                db.Tables["Pump"].Rows.Find(rowid)["Tag"] = "P-9";
                // Mark names are listed newest first.
                Assert.Equal(new[] { "edit", "add" }, recorder.MarkNames.Cast<string>());

                // Example: the first Undo goes back to the "edit" mark and restores P-1. The
                // second undoes the add, so the row is gone. Redo adds it again with tag P-1.
                recorder.Undo();
                Assert.Equal("P-1", db.Tables["Pump"].Rows.Find(rowid)["Tag"]);
                recorder.Undo();
                Assert.Null(db.Tables["Pump"].Rows.Find(rowid));
                recorder.Redo();
                Assert.Equal("P-1", db.Tables["Pump"].Rows.Find(rowid)["Tag"]);
            }
        }

        [Fact]
        public void PersistentCacheServesAndStoresRows()
        {
            string fname;
            using (PnPDatabase db = CreatePlant("cache.dcf"))
            {
                fname = db.Name;
                AddRow(db, "Pump", "Tag", "P-1");
                db.AcceptChanges();
            }
            Guid dbid;
            using (PnPDatabase db = PnPDatabase.Open(fname, true, true, true))
            {
                dbid = db.DbId;
                // The database id is recorded with the base class.
                m_cached.Add(dbid);
                Assert.Equal(new[] { "P-1" }, Tags(db.Tables["Pump"].Select()));
                AddRow(db, "Pump", "Tag", "P-2");
                AddRow(db, "Line", "Tag", "L-3", "PumpTag", "P-2");
                db.AcceptChanges();
            }
            // Closing the database leaves one cache file for its id.
            Assert.Single(CacheFiles(dbid));
            using (PnPDatabase db = PnPDatabase.Open(fname, true, true, false))
                Assert.Equal(new[] { "P-1", "P-2" }, Tags(db.Tables["Pump"].Select()).OrderBy(t => t));
            // Opened with all three flags false, the file shows both pumps, including P-2, which
            // was added through the cache.
            using (PnPDatabase db = PnPDatabase.Open(fname, false, false, false))
                Assert.Equal(2, db.Tables["Pump"].Select().Length);
        }

        [Fact]
        public void AttachedCopyIsQueriedAndCompressed()
        {
            using (PnPDatabase db = CreatePlant("main.dcf"))
            {
                AddRow(db, "Pump", "Tag", "P-1");
                db.AcceptChanges();
                // The copy starts with db's rows, since the query over it finds P-1 as well as its
                // own P-2.
                using (PnPDatabase copy = PnPDatabase.CreateCopy(Link("copy.dcf"), db))
                {
                    AddRow(copy, "Pump", "Tag", "P-2");
                    copy.AcceptChanges();
                    copy.Compress();
                    // Once attached under "other", the copy's tables are reached by qualified
                    // name, while db's own Pump still holds one row.
                    db.AttachDatabase("other", copy);
                    PnPQueryDefinition qdef = new PnPQueryDefinition(new StringCollection { "Tag" },
                        new PnPTableQuerySpecification(new PnPQualifiedName("other", "Pump"), null));
                    Assert.Equal(new object[] { "P-1", "P-2" }, QueryColumn(db, qdef, "Tag").OrderBy(t => t));
                    Assert.Single(db.Tables["Pump"].Select());
                }
            }
        }

        [Fact]
        public void MissingRowsAndFilesAreReported()
        {
            using (PnPDatabase db = CreatePlant("errors.dcf"))
            {
                int line = AddRow(db, "Line", "Tag", "L-1").RowId;
                db.AcceptChanges();
                // Example: no row has id 424242, so the Pump role fails with RowNotFound. A Line
                // row in the Pump role gives WrongRowForRole. A role on a table the cache does not
                // have gives WrongTableInRole when the type is added.
                PnPException ex = Assert.Throws<PnPException>(() => db.RelationshipTypes["PumpLine"].CreateRelationship(new[] {
                    new KeyValuePair<string, int>("Pump", 424242), new KeyValuePair<string, int>("Line", line) }));
                Assert.Equal(PnPCompletionStatus.RowNotFound, ex.ErrorCode);
                ex = Assert.Throws<PnPException>(() => db.RelationshipTypes["PumpLine"].CreateRelationship(new[] {
                    new KeyValuePair<string, int>("Pump", line), new KeyValuePair<string, int>("Line", line) }));
                Assert.Equal(PnPCompletionStatus.WrongRowForRole, ex.ErrorCode);
                PnPRelationshipType rtype = new PnPRelationshipType("PumpValve");
                rtype.RoleTypes.Add(new PnPRoleType("Pump", "Pump", RoleCardinality.One));
                rtype.RoleTypes.Add(new PnPRoleType("Valve", "Valve", RoleCardinality.Many));
                ex = Assert.Throws<PnPException>(() => db.RelationshipTypes.Add(rtype));
                Assert.Equal(PnPCompletionStatus.WrongTableInRole, ex.ErrorCode);
            }
            // Opening a missing file throws and leaves no file behind.
            Assert.Throws<PnPException>(() => PnPDatabase.Open(Link("missing.dcf"), false, false, false));
            Assert.False(File.Exists(Path.Combine(m_dir, "missing.dcf")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeletedRowsAndRelationshipsComeBackOnRejectAndUndo(bool bLocalCache)
        {
            // The same deletes, rejects and undos are checked with the last two open flags both
            // off and both on.
            using (PnPDatabase db = PnPDatabase.Open(CreateRelatedPlant(), true, bLocalCache, bLocalCache))
            using (PnPDatabaseUndoRecorder recorder = new PnPDatabaseUndoRecorder(db))
            {
                m_cached.Add(db.DbId);
                db.Tables["Line"].Rows.Find(2).Delete();
                Assert.False(db.RowExists(2));
                Assert.Single(db.SelectRowRelationships(1));
                db.RejectChanges();
                Assert.Equal("L-1", db.Tables["Line"].Rows.Find(2)["Tag"]);
                Assert.Equal(2, db.SelectRowRelationships(1).Length);

                recorder.WriteStartMark("delete");
                LineRelationship(db, 3).Delete();
                Assert.Single(db.SelectRowRelationships(1));
                recorder.Undo();
                Assert.Equal(1, LineRelationship(db, 3)["Pump"]);
                Assert.Equal("Line", db.GetRowTableName(3));
            }
        }

        [Fact]
        public void WrittenXmlOpensWithRowsAndRelationships()
        {
            MemoryStream stream = new MemoryStream();
            PnPRowIdArray rowids = new PnPRowIdArray();
            rowids.AddLast(1);
            rowids.AddLast(2);
            using (PnPDatabase db = PnPDatabase.Open(CreateRelatedPlant()))
                db.WriteXml(rowids, stream);
            stream.Position = 0;
            using (PnPDatabase db = PnPDatabase.Open("dcfx", stream))
            {
                Assert.Equal("L-1", db.Tables["Line"].Select()[0]["Tag"]);
                Assert.Equal(new[] { 2 }, db.RelationshipTypes["PumpLine"].FindRelatedRows(new KeyValuePair<string, int>("Pump", 1), "Line"));
                // With rows 1 and 2 loaded, the counter gives 3.
                Assert.Equal(3, db.GetNextCounterValue(PnPDatabase.PnPBase, PnPDatabase.PnPID));
            }
        }

        [Fact]
        public void ReseededCounterNumbersTheNextRowFromTheSeed()
        {
            using (PnPDatabase db = CreatePlant("seed.dcf"))
            {
                Assert.Equal(1, AddRow(db, "Pump", "Tag", "P-1").RowId);
                db.AcceptChanges();
                // Example: after seeding with 500, the next row gets id 501.
                db.SeedCounter(PnPDatabase.PnPBase, PnPDatabase.PnPID, 500);
                Assert.Equal(501, AddRow(db, "Pump", "Tag", "P-2").RowId);
            }
        }

        [Fact]
        public void DeletedTrackedRowLeavesTombstone()
        {
            using (PnPDatabase db = PnPDatabase.Open(CreateRelatedPlant()))
            {
                // A tombstone needs both this flag and tracking of the table.
                db.CreatingTombstones = true;
                db.AddTableTombstoneTracking("Line");
                PnPRow line = db.Tables["Line"].Rows.Find(2);
                Guid guid = line.RowGuid;
                line.Delete();
                db.AcceptChanges();
                Assert.True(db.TombstoneExists(guid));
                // A later change to the table leaves the tombstone in place. An unknown guid has
                // none.
                AddRow(db, "Line", "Tag", "L-3");
                db.AcceptChanges();
                Assert.True(db.TombstoneExists(guid));
                Assert.False(db.TombstoneExists(Guid.NewGuid()));
            }
        }

        [Fact]
        public void DeletionsLeaveNoRowRelationRecords()
        {
            string fname = CreateRelatedPlant();
            using (PnPDatabase db = PnPDatabase.Open(fname))
            {
                LineRelationship(db, 3).Delete();
                db.Tables["Line"].Rows.Find(2).Delete();
                db.AcceptChanges();
            }
            using (PnPDatabase db = PnPDatabase.Open(fname))
            {
                Assert.Empty(db.SelectRowRelationships(1));
                using (System.Data.IDataReader reader = db.DBEngine.GetReader(PnPInformationSchema.ROWRELATIONS, null, null, null, null, false, null))
                    Assert.False(reader.Read());
                Assert.Single(db.Tables["Line"].Select());
            }
        }
    }
}
