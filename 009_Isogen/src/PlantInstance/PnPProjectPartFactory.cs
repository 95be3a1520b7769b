/*
 * Defines a factory contract for making project objects, either blank or built from names,
 * directories and a cache database link.
 */
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PlantInstance
{
    public interface PnPProjectPartFactory
    {
        Autodesk.ProcessPower.ProjectManager.Project CreateInstance();

        /// <summary>
        /// PnIdPartFactory casts tmpProj to PnIdProject, so pass a matching instance.
        /// </summary>
        Autodesk.ProcessPower.ProjectManager.Project CreateProject(
            string sProjName,		      // name of project
            string sProjDesc,		      // description of project
            string sProjDir,		      // root directory
            string sDrawingDir,		      // legacy	drawing directory
            PnPDatabaseLink sCacheDatabase,
            Autodesk.ProcessPower.ProjectManager.Project tmpProj);
    }
}
