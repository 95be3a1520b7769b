/*
 * Caches one table's row objects in a dictionary keyed by row id, filling it from the table's
 * DataTable and falling back to database loads when a row is not cached. The Initialize overloads
 * and AddItem fill the map, and AddItem and RemoveItem keep the database's base-row cache in step
 * for base-table rows. Find checks the map first, then the database. Add and Remove go through the
 * table and the row (AcquireRowId, AddRow, Delete) rather than editing the map directly.
 * Enumeration walks the dictionary values, so order follows the dictionary, not row ids.
 */
using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.DataObjects {
/// <summary>
/// Ordered list of row identifiers.
/// </summary>
public class PnPRowIdArray : LinkedList<int> {
  public PnPRowIdArray()
      : base() {
  }
  /// <summary>
  /// Copies the ids in enumeration order; being a linked list, it keeps duplicates and offers no
  /// indexing, so callers pair ids with other arrays by walking positions.
  /// </summary>
  public PnPRowIdArray(IEnumerable<int> rows)
      : base(rows) {
  }
};

/// <summary>
/// Enumerates the cached PnPRow objects of a table.
/// </summary>
public class PnPCachedRowsEnumerator: IEnumerator<PnPRow> {
    #region Constructors & Fields

    public PnPTable m_table;
    public IEnumerator m_iter;
    
    internal PnPCachedRowsEnumerator(PnPTable table, IEnumerator iter) {
        m_table = table;
        m_iter = iter;
    }

    #endregion
    
    /// <summary>
    /// The cast holds because PnPRows builds this enumerator only over its Dictionary&lt;int,
    /// PnPRow&gt; values.
    /// </summary>
    public PnPRow Current { get { return ((PnPRow)m_iter.Current); } }

    public bool MoveNext() { return(m_iter.MoveNext()); }
    
    public void Reset() { m_iter.Reset(); }

    object IEnumerator.Current { get { return(Current); }}
    
    public void Dispose() { }
}

/// <summary>
/// Provides a container for PnPRow objects, and supports standard collection and 
/// iteration operations over the internal object list.
/// </summary>
public sealed class PnPRows : ICollection<PnPRow> {

    #region Constructors & Fields

    private PnPTable         m_tab;
    private Dictionary<int, PnPRow> m_rowsmap;
    
    internal PnPRows(PnPTable tab) {
        m_tab = tab;
        m_rowsmap = new Dictionary<int, PnPRow>();
    }

    /// <summary>
    /// Wraps every non-deleted DataRow, choosing a base-table row when the table has no BaseTable
    /// and a derived row otherwise. Unlike the id-based overloads it skips the IsLoaded check, so
    /// rows already in the map make AddItem throw on a duplicate key.
    /// </summary>
    internal void Initialize() {
        if (Table != null) {
            foreach (DataRow dataRow in Table.AsDataTable().Rows) {
                if (dataRow.RowState != DataRowState.Deleted) {
                    if (Table.BaseTable == null) {
                        AddItem(new PnPBaseTableRow(Table, dataRow));
                    }
                    else {
                        AddItem(new PnPDerivedTableRow(Table, dataRow));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads only ids that are not yet cached; ids with no matching DataRow are skipped silently.
    /// Rows.Find relies on the DataTable having a primary key.
    /// </summary>
    internal void Initialize(PnPRowIdArray rowids) {
        if (rowids == null || Table == null) return;
        DataTable dataTable = Table.AsDataTable();
        foreach (int rowid in rowids) {
            if (!IsLoaded(rowid)) {
            DataRow dataRow = dataTable.Rows.Find(rowid);
                if (dataRow != null) {
                    if (Table.BaseTable == null) {
                        AddItem(new PnPBaseTableRow(Table, dataRow));
                    }
                    else {
                        AddItem(new PnPDerivedTableRow(Table, dataRow));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Pairs rowids and rows by position: the nth id binds the nth row object, so rows needs at
    /// least as many entries as rowids. pos advances even when an id is not found, which keeps the
    /// pairing aligned. A row already cached still gets its DataRow rebound but is not added again.
    /// </summary>
    internal void Initialize(PnPRowIdArray rowids, PnPTableRow[] rows) {
        if (rowids == null || rows == null || Table == null) return;
        DataTable dataTable = Table.AsDataTable();
        int pos = 0;
        foreach (int rowid in rowids) {
            PnPTableRow row = rows[pos++];
            DataRow dataRow = dataTable.Rows.Find(rowid);
            if (dataRow != null) {
                row.InitializeDataRow(dataRow);
                if (!IsLoaded(rowid)) {
                    AddItem(row);
                }
            }
        }
    }

    /// <summary>
    /// RejectChanges returns each found DataRow to its last accepted values, and a row still in the
    /// Added state leaves the DataTable. m_rowsmap is not touched here.
    /// </summary>
    internal void RecoverRows(PnPRowIdArray rowids) {
        if (rowids == null || Table == null) return;
        DataTable dataTable = Table.AsDataTable();
        foreach (int rowid in rowids) {
            DataRow dataRow = dataTable.Rows.Find(rowid);
            if (dataRow != null) {
                dataRow.RejectChanges();
            }
        }
    }

    #endregion
        
    public PnPTable Table { get { return(m_tab); } }
    
    #region ICollection interface
    
    /// <summary>
    /// Gets a count of linked rows.
    /// </summary>
    public int Count { get {
        // Counts cached row objects only, not every row the table holds in storage.
        return(m_rowsmap.Count);
    }}

    /// <summary>
    /// Returns false by default.
    /// </summary>
    public bool IsReadOnly { get { return(false); } }

    /// <summary>
    /// Appends the supplied item to the collection.
    /// The added row is inserted at the end of the collection.
    /// </summary>
    /// <param name="item">The source row object</param>
    public void Add(PnPRow item) {
        if (item == null) throw new NullReferenceException();
        PnPTableRow tableRow = item as PnPTableRow;
        if (tableRow == null) throw PnPException.Create(PnPCompletionStatus.WrongRowType);
        // The id is acquired before the constraint check, so OnRowConstraintsCheck handlers see
        // the row with its id. A cancel throws ConstraintViolation and AddRow is never reached.
        Table.AcquireRowId(tableRow);
        PnPRowConstraintsCheckEventArgs args = new PnPRowConstraintsCheckEventArgs(item, PnPRowAction.Add);
        Table.Database.OnRowConstraintsCheck(args);
        if (args.Cancel) {
            throw PnPException.Create(PnPCompletionStatus.ConstraintViolation);
        }
        Table.AddRow((PnPTableRow)item, false);
    }

    /// <summary>
    /// Removes all items from the collection.
    /// </summary>
    public void Clear() {
        // Takes a snapshot first so that removals, which go through the table, do not run while
        // this collection is being enumerated.
        PnPRow[] arr = new PnPRow[Count];
        CopyTo(arr, 0);
        foreach (PnPRow row in arr) {
            Remove(row);
        }
    }

    /// <summary>
    /// Returns a value indicating whether the supplied primary key value
    /// is valid in the current collection.
    /// </summary>
    public bool Contains(object pk) { return(Table.HasRow(pk)); }
    /// <summary>
    /// Both key-based overloads ask the table, so they can return true for rows that are not cached
    /// here, unlike Contains(PnPRow).
    /// </summary>
    public bool Contains(object[] pk) { return(Table.HasRow(pk)); }
    
    /// <summary>
    /// Returns a value indicating whether the supplied item is a member 
    /// of the current collection.
    /// </summary>
    public bool Contains(PnPRow item) {
        // Linear scan using reference equality, so an equal but distinct row object is not found.
        foreach (PnPRow row in m_rowsmap.Values) {
            if (row == item) { 
                return(true); 
            }
        }
        return(false);
    }

    /// <summary>
    /// Copies all of the objects in the collection to a row array,
    /// starting at the array index supplied.
    /// </summary>
    public void CopyTo(PnPRow[] arr, int startAt) {
        if(arr == null)
            throw new ArgumentNullException();
        if (startAt < 0)
            throw new ArgumentOutOfRangeException();
        if (arr.Length == 0) return;
        // Example: Count 3 with startAt 2 needs an array length of at least 5; a length of 4
        // throws ArgumentException.
        if (arr.Rank != 1 || startAt >= arr.Length || Count + startAt > arr.Length) 
            throw new ArgumentException();
        
        int i=0;
        foreach (PnPRow row in this) {
            arr[startAt + i] = row; 
            i++;
        }
    }

    /// <summary>
    /// Removes the indicated row object from the collection.
    /// </summary>
    /// <param name="row">The row to remove</param>
    public bool Remove(PnPRow row) {
        PnPTableRow tableRow = row as PnPTableRow;
        if (tableRow == null) throw PnPException.Create(PnPCompletionStatus.WrongRowType);
        // A row whose ClassName names another table is refused with false. Otherwise deletion goes
        // through the row, and this method never edits m_rowsmap itself.
        if (PnPDatabase.CompareIdentifiers(row.ClassName, Table.Name) != 0) {
            return(false);
        }
        tableRow.Delete();
        return(true);
    }

    public IEnumerator<PnPRow> GetEnumerator() {
        return(new PnPCachedRowsEnumerator(Table, m_rowsmap.Values.GetEnumerator()));
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }

    #endregion

    public PnPRow Find(int rowid) { return Find(rowid, null); }
    public PnPRow Find(int rowid, StringCollection sellist) {
        PnPRow row = null;
        // Ids of zero or below are never valid. Lookup order: cache, deleted-row check, persistent
        // local cache, then table selects unless the database is reverting, in which case an
        // uncached row yields null.
        if (rowid <= 0) return null;
        row = FindCached(rowid);
        if (row == null && Table != null) {
            if (Table.Database.IsRowDeleted(rowid)) {
                return null;
            }
            if (Table.Database.UsingPersistentLocalCache) {
                return Table.Database.PersistentCache.GetDataRow(Table, rowid, sellist, true);
            }
            if (!Table.Database.IsReverting) {
                // When the base row is not loaded, it is selected from the principal base table
                // first. For a base table that row is the answer; a derived table then selects its
                // own row.
                if (!Table.Database.IsBaseRowLoaded(rowid)) {
                    row = Table.Database.PrincipalBaseTable.SelectRow(rowid);
                    if (Table.BaseTable == null) {
                        return row;
                    }
                    row = Table.SelectRow(rowid);
                }
                else if (!Table.Database.IsRowDeleted(rowid)) {
                    row = Table.SelectRow(rowid);
                }
                // With CacheAlways set, a direct row is swapped for the cached row that
                // CacheDirectRow returns. The persistent-cache path returns earlier and skips this
                // step.
                if (row != null && Table.Database.CacheAlways) {
                    PnPDirectTableRow directTableRow = row as PnPDirectTableRow;
                    if (directTableRow != null) {
                        row = Table.CacheDirectRow(directTableRow, false);
                    }
                }
            }
        }
        return row;
    }

    internal PnPRow FindCached(int rowid) {
        PnPRow row = null;
        // Sometimes, we get one of these calls with rowids that are -1. Don't waste time.
        if (rowid <= 0) return null;
        
        try {
            m_rowsmap.TryGetValue(rowid, out row);
            return row;
        } catch { return(null); }
    }

    public bool IsLoaded(int rowId) {
        return m_rowsmap.ContainsKey(rowId);
    }

    internal void AddItem(PnPRow row) {
        // Dictionary.Add throws on a duplicate id. Base-table rows are also registered in the
        // database-wide cache, which RemoveItem must undo.
        m_rowsmap.Add(row.RowId, row);
        PnPBaseTableRow baseTableRow = row as PnPBaseTableRow;
        if (baseTableRow != null) {
            Table.Database.AddRowCache(baseTableRow);
        }
    }

    /// <summary>
    /// Any exception from either removal is swallowed, so a failure leaves the two caches out of
    /// step without notice.
    /// </summary>
    internal void RemoveItem(PnPRow row, int rowId) {
        try {
            m_rowsmap.Remove(rowId);
            PnPBaseTableRow baseTableRow = row as PnPBaseTableRow;
            if (baseTableRow != null) {
                Table.Database.RemoveRowCache(baseTableRow);
            }
        }
        catch { }
    }
}

}
