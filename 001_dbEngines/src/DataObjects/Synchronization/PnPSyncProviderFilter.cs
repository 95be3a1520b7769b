namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// Selector providing the recieving part with "database context"
    /// This is a generic class that merely delegates all calls to the "actual provider"
    /// </summary>
    ///	<remarks>The following described who we must return IPnPSyncProvider objects, both for this and the SyncItemProvider : IPnPSyncProvider object. 
    /// This is because there may be different drivers available for each type of provider and object.</remarks>
    public class PnPSyncProviderFilter : PnPSyncProvider
    {
        private PnPRowIdArray m_rowids;
        private bool m_bClosed;
        private PnPSyncItemProviderFilter m_itemsprovider;

        public PnPSyncProviderFilter (PnPDatabase db, PnPRowIdArray rowids, IPnPSyncXlateProvider xlate, bool bClosed) : base (db, xlate) 
        {
            m_rowids = rowids;
            m_bClosed = bClosed;
            // The item provider receives this filter's row-id array and closed flag, so both
            // fields must be assigned before it is built here.
            m_itemsprovider = new PnPSyncItemProviderFilter (this, m_rowids, m_bClosed);
        }

        #region IPnPSyncProviderFilter Members
        /// <summary>See (IPnPSyncProviderFilter.BeginSession) for more information.</summary>
        public override void BeginSession ()
        {
            // Only delegates to the base session handling.
            base.BeginSession ();
        }

        /// <summary>See (IPnPSyncProviderFilter.EndSession) for more information.</summary>
        public override void EndSession (IPnPSyncProvider couple)
        {
            base.EndSession (couple);
        }

        /// <summary>See (IPnPSyncProviderFilter.ItemsProvider) for more information.</summary>
        public virtual PnPSyncItemProviderFilter ItemsProvider
        {
            get
            {
                return m_itemsprovider;
            }
            set
            {
                // A provider set here replaces the one built in the constructor; m_rowids and
                // m_bClosed keep their values and are not passed to it.
                m_itemsprovider = value;
            }
        }
        #endregion
    }
}
