/*
 * Runs equal-value joins of two prepared queries by hashing the right query's rows in memory on
 * their join-column values. Initialize resolves each paired left/right join column name against
 * the query result descriptors, adds it to that side's select list, and builds a ListComparer from
 * the left columns. BuildIndex then runs the right query once and groups its rows by key lists.
 * Execute picks a results object by join type, and only inner and left outer joins build the
 * index. Initialize must run before BuildIndex so the dictionary gets the value-based comparer,
 * and FindInIndex needs BuildIndex to have run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// Compares join key lists value by value with each join column's own Compare, so two keys
    /// match on column values rather than on list identity.
    /// </summary>
    class ListComparer : EqualityComparer<List<object>>
    {
        private List<PnPColumn> m_cols;

        internal ListComparer(List<PnPColumn> cols)
        {
            m_cols = cols;
        }

        public override bool Equals(List<object> obj1, List<object> obj2)
        {
            // Keys of different lengths never match, and neither do keys whose length differs from
            // the column count; a two-value key against a three-column comparer is unequal.
            if ((obj1.Count != obj2.Count)
                || (obj1.Count != m_cols.Count))
            {
                return (false);
            }
            for (int i = 0; i < m_cols.Count;i++ )
            {
                int comparison = m_cols[i].Compare(obj1[i], obj2[i]);
                if (comparison != 0)
                    return (false);
            }
            return (true);
        }
        /// <summary>
        /// Only the first key value feeds the hash, so keys that differ only in later columns share
        /// a bucket and Equals separates them; an empty key or a null first value hashes to 0.
        /// </summary>
        public override int GetHashCode(List<object> obj)
        {
            if ((obj.Count == 0) || (obj[0] == null))
            {
                return (0);
            }
            return (obj[0].GetHashCode());
        }
    }

    /// <summary>
    /// An prepared query class to two tables/projections (joinable).
    /// </summary>
    internal class PnPPreparedEqualJoinQuery: PnPPreparedJoinQuery
    {
        protected JoinType m_jointype;
        /// <summary>
        /// Left and right names pair up by position; Initialize throws CardinalityViolation when
        /// the two counts differ.
        /// </summary>
        protected StringCollection m_leftjoincols;//equal size
        protected StringCollection m_rightjoincols;
        protected ListComparer m_comparer;
        /// <summary>
        /// Maps a list of right-row join values to every right row holding those values; it stays
        /// null until BuildIndex runs.
        /// </summary>
        protected Dictionary<List<object>, LinkedList<PnPRow>> m_index;

        public PnPPreparedEqualJoinQuery(PnPQuery query,
                                    PnPPreparedQuery leftQuery,
                                    PnPPreparedQuery rightQuery,
                                    JoinType jointype,
                                    StringCollection leftjoincols,
                                    StringCollection rightjoincols)
            : base(query,leftQuery,rightQuery)
        {
            m_jointype = jointype;
            m_leftjoincols = leftjoincols;
            m_rightjoincols = rightjoincols;
            m_index = null;
        }

        public JoinType JoinOperation
        {
            get
            {
                return (m_jointype);
            }
        }
        public StringCollection LeftJoinColumns
        {
            get { return (m_leftjoincols); }
        }
        public StringCollection RightJoinColumns
        {
            get { return (m_rightjoincols); }
        }

        public void Initialize()
        {
            // Other join types leave m_comparer unset.
            if ((m_jointype == JoinType.LeftOuter) ||
               (m_jointype == JoinType.Inner))
            {
                PnPTable lefttab = this.LeftQuery.Table;
                List<PnPQueryColumnDescriptor> leftquerycols = this.LeftQuery.DescribeResults();

                PnPTable righttab = this.RightQuery.Table;
                List<PnPQueryColumnDescriptor> rightquerycols = this.RightQuery.DescribeResults();

                List<PnPColumn> columns = new List<PnPColumn>();
                if (LeftJoinColumns.Count != RightJoinColumns.Count)
                {
                    throw PnPException.Create(PnPCompletionStatus.CardinalityViolation);
                }
                for (int i = 0; i < LeftJoinColumns.Count; i++)
                {
                    //See if the name matches either the name of the column or the qualified name
                    //of the column that is in the query specification.
                    PnPQueryColumnDescriptor leftcoldesc = null;
                    // A name matches either the bare column name or the qualified name, ignoring
                    // case, and the first match wins.
                    foreach (PnPQueryColumnDescriptor coldesc in leftquerycols)
                    {
                        if ((String.Compare(coldesc.Column.Name, LeftJoinColumns[i], StringComparison.OrdinalIgnoreCase) == 0) ||
                           (String.Compare(coldesc.QualifiedName, LeftJoinColumns[i], StringComparison.OrdinalIgnoreCase) == 0))
                        {//Found the column
                            leftcoldesc = coldesc;
                            //It is possible that the query does not
                            //include the column in the select column list so explicitly add it.
                            LeftQuery.AddSelectColumn(LeftQuery.Table, coldesc.Column);
                            break;
                        }
                    }
                    if (leftcoldesc == null)
                    {
                        // Throws ColumnDoesNotExist naming the left table when no descriptor
                        // matches.
                        throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, lefttab.Name, LeftJoinColumns[i]);
                    }
                    //Match the names.
                    PnPQueryColumnDescriptor rightcoldesc = null;
                    foreach (PnPQueryColumnDescriptor coldesc in rightquerycols)
                    {
                        if ((String.Compare(coldesc.Column.Name, RightJoinColumns[i], StringComparison.OrdinalIgnoreCase) == 0) ||
                           (String.Compare(coldesc.QualifiedName, RightJoinColumns[i], StringComparison.OrdinalIgnoreCase) == 0))
                        {//Found the column
                            rightcoldesc = coldesc;
                            //It is possible that the query does not
                            //include the column in the select column list so explicitly add it.
                            RightQuery.AddSelectColumn(RightQuery.Table, coldesc.Column);
                            break;
                        }
                    }
                    if (rightcoldesc == null)
                    {
                        throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, righttab.Name, RightJoinColumns[i]);
                    }
                    PnPColumn leftjoincol = leftcoldesc.Column;
                    PnPColumn rightjoincol = rightcoldesc.Column;
                    // Only the left columns go to the comparer, so the values at position i on
                    // both sides are compared with left column i's Compare.
                    columns.Add(leftjoincol);
                }
                m_comparer = new ListComparer(columns);
            }
        }

        /////
        /// <summary>
        /// The execute query method generates the results
        /// of the query and returns a PnPQueryResults object that
        /// can be used to read row and column values from the query.
        /// </summary>
        ///
        public override PnPQueryResults Execute()
        {
            PnPJoinQueryResults qryres = null;
            JoinType jnt = this.JoinOperation;
            switch (jnt)
            {
                case JoinType.Inner:
                    // The index is filled before the results object is created, and
                    // InitializeReader then opens the left query as the primary results.
                    BuildIndex();
                    qryres = new PnPEqualInnerJoinQueryResults(this);
                    qryres.InitializeReader();
                    break;
                case JoinType.LeftOuter:
                    BuildIndex();
                    qryres = new PnPEqualLeftOuterJoinQueryResults(this);
                    qryres.InitializeReader();
                    break;
                // Full and union joins build no index and return without calling InitializeReader.
                case JoinType.FullJoin:
                    qryres = new PnPFullJoinQueryResults(this);
                    break;
                case JoinType.UnionJoin:
                    qryres = new PnPUnionJoinQueryResults(this);
                    break;
                default:
                    throw new NotImplementedException(JoinOperation.ToString() + " not implemeted");
            }
            return (qryres);
        }

        public void BuildIndex()
        {
            // A non-null index means it was already built, so the right query runs only on the
            // first call.
            if (m_index != null)
                return;
            m_index = new Dictionary<List<object>, LinkedList<PnPRow>>(m_comparer);
            PnPQueryResults reader = this.RightQuery.Execute();
            while (reader.Next())
            {
                PnPRow row = reader.CurrentRow;
                List<object> keys = new List<object>(this.RightJoinColumns.Count);
                // The key values follow RightJoinColumns order, matching the comparer's column
                // order, and null cells are stored as DBNull.Value.
                foreach (string cname in this.RightJoinColumns)
                {
                    object val = DBNull.Value;
                    if (!row.IsNull(cname))
                    {
                        val = row[cname];
                    }
                    keys.Add(val);
                }
                LinkedList<PnPRow> rows = null;
                // A repeated key appends to the existing list in right-query order; three right
                // rows with key (5) give one entry holding all three.
                if (!m_index.TryGetValue(keys, out rows))
                {
                    rows = new LinkedList<PnPRow>();
                    m_index.Add(keys, rows);
                }
                rows.AddLast(row);
            }
        }
        /// <summary>
        /// Returns null rather than an empty list when no right row matches; fkeys must list the
        /// values in LeftJoinColumns order.
        /// </summary>
        public LinkedList<PnPRow> FindInIndex(List<object> fkeys)
        {
            LinkedList<PnPRow> rows = null;
            if (m_index.TryGetValue(fkeys, out rows))
            {
                return (rows);
            }
            return (null);
        }
    }
}
