using System;
using System.Data;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects {
/// <summary>
/// A row of a PnPTable or of a query result.
/// </summary>
public abstract class PnPRow : PnPAbstractRow {
    public abstract object this[PnPColumn col] { get; set; }

    public abstract bool IsNull(PnPColumn column);

    public abstract Guid RowGuid { get; internal set; }

    public abstract short RevisionNumber { get; internal set; }

    public abstract long Timestamp { get; internal set; }

    public abstract string ClassName { get; }

    public abstract DataRowState RowState { get; }

    internal abstract void SetRowStatus(int val);

    public abstract void SetModified();

    public abstract void BeginEdit();

    public abstract void CancelEdit();

    public abstract void EndEdit();

    public abstract void Delete();

    /// <summary>
    /// Sets value for specified column by its name
    /// </summary>
    public virtual void SetPropertyValue(string column, object value) {
        this[column] = value;
    }

    /// <summary>
    /// Value of an expression column: the application supplies Callback columns through
    /// PnPTable.ExpressionColumnValueRequired; other expressions are evaluated over this row.
    /// </summary>
    internal object GetExpressionColumnValue(PnPColumn col) {
        string expr = col.Expression;
        if (string.IsNullOrEmpty(expr) || expr == PnPColumn.Callback || expr == PnPColumn.ReadWriteCallback) {
            PnPExpressionColumnEventArgs args = new PnPExpressionColumnEventArgs(PnPExpressionAction.Get, this, col);
            Table.OnExpressionColumnValueRequired(args);
            return args.Value;
        }
        PnPQryParser parser = new PnPQryParser();
        parser.SetProduction(new EvaluatedColumnProduction(Table));
        PnPQryNode node = parser.ParseExpression(expr);
        Type type = null;
        node.prepareSExpr(ref type, this);
        return node.executeSExpr(this);
    }

    /// <summary>
    /// Value of an extension column from the external reference that maps it; null if none maps it.
    /// </summary>
    internal object GetExtensionColumnValue(string column) {
        PnPXDbReference reference = FindExtensionReference(column);
        return reference != null ? reference.GetColumnValue(reference.ColumnMap[column], this) : null;
    }

    internal object GetExtensionColumnValue(string column, DataRowVersion ver) {
        PnPXDbReference reference = FindExtensionReference(column);
        return reference != null ? reference.GetColumnValue(reference.ColumnMap[column], this, ver) : null;
    }

    private PnPXDbReference FindExtensionReference(string column) {
        if (Table == null || Table.Database == null) return null;
        PnPXDbReferenceManager xdbreferences = Table.Database.XDbReferenceManager;
        PnPXDbReferenceCollection delta = xdbreferences.ProjectReference.References;
        if (!xdbreferences.IsNewXDb) {
            delta = xdbreferences.References;
        }
        foreach (PnPXDbReference reference in delta) {
            if (reference.ColumnMap.Contains(column)) return reference;
        }
        return null;
    }
}
}
