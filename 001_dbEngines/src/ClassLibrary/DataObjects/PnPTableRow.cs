using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

namespace Autodesk.ProcessPower.DataObjects {
/// <summary>
/// common PnPRow object for directly accessing PnPTable rows
/// </summary>
public abstract class PnPTableRow : PnPRow, ICloneable {
    /// <summary>
    /// Table containing rows
    /// </summary>
    protected PnPTable m_table;
    /// <summary>
    /// Underlying data row
    /// </summary>
    protected DataRow m_row;
    /// <summary>
    /// Columns changed while in edit mode
    /// </summary>
    protected Dictionary<string, object> m_changedCols;
    internal PnPTableRow(PnPTable table, DataRow row) {
        m_table = table;
        m_row = row;
        m_changedCols = null;
    }

    internal virtual void InitializeDataRow(DataRow row) {
    }

    //
    //	PnPRow interface
    //

    /// <summary>
    /// Gets table object containing current row
    /// </summary>
    public override PnPTable Table {
        get { return m_table; }
    }

    /// <summary>
    /// Gets class name where row is locally linked
    /// </summary>
    public override string ClassName {
        get {
            return (string)this[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME];
        }
    }

    /// <summary>
    /// Gets or sets unique row identifier - primary key
    /// </summary>
    public override int RowId {
        get {
            return(GetBaseRow().RowId);
        }
        
        internal set {
            GetBaseRow().RowId = value;
        }
    }

    internal virtual bool InEditMode {
        get {
            return GetBaseRow().InEditMode;
        }
        
        set {
            GetBaseRow().InEditMode = value;
        }
    }

    /// <summary>
    /// Gets or sets action revision level in the object's life cycle
    /// </summary>
    public override short RevisionNumber {
        get {
            PnPTableRow baserow = this;
            while (baserow.GetBaseRow() != null) baserow = baserow.GetBaseRow();
            return Convert.ToInt16(baserow[PnPInformationSchema.PNPBASE_TABLE.REVISION]);
        }

        internal set {
            SetPropertyValue(PnPInformationSchema.PNPBASE_TABLE.REVISION, value);
        }
    }

    /// <summary>
    /// Gets or sets the timestamp of the last-updated record.
    /// </summary>
    /// <value>The timestamp.</value>
    public override long Timestamp {
        get {
            PnPTableRow baserow = this;
            while (baserow.GetBaseRow() != null) baserow = baserow.GetBaseRow();
            return Convert.ToInt64(baserow[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP]);
        }
        internal set {
            PnPTableRow baserow = this;
            while (baserow.GetBaseRow() != null) baserow = baserow.GetBaseRow();
            DataRow row = baserow.GetDataRowCheck();
            row[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP] = value;
            baserow.MarkColumnChange(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP, value);
        }
    }

    /// <summary>
    /// Sets the timestamp.
    /// </summary>
    /// <remarks>Do not remove this method as it is required.  Do not use the internal timestamp.set, but this method instead,
    /// as this is now public in the interface to support xManager.</remarks>
    [System.ComponentModel.Browsable(false)]
    public void SetTimestamp(long val) {
        Timestamp = val;
    }

    /// <summary>
    /// Gets or sets the row guid.
    /// </summary>
    /// <value>The row guid.</value>
    public override Guid RowGuid {
        get {
            PnPTableRow baserow = this;
            while (baserow.GetBaseRow() != null) baserow = baserow.GetBaseRow();
            return PnPHelpers.GetGuid(baserow[PnPInformationSchema.PNPBASE_TABLE.PNPGUID]);
        }

        internal set {
            SetPropertyValue(PnPInformationSchema.PNPBASE_TABLE.PNPGUID, value);
        }
    }

    internal override void SetRowStatus(int val) {
        SetPropertyValue(PnPInformationSchema.PNPBASE_TABLE.STATUS, val);
    }

