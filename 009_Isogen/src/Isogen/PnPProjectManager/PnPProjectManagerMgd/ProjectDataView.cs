using System;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// A data view (spreadsheet) of the project, kept in the project file under ProjectDataViews.
    /// </summary>
    [Serializable]
    public class ProjectDataView : ICloneable
    {
        private string m_name;
        private ProjectDataViewScope m_scope;

        public ProjectDataView()
        {
        }

        public string Name { get { return m_name; } set { m_name = value; } }
        public ProjectDataViewScope Scope { get { return m_scope; } set { m_scope = value; } }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
