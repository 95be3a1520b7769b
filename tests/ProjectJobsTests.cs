using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.ProjectManager.Acquisition;
using Autodesk.ProcessPower.ProjectManager.Migration;
using Xunit;

namespace ProcessPower.Tests
{
    // The project manager's jobs (009) on a P&ID project made from the shipped template in a temp folder.
    public class ProjectJobsTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "ProjectJobsTests_" + Guid.NewGuid().ToString("N"));
        private PlantProject m_plant;

        public ProjectJobsTests() { Directory.CreateDirectory(m_dir); }

        public void Dispose()
        {
            if (m_plant != null)
                m_plant.Close();
            try { Directory.Delete(m_dir, true); } catch { }
        }

        private Project CreateProject()
        {
            PlantProject template = PlantProject.LoadProject(Path.Combine(new AcadApplication().Path, PnIdProjectTemplateHelper.PIP_Imperial));
            PnPDatabaseLink link = new PnPDatabaseLink();
            link.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            link.Add("Data Source", Path.Combine(m_dir, "ProcessPower.dcf"));
            m_plant = PlantProject.CreateProject("Plant 1", "first plant", m_dir, new Dictionary<string, string>(),
                new Dictionary<string, PnPDatabaseLink> { { "PnId", link } }, template);
            template.Close();
            return m_plant.ProjectParts["PnId"];
        }

        private Project SaveAndReload(Project prj)
        {
            Assert.True(prj.Save());
            m_plant.Close();
            m_plant = PlantProject.LoadProject(Path.Combine(m_dir, "Project.xml"));
            return m_plant.ProjectParts["PnId"];
        }

        private string AddDrawing(Project prj, string name, string folder)
        {
            string dwg = Path.Combine(m_dir, name + ".dwg");
            using (Database db = new Database(true, true))
                db.SaveAs(dwg, DwgVersion.AC1024);
            bool exists = false, illegalXrefs = false;
            string guid = prj.AddPnPDrawingFile(dwg, folder, name, 0, ref exists, ref illegalXrefs);
            Assert.False(exists || illegalXrefs || string.IsNullOrEmpty(guid));
            return guid;
        }

        [Fact]
        public void DrawingIsAddedFoundMovedAndRemoved()
        {
            Project prj = CreateProject();
            string guid = AddDrawing(prj, "PID-001", "Area 1");
            string dwg = Path.Combine(m_dir, "PID-001.dwg");
            Assert.Equal(guid, prj.GetDwgFile(dwg).DrawingGuid);
            Assert.Equal("PID-001", prj.GetDwgFile(guid).Title);
            Assert.NotEqual(-1, prj.DataLinksManager.GetDrawingId(guid));
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(dwg, FileShare.Read, true, null);
                Assert.Equal(guid, db.FingerprintGuid);
            }

            string area1 = prj.CreateFolder("Area 1");
            string area2 = prj.CreateFolder("Area 2");
            Assert.Equal(guid, ((PnPProjectDrawing)prj.GetFolder(area1).Children[0]).DrawingGuid);
            Assert.True(prj.MoveProjectItem(guid, area2, 0));
            Assert.Empty(prj.GetFolder(area1).Children);
            Assert.Equal(guid, ((PnPProjectDrawing)prj.GetFolder(area2).Children[0]).DrawingGuid);
            prj.RenameFolder(area2, "Area 3");
            Assert.Equal("Area 3", prj.GetFolder(area2).Name);

            Assert.True(prj.RemovePnPDrawingFile(guid));
            Assert.Empty(prj.GetPnPDrawingFiles());
            Assert.Equal(-1, prj.DataLinksManager.GetDrawingId(guid));
            prj.RemoveFolder(area2);
            Assert.Null(prj.GetFolder(area2));
        }

        [Fact]
        public void ProjectAndDrawingPropertiesAndCategories()
        {
            Project prj = CreateProject();
            Assert.True(prj.AddProjectCategory(new ProjectCategory("Site", "Site")));
            Assert.True(prj.AddProjectProperty(new ProjectProperty("Site", "City", "City", "where it stands")));
            Assert.True(prj.SetProjectPropertyValue("Site", "City", "Oslo"));
            string guid = AddDrawing(prj, "PID-001", "");
            Assert.True(prj.AddDrawingCategory(new DrawingCategory("Stamp", "Stamp")));
            Assert.True(prj.AddDrawingProperty(new DrawingProperty("Stamp", "Checker")));
            Assert.True(prj.SetDrawingPropertyValue(guid, "Stamp", "Checker", "JD"));
            prj.SetDrawingCustomProperties(guid, new List<DrawingCustomProperty> { new DrawingCustomProperty { Name = "Sheet", Value = "2" } });
            prj.SetDrawingAutogenProperties(guid, new List<AutogenProperty> { new AutogenProperty { Key = "Line", LastUsed = 5, Increment = 2 } });

            prj = SaveAndReload(prj);
            Assert.True(prj.ProjectCategoryExists("Site"));
            Assert.Equal("where it stands", prj.GetProjectPropertyMetadata("Site", "City").Description);
            Assert.Equal("Oslo", prj.GetProjectPropertyValue(new ProjectProperty("Site", "City")));
            Assert.True(prj.DrawingCategoryExists("Stamp"));
            string value;
            Assert.True(prj.GetDrawingPropertyValue(guid, "Stamp", "Checker", out value));
            Assert.Equal("JD", value);
            Assert.Equal("2", prj.GetDrawingCustomProperties(guid)[0].Value);
            Assert.Equal(5, prj.GetDrawingAutogenProperties(guid)[0].LastUsed);
            int next;
            Assert.True(prj.GetDrawingAutogenNextValue(guid, "Line", out next));
            Assert.Equal(7, next);
        }

        [Fact]
        public void PicklistIsReadBackAfterSaveAndLoad()
        {
            Project prj = CreateProject();
            PnPPicklist pl = prj.Picklists.Add("Material", "Material");
            pl.Add("CS", "Carbon steel");
            pl.Add("SS", "Stainless steel");
            prj.Picklists.Add("Spare", "Spare");
            prj.Picklists.Add("Other", "Other");

            prj = SaveAndReload(prj);
            pl = prj.Picklists["Material"];
            Assert.Equal(2, pl.Count);
            Assert.Equal("Stainless steel", pl["SS"].Description);
            prj.Picklists.Clear();
            Assert.Equal(0, prj.Picklists.Count);
        }

        [Fact]
        public void RuleRunsOnRowThroughItsTrigger()
        {
            Project prj = CreateProject();
            PnPClassRule rule = new PnPClassRule("EquipmentDescription", "EngineeringItems");
            rule.Operator = new PnPAssignment(new PnPTableColumn("Description"), new PnPLiteral("rotating"));
            prj.Rules.Add(rule);
            PnPTrigger trigger = new PnPTrigger();
            trigger.Name = "EngineeringItems_SelfTrigger";
            trigger.TableName = "EngineeringItems";
            trigger.RuleName = rule.Name;
            trigger.Target = PnPTargetObject.Self;
            trigger.Action = PnPTriggerAction.Update;
            prj.Triggers.Add(trigger);

            prj = SaveAndReload(prj);
            Assert.IsType<PnPClassRule>(prj.Rules["EquipmentDescription"]);
            PnPTable table = prj.DataLinksManager.GetPnPDatabase().Tables["Equipment"];
            PnPRow row = table.NewRow();
            table.Rows.Add(row);
            prj.DataLinksManager.SetProperties(row.RowId, Strings("Tag"), Strings("P-1"));
            Assert.Equal("rotating", row["Description"]);
        }

        [Fact]
        public void AcquisitionFillsPropertyFromRelatedRow()
        {
            Project prj = CreateProject();
            Assert.Equal(CompressAuditError.eOk, prj.Audit());
            Assert.True(prj.SetAcquisitionSource(new Autodesk.ProcessPower.ProjectManager.Acquisition.PnPObjectProperty("EngineeringItems", "Description"),
                new Autodesk.ProcessPower.ProjectManager.Acquisition.PnPObjectProperty("PipeLineGroup", "Tag"), false, null));
            Assert.True(prj.IsAcquisitionProperty("Equipment", "Description"));

            DataLinksManager dlm = prj.DataLinksManager;
            PnPDatabase db = dlm.GetPnPDatabase();
            PnPRow line = db.Tables["PipeLineGroup"].NewRow();
            line["Tag"] = "L-100";
            db.Tables["PipeLineGroup"].Rows.Add(line);
            PnPRow pump = db.Tables["Equipment"].NewRow();
            db.Tables["Equipment"].Rows.Add(pump);
            dlm.Relate(pump.RowId, line.RowId);
            Assert.True(prj.RefreshAcquisitionValue(pump.RowId, "Description"));
            Assert.Equal("L-100", pump["Description"]);
            Assert.Equal(AcquisitionStatus.Acquiring, prj.GetAcquisitionStatus(pump.RowId, "Description"));
        }

        [Fact]
        public void ImportExportMapIsLoadedBack()
        {
            Project prj = CreateProject();
            Directory.CreateDirectory(prj.ImportExportSettingsDirectory);
            PnPMap map = new PnPMap();
            map.Name = "Pumps";
            map.XmlFileName = "Pumps.xml";
            prj.ImportExportMaps.Add(map);

            prj = SaveAndReload(prj);
            Assert.Equal("Pumps.xml", prj.ImportExportMaps["Pumps"].XmlFileName);
        }

        [Fact]
        public void DataViewIsLoadedBack()
        {
            Project prj = CreateProject();
            ProjectDataView view = new ProjectDataView();
            view.Name = "Pumps";
            view.Scope = ProjectDataViewScope.Drawing;
            prj.Views.Add(view);

            prj = SaveAndReload(prj);
            Assert.Equal("Pumps", prj.Views[0].Name);
            Assert.Equal(ProjectDataViewScope.Drawing, prj.Views[0].Scope);
        }

        [Fact]
        public void OlderProjectIsMigratedToCurrentVersion()
        {
            Project prj = CreateProject();
            prj.SetVersion("2");
            prj = SaveAndReload(prj);
            Assert.True(PnPProjectMigrationHelper.IsVersionRequireMigration(prj.Version));
            string err;
            Assert.True(((PnIdProject)prj).MigrateToCurrentVersion(out err));
            Assert.True(PnPProjectMigrationHelper.IsCurrentVersion(prj.Version));
            Assert.False(PnPProjectMigrationHelper.IsSupportedVersion("9"));
        }

        private static StringCollection Strings(params string[] values)
        {
            StringCollection sc = new StringCollection();
            sc.AddRange(values);
            return sc;
        }
    }
}