    /// <summary>
    /// Gets or sets value stored in specified column
    /// </summary>
    public override object this[PnPColumn col] {
        get {
            if ((GetBaseRow() == null) ||
                 ((Table != null) &&
                  ((PnPDatabase.CompareIdentifiers(col.Table.Name, Table.Name) == 0) ||
                    Table.ExtensionColumns.Contains(col.Name)))) {
                if (col.IsExtensionColumn) { 
                    return(GetExtensionColumnValue(col.Name));
                }
                
                DataRow dataRow = GetDataRowCheck();
                
                if (col.IsExpression) return(GetExpressionColumnValue(col));

                if (dataRow.RowState == DataRowState.Deleted) return(dataRow[col.Name, DataRowVersion.Original]);
                
                return(dataRow[col.Name]);
            }
            else {
                return(GetBaseRow()[col]);
            }
        }
        
        set {
            if (col == null || col.IsReadOnly) {
                throw PnPException.Create(PnPCompletionStatus.ReadOnlyColumn, Table.Name, col != null ? col.Name : string.Empty);
            }
            
            SetPropertyValueInternal(col, value);
        }
    }

    /// <summary>
    /// Returns row's version of value stored in specified column.
    /// </summary>
    public virtual object this[PnPColumn col, DataRowVersion ver] {
        get {
            if ((GetBaseRow() == null) ||
                 ((Table != null) &&
                  ((PnPDatabase.CompareIdentifiers(col.Table.Name, Table.Name) == 0) ||
                    Table.ExtensionColumns.Contains(col.Name)))) {
                if (col.IsExtensionColumn) {
                    return(GetExtensionColumnValue(col.Name, ver));
                }
                if (col.IsExpression) return(GetExpressionColumnValue(col));

                DataRow dataRow = GetDataRowCheck();

                if (dataRow.HasVersion(ver)) return(dataRow[col.Name, ver]);

                return(dataRow[col.Name]);
            }
            else {
                return(GetBaseRow()[col, ver]);
            }
        }
    }

    /// <summary>
    /// Gets or sets value stored in specified column
    /// </summary>
    public override object this[int colidx] {
        get {
            PnPColumn col = m_table.AllColumns[colidx];
            return(this[col]);
        }
        
        set {
            PnPColumn col = m_table.AllColumns[colidx];
            this[col] = value;
        }
    }

    /// <summary>
    /// Returns row's version of value stored in specified column.
    /// </summary>
    public virtual object this[int colidx, DataRowVersion ver] {
        get {
            PnPColumn col = m_table.AllColumns[colidx];
            return(this[col, ver]);
        }
    }

    /// <summary>
    /// Gets or sets value stored in specified column
    /// </summary>
    public override object this[string column] {
        get {
            PnPColumn col = m_table.AllColumns[column];
            return this[col];
        }
        
        set {
            PnPColumn col = null;
            
            if (Table != null) {
                col = Table.AllColumns[column];
            }
            
            this[col] = value;
        }
    }

    /// <summary>
    /// Returns row's version of value stored in specified column.
    /// </summary>
    public virtual object this[string column, DataRowVersion ver] {
        get {
            PnPColumn col = m_table.AllColumns[column];
            return(this[col, ver]);
        }
    }
    
