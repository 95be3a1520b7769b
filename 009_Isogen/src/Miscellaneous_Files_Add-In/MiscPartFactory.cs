/*
 * Supplies miscellaneous-file projects: CreateInstance returns an empty MiscProject, and
 * CreateProject hands the work to MiscProject.CreateProject.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class MiscPartFactory : PnPProjectPartFactory 
    {
        public Project CreateProject(string sProjName, string sProjDesc, 
            string sProjDir, string sDrawingDir, 
            PnPDatabaseLink sCacheDatabase, Project tmpProj)
        {
            // The template must be a MiscProject, or this cast throws InvalidCastException.
            return MiscProject.CreateProject(sProjName, sProjDesc, 
                sProjDir, sDrawingDir, (MiscProject)tmpProj);
        }

        public Project CreateInstance()
        {
            return new MiscProject();
        }
    }
}
