/*
 * Wraps the rows that prepared queries return so that callers see one PnPRow shape whatever kind
 * of query produced them. The abstract base turns integer positions and PnPColumn lookups into
 * column names through the prepared query, then sends every read to the subclass's string indexer.
 * Writes, edit calls and row identity go to the row returned by LeftRow. The subclasses differ in
 * which source row supplies a column: join rows, set (union) rows, full-join rows, single-table
 * rows and derived rows each choose differently. A null LeftRow is treated as a row that has been
 * deleted.
 */
namespace Autodesk.ProcessPower.DataObjects;

#nullable disable

using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// This is an abstract class the intent of which is to create a layer 
/// between external code the rows in a query result and internal code that might
/// actually use a different concrete row object to return for a PnPQueryResultsRow
/// </summary>
internal abstract class PnPQueryResultsRow : PnPRow
{
    /// <summary>
    /// Supplies the result's table, the column descriptor at each position and name-to-column
    /// resolution; subclasses reach it through PreparedQuery.
    /// </summary>
    PnPPreparedQuery m_prepquery;
    /// <summary>
    /// The row that owns the stored data; writes, edit calls and identity properties are forwarded
    /// to it, and null makes most members throw RowHasBeenDeleted.
    /// </summary>
    public abstract PnPRow LeftRow { get;}

    internal PnPQueryResultsRow(PnPPreparedQuery prepquery) 
    {
        m_prepquery = prepquery;
    }

    public override PnPTable Table
    {
        get { return m_prepquery.Table; }
    }

    public override Object this[PnPColumn col]
    {
        // Routes by name so that the subclass's string indexer decides which underlying row
        // supplies the value.
        get { return this[col.Name]; }
        set { this[col.Name] = value; }
    }
    public override Object this[int idx]
    {
        get
        {
            // Translates the position through the prepared query's descriptors; a null descriptor
            // means the position is outside the result columns and is reported as IndexOutOfRange.
            PnPColumn col = m_prepquery.GetColumnDesc(idx);
            if (col == null)
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            
            return this[col];
        }
        set
        {
            PnPColumn col = m_prepquery.GetColumnDesc(idx);
            if (col == null)
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            
            this[col] = value;
        }
    }
    public override Object this[String col]
    {
        // Every concrete row in this file overrides this getter with its own lookup.
        get
        { return null;}
        set
        {
            // Column names can be like Restype.Component.Property
            // these can sometimes fail as true Column names in the Table
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
            
            // Resolves the name, which may be qualified, to a column of the prepared query's table
            // and stores the value into the left row. A name with no match throws ReadOnlyColumn
            // with the table name, so only left-table columns can be written.
            PnPColumn joinedcol = m_prepquery.GetTableColumn(col);
            if (joinedcol != null)
            {
                leftrow[joinedcol] = value;
                return;
            }

            throw PnPException.Create(PnPCompletionStatus.ReadOnlyColumn,
                leftrow.Table.Name, col);
        }
    }

    /// <summary>
    /// Edit calls are forwarded to the left row, so editing a result row edits the stored row.
    /// </summary>
    public override void BeginEdit()
    {
        PnPRow leftrow = LeftRow;
        if (leftrow == null)
            throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

        leftrow.BeginEdit();
    }
    public override void CancelEdit()
    {
        PnPRow leftrow = LeftRow;
        if (leftrow == null)
            throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

        leftrow.CancelEdit();
    }
    public override void Delete()
    {
        // Result rows cannot remove their source rows.
        throw new NotSupportedException();
    }
    public override void EndEdit()
    {
        PnPRow leftrow = LeftRow;
        if (leftrow == null)
            throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

        leftrow.EndEdit();
    }
    public override bool IsNull(PnPColumn column)
    {
        // Goes through the string overload, which each subclass implements.
        return IsNull(column.Name);
    }
    public override bool IsNull(int idx)
    {
        PnPColumn col = m_prepquery.GetColumnDesc(idx);
        if (col == null)
            throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);