    internal void SetPropertyValueInternal(PnPColumn col, object value) {
        if (Table != null && Table.Database != null)
            Table.Database.CheckVersion();
        
        if ((GetBaseRow() == null) ||
             ((Table != null) &&
              ((PnPDatabase.CompareIdentifiers(col.Table.Name, Table.Name) == 0) ||
              	Table.ExtensionColumns.Contains(col.Name)))) {
            object origval = null;
            
            if (!InEditMode && Table != null && RowState != DataRowState.Detached) {
                if (col.IsExpression) {
                    PnPExpressionColumnEventArgs args = new PnPExpressionColumnEventArgs (PnPExpressionAction.Get, this, col);
                    Table.OnExpressionColumnValueRequired(args);
                    origval = args.Value;
                }
                else {
                    origval = GetDataRowCheck()[col.Name];
                }
                
                if (Table.Database != null) {
                    Table.Database.OnColumnOperationOccurred(PnPOperationCode.ColumnUpdated, this, col, origval, value);
                }
                Table.FireColumnChanging(new PnPColumnChangeEventArgs(this, col, value, origval));
            }
            
            if (!col.IsExtensionColumn) {
                value = col.ValidateValue(value);

                if (col.IsExpression) {
                    if (col.Expression == PnPColumn.ReadWriteCallback) {
                        PnPExpressionColumnEventArgs args = new PnPExpressionColumnEventArgs (PnPExpressionAction.Set, this, col, value);
                        Table.OnExpressionColumnValueChanged(args);
                    }
                }
                else {
                    GetDataRowCheck()[col.Name] = value;
                    Timestamp = System.DateTime.UtcNow.Ticks;
                    MarkColumnChange(col.Name, value);
                }
            }
            else {
                SetExtensionColumnValue(col.Name, value);
            }

            // We don't save original value if we're not in edit mode.
            if (!InEditMode) {
                SetModified();
                
                if (Table != null && RowState != DataRowState.Detached) {
                    if (origval == null) {
                        origval = GetDataRowCheck()[col.Name];
                    }
                    Table.FireColumnChanged(new PnPColumnChangeEventArgs(this, col, value, origval));
                }
            }
        }
        else {
            GetBaseRow().SetPropertyValueInternal(col, value);
        }
    }
    
    /// <summary>
    /// Sets value for specified column by its name, doesn't rise any event notifications
    /// </summary>
    public override void SetPropertyValue(string column, object value) {
        if ((GetBaseRow() == null) ||
             ((Table != null) &&
              ((Table.Columns.Contains(column)) ||
               (Table.ExtensionColumns.Contains(column))
              ))) {
            if (Table.ExtensionColumns.Contains(column)) {
                // There's no way to support this yet. Get the column from the base table, not the proxy table,
                // if you want to set a property
                return;
            }
            PnPColumn col = Table.Columns[column];
            value = col.ValidateValue(value);
             
            if (col.IsExpression) {
                if (col.Expression == PnPColumn.ReadWriteCallback) {
                    PnPExpressionColumnEventArgs args = new PnPExpressionColumnEventArgs (PnPExpressionAction.Set, this, col, value);
                    Table.OnExpressionColumnValueChanged(args);
                }
            }
            else {
                GetDataRowCheck()[column] = value;
                Timestamp = System.DateTime.UtcNow.Ticks;
                MarkColumnChange(column, value);
            }
        }
        else {
            GetBaseRow().SetPropertyValue(column, value);
        }
    }

    internal void SetExtensionColumnValue(string column, object value) {
        if (Table == null) return;
        System.Collections.Specialized.StringCollection extensions = Table.RuntimeExtensions;
        PnPXDbReferenceManager xdbreferences = Table.Database.XDbReferenceManager;
        PnPXDbReferenceCollection delta = xdbreferences.ProjectReference.References;
        if (!xdbreferences.IsNewXDb) {
            delta = xdbreferences.References;
        }
        foreach (PnPXDbReference deltareference in delta) {
            if (deltareference.ColumnMap.Contains(column)) {
                PnPXDbColumnMapEntry mapentry = deltareference.ColumnMap[column];

                deltareference.SetColumnValue(mapentry, this, value);
                SetModified();
                return;
            }
        }
    }
    
    /// <summary>
    /// Sets modified Row state
    /// </summary>
    public override void SetModified() {
        if (GetBaseRow() == null) {
            DataRow drow = GetDataRowCheck();

            if (!drow.HasVersion(DataRowVersion.Proposed) && drow.RowState == DataRowState.Unchanged) {
                drow.SetModified();
            }
        }
        else {
            GetBaseRow().SetModified();
        }
    }
    
