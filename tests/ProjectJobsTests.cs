/*
 * Runs project-manager jobs on a P&ID project built in the temp folder from the template shipped
 * under the application's install path. CreateProject loads the template, creates the plant with
 * the PnId part's data cache on a link, closes the template and returns the PnId part. m_plant is
 * the shared state: SaveAndReload saves a part, closes the plant and loads Project.xml again, so
 * most tests set something, reload and read it back. Dispose closes whatever plant is open.
 * Invalid project files, misc files and migration of an older project are covered as well.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.ProjectManager.Migration;
using Xunit;
using AcqProperty = Autodesk.ProcessPower.ProjectManager.Acquisition.PnPObjectProperty;

namespace ProcessPower.Tests
{
    // The project manager's jobs (009) on a P&ID project made from the shipped template in a temp folder.
    [Collection("PlantProject")] // the part-factory registry is static and not thread-safe
    public class ProjectJobsTests : TempFolderTest
    {
        /// <summary>
        /// Null until CreateProject or LoadProject fills it; Dispose checks for that.
        /// </summary>
        private PlantProject m_plant;

        public override void Dispose()
        {
            if (m_plant != null)
                m_plant.Close();
            base.Dispose();
        }

        private Project CreateProject()
        {
            // The template is found by combining the running application's path with the helper's
            // template path.
            PlantProject template = PlantProject.LoadProject(Path.Combine(new AcadApplication().Path, PnIdProjectTemplateHelper.PIP_Imperial));
            // Creates the plant named "Plant 1" in m_dir, with the PnId part's data cache on the
            // given link and content copied from the template.
            m_plant = PlantProject.CreateProject("Plant 1", "first plant", m_dir, new Dictionary<string, string>(),
                new Dictionary<string, PnPDatabaseLink> { { "PnId", Link("ProcessPower.dcf") } }, template);
            // The template is no longer needed once the plant exists.
            template.Close();
            return m_plant.ProjectParts["PnId"];
        }

        private Project SaveAndReload(Project prj)
        {
            // Save must report success; the plant is then closed so the load reads the file from
            // disk.
            Assert.True(prj.Save());
            m_plant.Close();
            m_plant = PlantProject.LoadProject(Path.Combine(m_dir, "Project.xml"));
            return m_plant.ProjectParts["PnId"];
        }

        /// <summary>
        /// Writes an empty drawing file and adds it to the project under the given folder path,
        /// with name as its title. It requires the drawing to be new, free of illegal xrefs and
        /// given a guid, and returns that guid.
        /// </summary>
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
        public void ProjectIsCreatedFromShippedTemplate()
        {
            Project prj = CreateProject();
            Assert.IsType<PnIdProject>(prj);
            Assert.True(File.Exists(Path.Combine(m_dir, "Project.xml")));
            Assert.Equal("Plant 1", prj.ProjectName);
            PnPDatabase db = prj.DataLinksManager.GetPnPDatabase();
            Assert.True(db.Tables.Contains("PnPProject") && db.Tables["Equipment"].AllColumns.Contains("Tag"));
        }

        [Fact]
        public void ProjectIsLoadedMadeCurrentChangedAndReloaded()
        {
            CreateProject();
            // Closing first means the load reads what was written to Project.xml.
            m_plant.Close();
            string file = Path.Combine(m_dir, "Project.xml");
            m_plant = PlantProject.LoadProject(file);
            Assert.Equal("Plant 1", m_plant.Name);
            // Two parts; the PnId and Misc parts are both used by these tests.
            Assert.Equal(2, m_plant.ProjectParts.Count);
            // With the plant current, PlantApplication.ProjectPart reaches its PnId part.
            PlantApplication.SetCurrentProject(m_plant, true);
            Assert.Same(m_plant, PlantApplication.CurrentProject);
            Assert.True(PlantApplication.ProjectPart("PnId").SetProjectPropertyValue("General", "Project_Number", "P-100"));
            m_plant.Save();
            PlantApplication.SetCurrentProject(null, true);   // closes it

            // The value set before saving is read back from a fresh load.
            m_plant = PlantProject.LoadProject(file);
            Assert.Equal("P-100", m_plant.ProjectParts["PnId"].GetProjectPropertyValue(new ProjectProperty("General", "Project_Number")));
            Assert.True(PlantProject.IsValidProjectFile(file));
        }

        [Fact]
        public void InvalidProjectFileIsRefused()
        {
            // A missing file makes LoadProject return null, while PnIdProject.Load throws
            // FileNotFoundException.
            Assert.Null(PlantProject.LoadProject(Path.Combine(m_dir, "missing.xml")));
            Assert.Throws<FileNotFoundException>(() => new PnIdProject().Load(Path.Combine(m_dir, "missing.xml")));

            string part = Path.Combine(m_dir, "Part.xml");
            // A part file with a name and version loads but is not a valid project file, and a
            // plant file pointing at it is invalid too.
            File.WriteAllText(part, "<Project><ProjectName>x</ProjectName><ProjectVersion>3</ProjectVersion></Project>");
            PnIdProject noFiles = new PnIdProject();
            Assert.True(noFiles.Load(part));
            Assert.False(noFiles.IsValidProjectFile());
            string plant = Path.Combine(m_dir, "Project.xml");
            File.WriteAllText(plant, "<Project><ProjectName>p</ProjectName><ProjectDescription /><ProjectVersion>3</ProjectVersion>"
                + "<ProjectParts><ProjectPart name=\"PnId\" fileName=\"" + part + "\" /></ProjectParts></Project>");
            Assert.False(PlantProject.IsValidProjectFile(plant));

            // An unknown version makes Load throw; Assert.Throws wants exactly System.Exception
            // here, not a subclass.
            File.WriteAllText(part, "<Project><ProjectName>x</ProjectName><ProjectVersion>9</ProjectVersion></Project>");
            Assert.Throws<System.Exception>(() => new PnIdProject().Load(part));
        }

        [Fact]
        public void DrawingIsAddedFoundMovedAndRemoved()
        {
            Project prj = CreateProject();
            // A slash path creates nested folders and returns the id GetFolder takes.
            string pumps2 = prj.CreateFolder("Area 2/Pumps");
            string guid = AddDrawing(prj, "PID-001", "Area 1/Pumps");
            string dwg = Path.Combine(m_dir, "PID-001.dwg");
            // GetDwgFile finds the drawing by its file path or by its guid.
            Assert.Equal(guid, prj.GetDwgFile(dwg).DrawingGuid);
            Assert.Equal("PID-001", prj.GetDwgFile(guid).Title);
            Assert.NotEqual(-1, prj.DataLinksManager.GetDrawingId(guid));
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(dwg, FileShare.Read, true, null);
                // The guid the project returned is the drawing file's own FingerprintGuid.
                Assert.Equal(guid, db.FingerprintGuid);
            }

            // CreateFolder on an existing path returns that folder, which already holds the
            // drawing.
            string area1 = prj.CreateFolder("Area 1/Pumps");
            string area2 = prj.CreateFolder("Area 2");
            Assert.Equal(guid, ((PnPProjectDrawing)prj.GetFolder(area1).Children[0]).DrawingGuid);
            Assert.Empty(prj.GetFolder(pumps2).Children);
            // Moves the drawing to index 0 of Area 2, leaving Area 1/Pumps empty.
            Assert.True(prj.MoveProjectItem(guid, area2, 0));
            Assert.Empty(prj.GetFolder(area1).Children);
            Assert.Equal(guid, ((PnPProjectDrawing)prj.GetFolder(area2).Children[0]).DrawingGuid);
            // Renaming keeps the folder id, so area2 still finds it under its new name.
            prj.RenameFolder(area2, "Area 3");
            PnPProjectFolder folder = prj.GetFolder(area2);
            Assert.Equal("Area 3", folder.Name);
            folder.AbsoluteFolderPath = Path.Combine(m_dir, "Area3");
            folder.UniversalFileName = @"\\server\plant\Area3";
            folder.TemplateFile = Path.Combine(m_dir, "Area3.dwt");
            // UpdateFolder stores the edited folder; the TemplateFile set here reads back as
            // TemplatePath.
            prj.UpdateFolder(area2, folder);
            Assert.Equal(@"\\server\plant\Area3", prj.GetFolder(area2).UniversalFileName);
            Assert.Equal(Path.Combine(m_dir, "Area3.dwt"), prj.GetFolder(area2).TemplatePath);

            // Removing the drawing takes it out of the project list and out of the data cache (id
            // -1).
            Assert.True(prj.RemovePnPDrawingFile(guid));
            Assert.Empty(prj.GetPnPDrawingFiles());
            Assert.Equal(-1, prj.DataLinksManager.GetDrawingId(guid));
            prj.RemoveFolder(area2);
            Assert.Null(prj.GetFolder(area2));
        }

        [Fact]
        public void DrawingWithIllegalXrefAfterMissingOneIsRefused()
        {
            Project prj = CreateProject();
            using (Database piping = new Database(true, true))
            {
                using (Transaction tr = piping.TransactionManager.StartTransaction())
                {
                    // Marks the drawing as a Piping file before it is saved as Piping-001.dwg, the
                    // file the second xref points at.
                    new PnPDrawingHintInfo(tr, piping).FileType = "Piping";
                    tr.Commit();
                }
                piping.SaveAs(Path.Combine(m_dir, "Piping-001.dwg"), DwgVersion.AC1024);
            }
            // the stand-in's drawing file: a missing xref, then a Piping drawing's, which a P&ID drawing may not hold
            string dwg = Path.Combine(m_dir, "PID-002.dwg");
            File.WriteAllText(dwg, "<Drawing fingerprintGuid=\"\" handseed=\"100\"><BlockTable>"
                + "<Block handle=\"50\" name=\"Gone\" pathName=\"Gone.dwg\" xref=\"true\" overlay=\"false\" />"
                + "<Block handle=\"51\" name=\"Piping\" pathName=\"Piping-001.dwg\" xref=\"true\" overlay=\"false\" />"
                + "</BlockTable></Drawing>");
            bool exists = false, illegalXrefs = false;
            // A refused drawing returns "" instead of a guid and sets illegalXrefs.
            Assert.Equal("", prj.AddPnPDrawingFile(dwg, "", "PID-002", 0, ref exists, ref illegalXrefs));
            Assert.True(illegalXrefs);
        }

        [Fact]
        public void ProjectAndDrawingPropertiesAndCategories()
        {
            Project prj = CreateProject();
            // Project categories and properties are created with a default value; the drawing-side
            // ones follow the same shape.
            Assert.True(prj.AddCategory(CategoryType.eProject, "Site", false));
            Assert.True(prj.AddProperty(CategoryType.eProject, "Site", "City", "Oslo", false));
            string guid = AddDrawing(prj, "PID-001", "");
            Assert.True(prj.AddCategory(CategoryType.eDrawing, "Stamp", false));
            Assert.True(prj.AddProperty(CategoryType.eDrawing, "Stamp", "Checker", "who checked", false));
            // The per-drawing value is kept apart from the property's default: after reload the
            // category reads "who checked" and the drawing reads its own value.
            Assert.True(prj.SetDrawingPropertyValue(guid, "Stamp", "Checker", "JD"));
            prj.SetDrawingCustomProperties(guid, new List<DrawingCustomProperty> { new DrawingCustomProperty { Name = "Sheet", Value = "2" } });
            // LastUsed 5 with Increment 2 gives a next value of 5 + 2 = 7.
            prj.SetDrawingAutogenProperties(guid, new List<AutogenProperty> { new AutogenProperty { Key = "Line", LastUsed = 5, Increment = 2 } });
            Assert.True(prj.SetProjectVariable("Units", "in"));

            prj = SaveAndReload(prj);
            // Set to "in" before the reload, then overwritten with "mm", which is what is read
            // back.
            Assert.True(prj.SetProjectVariable("Units", "mm"));
            Assert.Contains("Site", prj.GetCategoryNames(CategoryType.eProject));
            Assert.True(prj.DrawingCategoryExists("Stamp"));
            string value;
            Assert.True(prj.GetPropertyValue(CategoryType.eProject, "Site", "City", out value));
            Assert.Equal("Oslo", value);
            Assert.True(prj.GetPropertyValue(CategoryType.eDrawing, "Stamp", "Checker", out value));
            Assert.Equal("who checked", value);
            Assert.True(prj.GetDrawingPropertyValue(guid, "Stamp", "Checker", out value));
            Assert.Equal("JD", value);
            Assert.True(prj.GetProjectVariable("Units", out value));
            Assert.Equal("mm", value);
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
            // Items are a key and a description; an empty key throws ArgumentException.
            PnPPicklist pl = prj.Picklists.Add("Material", "Material");
            pl.Add("CS", "Carbon steel");
            pl.Add("SS", "Stainless steel");
            Assert.Throws<System.ArgumentException>(() => pl.Add("", "no value"));
            // The three-argument Add makes a symbol picklist, whose Name is the key used to look
            // it up.
            string symbolName = prj.Picklists.Add("Equipment", "Manufacturer", "Pump Style").Name;
            prj.Picklists[symbolName].Add("ACME", "Acme pump");

            prj = SaveAndReload(prj);
            // Two picklists survive the reload: Material and the symbol one.
            Assert.Equal(2, prj.Picklists.Count);
            pl = prj.Picklists["Material"];
            Assert.Equal(2, pl.Count);
            Assert.Equal("Stainless steel", pl["SS"].Description);
            // the symbol picklist's style rule runs on an edited row, with no one listening for the style
            PnPTable table = prj.DataLinksManager.GetPnPDatabase().Tables["Equipment"];
            PnPRow row = table.NewRow();
            table.Rows.Add(row);
            // There is no assertion here; the step passes as long as SetProperties with a value
            // outside the picklist does not throw.
            prj.DataLinksManager.SetProperties(row.RowId, Strings("Manufacturer"), Strings("Other"));
            // a symbol picklist with no rule of its name takes an item without an error
            prj.Rules.Remove(symbolName);
            prj.Picklists[symbolName].Add("Other", "Other pump");
            // ACME from before the reload plus Other make two items.
            Assert.Equal(2, prj.Picklists[symbolName].Count);
            prj.Picklists.Clear();
            Assert.Empty(prj.Picklists);
            // Clearing is persisted: the reloaded project has no picklists.
            Assert.Empty(SaveAndReload(prj).Picklists);
        }

        [Fact]
        public void TypicalIsAddedOnPicklistKeyAndRemoved()
        {
            Project prj = CreateProject();
            prj.Picklists.Add("Instrument_Types", "Instrument types").Add("PT", "Pressure transmitter");
            // The typical is keyed on the picklist item key PT; the detail drawing path is stored
            // without the file being created.
            Assert.True(prj.AddTypcialItem("PT", "Pressure typical", Path.Combine(m_dir, "PT.dwg")));
            Typical typical;
            Assert.True(prj.GetTypical("PT", out typical));
            Assert.Equal("Pressure typical", typical.Description);
            Assert.Equal(Path.Combine(m_dir, "PT.dwg"), typical.Detail.AbsoluteFileName);
            // After removal, GetTypical returns false for the key.
            Assert.True(prj.RemoveTypcialItem("PT"));
            Assert.False(prj.GetTypical("PT", out typical));
        }

        [Fact]
        public void RuleRunsOnRowThroughItsTrigger()
        {
            Project prj = CreateProject();
            // A class rule on EngineeringItems that assigns the literal "rotating" to Description.
            PnPClassRule rule = new PnPClassRule("EquipmentDescription", "EngineeringItems");
            rule.Operator = new PnPAssignment(new PnPTableColumn("Description"), new PnPLiteral("rotating"));
            prj.Rules.Add(rule);
            PnPTrigger trigger = new PnPTrigger();
            // An update trigger on EngineeringItems that runs the rule on the row itself.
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
            // The row is an Equipment row, so the assertion expects the trigger declared on
            // EngineeringItems to fire for it after the reload.
            Assert.Equal("rotating", row["Description"]);
        }

        [Fact]
        public void AcquisitionFillsPropertyFromRelatedRow()
        {
            Project prj = CreateProject();
            // The registry is created under the name the project gives for empty arguments, before
            // Audit.
            prj.CreateTagRegistry(prj.GetTagRegistryName(string.Empty, string.Empty));
            Assert.Equal(Project.CompressAuditError.eOk, prj.Audit()); // adds the acquisition column
            // Makes PipeLineGroup.Tag the source of EngineeringItems.Description.
            Assert.True(prj.SetAcquisitionSource(new AcqProperty("EngineeringItems", "Description"), new AcqProperty("PipeLineGroup", "Tag"), false, null));

            prj = SaveAndReload(prj);
            // After the reload, Equipment.Description also counts as an acquisition property.
            Assert.True(prj.IsAcquisitionProperty("Equipment", "Description"));
            // A source in the reverse direction is refused, and so is a property sourcing itself.
            Assert.False(prj.SetAcquisitionSource(new AcqProperty("PipeLineGroup", "Tag"), new AcqProperty("EngineeringItems", "Description"), false, null));
            Assert.False(prj.SetAcquisitionSource(new AcqProperty("PipeLineGroup", "Tag"), new AcqProperty("PipeLineGroup", "Tag"), false, null));
            Database dwg = new Database(true, true);
            ObjectId pumpId, lineId;
            using (Transaction tr = dwg.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForWrite);
                pumpId = nod.SetAt("pump", new Xrecord());
                lineId = nod.SetAt("line", new Xrecord());
            }
            DataLinksManager dlm = prj.DataLinksManager;
            dlm.AddDrawing(dwg, true);
            int pump = dlm.CreateLink(pumpId, "Equipment");
            // Relating the pump to a line tagged L-100 fills the pump's Description with L-100 and
            // marks it as Acquiring.
            dlm.Relate(pump, dlm.CreateLinkSetProperties(lineId, "PipeLineGroup", Strings("Tag"), Strings("L-100")));
            Assert.Equal("L-100", dlm.GetPnPDatabase().GetRow(pump)["Description"]);
            Assert.Equal(AcquisitionStatus.Acquiring, prj.GetAcquisitionStatus(pump, "Description"));
        }

        [Fact]
        public void ImportExportMapIsLoadedBack()
        {
            Project prj = CreateProject();
            PnPMap map = new PnPMap();
            map.Name = "Pumps";
            map.XmlFileName = "Pumps.xml";
            // After the reload the map is found by name, and its XmlFileName file exists in the
            // project's import/export settings directory.
            prj.ImportExportMaps.Add(map);

            prj = SaveAndReload(prj);
            Assert.Equal("Pumps.xml", prj.ImportExportMaps["Pumps"].XmlFileName);
            Assert.True(File.Exists(Path.Combine(prj.ImportExportSettingsDirectory, "Pumps.xml")));
        }

        [Fact]
        public void DataViewIsLoadedBack()
        {
            Project prj = CreateProject();
            ProjectDataView view = new ProjectDataView();
            view.Name = "Pumps";
            view.Scope = ProjectDataViewScope.Drawing;
            // Name and Scope both survive the reload.
            prj.Views.Add(view);

            prj = SaveAndReload(prj);
            Assert.Equal("Pumps", prj.Views[0].Name);
            Assert.Equal(ProjectDataViewScope.Drawing, prj.Views[0].Scope);
        }

        [Fact]
        public void OlderProjectIsMigratedToCurrentVersion()
        {
            // a version 2 project: the template's files without the project tables in its data cache
            string template = Path.GetDirectoryName(Path.Combine(new AcadApplication().Path, PnIdProjectTemplateHelper.PIP_Imperial));
            // XML files are copied with the version rewritten from 3 to 2, other files are copied
            // as they are, and .dcf files are skipped.
            foreach (string file in Directory.GetFiles(template))
                if (file.EndsWith(".xml"))
                    File.WriteAllText(Path.Combine(m_dir, Path.GetFileName(file)), File.ReadAllText(file).Replace("<ProjectVersion>3<", "<ProjectVersion>2<"));
                else if (!file.EndsWith(".dcf"))
                    File.Copy(file, Path.Combine(m_dir, Path.GetFileName(file)));
            // An empty data cache takes the skipped file's name; it is closed and disposed so the
            // project load can open it.
            DataLinksManager dlm = DataLinksManager.Create(Path.Combine(m_dir, "ProcessPower.dcf"), Link("ProcessPower.dcf"));
            dlm.Close();
            dlm.Dispose();

            m_plant = PlantProject.LoadProject(Path.Combine(m_dir, "Project.xml"));
            PnIdProject prj = (PnIdProject)m_plant.ProjectParts["PnId"];
            Assert.True(PnPProjectMigrationHelper.IsVersionRequireMigration(prj.Version));
            string err;
            // err is passed as the assertion message so a failed migration shows its reason.
            Assert.True(prj.MigrateToCurrentVersion(out err), err);
            Project again = SaveAndReload(prj);
            Assert.True(PnPProjectMigrationHelper.IsCurrentVersion(again.Version));
            PnPDatabase db = again.DataLinksManager.GetPnPDatabase();
            Assert.True(db.Tables.Contains("Equipment") && db.Tables.Contains("PnPProject"));
            // The name comes from the copied template's Project.xml, not from "Plant 1".
            Assert.Equal("PIP Imperial", again.ProjectName);
        }

        [Fact]
        public void MiscFileIsAddedFoundMovedAndRemoved()
        {
            CreateProject();
            MiscProject misc = (MiscProject)m_plant.ProjectParts["Misc"];
            string file = Path.Combine(m_dir, "datasheet.pdf");
            bool exists = false;
            // The file itself is never created; it is added with its path, the folder path
            // "Sheets" and a title.
            Assert.True(misc.AddPnPMiscFile(file, "Sheets", "Data sheet", ref exists));
            Assert.Equal("Data sheet", misc.FindMiscFile(misc.ProjectItems, file).Title);
            string vendor = misc.CreateFolder("Vendor");
            // Misc items are moved by file path. CreateFolder("Sheets") returns the existing
            // folder, which is then empty.
            Assert.True(misc.MoveProjectMiscItem(file, vendor, 0));
            Assert.Empty(misc.GetFolder(misc.CreateFolder("Sheets")).Children);

            // Only the Misc part is saved before the plant is closed and loaded again; the vendor
            // folder id still resolves after the load.
            Assert.True(misc.Save());
            m_plant.Close();
            m_plant = PlantProject.LoadProject(Path.Combine(m_dir, "Project.xml"));
            misc = (MiscProject)m_plant.ProjectParts["Misc"];
            Assert.Equal("Data sheet", ((PnpProjectMiscItem)misc.GetFolder(vendor).Children[0]).Title);
            // Once removed, the file is no longer found among the part's items.
            Assert.True(misc.RemovePnPMiscFile(file));
            Assert.Null(misc.FindMiscFile(misc.ProjectItems, file));
        }

        /// <summary>
        /// Same StringCollection helper as in DataLinksTests: names and values pair up by position.
        /// </summary>
        private static StringCollection Strings(params string[] values)
        {
            StringCollection sc = new StringCollection();
            sc.AddRange(values);
            return sc;
        }
    }
}
