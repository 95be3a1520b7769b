using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>
    /// 
    /// A collection of sync items.
    /// 
    /// </summary>
    public sealed class PnPSyncItems : ICollection<IPnPSyncItem>
    {
        private Dictionary<PnPSyncId, IPnPSyncItem> m_items;

        public PnPSyncItems()
        {
            m_items = new Dictionary<PnPSyncId, IPnPSyncItem>(PnPSyncIdComparer.Instance);
        }
        #region ICollection<IPnPSyncItem> Members

        public int Count
        {
            get
            {
                return m_items.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public void Add(IPnPSyncItem item)
        {
            m_items.Add(item.SyncId, item);
        }

        public void Clear()
        {
            m_items.Clear();
        }

        public bool Contains(IPnPSyncItem item)
        {
            return m_items.ContainsKey(item.SyncId);
        }

        public void CopyTo(IPnPSyncItem[] arr, int arrayIndex)
        {
            m_items.Values.CopyTo(arr, arrayIndex);
        }

        public bool Remove(IPnPSyncItem item)
        {
            return m_items.Remove(item.SyncId);
        }

        #endregion

        #region IEnumerable<IPnPSyncItem> Members

        public IEnumerator<IPnPSyncItem> GetEnumerator()
        {
            return m_items.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Finds an item with the given id
        /// </summary>
        /// <param name="id">Sync Id to search</param>
        /// <returns>null if not found otherwise item with matching sync id</returns>

        public IPnPSyncItem Find(PnPSyncId id)
        {
            IPnPSyncItem item = null;

            m_items.TryGetValue(id, out item);
            return item;

        }

        /// <summary>
        /// Finds an item with the sync id of the given item
        /// </summary>
        /// <param name="item">Item whose Sync Id to search</param>
        /// <returns>null if not found otherwise item with matching sync id</returns>
        public IPnPSyncItem Find(IPnPSyncItem item)
        {
            return Find(item.SyncId);
        }

    }
}
