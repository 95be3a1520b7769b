using System;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    internal abstract class PnPEqualLeftJoinQueryResults : PnPJoinQueryResults
    {
        protected List<Object> m_pkeys;

        internal PnPEqualLeftJoinQueryResults(PnPPreparedEqualJoinQuery prepqry)
            : base(prepqry)
        {
        }
    }
    /// <summary>
    /// PnPJoinQueryResults class implementations for the Left Outer join operation.
    /// </summary>
    internal class PnPEqualLeftOuterJoinQueryResults : PnPEqualLeftJoinQueryResults, IDisposable
    {
        // This version of left outer join expects, ie. is coded assuming, that the right
        // set (the set being joined to the left) has been prepared to fast sorted access for
        // the join.
        protected LinkedList<PnPRow> m_secondaryRows;
        protected LinkedListNode<PnPRow> m_currRow;

        internal PnPEqualLeftOuterJoinQueryResults(PnPPreparedEqualJoinQuery prepqry)
            : base(prepqry)
        {
            m_secondaryRows = null;
            m_currRow = null;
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
            PnPRow secRow = null;
            bool newPrimary;

            m_currentRow = null;

            PnPPreparedEqualJoinQuery pqry = (PnPPreparedEqualJoinQuery)m_prepquery;

            while (true)
            {
                newPrimary = false;
                // First check for a case we have already exhausted the primary and no more rows in the secondary.
                if (m_primaryRow == null)
                {
                    m_pkeys = null;

                    // Move to the next primary row.
                    if (m_primaryResults.Next())
                        m_primaryRow = m_primaryResults.CurrentRow; // If currentrow IS null then we have exhausted the primary set. Which for a LeftJoin is fine.

                    newPrimary = true;
                    // Need to recalculate this since we have a new primary row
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
                    }
                }

                // If still null we are finished - return false.
                if (m_primaryRow == null)
                    return false;
                int rid = m_primaryRow.RowId;


                // If we're starting a new primary row or if we have exhausted all the rows of the secondary for this rowpkeys search
                // then find the next set of secondary rows to match.
                if (m_secondaryRows == null)
                {
                    m_secondaryRows = pqry.FindInIndex(m_pkeys);
                    m_currRow = null;
                }
                secRow = null;

                // if we have rows from the secondary left then return this joined row.
                if (m_secondaryRows != null)
                {
                    if (m_currRow == null)
                        m_currRow = m_secondaryRows.First;
                    else
                        m_currRow = m_currRow.Next;

                    if (m_currRow != null)
                        secRow = m_currRow.Value;
                }

                if (newPrimary || secRow != null)
                    break;

                if (secRow == null)
                {
                    m_primaryRow = null;
                    m_secondaryRows = null;
                    m_currRow = null;
                }
            }

            m_currentRow = new PnPJoinQueryResultsRow(m_prepquery, m_primaryRow, secRow);

            // reset the row value when there are no secondary rows or no more secondary rows
            if (secRow == null)
            {
                if (newPrimary)
                    m_primaryRow = null;
                m_secondaryRows = null;
                m_currRow = null;
            }

            return true;
        }
    }
}