    internal virtual void SetAdded() {
        DataRow drow = GetDataRowCheck();
        if (GetBaseRow() == null) {
            if (drow.RowState == DataRowState.Unchanged) {
                drow.SetAdded();
            }
        }
        else {
            GetBaseRow().SetAdded();
            drow.SetAdded();
        }
    }
    
    //
    //	Object interface
    //

    /// <summary>
    /// Begins edit for PnPRow
    /// </summary>
    public override void BeginEdit() {
        if (Table != null && !InEditMode) Table.OnRowChanging(new PnPRowChangeEventArgs(PnPRowAction.Change, this, Table.Name, RowId));
        
        InEditMode = true;
        
        // For certain infrastructure objects, there is no underlying concrete DataRow or PnPRow, so
        // we need to lazy fault the DataRow here, since that's the point of touching it anyway
        GetDataRowCheck().BeginEdit();
        // For derived rows, the base row has a concrete DataRow, but the derived doesn't (yet). This
        // isn't quite right, but since the powers that be think the DataRow approach is prone to worse problems,
        // we'll kluge around the situation as necessary...
        if (GetBaseRow() != null) GetBaseRow().BeginEdit();
    }
    
    /// <summary>
    /// Cancels edit.
    /// </summary>
    public override void CancelEdit() {
        if (m_row == null) {  // For now, new internal (unattached) rows can't be cancel-edited.
            return;
        }
        int rowid = RowId; // Cache now, since if we were adding a new row, the RowId will go away on cancel edit.
        
        GetDataRowCheck().CancelEdit();
        if (GetBaseRow() != null) GetBaseRow().CancelEdit();
        m_changedCols = null;
        if (InEditMode) {
            InEditMode = false;
            if (Table != null) Table.OnRowChanged(new PnPRowChangeEventArgs(PnPRowAction.Rollback, this, Table.Name, rowid));
        }
    }
    
    /// <summary>
    /// Ends edit.
    /// </summary>
    public override void EndEdit() {
        if (m_row == null) {  // For now, new internal (unattached) rows can't be ended-edit.
            return;
        }
        if (RowState != DataRowState.Detached) {
            PnPRowConstraintsCheckEventArgs args = new PnPRowConstraintsCheckEventArgs(this, PnPRowAction.Change);
            Table.Database.OnRowConstraintsCheck(args);
            if (args.Cancel) {
                throw PnPException.Create(PnPCompletionStatus.ConstraintViolation);
            }
        }
        EndEditInternal(true);
    }

