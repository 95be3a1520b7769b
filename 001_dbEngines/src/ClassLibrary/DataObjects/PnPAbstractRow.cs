using System;

namespace Autodesk.ProcessPower.DataObjects {
/// <summary>
/// The least a row offers: its table, row id and column values by index or name.
/// </summary>
public abstract class PnPAbstractRow : IDisposable {
    /// <summary>
    /// Releases the resources of the row.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
    }

    /// <summary>
    /// Gets table object containing current row
    /// </summary>
    public abstract PnPTable Table { get; }

    /// <summary>
    /// Gets or sets unique row identifier
    /// </summary>
    public abstract int RowId { get; internal set; }

    public abstract object this[int columnIndex] { get; set; }

    public abstract object this[string column] { get; set; }

    public abstract bool IsNull(int columnIndex);

    public abstract bool IsNull(string columnName);
}
}
