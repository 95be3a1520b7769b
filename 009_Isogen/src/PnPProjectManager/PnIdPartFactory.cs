/*
 * Implements the project factory with PnIdProject as the concrete type: CreateInstance returns a
 * new blank PnIdProject, and CreateProject forwards all its arguments to the static
 * PnIdProject.CreateProject.
 */
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class PnIdPartFactory : PnPProjectPartFactory
    {
        public Autodesk.ProcessPower.ProjectManager.Project CreateProject(
			string sProjName,		      // name of project
			string sProjDesc,		      // description of project
			string sProjDir,		      // root directory
			string sDrawingDir,		      // legacy	drawing directory
            PnPDatabaseLink sCacheDatabase,
			Autodesk.ProcessPower.ProjectManager.Project tmpProj)
        {
            // The cast throws InvalidCastException if tmpProj is not a PnIdProject, while a null
            // tmpProj passes through unchanged.
            return PnIdProject.CreateProject(sProjName, sProjDesc, sProjDir, sDrawingDir, sCacheDatabase, (PnIdProject)tmpProj);
        }

        public Autodesk.ProcessPower.ProjectManager.Project CreateInstance()
        {
            return new PnIdProject();
        }
    }
}
