using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// The PnPPreparedQuery class is a prepared statement or a compiled
    /// version of a PnPQuery. This is a scratchpad for objects used
    /// by the system to generate results from the query.  This class is
    /// the prepared query object for joins. It will contain individual 
    /// prepared queries for the left query and the right query.  Each of
    /// those individual object could contain projection/selects that read
    /// from the database or from the cache.
    /// </summary>
    internal abstract class PnPPreparedJoinQuery: PnPPreparedQuery
    {
        protected PnPPreparedQuery m_leftQuery;
        protected PnPPreparedQuery m_rightQuery;

        public PnPPreparedJoinQuery(PnPQuery query,
                                PnPPreparedQuery leftQuery,
                                PnPPreparedQuery rightQuery)
            : base(query)
        {
            m_leftQuery = leftQuery;
            m_rightQuery = rightQuery;
            InitializeColumnsDescriptor();
        }

        /// <summary>
        /// Implementation of disposable object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_leftQuery != null)
                {
                    m_leftQuery.Dispose();
                    m_rightQuery.Dispose();
                }
                m_leftQuery = null;
                m_rightQuery = null;
            }
            base.Dispose(disposing);
        }

        //Initialize the columns descriptors.
        protected override void InitializeColumnsDescriptor()
        {
            m_columns = new List<PnPQueryColumnDescriptor>();
            foreach (PnPQueryColumnDescriptor coldesc in m_leftQuery.DescribeResults())
            {
                m_columns.Add(coldesc);
            }
            foreach (PnPQueryColumnDescriptor coldesc in m_rightQuery.DescribeResults())
            {
                coldesc.Column.IsSystem = true;
                m_columns.Add(coldesc);
            }
        }

        internal override void AddSelectColumn(PnPTable tab, PnPColumn col)
        {
            m_leftQuery.AddSelectColumn(tab, col);
            m_rightQuery.AddSelectColumn(tab, col);
        }

        public override PnPTable Table
        {
            get { return (m_leftQuery.Table); }
        }

        public PnPPreparedQuery LeftQuery
        {
            get { return (m_leftQuery); }
        }

        public PnPPreparedQuery RightQuery
        {
            get { return (m_rightQuery); }
        }

        //The GetTableColumn implementation calls both the left and the right query
        public override PnPColumn GetTableColumn(string qname)
        {
            PnPColumn ret = m_leftQuery.GetTableColumn(qname);
            if (ret == null)
            {
                ret = m_rightQuery.GetTableColumn(qname);
            }
            return (ret);
        }

        public override void SetRowIdFilter(PnPRowIdArray rowids)
        {
            //Only the left query.
            m_leftQuery.SetRowIdFilter(rowids);
        }
    }

    internal abstract class PnPJoinQueryResults : PnPQueryResults
    {
        protected PnPQueryResults m_primaryResults;
        protected PnPQueryResults m_secondaryResults;
        protected PnPRow m_primaryRow;

        internal PnPJoinQueryResults(PnPPreparedJoinQuery prepqry)
            : base(prepqry)
        {
            m_secondaryResults = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public virtual void InitializeReader()
        {
            PnPPreparedJoinQuery query = (PnPPreparedJoinQuery)m_prepquery;
            m_primaryResults = query.LeftQuery.Execute();
            m_primaryRow = null;
        }

        public override PnPRow CurrentRow
        {
            get
            {
                return (m_currentRow);
            }
        }
        public override void Close()
        {
            if (m_primaryResults != null)
            {
                m_primaryResults.Close();
            }
            m_primaryResults = null;
            if (m_secondaryResults != null)
            {
                m_secondaryResults.Close();
            }
            m_secondaryResults = null;
            m_currentRow = null;
        }
    }
    
}
