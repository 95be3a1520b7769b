using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Provides a way to retrieve a particular project part
    /// </summary>
    public class ProjectPartCollection : IEnumerable<Project>
    {
        Dictionary<string, Project> m_projParts = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectPartCollection()
        {
            m_projParts = new Dictionary<string, Project>();
        }

        /// <summary>
        /// Gets the count of the project parts
        /// </summary>
        public int Count
        {
            get
            {
                return m_projParts.Count;
            }
        }

        /// <summary>
        /// Gets whether the project part collection is read-only
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a project part to the collection under the specified type
        /// </summary>
        /// <param name="strName">Type of the project part</param>
        /// <param name="item">Project part</param>
        public void Add(string strName, Project item)
        {
            if (String.IsNullOrEmpty(strName) || item == null)
                return;
            m_projParts.Add(strName, item);
        }

        /// <summary>
        /// Removes all the project parts
        /// </summary>
        public void Clear()
        {
            m_projParts.Clear();
        }

        /// <summary>
        /// Gets a value indicating whether the project part collection has a project part of the specified type
        /// </summary>
        /// <param name="strName">Type of the project part</param>
        /// <returns>Returns true if there is a project part of the given type</returns>
        public bool Contains(string strName)
        {
            if (String.IsNullOrEmpty(strName))
                return false;
            return m_projParts.ContainsKey(strName);
        }

        /// <summary>
        /// Removes the project part of the specified type
        /// </summary>
        /// <param name="strName">Type of the project part</param>
        /// <returns>Returns true if the specified project part is removed</returns>
        public bool Remove(string strName)
        {
            if (String.IsNullOrEmpty(strName))
                return false;
            return m_projParts.Remove(strName);
        }

        /// <summary>
        /// Gets an enumerator to iterate through the individual project parts
        /// </summary>
        /// <returns>Returns an enumerator</returns>
        public IEnumerator<Project> GetEnumerator()
        {
            return m_projParts.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_projParts.Values.GetEnumerator();
        }

        /// <summary>
        /// Retrieves a particular project part based on its type
        /// </summary>
        /// <param name="strName">Type of the project part</param>
        /// <returns>Project object associated with the given type</returns>
        public Project this[string strName]
        {
            get
            {
                if (String.IsNullOrEmpty(strName))
                    return null;
                if (!this.Contains(strName))
                    return null;
                return m_projParts[strName];
            }
        }

        /// <summary>
        /// Reverse lookup, return the project part name from the project.
        /// </summary>
        /// <param name="prj">project</param>
        /// <returns>project part name</returns>
        public string ProjectPartName(Project prj)
        {
            string strName = String.Empty;
            if (prj == null)
                return strName;
            foreach (string sName in m_projParts.Keys)
            {
                if (this[sName] == prj)
                {
                    return sName;
                }
            }
            return strName;
        }
    }
    
}
