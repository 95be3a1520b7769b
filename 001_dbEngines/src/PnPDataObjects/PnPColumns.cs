/*
 * Keeps the visible columns of one table both in order and by name, with the name lookup ignoring
 * case. Initialize rebuilds both from the table's DataTable and, inside a database, from the
 * properties table. A DataTable column counts only if it has a property record, and leftover
 * records that describe expression columns are added as well. Add and Remove pass the change to
 * the owning table instead of editing the lists here. AddItem and RemoveItem keep the list and the
 * map in step, and Clear is refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// The collection of the columns of a PnPTable.
/// </summary>
public class PnPColumns : PnPIndexedCollection<PnPColumn>, ICollection<PnPColumn>, IEnumerable<PnPColumn>
    {
    private PnPTable m_table;
    private ArrayList m_cols;
    /// <summary>
    /// Keyed with OrdinalIgnoreCase, so Contains and the string indexer find a column whatever the
    /// case of the name.
    /// </summary>
    private Dictionary<string, PnPColumn> m_colmap;

    internal PnPColumns(PnPTable tab)
        {
        m_table = tab;
        m_colmap = new Dictionary<string, PnPColumn>(StringComparer.OrdinalIgnoreCase);
        m_cols = new ArrayList();
        }

    /// <summary>
    /// Builds the collection from the table's DataTable and, in a database, its property records
    /// (expression columns added since the DataTable was loaded have a record only).
    /// </summary>
    internal void Initialize(bool bSynching)
        {
        // The ordered list and the map are cleared together so they keep the same entries.
        m_cols.Clear();
        m_colmap.Clear();
        PnPDatabase db = Table.Database;
        // With no database there is no properties table, so every visible DataTable column is
        // taken as it is.
        DataTable ptab = (db != null) ? db.GetDataTable(PnPInformationSchema.PROPERTIES) : null;
        foreach (DataColumn col in Table.AsDataTable().Columns)
            {
            if (Table.HiddenColumn(col.ColumnName)) // the key and row version a derived table shares with its base
                continue;
            DataRow prop = null;
            if (ptab != null)
                {
                object[] keys = { Table.Name, col.ColumnName };
                // Property records are keyed by table name and column name.
                prop = ptab.Rows.Find(keys);
                if (prop == null) // exclude columns not in our property table
                    continue;
                }
            PnPColumn pcol = new PnPColumn(Table, col);
            pcol.Adopt(Table, col, prop);
            AddItem(pcol);
            }
        // Outside a database there are no property records to add further columns from.
        if (ptab == null)
            return;
        foreach (DataRow prop in ptab.Rows)
            {
            // RowState is tested first because reading fields of a deleted row throws. Records of
            // other tables and properties already taken from the DataTable columns are skipped
            // too.
            if (prop.RowState == DataRowState.Deleted ||
                PnPDatabase.CompareIdentifiers((string)prop[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME], Table.Name) != 0 ||
                Contains((string)prop[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME]))
                continue;
            // Builds a DataColumn from the record, with a fresh assembly map for this one call.
            // Only columns that turn out to be expressions are kept.
            DataColumn col = db.DataColumnFromInfRow(prop, new Dictionary<string, Assembly>());
            PnPColumn pcol = new PnPColumn(Table, col);
            if (!pcol.IsExpression)
                continue;
            pcol.Adopt(Table, col, prop);
            AddItem(pcol);
            }
        }

    /// <summary>
    /// Returns the PnPTable of this collection.
    /// </summary>
    public PnPTable Table
        { get { return m_table; } }

    /// <summary>
    /// Returns the number of columns in this collection.
    /// </summary>
    public virtual int Count
        { get { return m_cols.Count; } }

    public virtual bool IsReadOnly
        { get { return false; } }

    /// <summary>
    /// Adds a new column to the table.
    /// </summary>
    public virtual void Add(PnPColumn item)
        { m_table.AddColumn(item); }

    public virtual void Clear()
        { throw new NotSupportedException("Not supported by PnPColumns collection"); }

    public virtual bool Contains(PnPColumn item)
        { return m_cols.Contains(item); }

    public virtual bool Contains(string colname)
        { return m_colmap.ContainsKey(colname); }

    public void CopyTo(PnPColumn[] arr, int startAt)
        {
        if (arr == null)
            throw new ArgumentNullException();
        if (startAt < 0)
            throw new ArgumentOutOfRangeException();
        // Example: 4 columns copied at startAt 3 need an array of at least length 7.
        if (arr.Rank != 1 || startAt >= arr.Length || (Count + startAt) > arr.Length)
            throw new ArgumentException();

        for (int i = 0 ; i < Count ; i++)
            arr[startAt + i] = this[i];
        }

    /// <summary>
    /// Removes the column from the table.
    /// </summary>
    public virtual bool Remove(PnPColumn item)
        { return Remove(item.Name); }

    public virtual bool Remove(string name)
        {
        // Returns true once RemoveColumn returns, without checking whether the name was in this
        // collection.
        m_table.RemoveColumn(name, false);
        return true;
        }

    public IEnumerator<PnPColumn> GetEnumerator()
        { return new PnPEnumerator<PnPColumn, PnPColumns>(this); }

    IEnumerator IEnumerable.GetEnumerator()
        { return GetEnumerator(); }

    public virtual PnPColumn this[int idx]
        {
        get
            {
            if (idx < 0 || idx >= m_cols.Count)
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            return (PnPColumn)m_cols[idx];
            }
        }

    public virtual PnPColumn this[string colname]
        {
        get
            {
            PnPColumn col = null;
            if (m_colmap.TryGetValue(colname, out col))
                return col;
            throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Table.Name, colname);
            }
        }

    internal void AddItem(PnPColumn col)
        {
        m_cols.Add(col);
        // Dictionary.Add throws on a name already present, ignoring case, so two columns whose
        // names differ only in case cannot both be added.
        m_colmap.Add(col.Name, col);
        }

    internal void RemoveItem(PnPColumn col)
        {
        m_cols.Remove(col);
        // Removing by the column's own name keeps the map in step with the list.
        m_colmap.Remove(col.Name);
        }
    }
}
