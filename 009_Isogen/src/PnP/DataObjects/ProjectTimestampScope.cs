using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// ProjectTimestampScope - help class for a local scope, that temporarily sets
    /// the 'SuppressTimestampChecks' property of a project to true. Restores at
    /// the end of the scope.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public class ProjectTimestampScope : IDisposable
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectTimestampScope"/> class.
        /// </summary>
        /// <param name="plantProject">The plant project.</param>
        public ProjectTimestampScope(PlantProject plantProject)
        {
            if (plantProject == null)
                return;

            // Set flag
            foreach (Project project in plantProject.ProjectParts)
                SuppressTimestampChecks(project);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectTimestampScope"/> class.
        /// </summary>
        /// <param name="project">The project.</param>
        public ProjectTimestampScope(Project project)
        {
            if (project == null)
                return;

            // Set flag
            SuppressTimestampChecks(project);
        }

        #endregion

        #region Project specific stuff

        /// <summary>
        /// Suppresses the timestamp checks for a specified project.
        /// </summary>
        /// <param name="project">The project.</param>
        private void SuppressTimestampChecks(Project project)
        {
            // Save existing setting
            bool previousValue = project.SuppressTimestampChecks;
            m_timestampFlags.Add(new KeyValuePair<Project, bool>(project, previousValue));
            project.SuppressTimestampChecks = true;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Restore previous settings
            foreach (KeyValuePair<Project, bool> kvp in m_timestampFlags)
            {
                if (kvp.Key != null)
                    kvp.Key.SuppressTimestampChecks = kvp.Value;
            }
        }

        #endregion

        #region Member Variables

        private List<KeyValuePair<Project, bool>> m_timestampFlags = new List<KeyValuePair<Project, bool>>();

        #endregion
    }
}
