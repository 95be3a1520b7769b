/*
 * Exposes a PnPRow as a sync item, reading its identity, timestamp and table name from the row's
 * base-table columns on every access.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public sealed class PnPSyncTableItem : IPnPSyncItem
    {
        private PnPSyncTableItem()
        { }

        public PnPSyncTableItem(PnPRow row)
        {
            m_row = row;
        }

        public PnPSyncId SyncId
        {
            get
            {
                // A new id is built on each read from the class-name column, the row GUID and the
                // row id.
                return new PnPSyncDbId(TableName, PnPSyncObjectType.Table, m_row.RowGuid, m_row.RowId);
            }
        }

        public object this[string strColumn]
        {
            get { return m_row[strColumn]; }
        }

        public DateTime Timestamp
        {
            // The column holds a tick count, so a stored 0 gives DateTime.MinValue.
            get { return new DateTime(Convert.ToInt64(m_row[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP])); }
        }

        public string TableName
        {
            // The table name comes from the class-name column.
            get { return (string)m_row[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME]; }
        }

        public PnPRow Row { get { return m_row; } }

        private PnPRow m_row;
    }
}
