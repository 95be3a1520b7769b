/*
 * Builds SQL Server select statements from a parsed filter, a select list and sort items, then
 * supplies the pieces that read and evaluate their results. Synchronization rows (row id,
 * revision, class name) can be walked either straight from a data reader or from an in-memory list
 * through the same iterator interface. Expression trees are bound through production objects,
 * which create column references resolved against a query's result columns or a filter's table,
 * plus parameter references read from the filter. Aggregate columns accumulate over rows: Reset
 * clears the state, Next is called once per row, and Complete returns the result.
 */
using System;

using System.Runtime.CompilerServices;

using System.Runtime.ExceptionServices;

using System.Runtime.InteropServices;

using System.ComponentModel;

using System.Data;

using System.Data.OleDb;

using System.Data.SqlClient;


using System.Collections;

using System.Collections.Generic;

using System.Collections.Specialized;


using System.Text;

using System.Windows.Forms;


using System.Data.Common;

using Autodesk.ProcessPower.DataObjects;

using Autodesk.ProcessPower.DataObjects.DbEngine;

using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    /// <summary>
    /// SQL Server variant of the select command; the constructor only forwards its arguments, and
    /// all SQL text is produced in Prepare.
    /// </summary>
    public class PnPMsSQLSelectCommand : PnPDbSelectCommand
    {
        internal PnPMsSQLSelectCommand(PnPDbEngine dbEngine, string tabname, string condition, StringCollection sellist, [MarshalAs(UnmanagedType.U1)] bool bDistinct, List<PnPSortItem> orderBy) : base((dbEngine), tabname, condition, sellist, bDistinct, orderBy)
        {
        }

        void Destruct()
        {
        }

        /// <summary>
        /// Builds "select [distinct] columns from [schema].table [where condition] [order by ...]",
        /// then creates and prepares a DbCommand and stores it in Command. Example: select list {a,
        /// b}, no filter, schema dbo, table T, one descending sort on a gives "select " +
        /// ToIdentifier(a) + "," + ToIdentifier(b) + " from [dbo]." + ToIdentifier(T) + " order by
        /// " + ToIdentifier(a) + " desc".
        /// </summary>
        public override void Prepare()
        {
            DBEngine.CheckEngine();
            // This cast and the filter rendering sit outside the try block, so their exceptions
            // reach the caller without passing through HandleException; DBEngine must be a
            // PnPMsSQLDbEngine.
            PnPMsSQLDbEngine engine = (PnPMsSQLDbEngine)DBEngine;
            PnPQryNode node = ParsedFilter;
            // The condition stays null when there is no parsed filter, which later drops the where
            // clause.
            string condition = null;
            if (node != null)
            {
                PnPSQLFormatter formatter = m_dbEngine.FilterFormatter;
                condition = node.ToSQLString(formatter);
            }

            StringBuilder b = new StringBuilder(16000);
            try
            {
                b.Append("select ");
                if (Distinct)
                {
                    b.Append("distinct ");
                }

                if (SelectList != null && SelectList.Count != 0)
                {
                    // Despite its name, the flag means an item has already been written, so a
                    // comma goes before every item except the first.
                    bool first = false;
                    var _outer_enumerator = SelectList.GetEnumerator();
                    try
                    {
                        while (_outer_enumerator.MoveNext())
                        {
                            string s = _outer_enumerator.Current;
                            {
                                if (first)
                                {
                                    b.Append(",");
                                }

                                b.Append(m_dbEngine.ToIdentifier(s));
                                first = true;
                            }
                        }
                    }
                    finally
                    {
                        // The enumerator is disposed only if it implements IDisposable; the
                        // finally runs even when ToIdentifier throws mid-list.
                        IDisposable _base_enumerator = (object)_outer_enumerator as IDisposable;
                        if (_base_enumerator != null)
                        {
                            _base_enumerator.Dispose();
                        }
                    }
                }
                else
                {
                    // A null or empty select list selects all columns.
                    b.Append("*");
                }

                // Doubling closing brackets keeps a schema name inside its bracketed identifier,
                // e.g. a]b becomes [a]]b]; a null Schema interpolates as empty text, giving "[]."
                // here.
                string schema = engine.Schema?.Replace("]", "]]");
                string str = $" from [{schema}].";
                b.Append(str);
                b.Append(m_dbEngine.ToIdentifier(TableName));
                // The where clause is left out when the rendered condition is null or empty.
                if (!string.IsNullOrEmpty(condition))
                {
                    b.Append(" where ");
                    b.Append(condition);
                }

                if (OrderBy != null && OrderBy.Count > 0)
                {
                    b.Append(" order by ");
                    bool first = false;
                    var _outer_enumerator = OrderBy.GetEnumerator();
                    while (_outer_enumerator.MoveNext())
                    {
                        PnPSortItem item = _outer_enumerator.Current;
                        {
                            if (first)
                            {
                                b.Append(",");
                            }

                            b.Append(m_dbEngine.ToIdentifier(item.SortColumn));
                            // Only descending items get a keyword; ascending items rely on SQL's
                            // default ascending order.
                            if (item.SortDirection == ListSortDirection.Descending)
                            {
                                b.Append(" desc");
                            }

                            first = true;
                        }
                    }
                }

                // Command is assigned only after creation and Prepare both succeed, so a failure
                // leaves the previous Command in place.
                DbCommand cmd = m_dbEngine.CreateCommand(b.ToString());
                cmd.Prepare();
                Command = cmd;
            }
            catch (Exception e)
            {
                // The engine sees the exception first, then it is rethrown to the caller.
                DBEngine.HandleException(e);
                throw e;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// With disposing true, Destruct runs and base disposal follows even if Destruct throws;
        /// with false, only the base is called.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    Destruct();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    } // PnPMsSQLSelectCommand
} // namespace Autodesk.ProcessPower.DataObjects.DbEngine

/// <summary>
/// One synchronization row holding the same three values the iterators expose as RowId, Revision
/// and ClassName.
/// </summary>
class CacheSynchRow
{
    public long rowid;
    public short revision;
    public string classname;
    public CacheSynchRow()
    {
    }
} // CacheSynchRow

/// <summary>
/// Orders CacheSynchRow objects by rowid ascending, e.g. 5 against 9 gives -1 and equal ids give 0;
/// arguments of any other type fail the casts.
/// </summary>
class CacheSynchRowComparer : IComparer
{
    public CacheSynchRowComparer()
    {
    }

    public virtual int Compare(object x, object y)
    {
        CacheSynchRow left = (CacheSynchRow)x;
        long l_row_id;
        CacheSynchRow right = (CacheSynchRow)y;
        l_row_id = left.rowid;
        long r_row_id = right.rowid;
        if (l_row_id < r_row_id)
            return -1;
        return l_row_id == r_row_id ? 0 : 1;
    }
} // CacheSynchRowComparer

/// <summary>
/// Iterates synchronization rows from a data reader whose columns 0, 1 and 2 must hold an Int64 row
/// id, an Int16 revision and a string class name.
/// </summary>
class PnPDataReaderIterator : PnPSynchIterator
{
    public IDataReader m_reader;
    public PnPDbEngine m_dbEng;

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Next()
    {
        if (m_reader == null)
            return false;
        try
        {
            bool hasMore = m_reader.Read();
            GC.KeepAlive(this);
            return hasMore;
        }
        catch (Exception e)
        {
            m_dbEng.HandleException(e);
            throw e;
        }
    }

    /// <summary>
    /// Closes, then disposes the reader and clears the field, so later Next calls return false and
    /// a second Close does nothing.
    /// </summary>
    public override void Close()
    {
        var reader = m_reader;
        if (reader != null)
        {
            reader.Close();
            {
                var disposableReader = m_reader;
                if (disposableReader != null)
                {
                    disposableReader.Dispose();
                }
            }

            m_reader = null;
        }
    }

    /// <summary>
    /// Reads from the current reader row, so it is valid only after Next returned true; after Close
    /// the null reader throws NullReferenceException.
    /// </summary>
    public override long RowId
    {
        get
        {
            long val = m_reader.GetInt64(0);
            GC.KeepAlive(this);
            return val;
        }
    }

    public override short Revision
    {
        get
        {
            short val = m_reader.GetInt16(1);
            GC.KeepAlive(this);
            return val;
        }
    }

    public override string ClassName
    {
        get
        {
            string val = m_reader.GetString(2);
            GC.KeepAlive(this);
            return val;
        }
    }

    /// <summary>
    /// Disposing closes the reader before base disposal, which still runs if Close throws.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
    {
        if (A_0)
        {
            try
            {
                Close();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
} // PnPDataReaderIterator

/// <summary>
/// Walks an ArrayList of CacheSynchRow objects; m_pos is the index of the next element and
/// m_syncrow the current one.
/// </summary>
class PnPArrayIterator : PnPSynchIterator
{
    public ArrayList m_array;
    public CacheSynchRow m_syncrow;
    public int m_pos;

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Next()
    {
        if (m_array == null)
            return false;
        int cached_pos = m_pos;
        if (cached_pos < m_array.Count)
        {
            m_syncrow = (CacheSynchRow)m_array[cached_pos];
            m_pos = m_pos + 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Dropping the list makes later Next calls return false; m_pos is not reset.
    /// </summary>
    public override void Close()
    {
        m_array = null;
        m_syncrow = null;
    }

    /// <summary>
    /// The properties read m_syncrow, which is null before the first successful Next and after
    /// Close.
    /// </summary>
    public override long RowId
    {
        get
        {
            return m_syncrow.rowid;
        }
    }

    public override short Revision
    {
        get
        {
            return m_syncrow.revision;
        }
    }

    public override string ClassName
    {
        get
        {
            return m_syncrow.classname;
        }
    }

    [HandleProcessCorruptedStateExceptions]
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
    {
        if (A_0)
        {
            try
            {
                Close();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
} // PnPArrayIterator

/// <summary>
/// Column reference in an expression, resolved by name against a query's result columns and read
/// from result rows.
/// </summary>
class QueryColReference : PnPQryObjectRef
{
    protected PnPQuery m_query;

    protected string m_name;
    /// <summary>
    /// Copies the base state and the query; m_name is not copied, so the copy gets its name only
    /// when prepareSExpr runs. The allocated flag makes the finally call Dispose(true) only if
    /// base.CopyFrom throws.
    /// </summary>
    public QueryColReference(QueryColReference other)
    {
        bool allocated = false;
        try
        {
            base.CopyFrom(other);
            {
                m_query = other.m_query;
                m_query = other.m_query;
                allocated = true;
            }
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public QueryColReference(PnPQuery query)
    {
        bool allocated = false;
        try
        {
            m_query = query;
            allocated = true;
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public void CopyFrom(QueryColReference other)
    {
        base.CopyFrom(other);
        m_query = other.m_query;
    }

    public override object Clone()
    {
        return new QueryColReference(this);
    }

    /// <summary>
    /// Renders the object name with ColRefNameFormater, looks it up among the query's result
    /// columns and reports that column's type through t. Any failure, including a missing column or
    /// an error while rendering the name, is replaced by a column-not-found exception that carries
    /// m_name as known at that moment.
    /// </summary>
    public override void prepareSExpr(ref Type t, object o)
    {
        PnPColumn rescol = null;
        PnPExpressionException exception = null;
        try
        {
            PnPQryObjectName n = m_Name;
            ColRefNameFormater formatter = new ColRefNameFormater();
            string name = n.ToSQLString(formatter);
            m_name = name;
            rescol = m_query.FindColumnInResults(name);
            if (rescol == null)
            {
                exception = new PnPExpressionException(EQryError.eQrySynErColumnNotFound);
                exception.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
                throw exception;
            }

            t = rescol.ColumnType;
        }
        catch (Exception e)
        {
            e = null;
            exception = new PnPExpressionException(EQryError.eQrySynErColumnNotFound);
            exception.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
            throw exception;
        }

        GC.KeepAlive(this);
    }

    /// <summary>
    /// o must be a PnPRow, and m_name must have been set by prepareSExpr; a null column value is
    /// returned as DBNull.
    /// </summary>
    public override object executeSExpr(object o)
    {
        PnPRow row = (PnPRow)o;
        if (row.IsNull(m_name))
        {
            GC.KeepAlive(this);
            return Convert.DBNull;
        }

        object val = row[m_name];
        GC.KeepAlive(this);
        return val;
    }
} // QueryColReference

/// <summary>
/// Production whose object references all resolve against the same query's result columns.
/// </summary>
class QueryProduction : PnPQryProduction
{
    protected PnPQuery m_query;
    public QueryProduction(PnPQuery query)
    {
        bool allocated = false;
        try
        {
            m_query = query;
            allocated = true;
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public override PnPQryObjectRef makeObjectRef()
    {
        return new QueryColReference(m_query);
    }
} // QueryProduction

/// <summary>
/// Counts Next calls, so every row is counted whether or not it has nulls; the result is an int
/// system column named after the aggregate.
/// </summary>
class AggregateCountColumn : RTExpressionColumn
{
    int m_val;
    public AggregateCountColumn(string name) : base(null, null, name)
    {
        m_val = 0;
        PnPColumn rescol = new PnPColumn(name, typeof(int), -1);
        m_rescol = rescol;
        rescol.IsSystem = true;
        GC.KeepAlive(this);
    }

    public AggregateCountColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
    {
        m_val = 0;
        PnPColumn rescol = new PnPColumn(name, typeof(int), -1);
        m_rescol = rescol;
        rescol.IsSystem = true;
        GC.KeepAlive(this);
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
        ++m_val;
    }

    public override object Value
    {
        get
        {
            return m_val;
        }
    }
} // AggregateCountColumn

/// <summary>
/// Shared base for minimum and maximum. The result column is a renamed system clone of the source
/// column, and m_val stays DBNull until a value is seen. CompareTo returns true when the row's
/// value should replace the current one.
/// </summary>
abstract class AggregateMinMaxColumn : RTExpressionColumn
{
    protected object m_val;
    [return: MarshalAs(UnmanagedType.U1)]
    public abstract bool CompareTo(IComparable comparable, object val);
    public AggregateMinMaxColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
    {
        PnPColumn rescol = (PnPColumn)col.Clone();
        m_rescol = rescol;
        rescol.IsSystem = true;
        m_rescol.Name = name;
        Reset();
    }

    public override void Reset()
    {
        m_val = Convert.DBNull;
    }

    public override object Complete()
    {
        return m_val;
    }

    /// <summary>
    /// The first value is taken as is; if it is null, m_val stays DBNull and the next row is tried
    /// again. Later non-null values replace m_val when CompareTo agrees, and a current value that
    /// is not IComparable is never replaced.
    /// </summary>
    public override void Next(PnPRow row)
    {
        if (Convert.IsDBNull(m_val))
        {
            m_val = row[Column];
        }
        else if (!row.IsNull(Column))
        {
            IComparable compval = m_val as IComparable;
            if (compval != null)
            {
                var value = row[Column];
                if (CompareTo(compval, row[Column]))
                {
                    m_val = value;
                }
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
} // AggregateMinMaxColumn

class AggregateMinColumn : AggregateMinMaxColumn
{
    public AggregateMinColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool CompareTo(IComparable comparable, object val)
    {
        bool res = comparable.CompareTo(val) > 0;
        GC.KeepAlive(this);
        return res;
    }
} // AggregateMinColumn

class AggregateMaxColumn : AggregateMinMaxColumn
{
    public AggregateMaxColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool CompareTo(IComparable comparable, object val)
    {
        bool res = comparable.CompareTo(val) < 0;
        GC.KeepAlive(this);
        return res;
    }
} // AggregateMaxColumn

/// <summary>
/// Sums a column into a double system column, starting from 0.
/// </summary>
class AggregateSumColumn : RTExpressionColumn
{
    protected double m_val;
    public AggregateSumColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
    {
        PnPColumn rescol = new PnPColumn(name, typeof(double), -1);
        m_rescol = rescol;
        rescol.IsSystem = true;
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
        }
        else if (!row.IsNull(Column))
        {
            double val = Convert.ToDouble(row[Column]);
            m_val += val;
        }
    }

    public override object Value
    {
        get
        {
            return m_val;
        }
    }
} // AggregateSumColumn

/// <summary>
/// Average built on the sum, with m_cnt counting only non-null rows.
/// </summary>
class AggregateAvgColumn : AggregateSumColumn
{
    int m_cnt;
    public AggregateAvgColumn(PnPTable tab, PnPColumn col, string name) : base(tab, col, name)
    {
        m_cnt = 0;
    }

    public override void Reset()
    {
        m_val = 0;
        m_cnt = 0;
    }

    /// <summary>
    /// Divides the sum by the non-null count, e.g. 2, null, 4 gives 6 / 2 = 3.0; with no non-null
    /// rows it returns 0. The quotient is stored back into m_val, so Value afterwards returns the
    /// average.
    /// </summary>
    public override object Complete()
    {
        int cached_count = m_cnt;
        if (cached_count != 0)
        {
            m_val /= cached_count;
        }

        return m_val;
    }

    public override void Next(PnPRow row)
    {
        // The base adds the value, and the count rises under the same null test, so the two stay
        // in step.
        base.Next(row);
        if (!row.IsNull(Column))
            ++m_cnt;
    }
} // AggregateAvgColumn

/// <summary>
/// Column reference resolved against the filter's table, recording on the filter which kinds of
/// columns the expression uses.
/// </summary>
class TableColReference : PnPQryObjectRef
{
    protected PnPSelectFilter m_filter;
    protected string m_name;
    public TableColReference(TableColReference other)
    {
        bool allocated = false;
        try
        {
            base.CopyFrom(other);
            {
                m_filter = other.m_filter;
                allocated = true;
            }
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public TableColReference(PnPSelectFilter filter)
    {
        bool allocated = false;
        try
        {
            m_filter = filter;
            allocated = true;
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public void CopyFrom(TableColReference other)
    {
        base.CopyFrom(other);
        m_filter = other.m_filter;
    }

    public override object Clone()
    {
        return new TableColReference(this);
    }

    /// <summary>
    /// Uses only the identifier's Body as the column name. Expression and extension columns set
    /// flags on the filter, and plain columns are entered in ReferencedColumns with false. A lookup
    /// failure, including a null result that breaks the IsExpression read, becomes a
    /// column-not-found exception naming both the column and the table.
    /// </summary>
    public override void prepareSExpr(ref Type t, object o)
    {
        PnPColumn rescol = null;
        try
        {
            PnPIdent ident = m_Name.Name;
            m_name = ident.Body;
            PnPColumns cols = m_filter.Table.AllColumns;
            rescol = cols[m_name];
            if (rescol.IsExpression)
            {
                m_filter.HasExpressionColumn = true;
            }

            if (rescol.IsExtensionColumn)
            {
                m_filter.HasExtensionColumn = true;
            }

            if (!rescol.IsExpression && !rescol.IsExtensionColumn)
            {
                m_filter.ReferencedColumns[m_name] = false;
            }

            t = rescol.ColumnType;
        }
        catch (Exception e)
        {
            e = null;
            PnPExpressionException pe = new PnPExpressionException(EQryError.eQrySynErColumnNotFound);
            pe.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
            pe.Parameters[PnPException.PARAM_TABLENAME] = m_filter.Table.Name;
            throw pe;
        }

        GC.KeepAlive(this);
    }

    public override object executeSExpr(object o)
    {
        PnPRow row = (PnPRow)o;
        if (row.IsNull(m_name))
        {
            GC.KeepAlive(this);
            return Convert.DBNull;
        }

        object val = row[m_name];
        GC.KeepAlive(this);
        return val;
    }
} // TableColReference

/// <summary>
/// Parameter reference whose value comes from the filter's parameter list at position m_idx.
/// </summary>
class FilterParameterReference : PnPQryParRef
{
    protected PnPSelectFilter m_filter;
    public FilterParameterReference(FilterParameterReference other)
    {
        bool allocated = false;
        try
        {
            base.CopyFrom(other);
            {
                m_filter = other.m_filter;
                allocated = true;
            }
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public FilterParameterReference(PnPSelectFilter filter)
    {
        bool allocated = false;
        try
        {
            m_filter = filter;
            allocated = true;
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public void CopyFrom(FilterParameterReference other)
    {
        base.CopyFrom(other);
        m_filter = other.m_filter;
    }

    public override object Clone()
    {
        return new FilterParameterReference(this);
    }

    /// <summary>
    /// The type is reported as DBNull, since the parameter value is known only at execution.
    /// </summary>
    public override void prepareSExpr(ref Type t, object o)
    {
        t = typeof(DBNull);
        GC.KeepAlive(this);
    }

    public override object executeSExpr(object o)
    {
        return Value;
    }

    /// <summary>
    /// An index at or beyond the parameter count yields DBNull instead of throwing; assignments are
    /// discarded.
    /// </summary>
    public override object Value
    {
        get
        {
            if (m_idx < m_filter.Parameters.Count)
            {
                int cached_idx = m_idx;
                object val = m_filter.Parameters[cached_idx].Value;
                GC.KeepAlive(this);
                return val;
            }

            GC.KeepAlive(this);
            return Convert.DBNull;
        }
        set
        {
            // ignore
        }
    }
}
/// <summary>
/// Production binding column and parameter references to one filter, so the flags set while
/// preparing columns land on that filter.
/// </summary>
class TableProduction : PnPQryProduction
{
    protected PnPSelectFilter m_filter;
    public TableProduction(PnPSelectFilter filter)
    {
        bool allocated = false;
        try
        {
            m_filter = filter;
            allocated = true;
        }
        finally
        {
            if (!allocated)
            {
                Dispose(true);
            }
        }
    }

    public override PnPQryObjectRef makeObjectRef()
    {
        return new TableColReference(m_filter);
    }

    public override PnPQryParRef makeParRef()
    {
        return new FilterParameterReference(m_filter);
    }
} // TableProduction
