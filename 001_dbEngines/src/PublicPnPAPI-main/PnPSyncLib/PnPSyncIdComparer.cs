using System;
using System.Collections.Generic;
using System.Collections;


namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// 
    /// A comparer for PnPSyncId
    /// 
    /// </summary>

    public sealed class PnPSyncIdComparer : IEqualityComparer<PnPSyncId>
    {
        /// <summary>
        /// member object to create singleton verision
        /// </summary>
        private static PnPSyncIdComparer s_instance = null;
        #region IEqualityComparer<PnPSyncId> Members

        /// <summary>
        /// 
        /// Getshashcode version based on guid 
        /// 
        /// </summary>
        /// <param name="obj">object whose hashcode we want</param>
        /// <returns>hashcode</returns>

        public int GetHashCode(PnPSyncId obj)
        {
            return obj.RawGuid.GetHashCode();

        }

        /// <summary>
        /// Equals("x","y") implementation based on the first id's
        /// equality
        /// </summary>
        /// <param name="x">first syncid</param>
        /// <param name="y">second syncid</param>
        /// <returns>true or false depending upon equality</returns>

        public bool Equals(PnPSyncId x, PnPSyncId y)
        {
            return x.Equals(y);
        }
        #endregion

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static PnPSyncIdComparer Instance
        {
            get
            {
                if (s_instance == null)
                    s_instance = new PnPSyncIdComparer();
                return s_instance;
            }
        }
    }
}
