/*
 * Compiles a query definition into a prepared query, then runs it, adding in-memory grouping,
 * aggregates and sorting when the definition asks for them. Prepare works in a fixed order. It
 * builds the prepared source tree, then the aggregate evaluators, then the result columns, which
 * may name those aggregates. Filter, group-by and order-by come after, because they are resolved
 * against the result columns. Last, every referenced column is registered on the prepared query.
 * Execute streams filtered rows straight through when there is no sort, grouping or aggregate.
 * Otherwise it loads all rows, sorts them by group keys, folds each run of equal keys into one
 * derived row, and finally sorts by the order-by list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;

using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
    /************************************************************/
    /*          INTERNAL HELPER CLASSES                         */
    /************************************************************/

    /// <summary>
    /// Helper class to keep track with resulting and referenced columns
    /// </summary>
    internal class PnPQueryColumnDescriptor
    {
        private PnPTable m_tab;
        private string m_corr;
        private PnPColumn m_col;

        public PnPQueryColumnDescriptor(PnPTable tab, string corr, PnPColumn col)
        {
            m_tab = tab;
            m_corr = corr;
            m_col = col;
        }

        public PnPTable Table { get { return m_tab; } }
        /// <summary>
        /// Falls back to the table name when no correlation name was given, so a column always has
        /// a qualifier.
        /// </summary>
        public string CorrelationName { get { return !string.IsNullOrEmpty(m_corr) ? m_corr : this.Table.Name; } }
        public PnPColumn Column { get { return m_col; } }
        public string QualifiedName { get { return this.CorrelationName + '.' + this.Column.Name; } }

        /// <summary>
        /// Returns the text before the first dot: "A.B" gives "A". No dot, or a leading dot as in
        /// ".B", gives an empty string.
        /// </summary>
        public static string GetQualifier(string qname)
        {
            int i = qname.IndexOf(".", StringComparison.Ordinal);
            if (i > 0)
            {
                return qname.Substring(0, i);
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns the text after the first dot: "A.B" gives "B" and "A.B.C" gives "B.C". With no
        /// dot the whole name is returned.
        /// </summary>
        public static string GetName(string qname)
        {
            int i = qname.IndexOf(".", StringComparison.Ordinal);
            string name = qname;
            if (i > 0)
            {
                name = qname.Substring(i + 1);
            }
            return name;
        }

        /// <summary>
        /// Matches either the bare column name or the qualified "corr.column" form, compared with
        /// the database's identifier rules.
        /// </summary>
        public bool IsEqual(string name)
        {
            return PnPDatabase.CompareIdentifiers(name, this.Column.Name) == 0 || PnPDatabase.CompareIdentifiers(name, this.QualifiedName) == 0;
        }
    }

    /// <summary>
    /// COUNT evaluator. Its result column is a system int column named after the derived property.
    /// </summary>
    internal class AggregateCountColumn : RTExpressionColumn
    {
        int m_val;

        public AggregateCountColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
        {
            m_val = 0;
            m_rescol = new PnPColumn(name, typeof(int), -1);
            m_rescol.IsSystem = true;
        }

        /// <summary>
        /// Used for COUNT with no property name; it counts rows without reading any column.
        /// </summary>
        public AggregateCountColumn(string name) : base(null, null, name)
        {
            m_val = 0;
            m_rescol = new PnPColumn(name, typeof(int), -1);
            m_rescol.IsSystem = true;
        }

        public override void Reset()
        {
            m_val = 0;
        }

        public override object Complete()
        {
            return m_val;
        }

        /// <summary>
        /// Counts every row passed in, including rows where the column is null.
        /// </summary>
        public override void Next(PnPRow row)
        {
            m_val++;
        }

        public override object Value
        {
            get
            {
                return m_val;
            }
        }
    }

    /// <summary>
    /// Shared MIN/MAX logic. The result column is a renamed system copy of the source column, so it
    /// keeps the source type.
    /// </summary>
    internal abstract class AggregateMinMaxColumn : RTExpressionColumn
    {
        protected object m_val;

        public AggregateMinMaxColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
        {
            m_rescol = (PnPColumn)col.Clone();
            m_rescol.IsSystem = true;
            m_rescol.Name = name;
            Reset();
        }

        public override void Reset()
        {
            m_val = DBNull.Value;
        }

        public override object Complete()
        {
            return m_val;
        }

        /// <summary>
        /// The first row's value is always taken. After that, null cells are skipped, and the
        /// subclass decides whether the new value replaces the held one. Nothing is compared when
        /// the held value is not IComparable.
        /// </summary>
        public override void Next(PnPRow row)
        {
            if (Convert.IsDBNull(m_val))
            {
                m_val = row[Column];
                return;
            }

            if (row.IsNull(Column))
                return;

            IComparable comparable = m_val as IComparable;
            if (comparable != null)
            {
                object valnew = row[Column];
                if (CompareTo(comparable, row[Column]))
                {
                    m_val = valnew;
                }
            }
        }

        public override object Value
        {
            get
            {
                return m_val;
            }
        }

        public abstract bool CompareTo(IComparable comparable, object val);
    }

    internal class AggregateMinColumn : AggregateMinMaxColumn
    {
        public AggregateMinColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
        { }

        /// <summary>
        /// Replaces when the held value is greater than the new one: held 5, new 3 gives
        /// 5.CompareTo(3) &gt; 0, so 3 is kept.
        /// </summary>
        public override bool CompareTo(IComparable comparable, object val)
        {
            return comparable.CompareTo(val) > 0;
        }
    }

    internal class AggregateMaxColumn : AggregateMinMaxColumn
    {
        public AggregateMaxColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
        { }

        /// <summary>
        /// Replaces when the held value is smaller than the new one: held 5, new 7 gives a negative
        /// result, so 7 is kept.
        /// </summary>
        public override bool CompareTo(IComparable comparable, object val)
        {
            return comparable.CompareTo(val) < 0;
        }
    }

    /// <summary>
    /// SUM evaluator. Values are converted to double, and the result column is a system double
    /// column.
    /// </summary>
    internal class AggregateSumColumn : RTExpressionColumn
    {
        protected double m_val;

        public AggregateSumColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
        {
            m_rescol = new PnPColumn(name, typeof(Double), -1);
            m_rescol.IsSystem = true;
            Reset();
        }

        public override void Reset()
        {
            m_val = 0;
        }

        public override object Complete()
        {
            return m_val;
        }

        public override void Next(PnPRow row)
        {
            if (Convert.IsDBNull(m_val))
            {
                m_val = Convert.ToDouble(row[Column]);
                return;
            }

            if (row.IsNull(Column))
                return;

            Double valold = Convert.ToDouble(row[Column]);
            m_val = m_val + valold;
        }

        public override object Value
        {
            get
            {
                return m_val;
            }
        }
    }

    /// <summary>
    /// AVG evaluator built on the SUM total, with a count of non-null cells.
    /// </summary>
    internal class AggregateAvgColumn : AggregateSumColumn
    {
        private int m_cnt;
        public AggregateAvgColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
        {
            m_cnt = 0;
        }

        public override void Reset()
        {
            base.Reset();
            m_cnt = 0;
        }

        /// <summary>
        /// Divides the stored total in place: values 2, null, 4 give a total of 6 over a count of
        /// 2, so 3. With no non-null cells the total of 0 is returned. Because the total is
        /// overwritten, a Reset must follow before the next group; CompleteDerivedProperties does
        /// this.
        /// </summary>
        public override object Complete()
        {
            if (m_cnt != 0)
            {
                m_val /= m_cnt;
            }
            return m_val;
        }

        /// <summary>
        /// Counts only non-null cells, so nulls do not pull the average down.
        /// </summary>
        public override void Next(PnPRow row)
        {
            base.Next(row);
            if (!row.IsNull(Column))
                m_cnt++;
        }
    }

    /// <summary>
    /// Exposes itself as a single bindable list through IListSource and owns the prepared query it
    /// builds.
    /// </summary>
    public class PnPQuery : IListSource, IDisposable
    {
        /// <summary>
        /// Definition the query was built from; read-only after construction.
        /// </summary>
        private PnPQueryDefinition m_qdef;
        private PnPDatabase m_db;
        /// <summary>
        /// Prepared source tree. Non-null means prepared; it is created in Prepare and released on
        /// failure or Dispose.
        /// </summary>
        private PnPPreparedQuery m_prepquery;
        /// <summary>
        /// One descriptor per result column, in output order; filled by PrepareSelectList.
        /// </summary>
        private List<RTColumnDescriptor> m_colsdsc;
        /// <summary>
        /// Source columns the prepared query must fetch; pushed to it at the end of Prepare.
        /// </summary>
        private List<KeyValuePair<PnPTable, PnPColumn>> m_refcols;
        /// <summary>
        /// Cache of DescribeResults; cleared whenever m_colsdsc is rebuilt or dropped.
        /// </summary>
        private List<KeyValuePair<PnPTable, PnPColumn>> m_colslist;
        /// <summary>
        /// Aggregate evaluators in derived-property order. A derived result column refers to its
        /// evaluator by index into this list.
        /// </summary>
        private List<RTExpressionColumn> m_derresdsc;
        /// <summary>
        /// Parsed filter expression; null means every row passes.
        /// </summary>
        private PnPQryNode m_node;
        private List<PnPPreparedSortItem> m_sortOrder;
        /// <summary>
        /// Group-by keys, always ascending.
        /// </summary>
        private List<PnPPreparedSortItem> m_groupBy;

        public PnPQuery(PnPDatabase db, PnPQueryDefinition qdef)
        {
            m_qdef = qdef;
            m_db = db;
            m_prepquery = null;
            m_node = null;
            m_sortOrder = null;
            m_groupBy = null;

            m_colsdsc = null;
            m_refcols = null;
            m_derresdsc = null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the prepared query, so IsPrepared turns false afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (m_prepquery != null)
                {
                    m_prepquery.Dispose();
                    m_prepquery = null;
                }
            }
        }

        #endregion

        #region IListSource Members

        /// <summary>
        /// Each call wraps this query in a new PnPDataView.
        /// </summary>
        public virtual IList GetList()
        {
            return new PnPDataView(this);
        }

        /// <summary>
        /// False tells binding code that this source is the list itself, not a collection of lists.
        /// </summary>
        public virtual bool ContainsListCollection
        {
            get
            {
                return false;
            }
        }

        #endregion

        public PnPDatabase Database
        {
            get
            {
                return m_db;
            }
        }

        public PnPQueryDefinition QueryDefinition
        {
            get
            {
                return m_qdef;
            }
        }

        /// <summary>
        /// Throws QueryIsNotPrepared until Prepare has succeeded.
        /// </summary>
        public PnPTable PrimaryTable
        {
            get
            {
                if (m_prepquery == null)
                    throw PnPException.Create(PnPCompletionStatus.QueryIsNotPrepared);

                return m_prepquery.Table;
            }
        }

        public bool IsPrepared
        {
            get
            {
                return m_prepquery != null;
            }
        }

        /// <summary>
        /// Builds the (table, column) list from the result descriptors on first use and then
        /// returns the cached list. It throws QueryIsNotPrepared before Prepare.
        /// </summary>
        public List<KeyValuePair<PnPTable, PnPColumn>> DescribeResults()
        {
            if (m_prepquery == null)
                throw PnPException.Create(PnPCompletionStatus.QueryIsNotPrepared);

            if (m_colslist == null)
            {
                List<KeyValuePair<PnPTable, PnPColumn>> list = new List<KeyValuePair<PnPTable, PnPColumn>>();
                foreach (RTColumnDescriptor cd in m_colsdsc)
                {
                    list.Add(cd.TableColumn);
                }
                m_colslist = list;
            }

            return m_colslist;
        }

        /// <summary>
        /// Looks up a result column by its output name, for example a renamed "B.ID", not by its
        /// source name. The first match wins, and null means none matched.
        /// </summary>
        internal PnPColumn FindColumnInResults(string colname)
        {
            foreach (KeyValuePair<PnPTable, PnPColumn> entry in DescribeResults())
            {
                if (PnPDatabase.CompareIdentifiers(entry.Value.Name, colname) == 0)
                {
                    return entry.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Records a source column to fetch. Callers may add the same column more than once, since
        /// nothing is checked here.
        /// </summary>
        internal void AddReferencedColumn(PnPTable tab, PnPColumn col)
        {
            if (m_refcols == null)
            {
                m_refcols = new List<KeyValuePair<PnPTable, PnPColumn>>();
            }

            m_refcols.Add(new KeyValuePair<PnPTable, PnPColumn>(tab, col));
        }

        /// <summary>
        /// Builds one evaluator per derived property. This must run before PrepareSelectList so
        /// that select names can resolve to aggregates.
        /// </summary>
        internal void PrepareDerivedProperties()
        {
            List<PnPDerivedProperty> derprop = m_qdef.DerivedProperties;
            if (derprop == null || derprop.Count == 0)
            {
                return;
            }

            m_derresdsc = new List<RTExpressionColumn>();
            m_prepquery.DescribeResults();
            foreach (PnPDerivedProperty dp in derprop)
            {
                PrepareDerivedProperty(dp);
            }
        }

        /// <summary>
        /// Only an expression whose exact type is PnPAggregateFunction produces an evaluator;
        /// anything else ends in the GroupByColumnMismatch throw below. A named property is matched
        /// against the source columns with IsEqual, and the first match is used and registered as
        /// referenced.
        /// </summary>
        internal void PrepareDerivedProperty(PnPDerivedProperty dp)
        {
            List<PnPQueryColumnDescriptor> cs = m_prepquery.DescribeResults();

            PnPPropertyExpression expr = dp.Expression;
            RTExpressionColumn e = null;
            string pname = null;
            if (expr.GetType() == typeof(PnPAggregateFunction))
            {
                PnPAggregateFunction af = (PnPAggregateFunction)expr;
                if (string.IsNullOrEmpty(af.PropertyName))
                {
                    // COUNT is the only aggregate allowed without a property name.
                    if (af.Aggregate == AggregateType.Count)
                    {
                        e = new AggregateCountColumn(dp.Name);
                    }
                    else
                    {
                        throw PnPException.Create(PnPCompletionStatus.GroupByColumnMismatch);
                    }
                }
                else
                {
                    pname = af.PropertyName;
                    foreach (PnPQueryColumnDescriptor q in cs)
                    {
                        if (q.IsEqual(pname))
                        {
                            AddReferencedColumn(q.Table, q.Column);
                            switch (af.Aggregate)
                            {
                                case AggregateType.Count:
                                    e = new AggregateCountColumn(q.Table, q.Column, dp.Name);
                                    break;
                                case AggregateType.Min:
                                    e = new AggregateMinColumn(q.Table, q.Column, dp.Name);
                                    break;
                                case AggregateType.Max:
                                    e = new AggregateMaxColumn(q.Table, q.Column, dp.Name);
                                    break;
                                case AggregateType.Sum:
                                    // SUM and AVG reject columns whose type PnPHelpers does not
                                    // treat as numeric.
                                    if (!PnPHelpers.IsNumeric(q.Column.ColumnType))
                                    {
                                        throw PnPException.Create(PnPCompletionStatus.MustBeNumericType);
                                    }
                                    e = new AggregateSumColumn(q.Table, q.Column, dp.Name);
                                    break;
                                case AggregateType.Avg:
                                    if (!PnPHelpers.IsNumeric(q.Column.ColumnType))
                                    {
                                        throw PnPException.Create(PnPCompletionStatus.MustBeNumericType);
                                    }
                                    e = new AggregateAvgColumn(q.Table, q.Column, dp.Name);
                                    break;
                                default:
                                    // Do nothing 
                                    break;
                            }
                            // Stops at the first matching source column, so later columns with the
                            // same name are ignored.
                            break;
                        }
                    }
                }
            }

            // Reached when the property name matched no column, when the aggregate type had no
            // case above, or when the expression was not an aggregate. pname is reported and is
            // null in the last case.
            if (e == null)
            {
                throw PnPException.Create(PnPCompletionStatus.GroupByColumnMismatch, null, pname);
            }

            m_derresdsc.Add(e);
        }

        internal void PrepareSelectList()
        {
            // OK, here is the story like this
            // we have set of the descriptors in the cs (CorrelationName, Table, Column)
            // and query Select list
            // We are preparing array of the query results and prepare all expressions 
            // to be function of a given row
            // In the case when select list is not defined 
            // every column in from list should appear in the result 
            // if they have at least two columns with the same name we have to qualify all of them
            List<PnPQueryColumnDescriptor> cs = m_prepquery.DescribeResults();
            StringCollection select = m_qdef.SelectList;

            m_colsdsc = new List<RTColumnDescriptor>();
            m_colslist = null;

            // With no select list every source column is output in source order. A column whose
            // name repeats an earlier output name gets its qualified name instead. For example,
            // with A.ID and B.ID the outputs are "ID" and "B.ID".
            if (select == null || select.Count == 0)
            {
                foreach (PnPQueryColumnDescriptor q in cs)
                {
                    PnPColumn colnew = (PnPColumn)q.Column.Clone();
                    foreach (RTColumnDescriptor e in m_colsdsc)
                    {
                        if (PnPDatabase.CompareIdentifiers(e.TableColumn.Value.Name, colnew.Name) == 0)
                        {
                            colnew.Name = q.QualifiedName;
                            break;
                        }
                    }

                    m_colsdsc.Add(
                      new RTTableColumnDescriptor(q.Table, colnew, colnew.Name));

                    AddReferencedColumn(q.Table, q.Column);
                }

                return;
            }

            // For each select name, source columns are tried first; the match is cloned and
            // renamed to the name exactly as written. Only if no source column matches are derived
            // properties searched.
            foreach (string name in select)
            {
                bool found = false;
                foreach (PnPQueryColumnDescriptor q in cs)
                {
                    PnPTable tabq = q.Table;
                    PnPColumn colq = q.Column;
                    if (q.IsEqual(name))
                    {
                        PnPColumn coln = (PnPColumn)colq.Clone();
                        coln.Name = name;
                        m_colsdsc.Add(new RTTableColumnDescriptor(tabq, coln, coln.Name));
                        AddReferencedColumn(tabq, colq);
                        found = true;
                        break;
                    }
                }
                if (!found && m_derresdsc != null)
                {
                    for (int i = 0; i < m_derresdsc.Count; i++)
                    {
                        RTExpressionColumn dc = m_derresdsc[i];
                        if (PnPDatabase.CompareIdentifiers(dc.Name, name) == 0)
                        {
                            // The index i ties this result column to slot i of the values array
                            // that CompleteDerivedProperties returns.
                            m_colsdsc.Add(new RTDerivedColumnDescriptor(dc.Descriptor.Key, dc.Descriptor.Value, dc.Name, i));
                            found = true;
                            break;
                        }
                    }
                }
                // An unknown name drops the prepared query and the partial result columns before
                // throwing ColumnDoesNotExist.
                if (!found)
                {
                    m_prepquery.Dispose();
                    m_prepquery = null;
                    m_colsdsc = null;
                    m_colslist = null;
                    throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, null, name);
                }
            }
        }

        //
        // Filter preparation
        // 

        internal void PrepareFilter()
        {
            PnPQryNode node = null;
            string filter = this.QueryDefinition.Filter;
            // The filter text is parsed with a production bound to this query, and the tree is
            // prepared before use. An empty or null filter leaves m_node null.
            if (!string.IsNullOrEmpty(filter))
            {
                QueryProduction production = new QueryProduction(this);
                PnPQryParser parser = new PnPQryParser();
                parser.SetProduction(production);
                node = parser.ParseCondition(filter);
                node.prepareBExpr(null);
            }
            m_node = node;
        }

        internal void PrepareOrderBy()
        {
            // With no order-by, m_sortOrder stays null. ExecuteInternal checks this, together with
            // grouping and aggregates, to decide whether to stream the rows.
            if (this.QueryDefinition.OrderBy == null || this.QueryDefinition.OrderBy.Count == 0)
            {
                return;
            }

            m_sortOrder = new List<PnPPreparedSortItem>();

            foreach (PnPSortItem sitem in this.QueryDefinition.OrderBy)
            {
                // Sort names must be result column names, so they resolve only after
                // PrepareSelectList.
                PnPColumn col = FindColumnInResults(sitem.SortColumn);
                if (col == null)
                {
                    throw new PnPExpressionException(EQryError.eQrySynErColumnNotFound)
                    {
                        Parameters = { [PnPException.PARAM_COLUMNNAME] = sitem.SortColumn }
                    };
                }
                m_sortOrder.Add(new PnPPreparedSortItem(col, sitem.SortDirection));
            }

        }

        internal void PrepareGroupBy()
        {
            if (this.QueryDefinition.GroupBy == null || this.QueryDefinition.GroupBy.Count == 0)
            {
                return;
            }
            StringCollection select = m_qdef.SelectList;

            // Grouping needs an explicit select list; without one, GroupByColumnMismatch is
            // thrown.
            if (select == null || select.Count == 0)
            {
                throw PnPException.Create(PnPCompletionStatus.GroupByColumnMismatch);
            }

            m_groupBy = new List<PnPPreparedSortItem>();
            foreach (String sitem in this.QueryDefinition.GroupBy)
            {
                // Each group-by name must be a result column; the keys are applied in the order
                // given.
                PnPColumn col = FindColumnInResults(sitem);
                if (col == null)
                {
                    throw PnPException.Create(PnPCompletionStatus.GroupByColumnMismatch, "", sitem);
                }

                m_groupBy.Add(new PnPPreparedSortItem(col, ListSortDirection.Ascending));
            }
        }

        internal bool ExecuteFilter(PnPRow row)
        {
            if (m_node == null)
            {
                return true;
            }
            return m_node.executeBExpr(row);
        }

        /// <summary>
        /// Returns at once if already prepared. The steps depend on one another: derived properties
        /// and the select list read m_prepquery, the select list reads m_derresdsc, and group-by
        /// and order-by look up the result columns through DescribeResults.
        /// </summary>
        public void Prepare()
        {
            if (m_prepquery != null)
            {
                return;
            }

            try
            {
                m_prepquery = PrepareQuerySpecification(m_qdef.QuerySpecification);

                PrepareDerivedProperties();

                PrepareSelectList();

                PrepareFilter();
                PrepareGroupBy();
                PrepareOrderBy();

                // Referenced columns from derived properties and the select list are handed to the
                // prepared query only after every step has succeeded.
                if (m_refcols != null)
                foreach (KeyValuePair<PnPTable, PnPColumn> e in m_refcols)
                {
                    m_prepquery.AddSelectColumn(e.Key, e.Value);
                }
            }
            catch
            {
                m_prepquery?.Dispose();

                m_prepquery = null;
                m_colsdsc = null;
                m_colslist = null;
                m_groupBy = null;
                m_sortOrder = null;
                throw;
            }
        }

        public PnPQueryResults Execute()
        {
            Prepare();
            return ExecuteInternal();
        }

        /// <summary>
        /// Prepares the query if needed and applies the row-id filter to the prepared query before
        /// running it.
        /// </summary>
        public PnPQueryResults Execute(PnPRowIdArray rowids)
        {
            Prepare();
            m_prepquery.SetRowIdFilter(rowids);
            return ExecuteInternal();
        }

        /// <summary>
        /// With no sorting, grouping or aggregates, rows stream through the filtering root cursor.
        /// Otherwise every row is loaded, grouped, ordered and returned as a fixed array cursor.
        /// </summary>
        internal PnPQueryResults ExecuteInternal()
        {
            PnPRootQueryResults results = new PnPRootQueryResults(m_prepquery, m_prepquery.Execute());

            if (m_sortOrder == null && m_groupBy == null && m_derresdsc == null)
            {
                return results;
            }

            ArrayList rowlist = CreateGroups(results);
            rowlist = CreateOrder(rowlist);
            PnPRow[] rows = new PnPRow[rowlist.Count];
            for (int i = 0; i < rowlist.Count; i++)
            {
                rows[i] = (PnPRow)rowlist[i];
            }

            return new PnPOrderedQueryResults(m_prepquery, rows);
        }

        /// <summary>
        /// Reads every filtered row into memory and closes the cursor. When there is no grouping
        /// and no aggregate, the rows are returned unchanged. Otherwise the rows are sorted by the
        /// group keys, and each run of rows with equal keys becomes one derived row: the run's
        /// first row plus its aggregate values. Timings are written to the database listener.
        /// </summary>
        internal ArrayList CreateGroups(PnPRootQueryResults res)
        {
            long tstart = Environment.TickCount;
            // Create array and put everything from query result in there
            ArrayList rowlist = new ArrayList();

            while (res.Next())
            {
                rowlist.Add(res.CurrentRow);
            }

            res.Close();
            res.Dispose();

            long t1 = Environment.TickCount;
            // Now everythink is in the memory 
            // Sort rows accodring to the group by 
            if (m_groupBy == null && m_derresdsc == null)
            {
                return rowlist;
            }

            // With aggregates but no group-by, the comparer stays null, so all rows fold into a
            // single derived row.
            RowComparer comparer = null;
            if (m_groupBy != null)
            {
                rowlist = PnPOrderer.OrderPnPRowsArray(rowlist, m_groupBy);
                comparer = new RowComparer(this.m_groupBy);
            }

            long t2 = Environment.TickCount;

            // Now we have array of the rows sorted in the group by order
            // If there is nothing for grouping just produce aggregates on all records
            ArrayList gresult = new ArrayList();

            PnPQueryResultsRow prev = null;

            // Trace with keys A, A, B. The first row sets prev to A and resets the evaluators, and
            // both A rows are accumulated. At B the comparer differs, so the A row is emitted with
            // a count of 2, B is accumulated and prev becomes B. After the loop, B is emitted with
            // a count of 1.
            foreach (PnPQueryResultsRow row in rowlist)
            {
                if (prev == null)
                {
                    prev = row;
                    ResetDerivedProperties();
                }

                // The completed values belong to the previous group. The current row then starts
                // the new group, because Complete has already reset every evaluator.
                if (comparer != null && comparer.Compare(prev, row) != 0)
                {
                    object[] values = CompleteDerivedProperties();
                    gresult.Add(new PnPDerivedRow(prev, values, m_colsdsc));
                    NextDerivedProperties(row);
                    prev = row;
                    continue;
                }

                NextDerivedProperties(row);
            }

            // Emits the last group. When no rows came back, prev stays null and no aggregate row
            // is produced at all, not even a count of 0.
            if (prev != null)
            {
                object[] values = CompleteDerivedProperties();
                gresult.Add(new PnPDerivedRow(prev, values, m_colsdsc));
            }

            long tend = Environment.TickCount;

            PnPDatabase.WriteToListener($"CreateGroups: Temporary array {t1 - tstart} ms");
            PnPDatabase.WriteToListener($"CreateGroups: Ordered  {t2 - t1} ms");
            PnPDatabase.WriteToListener($"CreateGroups: Derived  {tend - t2} ms");
            PnPDatabase.WriteToListener($"CreateGroups: Total Group  {tend - tstart} ms ");

            return gresult;
        }

        internal void ResetDerivedProperties()
        {
            if (m_derresdsc == null)
            {
                return;
            }

            foreach (RTExpressionColumn c in m_derresdsc)
            {
                c.Reset();
            }
        }

        /// <summary>
        /// Returns one value per evaluator, in m_derresdsc order, and resets each evaluator so the
        /// next group starts fresh. It returns null when there are no aggregates.
        /// </summary>
        internal object[] CompleteDerivedProperties()
        {
            object[] ress = null;
            if (m_derresdsc == null)
            {
                return null;
            }

            ress = new object[m_derresdsc.Count];
            for (int i = 0; i < m_derresdsc.Count; i++)
            {
                ress[i] = m_derresdsc[i].Complete();
                m_derresdsc[i].Reset();
            }

            return ress;
        }

        internal void NextDerivedProperties(PnPRow row)
        {
            if (m_derresdsc == null)
            {
                return;
            }

            foreach (RTExpressionColumn c in m_derresdsc)
            {
                c.Next(row);
            }
        }

        /// <summary>
        /// Applies the order-by items to the grouped or ungrouped rows.
        /// </summary>
        internal ArrayList CreateOrder(ArrayList rowlist)
        {
            return PnPOrderer.OrderPnPRowsArray(rowlist, m_sortOrder);
        }

        /// <summary>
        /// Dispatches on the exact runtime type and recurses for composite specifications. Any
        /// other type gives null.
        /// </summary>
        internal PnPPreparedQuery PrepareQuerySpecification(PnPQuerySpecification qspec)
        {
            if (qspec.GetType() == typeof(PnPTableQuerySpecification))
            {
                return PrepareTableQuerySpecification((PnPTableQuerySpecification)qspec);
            }

            if (qspec.GetType() == typeof(PnPRelationshipQuerySpecification))
            {
                return PrepareRelationshipQuerySpecification((PnPRelationshipQuerySpecification)qspec);
            }

            if (qspec.GetType() == typeof(PnPEqualJoinQuerySpecification))
            {
                return PrepareEqualJoinQuerySpecification((PnPEqualJoinQuerySpecification)qspec);
            }

            if (qspec.GetType() == typeof(PnPSetQuerySpecification))
            {
                return PrepareSetQuerySpecification((PnPSetQuerySpecification)qspec);
            }

            return null;
        }

        /// <summary>
        /// A table qualifier selects an attached database; without one, this query's database is
        /// used. A missing database or table throws TableDoesNotExist.
        /// </summary>
        internal PnPPreparedTableQuery PrepareTableQuerySpecification(PnPTableQuerySpecification qspec)
        {
            string qtabname = qspec.TableQualifier;
            PnPDatabase db = null;

            if (!string.IsNullOrEmpty(qtabname))
            {
                db = this.m_db.GetAttachedDatabase(qtabname);
            }
            else
            {
                db = this.m_db;
            }

            if (db == null || !db.Tables.Contains(qspec.TableName))
            {
                throw PnPException.Create(PnPCompletionStatus.TableDoesNotExist, qspec.TableName, null);
            }

            PnPTable tab = db.Tables[qspec.TableName];

            return new PnPPreparedTableQuery(this, tab, qspec.Filter, qspec.CorrelationName);
        }

        /// <summary>
        /// Both sides are prepared recursively and must come from the same database object. For
        /// every named relationship type, both roles must exist and each side's table must be a
        /// kind of its role's related table. All listed types are passed on together.
        /// </summary>
        internal PnPPreparedRelationshipQuery PrepareRelationshipQuerySpecification(PnPRelationshipQuerySpecification qspec)
        {
            PnPPreparedQuery pq1 = PrepareQuerySpecification(qspec.LeftQuerySpecification);
            PnPPreparedQuery pq2 = PrepareQuerySpecification(qspec.RightQuerySpecification);
            PnPTable tab1 = pq1.Table;
            PnPTable tab2 = pq2.Table;
            PnPDatabase db1 = pq1.Table.Database;
            PnPDatabase db2 = pq2.Table.Database;

            if (!ReferenceEquals(db1, db2))
            {
                throw PnPException.Create(PnPCompletionStatus.TableFromDifferentDatabaseInRelationshipQuery);
            }

            PnPDatabase db = db1;

            List<PnPRelationshipType> reltypelist = new List<PnPRelationshipType>();
            foreach (string reltypename in qspec.RelationshipTypes)
            {
                if (!db.RelationshipTypes.Contains(reltypename))
                {
                    throw PnPException.Create(PnPCompletionStatus.RelationshipTypeDoesNotExist);
                }

                PnPRelationshipType reltype = db.RelationshipTypes[reltypename];
                if (!reltype.RoleTypes.Contains(qspec.LeftRole))
                {
                    throw PnPException.Create(PnPCompletionStatus.RoleDoesNotExist);
                }
                PnPRoleType roleleft = reltype.RoleTypes[qspec.LeftRole];

                if (!reltype.RoleTypes.Contains(qspec.RightRole))
                {
                    throw PnPException.Create(PnPCompletionStatus.RoleDoesNotExist);
                }
                PnPRoleType roleright = reltype.RoleTypes[qspec.RightRole];

                if (!tab1.IsKindOf(roleleft.RelatedTable))
                {
                    throw PnPException.Create(PnPCompletionStatus.WrongTableInRole, roleleft.RelatedTable, null);
                }

                if (!tab2.IsKindOf(roleright.RelatedTable))
                {
                    throw PnPException.Create(PnPCompletionStatus.WrongTableInRole, roleright.RelatedTable, null);
                }

                reltypelist.Add(reltype);
            }
            return new PnPPreparedRelationshipQuery(this, pq1, pq2, reltypelist, qspec.LeftRole, qspec.RightRole);
        }

        /// <summary>
        /// Both sides are prepared recursively, and the join is initialized before it is returned.
        /// </summary>
        internal PnPPreparedEqualJoinQuery PrepareEqualJoinQuerySpecification(PnPEqualJoinQuerySpecification qspec)
        {
            PnPPreparedQuery pq1 = PrepareQuerySpecification(qspec.LeftQuerySpecification);
            PnPPreparedQuery pq2 = PrepareQuerySpecification(qspec.RightQuerySpecification);
            PnPPreparedEqualJoinQuery pqj =
              new PnPPreparedEqualJoinQuery(this, pq1, pq2, qspec.JoinOperation, qspec.LeftJoinColumns, qspec.RightJoinColumns);
            pqj.Initialize();
            return pqj;
        }

        /// <summary>
        /// Both sides are prepared recursively, and the set query is initialized before it is
        /// returned.
        /// </summary>
        internal PnPPreparedSetQuery PrepareSetQuerySpecification(PnPSetQuerySpecification qspec)
        {
            PnPPreparedQuery pq1 = PrepareQuerySpecification(qspec.LeftQuerySpecification);
            PnPPreparedQuery pq2 = PrepareQuerySpecification(qspec.RightQuerySpecification);
            PnPPreparedSetQuery pqs =
              new PnPPreparedSetQuery(this, pq1, pq2, qspec.SetOperation, qspec.All, qspec.LeftColumns, qspec.RightColumns);
            pqs.Initialize();
            return pqs;
        }

    }

}
