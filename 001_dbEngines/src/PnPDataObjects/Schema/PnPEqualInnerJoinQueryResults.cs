using System;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// PnPJoinQueryResults class implementations for the inner join operation.
    /// </summary>
    internal class PnPEqualInnerJoinQueryResults : PnPEqualLeftJoinQueryResults
    {
        // This version of left outer join expects, ie. is coded assuming, that the
        // set used to prepare the right set (the set being joined to the left) has been prepared to fast sorted access for
        // the join.
        Queue<PnPRow> m_secondaryRows;


        internal PnPEqualInnerJoinQueryResults(PnPPreparedEqualJoinQuery prepqry)
            : base(prepqry)
        {
            m_secondaryRows = new Queue<PnPRow>();
        }

        /// <summary>
        /// (Internal) Close the secondary results.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_secondaryRows != null)
                {
                    m_secondaryRows.Clear();
                    m_secondaryRows = null;
                }
            }

            base.Dispose(disposing);
        }

        public override bool Next()
        {
            PnPRow secrow = null;

            // Before prim row is set to the new primary row lets see if there are any more left in the current secondary set.
            if (m_secondaryRows.Count > 0)
                secrow = m_secondaryRows.Dequeue();
            else
            {
                // If no more in the current secondary set then lets get a new set.
                m_primaryRow = null;
                while (m_primaryResults.Next())
                {
                    m_primaryRow = m_primaryResults.CurrentRow;
                    m_secondaryResults = null;

                    LinkedList<PnPRow> reslist = GetSecondaryRows();
                    if (reslist != null)
                    {
                        foreach(PnPRow rw in reslist)
                            m_secondaryRows.Enqueue(rw);

                    
                        if (m_secondaryRows.Count > 0)
                        {
                            secrow = m_secondaryRows.Dequeue();
                            break;
                        }
                    }
                    m_primaryRow = null;
                }
             }

            // Will only be null if neither of the sets above returned a primary row. Which means we're done.
            m_currentRow = null;
            if (m_primaryRow != null)
            {
                m_currentRow= new PnPJoinQueryResultsRow(m_prepquery, m_primaryRow, secrow);
                return true;
            }
            return false;
        }

        private LinkedList<PnPRow> GetSecondaryRows()
        {
            PnPPreparedEqualJoinQuery pqry = (PnPPreparedEqualJoinQuery)m_prepquery;

            LinkedList<PnPRow> res = null;
            // m_primaryRow is setup. Lets setup the seconday row for the join.
            if (m_primaryRow != null)
            {
                // Find the other rows that will match this one.
                List<Object> pkeys = new List<Object>(pqry.LeftJoinColumns.Count);

                // Calc the primary row keys.
                foreach (String pcol in pqry.LeftJoinColumns)
                {
                    Object val = DBNull.Value;
                    if (!m_primaryRow.IsNull(pcol))
                        val = m_primaryRow[pcol];
                    pkeys.Add(val);
                }
                m_pkeys = pkeys;

                res = pqry.FindInIndex(m_pkeys);
            }
            return res;
        }
    }
}
