/*
 * Holds one change-list entry: the id of a row or relationship, the time it last changed, and
 * optionally the change operation. Values are fixed at construction and are compared by SyncId and
 * ChangeTime during the sync merge.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public class PnPSyncData
    {
        private PnPSyncId m_sid;
        private DateTime m_chgtime;
        private PnPChangeDataOp m_op;

        public PnPSyncData( PnPSyncId sid,  DateTime dt)
        {
            m_sid = sid;
            m_chgtime = dt;
            // The two-argument form leaves the operation as Unknown.
            m_op = PnPChangeDataOp.Unknown;
        }

        public PnPSyncData( PnPSyncId sid,  DateTime dt, PnPChangeDataOp op)
        {
            m_sid = sid;
            m_chgtime = dt;
            m_op = op;
        }

        public PnPSyncId SyncId
        {
            get
            {
                return m_sid;
            }
        }

        public string TableName
        {
            get
            {
                // Reads through to the id, so an entry built with a null id throws here.
                return m_sid.TableName;
            }
        }

        public DateTime ChangeTime
        {
            get
            {
                return m_chgtime;
            }
        }

        public PnPChangeDataOp Operation
        {
            get
            {
                return m_op;
            }
        }
    }
}
