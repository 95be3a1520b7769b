using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// Generic versions of a collections enumerator. The Current property returns a type
    /// safe object of the requested type.
    /// </summary>
    public class PnPEnumerator<T, Owner> : IEnumerator<T> where Owner : PnPIndexedCollection<T>
    {
        public Owner m_coll;
        public int m_pos;

        internal PnPEnumerator(Owner coll)
        {
            m_coll = coll;
            m_pos = -1;
        }

        #region IEnumerator<T> Members

        public T Current
        {
            get
            {
                if ((m_pos < 0) || (m_pos >= m_coll.Count))
                    throw new System.InvalidOperationException();
                return m_coll[m_pos];
            }
        }

        #endregion

        #region IEnumerator Members

        public bool MoveNext()
        {
            m_pos++;
            if (m_pos >= m_coll.Count)
                return false;
            return true;
        }

        public void Reset()
        {
            m_pos = -1;
        }

        [System.Diagnostics.Contracts.ContractVerification(false), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage] // Contract validation is undertanding the implementation, not the contract.
        object IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }

        #endregion
        /// <summary>
        /// Releases the resources for the enumerator. No specific resources are held by the generic PnPEnumerator.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Generic versions of an IList enumerator. This is a generic implementation for all colleciton classes derived from IList. 
    /// The Current property returns a type safe object of the requested type.
    /// </summary>
    public class PnPIListEnumerator<T, Owner> : IEnumerator<T> where Owner : IList
    {
        public Owner m_coll;
        public int m_pos;

        internal PnPIListEnumerator(Owner coll)
        {
            m_coll = coll;
            m_pos = -1;
        }

        #region IEnumerator<T> Members

        public T Current
        {
            get
            {
                if ((m_pos < 0) || (m_pos >= m_coll.Count))
                    throw new System.InvalidOperationException();
                return (T)m_coll[m_pos];
            }
        }

        #endregion

        #region IEnumerator Members

        public bool MoveNext()
        {
            m_pos++;
            if (m_pos >= m_coll.Count)
                return false;
            return true;
        }

        public void Reset()
        {
            m_pos = -1;
        }
        [System.Diagnostics.Contracts.ContractVerification(false), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage] // Contract validation is undertanding the implementation, not the contract.
        object IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }

        #endregion

        /// <summary>
        /// Releases the resources for the enumerator. No specific resources are held by the generic PnPIListEnumerator.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