        return IsNull(col);
    }
    /// <summary>
    /// Reports a missing left row as Deleted instead of throwing, so callers can check state
    /// without catching.
    /// </summary>
    public override DataRowState RowState
    {
        get
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                return DataRowState.Deleted;

            return leftrow.RowState;
        }
    }
    public override void SetModified()
    {
        PnPRow leftrow = LeftRow;
        // Unlike the other forwarding members, this one does nothing when the left row is gone.
        if (leftrow == null)
            return;

        leftrow.SetModified();
    }
    public override string ClassName
    {
        get
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            return leftrow.ClassName;
        }
    }
    public override int RowId
    {
        get
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            return leftrow.RowId;
        }

        // The value is discarded; the id is always read from the left row.
        internal set { }
    }
    public override short RevisionNumber
    {
        get
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            return leftrow.RevisionNumber;
        }

        // Forwards to the left row, so the stored row's revision changes.
        internal set
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            leftrow.RevisionNumber = value;
        }
    }
    public override Guid RowGuid
    {
        get
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            return leftrow.RowGuid;
        }

        internal set
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            leftrow.RowGuid = value;
        }
    }
    public override long Timestamp
    {
        get
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            return leftrow.Timestamp;
        }

        internal set
        {
            PnPRow leftrow = LeftRow;
            if (leftrow == null)
                throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

            leftrow.Timestamp = value;
        }
    }

    internal PnPPreparedQuery PreparedQuery
    {
        get { return m_prepquery;}
    }

    /// <summary>
    /// Forwards the status to the left row and throws if it is gone.
    /// </summary>
    internal override void SetRowStatus(int val)
    {
        PnPRow leftrow = LeftRow;
        if (leftrow == null)
            throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

        leftrow.SetRowStatus(val);
    }
}
/// <summary>
/// This is a JoinResults row.
/// </summary>
internal sealed class PnPJoinQueryResultsRow : PnPQueryResultsRow
{
    /// <summary>
    /// m_mainrow comes from the left query; m_joinedrow may be null, and both members check it
    /// before use.
    /// </summary>
    PnPRow m_mainrow;
    PnPRow m_joinedrow;

    internal PnPJoinQueryResultsRow(PnPPreparedQuery prepquery,
        PnPRow mainrow, PnPRow joinedrow)
        : base(prepquery)
    {
        m_mainrow = mainrow;
        m_joinedrow = joinedrow;
    }

    public override Object this [String colname]
    {
        get 
        {
            try
            {
                // A column that the left query resolves is read from the main row, and any other
                // column is read from the joined row. Any exception during lookup or read is
                // caught, and the read then yields DBNull.Value, as it does when there is no
                // joined row.
                PnPColumn col = ((PnPPreparedJoinQuery)PreparedQuery).LeftQuery.GetTableColumn(colname);
                if (col != null)
                    return m_mainrow[colname];

                if (m_joinedrow != null)
                    return m_joinedrow[colname];
            }
            catch
            {
            }

            return DBNull.Value; 
        }
    }
    public override bool IsNull(String colname)
    {
        // A detached or deleted main row reports every column as null before any lookup.
        if (m_mainrow.RowState == DataRowState.Detached ||
            m_mainrow.RowState == DataRowState.Deleted)
            return true;

        PnPColumn col = ((PnPPreparedJoinQuery)PreparedQuery).LeftQuery.GetTableColumn(colname);
        if (col != null)
            return m_mainrow.IsNull(colname);

        if (m_joinedrow != null)
            return m_joinedrow.IsNull(colname);

        // The column is not on the left and there is no joined row, so it has no value.
        return true;
    }

    /// <summary>
    /// The main row is always the left row, so writes and edits reach the left table only.
    /// </summary>
    public override PnPRow LeftRow
    {
        get { return m_mainrow; }
    }
}

/// <summary>
/// This is a row for columns in UNION
/// </summary>
internal sealed class PnPSetQueryResultsRow : PnPQueryResultsRow
{
    PnPRow m_mainrow;
    /// <summary>
    /// Records which branch of the set query produced this row; column descriptors are fetched for
    /// that side.
    /// </summary>
    bool m_bLeft;

