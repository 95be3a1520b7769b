using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;


namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPPreparedTableQuery : PnPPreparedQuery
    {
        protected PnPTable m_table;
        protected PnPSelectFilter m_filter;

        /// requested correlation name in FROM clause
        protected string m_corrname;

        /// rowid filter
        protected PnPRowIdArray m_rowids;

        /// resused hashmaps for the query columns
        protected Dictionary<string, PnPColumn> m_colmap;

        /// query-local single row cache
        protected Dictionary<int, PnPRow> m_rowmap;

        /// list of columns to exclude for queries with aggregates (which shouldn't be null)
        protected StringCollection m_sellist;

        /// a where condition in a string representation
        protected string m_condition;


        public PnPPreparedTableQuery(PnPQuery query, PnPTable tab, string condition, string corrname)
            : base(query)
        {
            m_table = tab;
            m_condition = condition;
            m_filter = null;
            m_corrname = corrname;
            m_rowids = null;
            m_sellist = null;
            // This must come after m_table and m_corrname are set, because the descriptors capture
            // both.
            InitializeColumnsDescriptor();
            m_rowmap = new Dictionary<int, PnPRow>(); // query-level single row cache
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_filter != null)
                {
                    m_filter.Dispose();
                }
                // Nulling the filter makes a second Dispose skip it.
                m_filter = null;
            }
            base.Dispose(disposing);
        }


        protected override void InitializeColumnsDescriptor()
        {
            m_columns = new List<PnPQueryColumnDescriptor>();

            for (int i = 0; i < m_table.AllColumns.Count; ++i)
            {
                PnPColumn col = m_table.AllColumns[i];
                m_columns.Add(
                    new PnPQueryColumnDescriptor(m_table, m_corrname, new PnPColumn(col) /* copyctor so that ordinals can repop without conflict with real table */)
                );
            }

            m_colmap = new Dictionary<string, PnPColumn>(StringComparer.Ordinal); // empty one to start with
        }


        internal override void AddSelectColumn(PnPTable tab, PnPColumn col)
        {
            if (tab == null)
            {
                return;
            }

            // Only columns of this same table in this same database are recorded; names compare
            // case-insensitively, and any other table is ignored.
            if (String.Compare(m_table.Database.Name, tab.Database.Name, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }

            if (String.Compare(m_table.Name, tab.Name, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }

            if (m_sellist == null)
            {
                m_sellist = new StringCollection();
            }

            // The qualifier is dropped, so the list holds bare column names. Duplicates are kept.
            string name = PnPQueryColumnDescriptor.GetName(col.Name);
            m_sellist.Add(name);
        }


        public string CorrelationName
        {
            get
            {
                return m_corrname;
            }
        }


        public override PnPTable Table
        {
            get
            {
                return m_table;
            }
        }


        public override PnPColumn GetTableColumn(string qcol)
        {
            PnPColumn column = null;

            // need to see if the column is part of result
            if (m_colmap.TryGetValue(qcol, out column))
            {
                // found it columns hashmap
                return column;
            }

            // qualifier
            string tname = PnPQueryColumnDescriptor.GetQualifier(qcol);
            string name = PnPQueryColumnDescriptor.GetName(qcol);

            // A qualified name must match the correlation name when one was given, otherwise the
            // table name. Unqualified names skip this check.
            if (!String.IsNullOrEmpty(tname))
            {
                // qualifier was there
                if (!String.IsNullOrEmpty(CorrelationName))
                {
                    if (PnPDatabase.CompareIdentifiers(CorrelationName, tname) != 0)
                    {
                        return null;
                    }
                }
                else
                {
                    if (PnPDatabase.CompareIdentifiers(Table.Name, tname) != 0)
                    {
                        return null;
                    }
                }
            }

            // Only hits are cached, so a miss repeats this lookup on every call. The cached value
            // is the table's own column, not the copy held in m_columns.
            if (m_table.AllColumns.Contains(name))
            {
                column = m_table.AllColumns[name];
                m_colmap.Add(qcol, column);
            }
            return column;
        }


        public override void SetRowIdFilter(PnPRowIdArray rowids)
        {
            m_rowids = rowids;
        }


        /// <summary>
        /// Execute this query, returns and populats a new results object
        /// </summary>
        public override PnPQueryResults Execute()
        {
            Exception except = null;
            PnPRowIdArray origrowids = null;
            ArrayList results = new ArrayList();

            // locate existing rows first.
            if (m_rowids != null && m_rowids.Count > 0)
            {
                foreach (int rowid in m_rowids)
                {
                    PnPRow row = null;

                    // see if we have it in the cache
                    m_rowmap.TryGetValue(rowid, out row);
                    if (row != null)
                    {
                        // found one check state
                        if (row.RowState == DataRowState.Detached || row.RowState == DataRowState.Deleted)
                        {
                            row = null;
                            m_rowmap.Remove(rowid);
                        }
                        else
                        {
                            // add the cached row to the results and move on
                            results.Add(row);
                        }
                    }

                    if (row == null)
                    {
                        // need to query seperately
                        if (origrowids == null)
                            origrowids = new PnPRowIdArray();
                        origrowids.AddLast(rowid);
                    }
                }
            }
            else
            {
                // set row list to all
                origrowids = m_rowids;
            }

            // A null rowid filter queries the whole table, but a non-null empty one skips the
            // query and returns no rows. Otherwise only rowids missed by the cache are queried.
            if (m_rowids == null || (origrowids != null && origrowids.Count > 0))
            {
                // The filter is built once and reused, so AddSelectColumn must be called before
                // the first Execute to affect it.
                if (m_filter == null)
                {
                    // should prepare filter here
                    m_filter = m_table.PrepareFilter(m_condition, m_sellist, null);
                }

                // should do the query for the missing rowids
                foreach (PnPRow row in m_table.SelectInternal(m_filter, origrowids, false, null, ref except, false, true, true))
                {
                    // cache the row
                    m_rowmap[row.RowId] = row;
                    results.Add(row);
                }

                // SelectInternal reports failure through except. Rows yielded before the failure
                // stay cached, and the exception is thrown only after enumeration ends.
                if (except != null)
                {
                    throw except;
                }
            }

            PnPRow[] returnrows = (PnPRow[])results.ToArray(typeof(PnPRow));

            return new PnPTableQueryResults(this, returnrows);
        }
    }
}
