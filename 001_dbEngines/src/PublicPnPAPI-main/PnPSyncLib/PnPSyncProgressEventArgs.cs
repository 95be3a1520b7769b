namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// Event for progress made during synchronization 
    /// </summary>
    public sealed class PnPSyncProgressEventArgs 
    {
        private int m_percentCompleted;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="percentCompleted">percent done during synchronization</param>
        public PnPSyncProgressEventArgs(int percentCompleted)
        {
            m_percentCompleted = percentCompleted;
        }


        /// <summary>
        /// Percent Completed
        /// </summary>
        public int PercentCompleted
        {
            get
            {
                return m_percentCompleted;
            }
        }
    }
}
