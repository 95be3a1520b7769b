/*
 * Walks any indexed, counted collection by position, reading its Count and indexer directly
 * instead of copying the items. The position starts before the first item, MoveNext advances it,
 * and Current reads the item at that index.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPGenericEnumerator<T, Owner > : IEnumerator<T>
        where Owner : PnPAbstractCollection<T>
    {
        public Owner m_coll;
        public int m_pos;

        internal PnPGenericEnumerator(Owner coll)
        {
            this.m_coll = coll;
            this.m_pos = -1;
        }

        public virtual T Current
        {
            get
            {
                // Throws before the first MoveNext and after MoveNext has returned false.
                if (m_pos >= 0 && m_pos < m_coll.Count)
                {
                    return m_coll[m_pos];
                }
                throw new InvalidOperationException();
            }
        }

        public virtual bool MoveNext()
        {
            m_pos++;
            // Count is read on every call, so items added or removed during the walk change where
            // it stops.
            return m_pos < m_coll.Count;
        }

        public virtual void Reset()
        {
            m_pos = -1;
        }

        object IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }

        /// <summary>
        /// Does nothing here, and subclasses can override it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
