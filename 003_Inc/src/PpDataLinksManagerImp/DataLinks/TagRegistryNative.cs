/*
 * Keeps a tag registry's table and its in-memory maps in step: lookups by row id or tag use the
 * maps first and fall back to filtered selects on the registry table, caching each hit through
 * InsertToRegistry. SetRowTag asks the listeners for a candidate value, then swaps an outdated tag
 * through DeleteTag and Reserve, each committing its single registry row when immediate commit is
 * on. TagRegistryNative passes errors and candidate value queries on to the manager's owner.
 */
using System;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

/// <summary>
/// The rest of AcPpTagRegistry: its tags are the rows of the table named after the registry (Tag, TaggedRowId,
/// TableName, ColumnName; TaggedRowId -1 for a tag reserved on the server), its columns the rows of PnPTagEnlistedColumns.
/// </summary>
internal partial class AcPpTagRegistry
{
    internal const string TAG = "Tag", TAGROW = "TaggedRowId", TAGTAB = "TableName", TAGCOL = "ColumnName";

    /// <summary>
    /// While set, WatchedColumn returns null for every table, so no column counts as enlisted.
    /// </summary>
    protected Boolean m_bDisabled;

    unsafe private PnPDatabase Database => m_dlman->State.Database;

    private PnPTable Table => Database.Tables[m_name];

    public void DisableRegistry(Boolean bDisable)
    {
        m_bDisabled = bDisable;
    }

    /// <summary>
    /// A table keeps one watched column, so a later enlisted row for the same table replaces an
    /// earlier one.
    /// </summary>
    internal void LoadEnlistedColumns()
    {
        m_tagsWatched.Clear();
        foreach (PnPRow row in Database.Tables[DataLinksImp.ENLISTED].Select(DataLinksImp.REGNAME + "=" + PnPDatabase.ToSQLLiteral(m_name)))
            m_tagsWatched[row[TAGTAB].ToString()] = row[TAGCOL].ToString();
    }

    internal void EnlistColumn(String tabname, String colname)
    {
        if (IsColumnEnlistedCheck(tabname, colname))
            return;
        PnPTable table = Database.Tables[DataLinksImp.ENLISTED];
        PnPRow row = table.NewRow();
        row[DataLinksImp.REGNAME] = m_name;
        row[TAGTAB] = tabname;
        row[TAGCOL] = colname;
        table.Rows.Add(row);
        m_tagsWatched[tabname] = colname;
    }

    // The enlisted column of the table or of one of its base tables.
    internal String WatchedColumn(PnPTable table)
    {
        String col;
        // Walks up through the base tables, so a table's own entry wins over its base table's, and
        // a derived table with no entry inherits its base's column.
        for (; !m_bDisabled && table != null; table = table.BaseTable)
            if (m_tagsWatched.TryGetValue(table.Name, out col))
                return col;
        return null;
    }

    internal PnPRow FindRegistryRowByRowId(Int32 rowid)
    {
        // m_rowIdNoTag lets a row known to have no tag return null without a select; a select that
        // finds nothing here does not add to it.
        Int32 regrowid;
        if (m_rowIdToRowid.TryGetValue(rowid, out regrowid))
            return Table.Rows.Find(regrowid);
        if (m_rowIdNoTag.ContainsKey(rowid))
            return null;
        PnPRow[] rows = Table.Select(TAGROW + "=" + rowid);
        if (rows.Length == 0)
            return null;
        InsertToRegistry(rows[0][TAG].ToString(), rowid, rows[0].RowId);
        return rows[0];
    }

    internal PnPRow FindRegistryRowByTagInCache(String tag)
    {
        Int32 regrowid;
        // Only the cache is consulted, so a tag not loaded yet gives null even when the table
        // holds it.
        return m_tagToRowid.TryGetValue(tag, out regrowid) ? Table.Rows.Find(regrowid) : null;
    }

    internal PnPRow FindTagRegRowByTagValueInDatabase(String tag)
    {
        PnPRow[] rows = Table.Select(TAG + "=" + PnPDatabase.ToSQLLiteral(tag));
        if (rows.Length == 0)
            return null;
        InsertToRegistry(tag, Convert.ToInt32(rows[0][TAGROW]), rows[0].RowId);
        return rows[0];
    }