    internal void EndEditInternal(bool bFireRowOperationOccurred) {
        if (m_row == null) {  // For now, new internal (unattached) rows can't be ended-edit.
            return;
        }
        DataRow row = GetDataRowCheck();
        PnPDatabase database = Table.Database;
        if (row.RowState == DataRowState.Detached) {
            InEditMode = false;
            return;
        }
        PnPRowUpdatedData rowupdateddata = null;

        // If we're not resyncing the database after recovering from a merge, in which case we presumably
        // want to report the changes, mark the edit as an update unless we know otherwise
        if (bFireRowOperationOccurred && HasChangedColumns()) {
            if (rowupdateddata == null) {
                rowupdateddata = new PnPRowUpdatedData(Table.Name, RowId, RowState);
            }
            for (PnPTableRow tablerow = this; tablerow != null; tablerow = tablerow.GetBaseRow()) {
                Dictionary<string, object> changedcoldict = tablerow.GetChangedColumns();
                if (changedcoldict != null) {
                    DataRow drow = tablerow.GetDataRowNoCheck();
                    foreach (KeyValuePair<string, object> pair in changedcoldict) {
                        object newval = drow[pair.Key, DataRowVersion.Current];
                        rowupdateddata.Add(pair.Key, newval);
                    }
                }
            }
        }

        Dictionary<string, ArrayList> changedcols = new Dictionary<string, ArrayList>(StringComparer.Ordinal); // Map, col name -> list of (column, current value, new value)
        Dictionary<string, object> changedcoldict2 = GetChangedColumns();
        if (changedcoldict2 != null) {
            foreach (KeyValuePair<string, object> pair in changedcoldict2) {
                object val = row[pair.Key, DataRowVersion.Current];
                object newval = pair.Value == null ? DBNull.Value : pair.Value;
                PnPColumn col = Table.Columns[pair.Key];
                int cmp = col.Compare(newval, val);
                if (cmp != 0) {
                    ArrayList vallist = new ArrayList();
                    vallist.Add(col);
                    vallist.Add(val);
                    vallist.Add(newval);
                    changedcols.Add(col.Name, vallist);
                    Table.FireColumnChanging(new PnPColumnChangeEventArgs(this, col, newval, val));
                }
            }
        }
        
        if (changedcols.Count > 0) {
            row.EndEdit();

            foreach (KeyValuePair<string, ArrayList> pair in changedcols) {
                PnPColumn col = (PnPColumn)pair.Value[0];
                object val = pair.Value[1];
                object newval = pair.Value[2];
                Table.FireColumnChanged(new PnPColumnChangeEventArgs(this, col, newval, val));
            }
            SetModified();
        }
        else {
            row.CancelEdit();
        }
        
        m_changedCols = null;
        if (GetBaseRow() != null) {
            GetBaseRow().EndEditInternal(false);
        }
        InEditMode = false;
        if (Table != null) Table.OnRowChanged(new PnPRowChangeEventArgs(PnPRowAction.Commit, this, Table.Name, RowId));

        if (rowupdateddata != null) {
            database.OnRowOperationOccurred(PnPOperationCode.RowUpdated, rowupdateddata);
        }
    }
    
    /// <summary>
    /// Deletes row from the table
    /// </summary>
    public override void Delete() {
        if (Table != null) Table.RemoveConcreteRow(this);
    }
    
    internal void RemoveFromCache() {
        if (m_row != null) {
            m_row.Delete();
            m_row.AcceptChanges();
            m_row = null;
        }
    }
    
    //
    //	PnPRow interface
    //

    /// <summary>
    /// Returns true if value in specified column is null
    /// </summary>
    public override bool IsNull(PnPColumn column) {
        return IsNull(column.Name);
    }
    
    /// <summary>
    /// Returns true if value in specified column is null
    /// </summary>
    public override bool IsNull(int columnIndex) {
        PnPColumn column = m_table.AllColumns[columnIndex];
        return IsNull(column.Name);
    }
    
    /// <summary>
    /// Returns true if value in specified column is null
    /// </summary>
    public override bool IsNull(string columnName) {
        if ((GetBaseRow() == null) ||
            Table.Columns.Contains(columnName) || Table.ExtensionColumns.Contains(columnName)) {
            if (Table.ExtensionColumns.Contains(columnName)) {
                object obj = GetExtensionColumnValue(columnName);
                return(obj == null || obj == DBNull.Value);
            }
            
            DataRow row = GetDataRowCheck();
            PnPColumn column = Table.Columns[columnName];
            
            if (column.IsExpression) return(GetExpressionColumnValue(column) == DBNull.Value);

            if (row.RowState == DataRowState.Deleted) return(row.IsNull(column.AsDataColumn(), DataRowVersion.Original));
            
            return(row.IsNull(column.AsDataColumn()));
        }
        else {
            return(GetBaseRow().IsNull(columnName));
        }
    }

    // Returns the concrete data row as it is, without loading it.
    internal DataRow GetDataRowNoCheck() {
        return m_row;
    }

