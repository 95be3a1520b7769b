/*
 * Describes where rows and parts come from for a named class: the class name, a key column,
 * whether that key is unique, and the column names. The abstract RowSource and PartsSource define
 * how rows and parts are selected, looked up and released. RepositoryPartsSource answers each of
 * those calls from a PartsRepository and its database tables. It applies an optional filter string
 * and row-id list. ColumnValueDifference is a read-only record of one column whose value differs
 * between two parts.
 */
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;


using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository
{
    #region RowSource
    public abstract class RowSource
    {
        private string m_keycol;
        private bool m_bUnique;
        private string m_classname;
        private StringCollection m_columnnames;

        public abstract PnPRow[] SelectRows();

        public abstract PnPRow[] SelectByRowIds(PnPRowIdArray rowds);

        public abstract Part[] SelectPartsByIds(PnPRowIdArray partids);

        public abstract PnPRow GetRow(int rowid);

        public abstract void ReleaseRows(PnPRow[] rows);

        /// <summary>
        /// This constructor treats the key column as unique.
        /// </summary>
        public RowSource(string classname, string keycol, StringCollection colnames)
        {
            m_classname = classname;
            m_keycol = keycol;
            m_columnnames = colnames;
            m_bUnique = true;
        }

        public RowSource(string classname, string keycol, bool bUnique, StringCollection colnames)
        {
            m_classname = classname;
            m_keycol = keycol;
            m_columnnames = colnames;
            m_bUnique = bUnique;
        }

        public string ClassName
        {
            get
            {
                return m_classname;
            }
        }

        public string KeyColumn
        {
            get
            {
                return m_keycol;
            }
        }

        public bool IsKeyUnique
        {
            get
            {
                return m_bUnique;
            }
        }

        public StringCollection ColumnNames
        {
            get
            {
                return m_columnnames;
            }
        }
    }
    #endregion RowSource

    #region PartsRowSource
    public abstract class PartsSource : RowSource
    {
        public abstract PartQueryResults SelectParts();

        public abstract bool IsPortProperty(string propname);

        public PartsSource(string classname, string keycol, StringCollection colnames)
            : base(classname, keycol, true, colnames)
        {
        }

        public PartsSource(string classname, string keycol, bool bUnique, StringCollection colnames)
            : base(classname, keycol, bUnique, colnames)
        {
        }
    }

    /// <summary>
    /// Serves a part class from a PartsRepository. PartsFilter and PartIds narrow the selection and
    /// start as an empty string and null.
    /// </summary>
    public class RepositoryPartsSource : PartsSource
    {
        private PartsRepository m_rep;
        private PnPRowIdArray m_rowids;
        private string m_filter;

        public RepositoryPartsSource(PartsRepository rep, string classname, string keycol, StringCollection colnames)
            :
               base(classname, keycol, colnames)
        {
            m_rep = rep;
            m_rowids = null;
            m_filter = string.Empty;
        }
        public RepositoryPartsSource(PartsRepository rep, string classname, string keycol, bool bUnique, StringCollection colnames)
            :
               base(classname, keycol, bUnique, colnames)
        {
            m_rep = rep;
            m_rowids = null;
            m_filter = string.Empty;
        }

        public PartsRepository Repository
        {
            get
            {
                return m_rep;
            }
        }

        public PnPRowIdArray PartIds
        {
            get
            {
                return m_rowids;
            }
            set
            {
                m_rowids = value;
            }
        }

        public string PartsFilter
        {
            get
            {
                return m_filter;
            }
            set
            {
                m_filter = value;
            }
        }

        /// <summary>
        /// Goes through the repository's part query, sorted by the key column in ascending order.
        /// The filter and row ids set on this object are applied.
        /// </summary>
        public override PartQueryResults SelectParts()
        {
            List<PnPSortItem> ordr = new List<PnPSortItem>();
            ordr.Add(new PnPSortItem(KeyColumn, ListSortDirection.Ascending));

            return Repository.SelectParts(ClassName, m_filter, m_rowids, ordr);
        }

        /// <summary>
        /// Prepares the filter straight on the class table, without the split into part-level and
        /// port-qualified conditions. The finally block disposes the prepared filter even when
        /// Execute throws.
        /// </summary>
        public override PnPRow[] SelectRows()
        {
            List<PnPSortItem> ordr = new List<PnPSortItem>();
            ordr.Add(new PnPSortItem(KeyColumn, ListSortDirection.Ascending));

            PnPSelectFilter filter = Repository.Database.Tables[this.ClassName].PrepareFilter(m_filter, ordr);

            try
            {
                return filter.Execute(m_rowids, false);
            }
            finally
            {
                filter.Dispose();
            }
        }

        public override PnPRow[] SelectByRowIds(PnPRowIdArray rids)
        {
            return Repository.Database.Tables[this.ClassName].Select(null, rids, true);
        }

        /// <summary>
        /// Drains the query results by calling NextPart until it returns null. The parts come back
        /// in the order the query yields them.
        /// </summary>
        public override Part[] SelectPartsByIds(PnPRowIdArray partids)
        {
            PartQueryResults partQry = Repository.SelectParts(ClassName, null, partids, null);
            Part part = null;
            ArrayList list = new ArrayList();
            while ((part = partQry.NextPart()) != null)
            {
                list.Add(part);
            }

            return (Part[])list.ToArray(typeof(Part));
        }

        public override PnPRow GetRow(int rowid)
        {
            return Repository.Database.Tables[this.ClassName].Rows.Find(rowid);
        }

        /// <summary>
        /// Collects the RowId of each row and releases them in one database call. A null array
        /// releases nothing, and an empty array sends an empty id list.
        /// </summary>
        public override void ReleaseRows(PnPRow[] rows)
        {
            PnPRowIdArray rowids = new PnPRowIdArray();

            if (rows != null)
            {
                foreach (PnPRow row in rows)
                {
                    rowids.AddLast(row.RowId);
                }

                Repository.Database.ReleaseRows(rowids);
            }
        }

        /// <summary>
        /// True when the repository finds a port property with this name for the class.
        /// </summary>
        public override bool IsPortProperty(string propname)
        {
            return (Repository.GetPortProperty(ClassName, propname) != null);
        }
    }

    #endregion PartsRowSource

    #region ColumnValueDifference
    /// <summary>
    /// One value difference between two parts. It can name a different column for each part and the
    /// port it came from.
    /// </summary>
    public class ColumnValueDifference
    {
        int m_partid1;
        int m_partid2;
        string m_portName;
        string m_columname1;
        string m_columname2;
        object m_value1;
        object m_value2;

        internal ColumnValueDifference(int pid1, int pid2, string portName, string cname1, string cname2, object v1, object v2)
        {
            m_partid1 = pid1;
            m_partid2 = pid2;
            m_portName = portName;
            m_columname1 = cname1;
            m_columname2 = cname2;
            m_value1 = v1;
            m_value2 = v2;
        }

        public int PartId1
        {
            get
            {
                return m_partid1;
            }
        }

        public int PartId2
        {
            get
            {
                return m_partid2;
            }
        }

        public string PortName
        {
            get
            {
                return m_portName;
            }
        }

        public string ColumnName1
        {
            get
            {
                return m_columname1;
            }
        }

        public string ColumnName2
        {
            get
            {
                return m_columname2;
            }
        }

        public object Value1
        {
            get
            {
                return m_value1;
            }
        }

        public object Value2
        {
            get
            {
                return m_value2;
            }
        }

        /// <summary>
        /// Leaves out PortName. Parts 3 and 7 with column Size on both and values 2 and 3 print as
        /// `(3 7),(&lt;Size&gt; &lt;Size&gt;) (&lt;2&gt; &lt;3&gt;)`.
        /// </summary>
        public override string ToString()
        {
            return string.Format("({0} {1}),(<{2}> <{3}>) (<{4}> <{5}>)",
                              PartId1, PartId2, ColumnName1, ColumnName2, Value1, Value2);

        }
    }
    #endregion ColumnValaueDifference
}
