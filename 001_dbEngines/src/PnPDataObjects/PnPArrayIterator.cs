/*
 * Steps through CacheSynchRow entries sorted by CacheSynchRowComparer, exposing the current row's
 * id, revision and class name after each successful Next.
 */
using System.Collections;

namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPArrayIterator : PnPSynchIterator
    {
        private ArrayList m_array = null;
        private CacheSynchRow m_syncrow = null;
        private int m_pos = 0;
        public PnPArrayIterator(ArrayList reader)
        {
            m_array = reader;
            // Sorts the caller's list in place, since only the reference is kept; a null list
            // makes Next return false.
            m_array?.Sort(new CacheSynchRowComparer());
            m_pos = 0;
            m_syncrow = null;
        }

        public override bool Next()
        {
            if (m_array == null)
                return false;
            if (m_pos<m_array.Count)
            {
                m_syncrow = (CacheSynchRow) m_array[m_pos];
                m_pos++;
                return true;
            }
            return false;
        }
    
        public override void Close()
        {
            m_array = null;
            m_syncrow = null;
        }

        /// <summary>
        /// Throws NullReferenceException before the first successful Next or after Close, because
        /// m_syncrow is then null.
        /// </summary>
        public override long RowId => m_syncrow.rowid;
        public override short Revision => m_syncrow.revision;
        public override string ClassName => m_syncrow.classname;
    }
}
