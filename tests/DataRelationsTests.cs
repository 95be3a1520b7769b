using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ProcessPower.Tests
{
    // Deleted rows and relationships of the data cache (PnPDatabase) and their row relation records.
    public class DataRelationsTests : TempFolderTest
    {

        // Pump P-1 related to lines L-1 (rowid 2) and L-2 (rowid 3), saved; returns the file name.
        private string CreatePlant()
        {
            PnPDatabaseLink link = new PnPDatabaseLink();
            link.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            link.Name = Path.Combine(m_dir, "rel.dcf");
            link.Add("Data Source", link.Name);
            using (PnPDatabase db = PnPDatabase.Create(link))
            {
                foreach (string name in new[] { "Pump", "Line" })
                {
                    PnPTable tab = new PnPTable(name, db.Tables[PnPDatabase.PnPBase], false);
                    tab.Columns.Add(new PnPColumn("Tag", typeof(string), 32));
                    db.Tables.Add(tab);
                }
                PnPRelationshipType rtype = new PnPRelationshipType("PumpLine");
                rtype.RoleTypes.Add(new PnPRoleType("Pump", "Pump", RoleCardinality.One));
                rtype.RoleTypes.Add(new PnPRoleType("Line", "Line", RoleCardinality.Many));
                db.RelationshipTypes.Add(rtype);
                db.AcceptChanges();
                int pump = AddRow(db, "Pump", "P-1");
                foreach (string tag in new[] { "L-1", "L-2" })
                    rtype.Relationships.Add(rtype.CreateRelationship(new[] {
                        new KeyValuePair<string, int>("Pump", pump), new KeyValuePair<string, int>("Line", AddRow(db, "Line", tag)) }));
                db.AcceptChanges();
            }
            return link.Name;
        }

        private static int AddRow(PnPDatabase db, string table, string tag)
        {
            PnPRow row = db.Tables[table].NewRow();
            row["Tag"] = tag;
            db.Tables[table].Rows.Add(row);
            return row.RowId;
        }

        private static PnPRelationship LineRelationship(PnPDatabase db, int line)
        {
            return db.RelationshipTypes["PumpLine"].GetRelationships(new KeyValuePair<string, int>("Line", line))[0];
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeletedRowsAndRelationshipsComeBackOnRejectAndUndo(bool bLocalCache)
        {
            using (PnPDatabase db = PnPDatabase.Open(CreatePlant(), true, bLocalCache, bLocalCache))
            using (PnPDatabaseUndoRecorder recorder = new PnPDatabaseUndoRecorder(db))
            {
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
            using (PnPDatabase db = PnPDatabase.Open(CreatePlant()))
                db.WriteXml(rowids, stream);
            stream.Position = 0;
            using (PnPDatabase db = PnPDatabase.Open("dcfx", stream))
            {
                Assert.Equal("L-1", db.Tables["Line"].Select()[0]["Tag"]);
                Assert.Equal(new[] { 2 }, db.RelationshipTypes["PumpLine"].FindRelatedRows(new KeyValuePair<string, int>("Pump", 1), "Line"));
                Assert.Equal(3, db.GetNextCounterValue(PnPDatabase.PnPBase, PnPDatabase.PnPID));
            }
        }

        [Fact]
        public void DeletedTrackedRowLeavesTombstone()
        {
            using (PnPDatabase db = PnPDatabase.Open(CreatePlant()))
            {
                db.CreatingTombstones = true;
                db.AddTableTombstoneTracking("Line");
                PnPRow line = db.Tables["Line"].Rows.Find(2);
                Guid guid = line.RowGuid;
                line.Delete();
                db.AcceptChanges();
                Assert.True(db.TombstoneExists(guid));
                AddRow(db, "Line", "L-3");
                db.AcceptChanges();
                Assert.True(db.TombstoneExists(guid));
                Assert.False(db.TombstoneExists(Guid.NewGuid()));
            }
        }

        [Fact]
        public void DeletionsLeaveNoRowRelationRecords()
        {
            string fname = CreatePlant();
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
