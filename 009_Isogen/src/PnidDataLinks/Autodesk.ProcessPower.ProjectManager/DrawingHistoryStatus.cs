namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Represent one document status
    /// </summary>
    public class DrawingHistoryStatus
    {
        private string m_name;

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        private string m_displayName;
        /// <summary>
        /// It is used for the GUI application to display the status name
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(m_displayName))
                {
                    return m_displayName;
                }
                return m_name;
            }
            set { m_displayName = value; }
        }


      
        /// <summary>
        /// Constructor taking the status name
        /// </summary>
        /// <param name="name"></param>
        public DrawingHistoryStatus(string name)
        {
            m_name = name;
            m_displayName = null;
        }
        public DrawingHistoryStatus(string name, string displayName)
        {
            m_name = name; 
            m_displayName = displayName;
        }
    }
}
