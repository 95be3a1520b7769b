/*
 * Keeps a registry that maps tags and source row ids to registry row ids, with a cache in front of
 * a database lookup and a native data-links manager pointer for queries and error reports. A tag
 * lookup tries the cache first. It stops at tags marked deleted, or when only cached tags may be
 * used, and only otherwise goes to the database. InsertToRegistry and DeleteFromRegistry keep the
 * caches in step by moving a tag and row id between the live maps and the deleted and no-tag sets.
 * Exceptions are reported through TagRegistryNative rather than thrown, so callers see -1, null or
 * false. CreateInstance builds an instance and then loads the enlisted columns.
 */
#pragma warning disable

using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#pragma warning restore

internal partial class AcPpTagRegistry : IDisposable
{
    #region Members 

    /// <summary>
    /// Raw pointer to the native manager, handed to every TagRegistryNative call for candidate tag
    /// queries and error reports.
    /// </summary>
    unsafe protected AcPpDataLinksManagerImp* m_dlman;
    protected String m_name;

    /// <summary>
    /// Maps a table name to the column whose values are watched, with keys compared
    /// case-insensitively under the current culture.
    /// </summary>
    protected Dictionary<String, String> m_tagsWatched;
    protected Dictionary<String, Int32> m_tagToRowid;
    /// <summary>
    /// Maps a source row id to its registry row id; InsertToRegistry fills it, and
    /// DeleteFromRegistry and ReleaseCache empty it.
    /// </summary>
    protected Dictionary<Int32, Int32> m_rowIdToRowid;
    /// <summary>
    /// Used as a set, with values always 0, of source row ids whose tag was removed.
    /// </summary>
    protected Dictionary<Int32, Int32> m_rowIdNoTag;
    /// <summary>
    /// A set of removed tags; it uses the default comparer, so unlike m_tagToRowid it matches
    /// case-sensitively.
    /// </summary>
    protected Dictionary<String, Int32> m_deletedTags;

    /// <summary>
    /// When true, FindRegistryRowByTag never falls back to the database, so a cache miss means not
    /// found.
    /// </summary>
    protected Boolean m_bUseCachedTags;
    protected Boolean m_bImmediateCommit;

    protected PnPSelectFilter m_findRowByTag;
    protected PnPSelectFilter m_findRowByRowId;

    /// <summary>
    /// Constructor
    /// </summary>
    unsafe protected AcPpTagRegistry(AcPpDataLinksManagerImp* dlman, String name)
    {
        m_dlman = dlman;
        m_name = name;

        m_tagsWatched = new Dictionary<string, String>(StringComparer.CurrentCultureIgnoreCase);
        m_tagToRowid = new Dictionary<string, Int32>(StringComparer.CurrentCultureIgnoreCase);
        m_rowIdToRowid = new Dictionary<int, Int32>();
        m_rowIdNoTag = new Dictionary<int, Int32>();
        m_deletedTags = new Dictionary<string, Int32>();
        m_findRowByTag = null;
        m_findRowByRowId = null;

        m_bUseCachedTags = false;
        m_bImmediateCommit = true;
        DisableRegistry(false);
    }


    #endregion

    #region Interop Methods
    unsafe public static AcPpTagRegistry CreateInstance(AcPpDataLinksManagerImp* dlman, String name)
    {
        AcPpTagRegistry reg = new AcPpTagRegistry(dlman, name);
        reg.LoadEnlistedColumns();

        return reg;
    }

    public void Disconnecting()
    {
        ReleasePreparedFilters();
    }

    public String Name {
        get { 
            return m_name; 
        }
    }

    unsafe public Boolean DeleteTagByRowId(Int32* rowid)
    {
        try
        {
            PnPRow row = FindRegistryRowByRowId(*rowid);
            // A row id with no registry row counts as success, since there is nothing to delete.
            if (row != null)
            {
                return DeleteTag(row);
            }
        }
        catch (Exception ex)
        {
            TagRegistryNative.ReportTagRegistryError(m_dlman, _EPpTagRegistryAction.pptagRegDeleteTag, ex);
            return false;
        }
        // Keeps this object reachable until here, so it cannot be collected or finalized while the
        // method still works through the native pointer.
        GC.KeepAlive(this);
        return true;
    }

    public Boolean UseCachedTags
    {
        get { return m_bUseCachedTags; }
        set { m_bUseCachedTags = value; }
    }

    public Boolean ImmediateCommit
    {
        get { return m_bImmediateCommit; }
        set { m_bImmediateCommit = value; }
    }

    unsafe public Int32 FindRegistryRowIdByTag(String tabname, String colname, String tag, Int32 rowid)
    {
        try
        {
            Boolean bIsNozzleTag = false;

            // The native query may replace the tag with a candidate value; otherwise the tag
            // passed in is used as is.
            var tagval = GetCandidateTagValue(tabname, colname, tag, rowid, ref bIsNozzleTag);
            if (IsValidTag(tagval) == false)
            {
                return -1;
            }

            var row = FindRegistryRowByTag(tagval);
            if (row != null)
            {
                var orid = row.RowId;
                GC.KeepAlive(this);
                return orid;
            }
        }
        catch (Exception ex)
        {
            TagRegistryNative.ReportTagRegistryError(m_dlman, _EPpTagRegistryAction.pptagRegGetRowId, ex);
        }
        GC.KeepAlive(this);
        return -1;
    }

    public void ReleaseCache()
    {
        this.m_tagToRowid.Clear();
        this.m_rowIdToRowid.Clear();
        this.m_rowIdNoTag.Clear();
        this.m_deletedTags.Clear();
        GC.KeepAlive(this);
    }