    // If table is a DirectTable, this method returns the concrete data row. If concrete data row doesn't exist
    // (i.e., the row is not in memory), this method forcefully loads the entire row (including
    // all of its extension columns) from persistent storage and returns the concrete data row.
    internal DataRow GetDataRowCheck() {
        if (m_row == null) {
            if (Table.IsDisposed) {
                throw PnPException.Create(PnPCompletionStatus.ObjectExposed);
            }
            Exception ressourceexception = null;
            PnPRowIdArray rowids = new PnPRowIdArray();
            PnPTableRow[] rows = new PnPTableRow[1];
            rowids.AddLast(RowId);
            rows[0] = this;
            Dictionary<int, PnPDirectTableRow> caststocheck = new Dictionary<int, PnPDirectTableRow>();
            Table.Database.LoadDataRowsFast(Table, rowids, true, ref ressourceexception, caststocheck, true);
            Table.InitializeRowsCollection(rowids, rows);
            if (ressourceexception != null) {
                throw ressourceexception;
            }
        }
        if (m_row == null) {
            throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
        }
        return m_row;
    }

    internal void DeleteDataRow() {
        if (m_row != null) {
            m_row.Delete();
        }
    }

    internal void AcceptDataRowChanges() {
        if (m_row != null) {
            m_row.AcceptChanges();
        }
    }

    internal void RejectDataRowChanges() {
        if (m_row != null) {
            m_row.RejectChanges();
        }
    }

    // Returns BaseTable row if row is in derived table, otherwise null.
    internal virtual PnPTableRow GetBaseRow() {
        return null;
    }

    /// <summary>
    /// Returns RowState of PnPRow.
    /// </summary>
    public override DataRowState RowState {
        get {
            DataRowState rowstate = DataRowState.Unchanged;
            if (m_row == null) {
                return DataRowState.Detached;
            }
            if (GetBaseRow() != null) {
                rowstate = GetBaseRow().RowState;
            }
            if (rowstate != DataRowState.Unchanged) {
                return rowstate;
            }
            return GetDataRowCheck().RowState;
        }
    }

    /// <summary>
    /// Copy a detached row cloned from this row. The clone will contain no context information, since 
    /// it can't be accessed via any external means such as SAL (or attached database events).
    /// </summary>
    public virtual object Clone() {
        // We are using NewRow here, since it is (in my mind at least) more natural for a "NewRow" operation to
        // clone the values for its parent row. Besides, we're doing *All* the columns, so there's no difference really
        PnPTableRow newrow = (PnPTableRow)(Table.NewRow(RowId));
        
        // We are setting all the columns (including PNPBASE and extension columns) that we can.
        // Setting the PnPBASE columns this way sets them in all the derived and base tables, since
        // we are inserting a new PnPRow object, not a new row in a particular table.
        for (int i = 0; i < Table.AllColumns.Count; i++) {
            PnPColumn col = Table.AllColumns[i];
            newrow.SetPropertyValue(col.Name, this[col.Name]);
        }

        return newrow;
    }

    // Note: Normally we'd flush the source, but since PnP doesn't flush its database to
    // disk any time, we'll just do all the work of a flush that we logically can (and
    // none we can't).
    /// <summary>
    ///	Flush any updates to this row to the source.
    /// </summary>
    public void AcceptChanges() {
        PnPTableRow baserow = GetBaseRow();
        if (baserow != null) baserow.AcceptChanges();
        if (m_row != null) m_row.AcceptChanges();
    }

    /// <summary>
    /// Reload self from table and override all changes
    /// </summary>
    public void RejectChanges() {
        PnPTableRow baserow = GetBaseRow();
        if (baserow != null) baserow.RejectChanges();
        if (m_row != null) m_row.RejectChanges();
    }

    internal void MarkColumnChange(string column, object value) {
        DataRow dataRow = GetDataRowNoCheck();
        if (InEditMode && dataRow.RowState != DataRowState.Detached) {
            if (m_changedCols == null) {
                m_changedCols = new Dictionary<string, object>(StringComparer.Ordinal);
            }
            m_changedCols[column] = value;
        }
    }

    internal Dictionary<string, object> GetChangedColumns() {
        return m_changedCols;
    }
    
    internal bool HasChangedColumns() {
        if (m_changedCols != null) {
            return true;
        }
        PnPTableRow baserow = GetBaseRow();
        return (baserow != null && baserow.HasChangedColumns());
    }
}

}