    internal PnPSetQueryResultsRow(PnPPreparedQuery prepquery,
        PnPRow mainrow, bool bLeft)
        : base(prepquery)
    {
        m_mainrow = mainrow;
        m_bLeft = bLeft;
    }

    public override Object this[String column]
    {
        get
        {
            PnPPreparedSetQuery psq = (PnPPreparedSetQuery)PreparedQuery;
            // Finds the result position of the requested name. For example, with results [A, B,
            // C], "B" gives idx 1, and getDsc(1, m_bLeft) returns the descriptor for that branch.
            List<PnPQueryColumnDescriptor> Columns = psq.DescribeResults();
            int idx = 0;
            foreach (PnPQueryColumnDescriptor coldsc in Columns)
            {
                if (coldsc.IsEqual(column))
                    break;

                idx++;
            }

            PnPQueryColumnDescriptor tempDsc = null;

            tempDsc = psq.getDsc(idx, m_bLeft); 

            // Reading through the branch descriptor lets one result position map to a differently
            // named source column on each side.
            return m_mainrow[tempDsc.Column] ;
        }
    }

    public override bool IsNull(String column)
    {
        PnPPreparedSetQuery psq = (PnPPreparedSetQuery)PreparedQuery;
        // Uses the same position lookup as the indexer, then tests the branch column for null.
        List<PnPQueryColumnDescriptor> Columns = psq.DescribeResults();
        int idx = 0;
        foreach (PnPQueryColumnDescriptor coldsc in Columns)
        {
            if (coldsc.IsEqual(column))
                break;

            idx++;
        }

        PnPQueryColumnDescriptor tempDsc = null;
        tempDsc = psq.getDsc(idx, m_bLeft);

        return m_mainrow.IsNull(tempDsc.Column);
    }

    public override PnPRow LeftRow
    {
        get { return m_mainrow; }
    }
}
/// <summary>
/// This is in a FullJoin row for columns that are not common.
/// </summary>
internal sealed class PnPFullJoinQueryResultsRow : PnPQueryResultsRow
{
    /// <summary>
    /// Either row may be null, because a full join keeps rows that matched on one side only.
    /// </summary>
    PnPRow m_mainrow;
    PnPRow m_joinedrow;

    internal PnPFullJoinQueryResultsRow(PnPPreparedQuery prepquery,
        PnPRow mainrow, PnPRow joinedrow)
        : base(prepquery)
    {
        m_mainrow = mainrow;
        m_joinedrow = joinedrow;
    }

    public override Object this[String colname]
    {
        get
        {
            if (m_mainrow != null)
            {
                // A detached or deleted main row yields DBNull for every column.
                if (m_mainrow.RowState == DataRowState.Detached ||
                    m_mainrow.RowState == DataRowState.Deleted)
                    return DBNull.Value;
            }

            if (m_mainrow != null)
            {
                // A column that the left query resolves is answered from the main row, and a null
                // cell gives DBNull. Otherwise the right query's resolution decides whether the
                // joined row answers.
                PnPColumn col = ((PnPPreparedEqualJoinQuery)PreparedQuery).LeftQuery.GetTableColumn(colname);
                if (col != null)
                {
                    if (!m_mainrow.IsNull(colname))
                        return m_mainrow[colname];
                    else
                        return DBNull.Value;
                }
            }
            if (m_joinedrow != null)
            {
                PnPColumn col = ((PnPPreparedEqualJoinQuery)PreparedQuery).RightQuery.GetTableColumn(colname);
                if (col != null)
                {
                    if (!m_joinedrow.IsNull(colname))
                        return m_joinedrow[colname];
                    else
                        return DBNull.Value;
                }
            }

            return DBNull.Value;
        }
    }

