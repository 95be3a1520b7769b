using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// The PnPPreparedQuery class is a prepared statement or a compiled
    /// version of a PnPQuery. This is a scratchpad for objects used
    /// by the system to generate results from the query. This
    /// class is abstract and different version for either a single
    /// table or a combination of them are derived from it.  It corresponds
    /// to the DBProvider/DataSource&SchemaAdapter objects in ADO.Net
    /// terms.  The PnPPreparedQuery will generally have a DB Prepared
    /// Statement object and a cache prepared/compiled statement object
    /// in it.
    /// </summary>
    ///
    internal abstract class PnPPreparedQuery: IDisposable
    {
        protected PnPQuery m_query;
        protected List<PnPQueryColumnDescriptor> m_columns;

        public abstract void SetRowIdFilter(PnPRowIdArray ids);
        public abstract PnPQueryResults Execute();
        public abstract PnPTable Table { get; }
        public abstract PnPColumn GetTableColumn(string name);
        protected abstract void InitializeColumnsDescriptor();
        internal abstract void AddSelectColumn(PnPTable tab, PnPColumn col);

        public PnPPreparedQuery(PnPQuery query)
        {
            m_query = query;
            m_columns = null;
        }

        /////
        /// <summary>
        /// Implementation of IDisposable interface.  This will close the
        /// component object and unlock and SQL resources for this
        /// statement.
        /// </summary>
        ///
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }

        //The query this is a prepared statement of
        public PnPQuery Query
        {
            get { return (m_query); }
        }

        public List<PnPQueryColumnDescriptor> DescribeResults()
        {
            return (m_columns);
        }

        public PnPColumn GetColumnDesc(int idx)
        {
            List<KeyValuePair<PnPTable, PnPColumn>> cols = m_query.DescribeResults();
            if (idx < cols.Count)
            {
                return (cols[idx].Value);
            }
            return (null);
        }
    }
}
