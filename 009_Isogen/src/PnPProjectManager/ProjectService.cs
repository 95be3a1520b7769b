/*
 * Gives concrete project services a shared base holding a non-null project and abstract start and
 * stop hooks. It also exposes the project's data links manager and that manager's cache database.
 * Both lookups swallow any exception and return null instead, and the cache lookup goes through
 * the manager getter.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using System;
using System.Management;

namespace Autodesk.ProcessPower.ProjectManager
{
    internal abstract class ProjectService : IService
    {
        protected readonly Project project;

        public abstract bool Initialize();

        public abstract bool Terminate();

        public Project Project
        {
            get { return project; }
        }

        public DataLinksManager DataLinksManager
        {
            get
            {
                try
                {
                    return project.DataLinksManager;
                }
                catch
                {
                    return null;
                }
            }
        }

        public PnPDatabase CacheDatabase
        {
            get
            {
                PnPDatabase cacheDb = null;
                try
                {
                    // Casting to object makes this a plain reference check, so any operator
                    // overload on the manager type is not used.
                    cacheDb = ((object)DataLinksManager != null) ? DataLinksManager.GetPnPDatabase() : null;
                }
                catch
                { }
                return cacheDb;
            }
        }

        protected internal ProjectService(Project project)
        {
            if (project == null)
            {
                // Rejecting null here means project is never null inside this class, since the
                // readonly field is set only in this constructor.
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NoDatabase);
            }

            this.project = project;
        }
    }
}