    public override bool IsNull(String colname)
    {
        if (m_mainrow != null)
        {
            // Returns false as soon as either side holds a value, so a column that both queries
            // resolve counts as non-null if either row has it.
            PnPColumn col = ((PnPPreparedEqualJoinQuery)PreparedQuery).LeftQuery.GetTableColumn(colname);
            if (col != null)
            {
                if (!m_mainrow.IsNull(colname))
                    return false;
            }
        }
        if (m_joinedrow != null)
        {
            PnPColumn col = ((PnPPreparedEqualJoinQuery)PreparedQuery).RightQuery.GetTableColumn(colname);
            if (col != null)
            {
                if (!m_joinedrow.IsNull(colname))
                    return false;
            }
        }
        // Neither side resolves the column with a value.
        return true;
    }

    public override PnPRow LeftRow
    {
        get
        {
            // Falls back to the joined row, so rows that exist only on the right side still have a
            // target for edits and identity.
            if (m_mainrow != null)
                return m_mainrow;
            else
                return m_joinedrow;
        }
    }
}
/// <summary>
/// This is a match for a TableResults row.
/// </summary>
internal sealed class PnPTableQueryResultsRow : PnPQueryResultsRow
{
    PnPRow m_row;

    internal PnPTableQueryResultsRow(PnPPreparedQuery prepquery, PnPRow row)
        : base(prepquery)
    {
        m_row = row;
    }

    public override Object this[String colname]
    {
        get
        {
            PnPRow row = LeftRow;
            if (row == null)
                return DBNull.Value;

            // Unqualified names go straight to the row. Qualified names must resolve through the
            // prepared query, and an unknown one throws ColumnDoesNotExist.
            if (String.IsNullOrEmpty(PnPQueryColumnDescriptor.GetQualifier(colname)))
                return row[colname];

            // Once the query table is disposed, qualified lookups are skipped and read as DBNull.
            if (PreparedQuery.Table.IsDisposed)
                return DBNull.Value;

            PnPColumn col = null;

            col = PreparedQuery.GetTableColumn(colname);
            if (col == null)
                throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist,
                    (PreparedQuery.Table != null) ? PreparedQuery.Table.Name : string.Empty, colname);
            return row[col];
        }
    }
    public override bool IsNull(String colname)
    {
        PnPRow row = LeftRow;
        if (row == null)
            return true;

        // Follows the same path as the indexer: unqualified names go direct, a disposed table
        // reads as null, and unresolved qualified names throw.
        if (String.IsNullOrEmpty(PnPQueryColumnDescriptor.GetQualifier(colname)))
            return row.IsNull(colname);

        if (PreparedQuery.Table.IsDisposed)
            return true;

        PnPColumn col = null;

        col = PreparedQuery.GetTableColumn(colname);
        if (col == null)
            throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist,
                    (PreparedQuery.Table != null) ? PreparedQuery.Table.Name : string.Empty, colname);

        return row.IsNull(col);
    }

    public override PnPRow LeftRow
    {
        get {
            // After disposal the row reports no left row, which the base class treats as deleted
            // and this class reads as null.
            if (PreparedQuery.Table.IsDisposed)
                return null;

            return m_row;
        }
    }
}

/// <summary>
/// A class that represents a derived row which contains contains derived columns.
/// </summary>
internal sealed class PnPDerivedRow : PnPQueryResultsRow
{
    /// <summary>
    /// m_row is the wrapped query row that supplies table columns and identity, m_dervals holds
    /// precomputed values found by descriptor Index, and m_colsdsc lists this row's columns in
    /// position order.
    /// </summary>
    internal PnPQueryResultsRow m_row;
    internal Object[] m_dervals;
    internal List<RTColumnDescriptor> m_colsdsc;

    internal PnPDerivedRow(PnPQueryResultsRow row,
        Object[] dervals,
        List<RTColumnDescriptor> colsdsc) : 
        base(row.PreparedQuery)
    {
        m_row = row;
        m_dervals = dervals;
        m_colsdsc = colsdsc;
    }

    public override PnPTable Table
    {
        get { return m_row.Table; }
    }

