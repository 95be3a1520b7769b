/*
 * Walks a plant project through its life in one run. The project is built from a template into the
 * given folder, closed, reopened from its file and made the application's current project. That
 * current project is the shared state the ProjectPart lookups read. The PnId part's SQLite data
 * cache receives one Equipment row, which is committed and then queried back by tag. The Misc part
 * gets one file entry, which is saved and then looked up by its path, and the current project is
 * cleared before exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates a plant project from the shipped template in the folder named on the
    /// command line, opens it, adds a row to its data cache, selects it with a filter and prints it;
    /// then lists the project's parts and files a misc file in a folder of the Misc part.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe PROJECT_FOLDER");
                // Exit code 2 marks wrong usage; a run that gets through ends with 0.
                return 2;
            }
            string dir = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(dir);

            string template = Path.Combine(new AcadApplication().Path, PnIdProjectTemplateHelper.PIP_Imperial);
            PlantProject tmpProj = PlantProject.LoadProject(template);
            PnPDatabaseLink link = new PnPDatabaseLink();
            link.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            link.Add("Data Source", Path.Combine(dir, "ProcessPower.dcf"));
            // The dictionary key PnId names the part that owns this data link, and the same name
            // fetches that part again after the reload.
            PlantProject created = PlantProject.CreateProject("Example", "example plant project", dir,
                new Dictionary<string, string>(), new Dictionary<string, PnPDatabaseLink> { { "PnId", link } }, tmpProj);
            // Both projects are closed before the reload; after this, created is used only for its
            // FileName.
            tmpProj.Close();
            created.Close();
            Console.WriteLine("created " + created.FileName);

            PlantProject prj = PlantProject.LoadProject(created.FileName);
            PlantApplication.SetCurrentProject(prj, true);
            Project part = PlantApplication.ProjectPart("PnId");
            PnPDatabase db = part.DataLinksManager.GetPnPDatabase();
            Console.WriteLine("data cache " + part.DataCacheFile);

            PnPTable equipment = db.Tables["Equipment"];
            PnPRow row = equipment.NewRow();
            row["Tag"] = "P-101";
            row["Description"] = "Feed pump";
            row["Manufacturer"] = "ACME";
            equipment.Rows.Add(row);
            // Commits the added row to the part's data cache before the row is queried.
            part.DataLinksManager.AcceptChanges();

            // ToSQLLiteral turns the tag value into an SQL literal for the filter expression.
            foreach (PnPRow found in equipment.Select("Tag = " + PnPDatabase.ToSQLLiteral("P-101")))
            {
                Console.WriteLine("{0} {1}: {2} {3} {4}", found.Table.Name, found.RowId, found["Tag"], found["Description"], found["Manufacturer"]);
            }

            foreach (Project projectPart in prj.ProjectParts)
                Console.WriteLine("part {0}: {1}", prj.ProjectPartName(projectPart), projectPart.GetType().Name);
            // The cast throws if the part named Misc is of another type.
            MiscProject misc = (MiscProject)PlantApplication.ProjectPart("Misc");
            string sheet = Path.Combine(dir, "datasheet.pdf");
            bool exists = false;
            misc.AddPnPMiscFile(sheet, "Vendor/Pumps", "Pump data sheet", ref exists);
            misc.Save();
            PnpProjectMiscItem item = misc.FindMiscFile(misc.ProjectItems, sheet);
            Console.WriteLine("misc file {0}: {1}", item.Title, item.RelativeFileName);

            PlantApplication.SetCurrentProject(null, true);
            return 0;
        }
    }
}
