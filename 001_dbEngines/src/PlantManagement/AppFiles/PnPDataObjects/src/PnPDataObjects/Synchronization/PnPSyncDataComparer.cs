/*
 * Orders PnPSyncData objects by ascending SyncId through the non-generic IComparer interface.
 */
using System;
using System.Collections;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    class PnPSyncDataComparer : IComparer
    {
        #region IComparer Members..
        public virtual int Compare(Object x, Object y)
        {
            // Any argument that isn't a PnPSyncData throws at the cast, and null throws when
            // SyncId is read.
            PnPSyncData a = (PnPSyncData)x;
            PnPSyncData b = (PnPSyncData)y;
            return a.SyncId.CompareTo(b.SyncId);
        }
        #endregion IComparer Members..
    }
}
