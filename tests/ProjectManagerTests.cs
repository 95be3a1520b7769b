using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Xunit;

namespace ProcessPower.Tests
{
    [Collection("PlantProject")]
    public class ProjectManagerTests : TempFolderTest
    {

        private PlantProject CreateProject()
        {
            string acadDir = new AcadApplication().Path;
            PlantProject template = PlantProject.LoadProject(Path.Combine(acadDir, PnIdProjectTemplateHelper.PIP_Imperial));
            Assert.NotNull(template);
            PnPDatabaseLink link = new PnPDatabaseLink();
            link.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            link.Add("Data Source", Path.Combine(m_dir, "ProcessPower.dcf"));
            PlantProject prj = PlantProject.CreateProject("Plant 1", "first plant", m_dir, new Dictionary<string, string>(),
                new Dictionary<string, PnPDatabaseLink> { { "PnId", link } }, template);
            template.Close();
            return prj;
        }

        [Fact]
        public void CreateProjectFromShippedTemplate()
        {
            PlantProject prj = CreateProject();
            Project part = prj.ProjectParts["PnId"];
            Assert.IsType<PnIdProject>(part);
            Assert.True(File.Exists(Path.Combine(m_dir, "Project.xml")));
            Assert.True(File.Exists(Path.Combine(m_dir, "ProcessPower.dcf")));
            Assert.Equal("Plant 1", part.ProjectName);
            PnPDatabase db = part.DataLinksManager.GetPnPDatabase();
            Assert.True(db.Tables.Contains("Equipment"));
            Assert.True(db.Tables["Equipment"].AllColumns.Contains("Tag"));
            Assert.True(db.Tables.Contains("PnPProject"));
            prj.Close();
        }

        [Fact]
        public void LoadChangeSaveAndReloadProject()
        {
            CreateProject().Close();
            string file = Path.Combine(m_dir, "Project.xml");

            PlantProject prj = PlantProject.LoadProject(file);
            Assert.Equal("Plant 1", prj.Name);
            Assert.Equal(1, prj.ProjectParts.Count);
            PlantApplication.SetCurrentProject(prj, true);
            Assert.Same(prj, PlantApplication.CurrentProject);
            Project part = PlantApplication.ProjectPart("PnId");
            Assert.True(part.SetProjectPropertyValue("General", "Project_Number", "P-100"));
            prj.Save();
            PlantApplication.SetCurrentProject(null, true);

            PlantProject again = PlantProject.LoadProject(file);
            Assert.Equal("P-100", again.ProjectParts["PnId"].GetProjectPropertyValue(new ProjectProperty("General", "Project_Number")));
            Assert.True(PlantProject.IsValidProjectFile(file));
            again.Close();
        }

        [Fact]
        public void InvalidProjectFileIsRefused()
        {
            Assert.Null(PlantProject.LoadProject(Path.Combine(m_dir, "missing.xml")));
            Assert.Throws<FileNotFoundException>(() => new PnIdProject().Load(Path.Combine(m_dir, "missing.xml")));

            string part = Path.Combine(m_dir, "Part.xml");
            File.WriteAllText(part, "<Project><ProjectName>x</ProjectName><ProjectVersion>3</ProjectVersion></Project>");
            PnIdProject noFiles = new PnIdProject();
            Assert.True(noFiles.Load(part));
            Assert.False(noFiles.IsValidProjectFile());
            string plant = Path.Combine(m_dir, "Project.xml");
            File.WriteAllText(plant, "<Project><ProjectName>p</ProjectName><ProjectDescription /><ProjectVersion>3</ProjectVersion>"
                + "<ProjectParts><ProjectPart name=\"PnId\" fileName=\"" + part + "\" /></ProjectParts></Project>");
            Assert.False(PlantProject.IsValidProjectFile(plant));

            File.WriteAllText(part, "<Project><ProjectName>x</ProjectName><ProjectVersion>9</ProjectVersion></Project>");
            Assert.Throws<Exception>(() => new PnIdProject().Load(part));
        }
    }
}
