/*
 * Runs a full outer equal-join by loading both sides into memory, sorting each side ascending on
 * its join columns and then walking the two sorted lists in step. Each call to getNewRow reads at
 * most one new row from each side and keeps it pending until it is emitted. Equal keys give a
 * joined pair and both sides move on, so each right row pairs with at most one left row. A lower
 * key on either side, or a side that has run out, gives a row with the other half null.
 */
using System.Collections;

namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPFullJoinQueryResults : PnPJoinQueryResults
    {
        protected ArrayList m_leftres;
        protected ArrayList m_rightres;
        protected IEnumerator m_leftEnum;
        protected IEnumerator m_rightEnum;
        protected PnPRow m_primrow;
        protected PnPRow m_secrow;

        internal PnPFullJoinQueryResults(PnPPreparedEqualJoinQuery prepqry)
            : base(prepqry)
        {
            // Both queries are run to the end here and every row is buffered, because sorting
            // needs the full sets; the results are closed once the rows are copied.
            PnPQueryResults leftres = prepqry.LeftQuery.Execute();
            PnPQueryResults rightres = prepqry.RightQuery.Execute();

            m_leftres = new ArrayList();
            m_rightres = new ArrayList();

            while (leftres.Next())
                m_leftres.Add(leftres.CurrentRow);
            while (rightres.Next())
                m_rightres.Add(rightres.CurrentRow);

            RowComparer leftrc;
            RowComparer rightrc;

            {
                // For left query
                var leftSortItems = new System.Collections.Generic.List<PnPPreparedSortItem>();
                var rightSortItems = new System.Collections.Generic.List<PnPPreparedSortItem>();
                // Only join column names that GetTableColumn resolves go into the sort key; names
                // that resolve to null are skipped.
                foreach (string pcol in prepqry.LeftJoinColumns)
                {
                    PnPColumn col1 = prepqry.LeftQuery.GetTableColumn(pcol);

                    if (col1 != null )
                    {
                        leftSortItems.Add(new PnPPreparedSortItem(col1, System.ComponentModel.ListSortDirection.Ascending));
                        col1 = null;
                    }
                }

                // For right query 
                foreach (string pcol in prepqry.RightJoinColumns)
                {
                    PnPColumn col1 = prepqry.RightQuery.GetTableColumn(pcol);

                    if (col1 != null)
                    {
                        rightSortItems.Add(new PnPPreparedSortItem(col1, System.ComponentModel.ListSortDirection.Ascending));
                        col1 = null;
                    }
                }
                leftrc = new RowComparer(leftSortItems);
                rightrc = new RowComparer(rightSortItems);
            }

            // The merge in getNewRow depends on this ascending order: it only ever moves forward,
            // so an unsorted side would miss matches.
            m_leftres.Sort(leftrc);
            m_rightres.Sort(rightrc);
            m_leftEnum = m_leftres.GetEnumerator();
            m_rightEnum = m_rightres.GetEnumerator();

            leftres.Close();
            rightres.Close();

            m_primrow = null;
            m_secrow = null;
            m_currentRow = null;
        }

          protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_leftEnum = null;
                m_rightEnum = null;

                m_leftres = null;
                m_rightres = null;
            }

            base.Dispose(disposing);
        }

        public override bool Next()
        {
            PnPRow row = null;

            // The bool from getNewRow is ignored here; any row it builds, whether matched or
            // one-sided, is returned.
            getNewRow(ref row);
            if (row != null)
            {
                m_currentRow = row;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a pair with both halves present is built; one-sided rows set row
        /// but return false, and row stays null once both sides are done.
        /// </summary>
        protected bool getNewRow(ref PnPRow row)
        {
            PnPPreparedEqualJoinQuery pqry = (PnPPreparedEqualJoinQuery)m_prepquery;

            // A row not yet emitted stays in m_primrow or m_secrow, so only the side that was
            // consumed moves forward.
            if (m_primrow == null && m_leftEnum.MoveNext())
                m_primrow = (PnPRow)m_leftEnum.Current;

            if (m_secrow == null && m_rightEnum.MoveNext())
                m_secrow = (PnPRow)m_rightEnum.Current;

            // When both of the enumerators are exhausted this join is finished
            if (m_primrow == null && m_secrow == null)
                return false;

            bool matched = true;
            bool goreturn = false;

            if (m_primrow != null && m_secrow != null)
            {
               System.Collections.Specialized.StringEnumerator prcols = pqry.LeftJoinColumns.GetEnumerator();
                System.Collections.Specialized.StringEnumerator srcols = pqry.RightJoinColumns.GetEnumerator();
                // Columns are compared in order until the first difference; a column that is null
                // on both sides counts as equal.
                while (prcols.MoveNext() && srcols.MoveNext())
                {
                    string pcol = prcols.Current;
                    string scol = srcols.Current;

                    if (!m_primrow.IsNull(pcol) && !m_secrow.IsNull(scol))
                    {
                        PnPColumn col = pqry.GetTableColumn(pcol);
                        object pval = m_primrow[pcol];
                        object sval = m_secrow[scol];

                        // The left column's Compare is used for both values. For example, if pval
                        // 5 and sval 3 give cmpres > 0, the right row is lower and is emitted
                        // alone.
                        int cmpres = col.Compare(pval, sval);
                        if (cmpres > 0)
                        {
                            goreturn = true;
                            matched = false;
                            break;
                        }
                        else if (cmpres < 0)
                        {
                            matched = false;
                            break;
                        }
                    }
                    else if (m_primrow.IsNull(pcol) != m_secrow.IsNull(scol))
                    {
                        // A null key counts as lower than a non-null one, so the side that holds
                        // the null is emitted alone.
                        goreturn = !m_primrow.IsNull(pcol);
                        matched = false;
                        break;
                    }
                }
            }

            // Also reached when one side is exhausted, since no comparison runs; the row then
            // carries one null half and the result is false.
            if (matched)
            {
                row = new PnPFullJoinQueryResultsRow(m_prepquery, m_primrow, m_secrow);
                matched = m_primrow != null && m_secrow != null;
                m_secrow = null;
                m_primrow = null;
                return matched;
            }
            else if (!matched & goreturn)
            {
                row = new PnPFullJoinQueryResultsRow(m_prepquery, null, m_secrow);
                m_secrow = null;
                return false;
            }
            else if (!matched && !goreturn)
            {
                row = new PnPFullJoinQueryResultsRow(m_prepquery, m_primrow, null);
                m_primrow = null;
                return false;
            }

            row = null;
            return false;
        }
    }
}