    public Boolean IsDeletedTag(String tag)
    {
        var ret = this.m_deletedTags.ContainsKey(tag);
        GC.KeepAlive(this);
        return ret;
    }

    #endregion

    #region Priavte methods

    internal Dictionary<String, String> GetEnlistedColumns()
    {
        return m_tagsWatched;
    }

    internal Boolean IsColumnEnlisted(String tabname, String colname)
    {
        // Checks only the table name; IsColumnEnlistedCheck also matches the column.
        var isenlisted = m_tagsWatched.ContainsKey(tabname);
        GC.KeepAlive(this);
        return isenlisted;
    }

    internal Boolean IsColumnEnlistedCheck(String tabname, String colname)
    {
        String val = null;
        if (m_tagsWatched.TryGetValue(tabname, out val))
        {
            // CompareIdentifiers returns 0 on a match, using the database's identifier rules
            // rather than the dictionary's comparer.
            Boolean ret = PnPDatabase.CompareIdentifiers(val, colname) == 0;
            GC.KeepAlive(this);
            return ret;
        }

        GC.KeepAlive(this);
        return false;
    }

    internal static Boolean IsValidTag(String tag)
    {
        if (String.IsNullOrEmpty(tag))
        {
            return false;
        }
        // Example: "P-101" passes, while null, "" and "P-?01" are rejected.
        if (tag.Contains('?'))
        {
            return false;
        }
        return true;
    }

    unsafe internal PnPRow FindRegistryRowByTag(String tag)
    {
        /// Try to find the entry in the cached path.  
        /// Lookup table avoids having to go to the database.

        PnPRow row = FindRegistryRowByTagInCache(tag);
        if (row != null)
        {
            return row;
        }

        /// If the tag is in delete list, don't do further look up.
        if (m_deletedTags.ContainsKey(tag))
        {
            GC.KeepAlive(this);
            return row;
        }

        // Here row is null, so with cached tags only, a miss ends without a database query.
        if (m_bUseCachedTags)
        {
            return row;
        }

        try
        {
            // Reached only on a cache miss for a tag that is not marked deleted; a failure is
            // reported and turns into null.
            PnPRow reg = FindTagRegRowByTagValueInDatabase(tag);
            return reg;
        }
        catch (System.Exception ex)
        {
            TagRegistryNative.ReportTagRegistryError(m_dlman, _EPpTagRegistryAction.pptagRegGetRowId, ex);
        }
        GC.KeepAlive(this);
        return null;
    }

    internal void InsertToRegistry(String tag, Int32 rowid, Int32 regrowid)
    {
        // Existing entries are not overwritten, so the first registry row id recorded stays until
        // DeleteFromRegistry or ReleaseCache removes it.
        if (m_tagToRowid.ContainsKey(tag) == false)
        {
            m_tagToRowid.Add(tag, regrowid);
        }
        if (m_rowIdToRowid.ContainsKey(rowid) == false)
        {
            m_rowIdToRowid.Add(rowid, regrowid);
        }

        // Inserting undoes a deletion. After DeleteFromRegistry("P-101", 7),
        // InsertToRegistry("P-101", 7, 42) removes 7 from the no-tag set and "P-101" from the
        // deleted set, and maps both to 42.
        if (m_rowIdNoTag.ContainsKey(rowid))
        {
            m_rowIdNoTag.Remove(rowid);
        }

        if (m_deletedTags.ContainsKey(tag))
        {
            m_deletedTags.Remove(tag);
        }
        GC.KeepAlive(this);
    }

    internal void DeleteFromRegistry(String tag, Int32 rowid)
    {
        if (m_tagToRowid.ContainsKey(tag))
        {
            m_tagToRowid.Remove(tag);
        }
        if (m_rowIdToRowid.ContainsKey(rowid))
        {
            m_rowIdToRowid.Remove(rowid);
        }

        // Marking both as removed makes later lookups of the tag stop at the deleted check instead
        // of querying the database.
        if (m_rowIdNoTag.ContainsKey(rowid) == false)
        {
            m_rowIdNoTag.Add(rowid, 0);
        }

        if (m_deletedTags.ContainsKey(tag) == false)
        {
            m_deletedTags.Add(tag, 0);
        }
        GC.KeepAlive(this);
    }

    unsafe internal String GetCandidateTagValue(String tab, String col, String tag, Int32 rowid, ref Boolean bIsNozzleTag)
    {
        Boolean isNozzle;
        String outval = null;
        Boolean bval = false;
        Boolean bNoz = false;
        isNozzle = false;
        TagRegistryNative.QueryCandidateTagValue(m_dlman, _EPpTagRegistryAction.pptagRegGetRowId, m_name, tab, col, rowid, tag, ref outval, ref bval, ref bNoz, ref isNozzle);
        bIsNozzleTag = isNozzle;
        // bval tells whether the native side supplied a candidate in outval; isNozzle has already
        // been passed back through bIsNozzleTag.
        if (bval)
        {
            GC.KeepAlive(this);
            return outval;
        }

        // Without a native candidate, the original tag is returned unchanged.
        return tag;
    }

    internal void ReleasePreparedFilters()
    {
        if (m_findRowByTag != null)
        {
            m_findRowByTag.Dispose();
        }
        if (m_findRowByRowId != null)
        {
            m_findRowByRowId.Dispose();
        }
        // Nulling after disposal means a second call, for example from Disconnecting, does not
        // dispose the filters twice.
        m_findRowByTag = null;
        m_findRowByRowId = null;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Only explicit disposal runs disposeStuff; the false path does nothing.
        if (disposing)
            disposeStuff();
    }
    #endregion

    public void Dispose()
    {
        Dispose(true);
        // Cleanup has already run, so finalization is suppressed.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