    internal Int32 FindRowByTag(String tag)
    {
        PnPRow row = FindRegistryRowByTag(tag);
        // -1 when no registry row matches; otherwise the stored TaggedRowId, which is itself -1
        // for a tag reserved on the server.
        return row == null ? -1 : Convert.ToInt32(row[TAGROW]);
    }

    internal Boolean DeleteTag(PnPRow row)
    {
        // Tag and row id are read, and the registry row id kept, before Delete, so the caches and
        // Commit work from the live row's values; the result is always true.
        DeleteFromRegistry(row[TAG].ToString(), Convert.ToInt32(row[TAGROW]));
        Int32 regrowid = row.RowId;
        row.Delete();
        Commit(regrowid);
        return true;
    }

    internal Boolean Reserve(String tag, Int32 rowid, String tabname, String colname)
    {
        // A tag IsValidTag rejects or one already registered fails without change; row.RowId is
        // read after Rows.Add, so cache and Commit use the id the table gave the row.
        if (!IsValidTag(tag) || FindRegistryRowByTag(tag) != null)
            return false;
        PnPRow row = Table.NewRow();
        row[TAG] = tag;
        row[TAGROW] = rowid;
        row[TAGTAB] = tabname;
        row[TAGCOL] = colname;
        Table.Rows.Add(row);
        InsertToRegistry(tag, rowid, row.RowId);
        Commit(row.RowId);
        return true;
    }

    // Registers the tag (or the candidate value the listeners give for it) of a row's enlisted column.
    internal void SetRowTag(PnPRow row, String colname, String tag)
    {
        Boolean bIsNozzleTag = false;
        String value = GetCandidateTagValue(row.Table.Name, colname, tag, row.RowId, ref bIsNozzleTag);
        PnPRow old = FindRegistryRowByRowId(row.RowId);
        if (old != null)
        {
            // A tag equal but for case counts as unchanged. If Reserve then fails because another
            // row holds the value, this row is left without an entry, since its old one is already
            // deleted.
            if (String.Compare(old[TAG].ToString(), value, StringComparison.CurrentCultureIgnoreCase) == 0)
                return;
            DeleteTag(old);
        }
        Reserve(value, row.RowId, row.Table.Name, colname);
    }

    private void Commit(Int32 regrowid)
    {
        // Without immediate commit the registry change stays pending in the data cache.
        if (m_bImmediateCommit)
        {
            PnPRowIdArray ids = new PnPRowIdArray();
            ids.AddLast(regrowid);
            Database.AcceptChanges(ids);
        }
    }

    private void disposeStuff()
    {
        ReleasePreparedFilters();
        ReleaseCache();
    }
}

internal static unsafe class TagRegistryNative
{
    internal static void ReportTagRegistryError(AcPpDataLinksManagerImp* imp, _EPpTagRegistryAction action, Exception ex)
    {
        imp->State.ReportError((int)DLStatus.TagRegistryFailed, action.ToString(), ex);
    }

    // Asks the listeners (TagRegistryEventOccurred, GetTagValue) for the value a tag is registered under.
    internal static void QueryCandidateTagValue(AcPpDataLinksManagerImp* imp, _EPpTagRegistryAction action, string reg, string tab, string col,
        int rowid, string tag, ref string outval, ref bool bval, ref bool bNoz, ref bool isNozzle)
    {
        // With no owner the ref values stay as passed. The action passed is not forwarded: the
        // args always ask for GetTagValue, and null table or column names go out as empty strings.
        DataLinksManager owner = imp->State.Owner;
        if (owner == null)
            return;
        TagRegistryEventArgs e = new TagRegistryEventArgs();
        e.Action = TagRegistryAction.GetTagValue;
        e.TagRegistryName = reg;
        e.TableName = tab ?? string.Empty;
        e.ColumnName = col ?? string.Empty;
        e.RowId = rowid;
        e.TagValue = tag;
        owner.OnTagRegistryEventOccurred(e);
        bval = e.CandidateTagValueSet;
        outval = e.CandidateTagValue;
    }
}