    public override Object this[PnPColumn col]
    {
        get { return this[col.Name]; }
        set { this[col.Name] = value; }
    }
    public override Object this[int idx]
    {
        get
        {
            // Positions index m_colsdsc directly, while the setter passes the position to the
            // wrapped row, which resolves it through the prepared query's columns.
            RTColumnDescriptor coldsc = m_colsdsc[idx];
            return this[coldsc];
        }
        set
        {
            m_row[idx] = value;
        }
    }
    public override Object this[String name]
    {
        get
        {
            // Names are matched without regard to case and the first match wins; an unmatched name
            // throws ColumnDoesNotExist.
            foreach (RTColumnDescriptor coldsc in m_colsdsc)
            {
                if (String.Compare(coldsc.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return this[coldsc];
                }
            }

            throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Table != null ? Table.Name : null, name);
        }
        // Writes go to the wrapped row, whose setter accepts only left-table columns, so derived
        // values cannot be written through this row.
        set
        {
            // if row is a derived row, then need to check column
            // is a normal column

            m_row[name] = value;
        }
    }


    internal Object this[RTColumnDescriptor coldsc]
    {
        get
        {
            // The descriptor's exact runtime type is compared, so a subclass of either descriptor
            // type falls through to the DBNull branch.
            if (coldsc.GetType() == typeof(RTTableColumnDescriptor))
            {
                return m_row[coldsc.Name];
            }
            else
            {
                if (coldsc.GetType() == typeof(RTDerivedColumnDescriptor))
                {
                    return m_dervals[((RTDerivedColumnDescriptor)coldsc).Index];
                }
                else
                {
                    // must be a match type
                    return DBNull.Value;
                }
            }
        }
    }

    public override void BeginEdit()
    {
        m_row.BeginEdit();
    }
    public override void CancelEdit()
    {
        m_row.CancelEdit();
    }
    public override void Delete()
    {
        throw new NotSupportedException();
    }
    public override void EndEdit()
    {
        m_row.EndEdit();
    }
    public override bool IsNull(PnPColumn column)
    {
        return IsNull(column.Name);
    }
    public override bool IsNull(int idx)
    {
        // Looks up the descriptor by position and uses the same type-based dispatch as the
        // indexer.
        RTColumnDescriptor coldsc = m_colsdsc[idx];
        return IsNull(coldsc);
    }
    public override bool IsNull(String name)
    {
        foreach (RTColumnDescriptor coldsc in m_colsdsc)
        {
            if (String.Compare(coldsc.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return IsNull(coldsc);
            }
        }
        throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Table != null ? Table.Name : null, name);
    }

    public Boolean IsNull(RTColumnDescriptor coldsc)
    {
        if (coldsc.GetType() == typeof(RTTableColumnDescriptor))
        {
            return m_row.IsNull(coldsc.Name);
        }
        else if (coldsc.GetType() == typeof(RTDerivedColumnDescriptor))
        {
            // Compares references, so only the DBNull.Value instance counts as null for a derived
            // value.
            return ((object)DBNull.Value) == m_dervals[((RTDerivedColumnDescriptor)coldsc).Index];
        }
        else
        { 
            // must be match
            return true;
        }
    }

    public override DataRowState RowState
    {
        get
        {
            return m_row.RowState;
        }
    }
    /// <summary>
    /// Deliberately empty: derived rows do not mark the wrapped row as modified.
    /// </summary>
    public override void SetModified()
    {}
    public override string ClassName
    {
        get
        { 
            return m_row.ClassName; 
        }
    }
    public override int RowId
    {
        get 
        {
            return m_row.RowId;
        }
    }
    public override short RevisionNumber
    {
        get
        {
            return m_row.RevisionNumber;
        }
        // Identity setters discard values; identity is only read from the wrapped row.
        internal set { }
    }
    public override Guid RowGuid
    {
        get
        {
            return m_row.RowGuid;
        }
        internal set { }
    }
    public override long Timestamp
    {
        get
        {
            return m_row.Timestamp;
        }
        internal set { }
    }

    public override PnPRow LeftRow
    {
        get
        {
            // Takes the wrapped row's LeftRow, so SetRowStatus and the other base members reach
            // the stored table row.
            return m_row.LeftRow;
        }
    }
}
