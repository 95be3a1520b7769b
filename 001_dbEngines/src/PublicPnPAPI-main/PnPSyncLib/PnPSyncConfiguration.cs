/*
 * Groups two separate PnPSyncTables collections, tables and relationships, each exposed by a
 * getter only.
 */
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public sealed class PnPSyncConfigurationTable
    {
        private PnPSyncTables m_tables;
        private PnPSyncTables m_relationships;

        /// <summary>
        /// Creating both here keeps the getters from ever returning null; callers fill the
        /// collections in place.
        /// </summary>
        public PnPSyncConfigurationTable()
        {
            m_tables = new PnPSyncTables();
            m_relationships = new PnPSyncTables();
        }

        public PnPSyncTables Tables
        {
            get
            {
                return m_tables;
            }
        }
        public PnPSyncTables Relationships
        {
            get
            {
                return m_relationships;
            }
        }
    }


}
