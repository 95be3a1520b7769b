/*
 * Prepares a set operation over two prepared sub-queries, pairing the left column names with the
 * right column names by position. The constructor stores the operation and both column lists, then
 * at once fills a descriptor cache for each side. The left descriptors also become this query's
 * result columns, and getDsc reads either cache by index. Initialize is not run by the
 * constructor; it checks that both lists are the same length and that each pair names existing
 * columns of one type. Row-id filters go to both sides, and Execute handles only union.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.Specialized;


namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPPreparedSetQuery : PnPPreparedJoinQuery
    {
        private StringCollection m_leftcols;
        private StringCollection m_rightcols;
        private SetOpType m_setop;
        private bool m_all;  // UNION ALL vs. DISTINCT

        /// cache for columns so we don't have to find the columns over and over
        private PnPQueryColumnDescriptor[] m_leftdsc;

        /// <summary>
        /// Right-side descriptors in the order of m_rightcols; unlike the left ones they are not
        /// added to m_columns.
        /// </summary>
        private PnPQueryColumnDescriptor[] m_rightdsc;


        public PnPPreparedSetQuery(PnPQuery query, PnPPreparedQuery leftQuery, PnPPreparedQuery rightQuery,
            SetOpType op, bool all, StringCollection leftcols, StringCollection rightcols)
            : base(query, leftQuery, rightQuery)
        {
            m_setop = op;
            m_all = all;
            m_leftcols = leftcols;
            m_rightcols = rightcols;
            m_leftdsc = null;
            m_rightdsc = null;
            // Fills the caches only after the column lists above are stored, since it reads both
            // lists; the override below does nothing.
            InitializeColumnsDescriptorLocal();
        }


        public SetOpType SetOperation
        {
            get
            {
                return m_setop;
            }
        }


        public StringCollection LeftColumns
        {
            get
            {
                return m_leftcols;
            }
        }


        public StringCollection RightColumns
        {
            get
            {
                return m_rightcols;
            }
        }


        public bool All
        {
            get
            {
                return m_all;
            }
        }


        protected override void InitializeColumnsDescriptor()  // called in constructor
        {
            // we cant do this yet as LeftQuery and Right would not be set in DescribeResults()
        }


        /// <summary>
        /// Looks up each requested name among the sub-query's described columns with
        /// CompareIdentifiers and keeps the first match. A name with no match is skipped, so later
        /// matches move up one slot and the tail stays null. Example: left names A, X, B with X
        /// missing give m_leftdsc = [A, B, null].
        /// </summary>
        protected void InitializeColumnsDescriptorLocal()
        {
            m_leftdsc = new PnPQueryColumnDescriptor[m_leftcols.Count];
            m_rightdsc = new PnPQueryColumnDescriptor[m_rightcols.Count];

            // Result columns come from the left side only, so the set's output takes the left
            // column names and types.
            m_columns = new List<PnPQueryColumnDescriptor>();

            int i = 0;
            List<PnPQueryColumnDescriptor> leftQCols = m_leftQuery.DescribeResults();
            foreach (string name in m_leftcols)
            {
                // inefficient but so be it
                foreach (PnPQueryColumnDescriptor qdsc in leftQCols)
                {
                    if (PnPDatabase.CompareIdentifiers(name, qdsc.Column.Name) == 0)
                    {
                        // found it
                        m_columns.Add(qdsc);
                        m_leftdsc[i++] = qdsc;
                        break;
                    }
                }
            }

            int j = 0;
            List<PnPQueryColumnDescriptor> rightQCols = m_rightQuery.DescribeResults();
            foreach (string name in m_rightcols)
            {
                // inefficient but so be it
                foreach (PnPQueryColumnDescriptor qdsc in rightQCols)
                {
                    if (PnPDatabase.CompareIdentifiers(name, qdsc.Column.Name) == 0)
                    {
                        // found it
                        m_rightdsc[j++] = qdsc;
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// idx at or past the cache length throws IndexOutOfRangeException; a slot left unfilled
        /// returns null.
        /// </summary>
        internal PnPQueryColumnDescriptor getDsc(int idx, bool bLeft)
        {
            if (bLeft)
            {
                return m_leftdsc[idx];
            }
            else
            {
                return m_rightdsc[idx];
            }
        }


        /// <summary>
        /// Throws CardinalityViolation on unequal counts, ColumnDoesNotExist when a name has no
        /// table column on its side, and ColumnTypeDoesNotMatch when a pair's types differ; the
        /// names themselves may differ.
        /// </summary>
        public void Initialize()
        {
            // should check that the cardinalities are the same
            if (m_leftcols.Count != m_rightcols.Count)
            {
                throw PnPException.Create(PnPCompletionStatus.CardinalityViolation);
            }

            // should check that columns match up
            StringEnumerator lIter = m_leftcols.GetEnumerator();
            StringEnumerator rIter = m_rightcols.GetEnumerator();
            // The counts were checked above, so both enumerators run out together and every pair
            // is visited.
            while (lIter.MoveNext() && rIter.MoveNext())
            {
                string lName = lIter.Current;
                string rName = rIter.Current;

                PnPColumn lcol = m_leftQuery.GetTableColumn(lName);
                PnPColumn rcol = m_rightQuery.GetTableColumn(rName);

                if (lcol == null || rcol == null)
                {
                    throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist);
                }

                if (lcol != null && rcol != null && lcol.ColumnType != rcol.ColumnType)
                {
                    throw PnPException.Create(PnPCompletionStatus.ColumnTypeDoesNotMatch);
                }
            }
        }


        /// <summary>
        /// The same row ids filter both sides, so only those rows from each side reach the set
        /// operation.
        /// </summary>
        public override void SetRowIdFilter(PnPRowIdArray rowids)
        {
            m_leftQuery.SetRowIdFilter(rowids);
            m_rightQuery.SetRowIdFilter(rowids);
        }


        public override PnPQueryResults Execute()
        {
            PnPSetQueryResults results = null;

            // Only Union has a results class here; any other operation throws
            // NotImplementedException naming that operation.
            if (SetOperation == SetOpType.Union)
            {
                results = new PnPUnionSetQueryResults(this);
            }
            else
            {
                throw new NotImplementedException((SetOperation.ToString()) + " not implemented");
            }
            return results;
        }
    }
}
