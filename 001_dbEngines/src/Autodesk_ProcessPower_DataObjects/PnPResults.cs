/*
 * Defines a forward-only cursor over query rows. PnPRootQueryResults wraps an inner result set and
 * passes on only the rows that the owning query's filter accepts. The shared m_prepquery links
 * each cursor back to its prepared query and so to the PnPQuery that owns the filter. Disposing a
 * root cursor closes and disposes the inner cursor it wraps.
 */
using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
    public abstract class PnPQueryResults : IDisposable
    {
        /// <summary>
        /// Prepared query this cursor reads from; Query exposes its owning PnPQuery.
        /// </summary>
        internal PnPPreparedQuery m_prepquery;
        /// <summary>
        /// Row last returned by Next; null before the first Next and after the rows run out.
        /// </summary>
        protected PnPRow m_currentRow;

        public abstract bool Next();

        public abstract PnPRow CurrentRow { get; }

        public abstract void Close();

        internal PnPQueryResults(PnPPreparedQuery prepqry)
        {
            m_prepquery = prepqry;
            m_currentRow = null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion

        public virtual PnPQuery Query
        {
            get
            {
                return m_prepquery.Query;
            }
        }
    }

    public class PnPRootQueryResults : PnPQueryResults
    {
        /// <summary>
        /// Inner cursor whose rows are filtered; set to null once closed.
        /// </summary>
        protected PnPQueryResults m_results;

        internal PnPRootQueryResults(PnPPreparedQuery prepqry, PnPQueryResults results) : base(prepqry)
        {
            m_results = results;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pulls inner rows until the query filter accepts one. The current row is cleared first,
        /// so after a false return CurrentRow throws RowNotFound instead of showing a stale row.
        /// </summary>
        public override bool Next()
        {
            m_currentRow = null;

            while (m_results.Next())
            {
                if (Query.ExecuteFilter(m_results.CurrentRow))
                {
                    m_currentRow = m_results.CurrentRow;
                    return true;
                }
            }

            return false;
        }

        public override PnPRow CurrentRow
        {
            get
            {
                if (m_currentRow == null)
                    throw PnPException.Create(PnPCompletionStatus.RowNotFound);

                return m_currentRow;
            }
        }

        /// <summary>
        /// Closes and disposes the inner cursor once; the null check makes a second Close do
        /// nothing.
        /// </summary>
        public override void Close()
        {
            if (m_results != null)
            {
                m_results.Close();
                m_results.Dispose();
                m_results = null;
            }
        }
    }
}
