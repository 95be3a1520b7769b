/*
 * Each internal static method takes a pointer to an AcPpDataLinksManagerImp block, recovers the
 * managed DataLinksImp through the GCHandle kept in m_state, and forwards the work to it. Most
 * calls run that work through State.Guard, passing the status to report if the work fails, and
 * hand an _EPpDataLinksStatus back to DataLinksManager. Make must run before any other call on a
 * block and Release must run last. Drawing pointers are turned back into Database wrappers by Db.
 * A null collection passed by ref is replaced by a new one and written back whatever the outcome,
 * and s_forceSaveDb is the one static shared by all managers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;

// The pointer targets DataLinksManager holds. A drawing pointer is the stand-in Database's UnmanagedObject;
// the manager block is unmanaged memory holding a GCHandle to the managed state (DataLinksImp).
internal struct AcDbDatabase { }

internal struct DataLinksOpetationListener { }

internal enum _EPpTagRegistryAction
{
    pptagRegDeleteTag,
    pptagRegGetRowId
}

/// <summary>
/// The block DataLinksManager points at; its only data is the handle to the managed state.
/// </summary>
public unsafe struct AcPpDataLinksManagerImp
{
    /// <summary>
    /// Set by Make from GCHandle.ToIntPtr and freed by Release; between those two calls it is the
    /// only route from the block to its DataLinksImp.
    /// </summary>
    internal IntPtr m_state;

    internal DataLinksImp State
    {
        get
        {
            // The handle is resolved on every access, so State works only while the handle from
            // Make is still allocated.
            return (DataLinksImp)GCHandle.FromIntPtr(m_state).Target;
        }
    }

    // Links are read from the database each time: no link map to refresh on cache events.
    internal void HandleRowCacheStatusChangedEvent(PnPRowCacheStatusChangedEventArgs e)
    {
    }

    internal void HandDataLinkRowCacheStatusChangedEvent(PnPRowCacheStatusChangedEventArgs e)
    {
    }

    internal void HandleOperationOccurredEvent(PnPOperationOccurredEventArgs e)
    {
    }
}

/// <summary>
/// Wraps one AcPpDataLinksManagerImp; Get turns a pointer to this struct into a pointer to that
/// field.
/// </summary>
internal unsafe struct AcPpDataLinksManager
{
    internal AcPpDataLinksManagerImp m_imp;

    /// <summary>
    /// Static, so it is shared by every manager in the process; only EndSaveDwg sets it, and it is
    /// null outside that call.
    /// </summary>
    private static AcDbDatabase* s_forceSaveDb = null;

    /// <summary>
    /// Order matters: the schema is ensured first, then the unmanaged block is allocated and the
    /// state is pinned in it by a handle. The state is given a pointer back to its own block before
    /// the block is wrapped. GetManager passes false here when it reads from an xml stream, so no
    /// schema work runs on that path.
    /// </summary>
    internal static DataLinksManager Make(string name, PnPDatabase db, bool bEnsureSchema)
    {
        if (bEnsureSchema)
            DataLinksImp.EnsureSchema(db);
        // AllocHGlobal memory is not zeroed; m_state, the only field, is written on the next two
        // lines before anything reads it.
        AcPpDataLinksManager* man = (AcPpDataLinksManager*)Marshal.AllocHGlobal(sizeof(AcPpDataLinksManager));
        DataLinksImp state = new DataLinksImp(name, db);
        // A normal GCHandle keeps the state alive while only unmanaged memory refers to it;
        // Release must free it, or the state is never collected.
        man->m_imp.m_state = GCHandle.ToIntPtr(GCHandle.Alloc(state));
        // The back pointer lets the state reach its own block; it is valid only until Release
        // frees the memory.
        state.Imp = &man->m_imp;
        return new DataLinksManager(new IntPtr(man), false);
    }

    /// <summary>
    /// Teardown runs in reverse of Make: the state releases its resources while the handle still
    /// resolves, then the handle is freed, then the block. After this call, i points at freed
    /// memory, which is why DataLinksManager.delete sets m_imp to null.
    /// </summary>
    internal static void Release(AcPpDataLinksManagerImp* i)
    {
        i->State.Release();
        GCHandle.FromIntPtr(i->m_state).Free();
        Marshal.FreeHGlobal(new IntPtr(i));
    }

    internal static Database Db(AcDbDatabase* p)
    {
        // Wraps the raw drawing pointer with autoDelete false, so disposing the wrapper does not
        // delete the drawing database.
        return DisposableWrapper.Create(typeof(Database), new IntPtr(p), false) as Database;
    }

    internal static AcPpDataLinksManagerImp* Get(AcPpDataLinksManager* p)
    {
        return &p->m_imp;
    }

    internal static bool HasBlob(AcDbDatabase* db)
    {
        // True exactly when BlobRecord finds a record on the drawing.
        return DataLinksImp.BlobRecord(Db(db)) != null;
    }

    internal static _EPpDataLinksStatus Upgrade(AcPpDataLinksManagerImp* i)
    {
        DataLinksImp s = i->State;
        // Reruns EnsureSchema on an already open data cache; an exception from it turns into
        // ePpDLFailed.
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { DataLinksImp.EnsureSchema(s.Database); return _EPpDataLinksStatus.ePpDLOk; });
    }

    internal static char* Name(AcPpDataLinksManagerImp* i)
    {
        return (char*)i->State.NameString;
    }

    internal static bool Automanage(AcPpDataLinksManagerImp* i)
    {
        return i->State.Automanage;
    }

    internal static void Automanage(AcPpDataLinksManagerImp* i, bool value)
    {
        i->State.Automanage = value;
    }

    internal static bool EnableCaching(AcPpDataLinksManagerImp* i)
    {
        return i->State.EnableCaching;
    }

    internal static void EnableCaching(AcPpDataLinksManagerImp* i, bool value)
    {
        i->State.EnableCaching = value;
    }

    /// <summary>
    /// Non-null only while EndSaveDwg is committing a drawing; at any other time it returns null.
    /// </summary>
    internal static AcDbDatabase* GetDatabaseToForceSaveComplete()
    {
        return s_forceSaveDb;
    }

    internal static void BeginMultiDrawingMerge(AcPpDataLinksManagerImp* i)
    {
        // Until EndMultiDrawingMerge is called, Deferring stays set and Deferred collects the
        // drawings to save then.
        i->State.Deferring = true;
    }

    // The drawings saved elsewhere and saved here since BeginMultiDrawingMerge are merged and saved now.
    internal static void EndMultiDrawingMerge(AcPpDataLinksManagerImp* i)
    {
        DataLinksImp s = i->State;
        // Deferring is cleared before the loop, so the saves made below run with deferral off.
        s.Deferring = false;
        foreach (Database dwg in s.Deferred)
        {
            // The status of each save is not checked, and the loop goes on to the next drawing.
            s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.SaveDrawing(dwg));
        }
        // The list is emptied after the loop whatever each save returned.
        s.Deferred.Clear();
    }

    #region drawings
    internal static _EPpDataLinksStatus AddDrawing(AcPpDataLinksManagerImp* i, AcDbDatabase* db, string fileName, bool bReadWrite)
    {
        PnPSyncConflicts conflicts = null;
        // Unlike DataLinksManager.EnlistDrawing, which passes false, this overload merges the
        // drawing as new.
        return AddDrawing(i, db, fileName, bReadWrite, true, ref conflicts);
    }

    // A drawing new to the data cache whose blob is merged as new brings its rows in at once; others merge at save.
    internal static _EPpDataLinksStatus AddDrawing(AcPpDataLinksManagerImp* i, AcDbDatabase* db, string fileName, bool bReadWrite, bool bMergeAsNew, ref PnPSyncConflicts conflicts)
    {
        DataLinksImp s = i->State;
        Database dwg = Db(db);
        // A null conflicts argument gets a new collection; it is written back after Guard even
        // when the add fails, so the caller never gets null.
        PnPSyncConflicts all = conflicts ?? new PnPSyncConflicts();
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { s.AddDrawing(dwg, fileName, bReadWrite, bMergeAsNew, all); return _EPpDataLinksStatus.ePpDLOk; });
        conflicts = all;
        return st;
    }

    // The blobs of the registered drawing files are merged into the data cache.
    internal static _EPpDataLinksStatus UpdateDrawings(AcPpDataLinksManagerImp* i, StringCollection names, PnPRowIdArray dwgids, ref PnPSyncConflicts conflicts)
    {
        DataLinksImp s = i->State;
        PnPSyncConflicts all = conflicts ?? new PnPSyncConflicts();
        // Stops at the first file with no drawing row for its fingerprint GUID or no blob and
        // returns ePpDLInvalidInput. Drawings merged before that stay merged and stay in dwgids:
        // with files A, B and C where B has no blob, only A is merged and its id added.
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            foreach (string name in names)
            {
                // Database(false, true) builds no default drawing and attaches to no document; the
                // using disposes each file's database before the next is read.
                using (Database dwg = new Database(false, true))
                {
                    // The file is opened with read sharing, so other processes may keep reading it
                    // meanwhile.
                    dwg.ReadDwgFile(name, FileShare.Read, true, null);
                    PnPRow row = s.GuidRow(DataLinksImp.DRAWINGS, dwg.FingerprintGuid);
                    PnPDatabase blob = DataLinksImp.BlobDatabase(dwg);
                    if (row == null || blob == null)
                        return _EPpDataLinksStatus.ePpDLInvalidInput;
                    s.Merge(blob, null, row.RowId, all);
                    dwgids.AddLast(row.RowId);
                }
            }
            return _EPpDataLinksStatus.ePpDLOk;
        });
        conflicts = all;
        return st;
    }

    // The rows of the other manager's drawings are merged into those of the drawings here, pair by pair.
    internal static _EPpDataLinksStatus UpdateDrawings(AcPpDataLinksManagerImp* i, PnPRowIdArray dwgids, AcPpDataLinksManagerImp* src, PnPRowIdArray srcdwgids, PnPRowIdArray retVal, ref PnPSyncConflicts conflicts)
    {
        // Pairs the two arrays by position: the n-th source drawing merges into the n-th drawing
        // here. With dwgids [5, 6] and srcdwgids [2, 3, 4], 2 goes into 5 and 3 into 6, then the
        // missing third target returns ePpDLInvalidInput. Extra entries in dwgids are ignored.
        DataLinksImp s = i->State, source = src->State;
        PnPSyncConflicts all = conflicts ?? new PnPSyncConflicts();
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            IEnumerator<int> dwgid = dwgids.GetEnumerator();
            foreach (int srcdwgid in srcdwgids)
            {
                if (!dwgid.MoveNext())
                    return _EPpDataLinksStatus.ePpDLInvalidInput;
                s.Merge(source.Database, source.DrawingRows(srcdwgid), dwgid.Current, all);
                retVal.AddLast(dwgid.Current);
            }
            return _EPpDataLinksStatus.ePpDLOk;
        });
        conflicts = all;
        return st;
    }

    /// <summary>
    /// Only rowids is filled; externalRowIds and tableIds are just made non-null and otherwise left
    /// as given.
    /// </summary>
    internal static _EPpDataLinksStatus CollectRowIds(AcPpDataLinksManagerImp* i, PnPRowIdArray dwgids, ref PnPRowIdArray rowids, ref PnPRowIdArray externalRowIds, ref PnPRowIdArray tableIds)
    {
        DataLinksImp s = i->State;
        PnPRowIdArray res = rowids ?? new PnPRowIdArray();
        // Rows linked from several of the drawings are added once; a rowids array passed in is
        // appended to, not replaced.
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { foreach (int d in dwgids) foreach (int r in s.LinkedRows(d, null)) if (!res.Contains(r)) res.AddLast(r); return _EPpDataLinksStatus.ePpDLOk; });
        rowids = res;
        externalRowIds = externalRowIds ?? new PnPRowIdArray();
        tableIds = tableIds ?? new PnPRowIdArray();
        return st;
    }

    internal static _EPpDataLinksStatus UnenlistDrawing(AcPpDataLinksManagerImp* i, AcDbDatabase* db)
    {
        // Removes the drawing from Open only, leaving ReadWrite as it was; a drawing that was not
        // open gives ePpDLInvalidInput.
        return i->State.Open.Remove(i->State.DrawingId(Db(db))) ? _EPpDataLinksStatus.ePpDLOk : _EPpDataLinksStatus.ePpDLInvalidInput;
    }

    internal static _EPpDataLinksStatus RemoveDrawing(AcPpDataLinksManagerImp* i, AcDbDatabase* db)
    {
        return RemoveDrawing(i, i->State.DrawingId(Db(db)));
    }

    internal static _EPpDataLinksStatus RemoveDrawing(AcPpDataLinksManagerImp* i, int dwgid)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.RemoveDrawing(dwgid));
    }

    // While the drawing's changes are accepted, DatabaseToForceSaveComplete names it to the listeners.
    internal static void EndSaveDwg(AcPpDataLinksManagerImp* i, AcDbDatabase* db, bool bCommit)
    {
        // The static is set before the try and cleared in finally, so it is reset even if the save
        // throws; with bCommit false it is set and cleared with nothing done in between.
        s_forceSaveDb = db;
        try
        {
            if (bCommit)
            {
                DataLinksImp s = i->State;
                Database dwg = Db(db);
                s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.SaveDrawing(dwg));
            }
        }
        finally
        {
            s_forceSaveDb = null;
        }
    }

    internal static bool IsDrawingEnlistedAsReadWrite(AcPpDataLinksManagerImp* i, AcDbDatabase* db)
    {
        DataLinksImp s = i->State;
        int dwgid = s.DrawingId(Db(db));
        // A drawing counts as read-write only while it is also open; an id in ReadWrite alone
        // gives false.
        return s.Open.ContainsKey(dwgid) && s.ReadWrite.Contains(dwgid);
    }

    internal static int GetDrawingId(AcPpDataLinksManagerImp* i, AcDbDatabase* db)
    {
        return i->State.DrawingId(Db(db));
    }

    internal static int GetDrawingId(AcPpDataLinksManagerImp* i, string guid)
    {
        PnPRow row = i->State.GuidRow(DataLinksImp.DRAWINGS, guid);
        // -1 when no drawing row carries the GUID.
        return row == null ? -1 : row.RowId;
    }

    internal static string GetDrawingGuid(AcPpDataLinksManagerImp* i, int dwgid)
    {
        PnPRow row = i->State.Database.GetRow(dwgid);
        // Format "B" gives the GUID in braces; null when no row has that id.
        return row == null ? null : row.RowGuid.ToString("B");
    }

    internal static bool GetDrawingOutOfSyncStatus(AcPpDataLinksManagerImp* i, int dwgid)
    {
        return i->State.OutOfSync.Contains(dwgid);
    }

    internal static void SetDrawingOutOfSyncStatus(AcPpDataLinksManagerImp* i, int dwgid, bool status)
    {
        if (status)
            i->State.OutOfSync.Add(dwgid);
        else
            i->State.OutOfSync.Remove(dwgid);
    }

    internal static PnPRowIdArray GetDrawingIdsOutOfSync(AcPpDataLinksManagerImp* i)
    {
        return new PnPRowIdArray(i->State.OutOfSync);
    }

    internal static _EPpDataLinksStatus GetDrawingProperties(AcPpDataLinksManagerImp* i, int dwgid, ref StringCollection names, ref StringCollection values)
    {
        // Drawing ids are row ids in the same data cache, so the drawing's row is read like any
        // other, current version.
        return GetAllProperties(i, dwgid, ref names, ref values, true);
    }

    internal static ValueType GetDwgSaveTimestampGuid(AcDbDatabase* db)
    {
        TypedValue[] blob = DataLinksImp.BlobRecord(Db(db));
        // The first value of the blob record holds the stamp as a GUID string; Guid.Parse throws
        // if it is malformed. The result is a boxed Guid, or null when the drawing has no blob
        // record.
        return blob == null ? (ValueType)null : Guid.Parse((string)blob[0].Value);
    }

    internal static ValueType GetDwgSaveTimestampGuidFromCache(AcPpDataLinksManagerImp* i, int dwgid)
    {
        PnPRow row = i->State.Database.GetRow(dwgid);
        Guid stamp;
        // TryParse turns a missing row or an unparsable SAVESTAMP value into null instead of an
        // exception.
        return row != null && Guid.TryParse(row[DataLinksImp.SAVESTAMP].ToString(), out stamp) ? stamp : (ValueType)null;
    }

    internal static string GetTitleFromDrawing(AcDbDatabase* db)
    {
        // The title is the file name without folder or extension: a drawing at C:\x\Unit1.dwg
        // gives Unit1.
        return Path.GetFileNameWithoutExtension(Db(db).Filename);
    }

    internal static PnPDatabase GetDrawingBlobDatabase(AcPpDataLinksManagerImp* i, AcDbDatabase* db)
    {
        return DataLinksImp.BlobDatabase(Db(db));
    }

    internal static void DumpDrawingBlobsToFile(AcPpDataLinksManagerImp* i, PnPRowIdArray dwgIds, string dstname)
    {
        // File.Create overwrites an existing file; the using closes the stream even if WriteBlob
        // throws.
        using (FileStream file = File.Create(dstname))
            i->State.WriteBlob(dwgIds, file);
    }

    /// <summary>
    /// Starts from the given drawings and adds each other drawing that links any row linked from
    /// them. If drawing 5 links row 40 and drawing 9 links row 40 too, the result is [5, 9]. Only
    /// one step is taken: rows linked only from drawing 9 are not followed.
    /// </summary>
    internal static void DrawingsSaveSet(AcPpDataLinksManagerImp* i, PnPRowIdArray dwgIds, ref PnPRowIdArray result)
    {
        DataLinksImp s = i->State;
        result = new PnPRowIdArray(dwgIds);
        foreach (int d in dwgIds)
            foreach (int r in s.LinkedRows(d, null))
                foreach (PnPRow link in s.Links(DataLinksImp.LINKROW + "=" + r))
                    if (!result.Contains(DataLinksImp.Int(link[DataLinksImp.LINKDWG])))
                        result.AddLast(DataLinksImp.Int(link[DataLinksImp.LINKDWG]));
    }

    internal static DrawingBlobMergeConflictResolver ConflictResolver(AcPpDataLinksManagerImp* i)
    {
        return i->State.Resolver;
    }

    internal static void ConflictResolver(AcPpDataLinksManagerImp* i, DrawingBlobMergeConflictResolver value)
    {
        i->State.Resolver = value;
    }
    #endregion

    #region project items
    internal static int CreateFolder(AcPpDataLinksManagerImp* i, string parentId, string name)
    {
        // A folder is an item of type FOLDER placed under parentId.
        return i->State.CreateItem(parentId, DataLinksImp.FOLDER, name);
    }

    internal static int CreateItem(AcPpDataLinksManagerImp* i, string type, string name)
    {
        // Items created here get an empty parent.
        return i->State.CreateItem(string.Empty, type, name);
    }

    internal static _EPpDataLinksStatus RemoveItem(AcPpDataLinksManagerImp* i, string guid)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.RemoveItem(s.GuidRow(DataLinksImp.ITEMS, guid)));
    }

    internal static _EPpDataLinksStatus RemoveItem(AcPpDataLinksManagerImp* i, int itemId)
    {
        DataLinksImp s = i->State;
        // Looks the item up by row id in the ITEMS table.
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.RemoveItem(s.Database.Tables[DataLinksImp.ITEMS].Rows.Find(itemId)));
    }

    internal static int GetFolderId(AcPpDataLinksManagerImp* i, string guid)
    {
        // -1 when no folder row matches the GUID.
        PnPRow row = i->State.FolderRow(guid);
        return row == null ? -1 : row.RowId;
    }

    internal static int GetItemId(AcPpDataLinksManagerImp* i, string guid)
    {
        PnPRow row = i->State.GuidRow(DataLinksImp.ITEMS, guid);
        return row == null ? -1 : row.RowId;
    }

    internal static PnPRowIdArray GetChildrenItemIds(AcPpDataLinksManagerImp* i, string parentGuid)
    {
        // Parent converts the GUID into the value the ITEMPARENT column is matched against.
        return i->State.ItemIds(DataLinksImp.ITEMPARENT, i->State.Parent(parentGuid));
    }

    internal static PnPRowIdArray GetItemIdsByType(AcPpDataLinksManagerImp* i, string type)
    {
        return i->State.ItemIds(DataLinksImp.ITEMTYPE, type);
    }

    internal static _EPpDataLinksStatus SetItemParent(AcPpDataLinksManagerImp* i, int itemid, string parentid)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.SetItemParent(itemid, parentid));
    }
    #endregion

    #region changes
    internal static _EPpDataLinksStatus AcceptChanges(AcPpDataLinksManagerImp* i)
    {
        DataLinksImp s = i->State;
        // Touched is cleared only after AcceptChanges returns, so a failed accept leaves it as it
        // was.
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { s.Database.AcceptChanges(); s.Touched.Clear(); return _EPpDataLinksStatus.ePpDLOk; });
    }

    internal static _EPpDataLinksStatus AcceptChanges(AcPpDataLinksManagerImp* i, int dwgid)
    {
        DataLinksImp s = i->State;
        // Ends the pending changes of one drawing, keeping them; RejectChanges with a drawing id
        // passes false to drop them.
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.EndChanges(dwgid, true));
    }

    internal static _EPpDataLinksStatus RejectChanges(AcPpDataLinksManagerImp* i, int dwgid)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.EndChanges(dwgid, false));
    }

    internal static _EPpDataLinksStatus AcceptMetadataChanges(AcPpDataLinksManagerImp* i)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { s.Database.AcceptSchemaChanges(); return _EPpDataLinksStatus.ePpDLOk; });
    }

    internal static _EPpDataLinksStatus RejectMetadataChanges(AcPpDataLinksManagerImp* i)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { s.Database.RejectMetadataChanges(); return _EPpDataLinksStatus.ePpDLOk; });
    }

    internal static _EPpDataLinksStatus RejectChanges(AcPpDataLinksManagerImp* i)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            // Besides rolling back the data cache and clearing Touched, each tag registry releases
            // its cache, so no registry keeps data from before the rollback.
            s.Database.RejectChanges();
            s.Touched.Clear();
            foreach (AcPpTagRegistry reg in s.Registries.Values)
                reg.ReleaseCache();
            return _EPpDataLinksStatus.ePpDLOk;
        });
    }
    #endregion

    #region links and properties
    internal static _EPpDataLinksStatus CreateLink(AcPpDataLinksManagerImp* i, PpObjectId oid, string classname, ref int rowid)
    {
        // Same as CreateLinkSetProperties with no properties to set.
        return CreateLinkSetProperties(i, oid, classname, null, null, ref rowid);
    }

    internal static _EPpDataLinksStatus CreateLinkSetProperties(AcPpDataLinksManagerImp* i, PpObjectId oid, string classname, StringCollection names, StringCollection values, ref int rowid)
    {
        DataLinksImp s = i->State;
        // The null object id is checked before the class name, so a call with both wrong returns
        // ePpDLNullObjectId.
        if (oid.Equals(PpObjectId.Null))
            return _EPpDataLinksStatus.ePpDLNullObjectId;
        if (string.IsNullOrEmpty(classname) || !s.Database.Tables.Contains(classname))
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        int r = -1;
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            PnPTable table = s.Database.Tables[classname];
            PnPRow row = table.NewRow();
            table.Rows.Add(row);
            // The id is taken before the properties are set, so the finally block and the caller
            // both know which row was added.
            r = row.RowId;
            _EPpDataLinksStatus res = _EPpDataLinksStatus.ePpDLFailed;
            try
            {
                // Here SetProperties gets false, unlike the public SetProperties path which passes
                // true.
                res = s.SetProperties(r, names, values, false);
            }
            finally
            {
                // a refused call leaves the cache as it was
                if (res != _EPpDataLinksStatus.ePpDLOk)
                    row.Delete();
            }
            // The link is made and RowAdded fired only after the properties are accepted, with the
            // link in place before listeners hear of it.
            if (res == _EPpDataLinksStatus.ePpDLOk)
            {
                s.Link(oid, r);
                s.Fire(new DataLinkEventArgs(DataLinkAction.RowAdded, oid, r));
            }
            return res;
        });
        // rowid is written whatever the outcome: -1 if no row was added, otherwise the id of the
        // new row, which a failed call has already deleted.
        rowid = r;
        return st;
    }

    internal static _EPpDataLinksStatus Link(AcPpDataLinksManagerImp* i, PpObjectId oid, int rowid)
    {
        DataLinksImp s = i->State;
        if (oid.Equals(PpObjectId.Null))
            return _EPpDataLinksStatus.ePpDLNullObjectId;
        // Only the null object id is checked here; the row id is passed to the state as given.
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { s.Link(oid, rowid); return _EPpDataLinksStatus.ePpDLOk; });
    }

    internal static _EPpDataLinksStatus SetProperties(AcPpDataLinksManagerImp* i, PpObjectId oid, StringCollection names, StringCollection values)
    {
        int rowid = -1;
        // An object with no linked row returns ePpDLNotLinked from FindRowId and sets nothing.
        _EPpDataLinksStatus st = FindRowId(i, oid, ref rowid);
        return st != _EPpDataLinksStatus.ePpDLOk ? st : SetProperties(i, rowid, names, values);
    }

    internal static _EPpDataLinksStatus SetProperties(AcPpDataLinksManagerImp* i, int rowid, StringCollection names, StringCollection values)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.SetProperties(rowid, names, values, true));
    }

    internal static _EPpDataLinksStatus GetProperties(AcPpDataLinksManagerImp* i, PpObjectId oid, StringCollection names, ref StringCollection values, bool bCurrentVersion)
    {
        int rowid = -1;
        _EPpDataLinksStatus st = FindRowId(i, oid, ref rowid);
        return st != _EPpDataLinksStatus.ePpDLOk ? st : GetProperties(i, rowid, names, ref values, bCurrentVersion);
    }

    internal static _EPpDataLinksStatus GetProperties(AcPpDataLinksManagerImp* i, int rowid, StringCollection names, ref StringCollection values, bool bCurrentVersion)
    {
        DataLinksImp s = i->State;
        StringCollection vals = null;
        // A null result from the state becomes ePpDLInvalidInput; values is still assigned, so it
        // is null on that path.
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { vals = s.GetProperties(rowid, names, bCurrentVersion); return vals == null ? _EPpDataLinksStatus.ePpDLInvalidInput : _EPpDataLinksStatus.ePpDLOk; });
        values = vals;
        return st;
    }

    internal static _EPpDataLinksStatus GetAllProperties(AcPpDataLinksManagerImp* i, PpObjectId oid, ref StringCollection names, ref StringCollection values, bool bCurrentVersion)
    {
        int rowid = -1;
        _EPpDataLinksStatus st = FindRowId(i, oid, ref rowid);
        return st != _EPpDataLinksStatus.ePpDLOk ? st : GetAllProperties(i, rowid, ref names, ref values, bCurrentVersion);
    }

    /// <summary>
    /// names is replaced by every column of the row's table and then used as the list to read. It
    /// is written before the values are read, so it stays filled if that read fails; a missing row
    /// leaves both arguments untouched.
    /// </summary>
    internal static _EPpDataLinksStatus GetAllProperties(AcPpDataLinksManagerImp* i, int rowid, ref StringCollection names, ref StringCollection values, bool bCurrentVersion)
    {
        DataLinksImp s = i->State;
        PnPRow row = s.Database.GetRow(rowid);
        if (row == null)
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        StringCollection all = new StringCollection();
        foreach (PnPColumn col in row.Table.AllColumns)
            all.Add(col.Name);
        names = all;
        return GetProperties(i, rowid, all, ref values, bCurrentVersion);
    }

    internal static bool HasProperty(AcPpDataLinksManagerImp* i, int rowid, string name)
    {
        PnPRow row = i->State.Database.GetRow(rowid);
        // False for a row id with no row as well as for a missing column.
        return row != null && row.Table.AllColumns.Contains(name);
    }

    internal static bool HasProperty(AcPpDataLinksManagerImp* i, PpObjectId oid, string name)
    {
        return HasProperty(i, i->State.LinkedRow(oid), name);
    }

    internal static _EPpDataLinksStatus GetObjectClassname(AcPpDataLinksManagerImp* i, int rowid, ref string classname)
    {
        PnPRow row = i->State.Database.GetRow(rowid);
        if (row == null)
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        classname = row.ClassName;
        return _EPpDataLinksStatus.ePpDLOk;
    }

    internal static _EPpDataLinksStatus GetObjectClassname(AcPpDataLinksManagerImp* i, PpObjectId oid, ref string classname)
    {
        int rowid = -1;
        _EPpDataLinksStatus st = FindRowId(i, oid, ref rowid);
        return st != _EPpDataLinksStatus.ePpDLOk ? st : GetObjectClassname(i, rowid, ref classname);
    }

    internal static _EPpDataLinksStatus Unlink(AcPpDataLinksManagerImp* i, PpObjectId oid, bool bDelete)
    {
        DataLinksImp s = i->State;
        // bDelete is passed through to the state unchanged.
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.Unlink(oid, bDelete));
    }

    internal static _EPpDataLinksStatus FindPpObjectIds(AcPpDataLinksManagerImp* i, int rowid, ref PpObjectIdArray oids, bool bInMemoryOnly)
    {
        DataLinksImp s = i->State;
        PpObjectIdArray res = oids ?? new PpObjectIdArray();
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            // The filter is a plain text condition: for row 40 it reads LINKROW=40 with the column
            // name from DataLinksImp.
            foreach (PnPRow link in s.Links(DataLinksImp.LINKROW + "=" + rowid))
                if (!bInMemoryOnly || s.Open.ContainsKey(DataLinksImp.Int(link[DataLinksImp.LINKDWG])))
                    res.AddLast(DataLinksImp.ToOid(link));
            return _EPpDataLinksStatus.ePpDLOk;
        });
        oids = res;
        return st;
    }

    internal static _EPpDataLinksStatus FindRowId(AcPpDataLinksManagerImp* i, PpObjectId oid, ref int rowid)
    {
        DataLinksImp s = i->State;
        int r = -1;
        // LinkedRow returns -1 for an unlinked object, which becomes ePpDLNotLinked; rowid is
        // still set to -1.
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => (r = s.LinkedRow(oid)) == -1 ? _EPpDataLinksStatus.ePpDLNotLinked : _EPpDataLinksStatus.ePpDLOk);
        rowid = r;
        return st;
    }

    internal static _EPpDataLinksStatus SelectObjectSubIds(AcPpDataLinksManagerImp* i, PpObjectId oid, ref PpObjectIdArray oids)
    {
        DataLinksImp s = i->State;
        PpObjectIdArray res = new PpObjectIdArray();
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            foreach (PnPRow link in s.Links(DataLinksImp.ObjectFilter(oid, false)))
                res.AddLast(DataLinksImp.ToOid(link));
            // An object with no matching links gives ePpDLNotLinked and an empty, non-null oids.
            return res.Count == 0 ? _EPpDataLinksStatus.ePpDLNotLinked : _EPpDataLinksStatus.ePpDLOk;
        });
        oids = res;
        return st;
    }

    /// <summary>
    /// Maps each class with linked rows to true and, unless bConcreteOnly, each base class above it
    /// to false. A Pipe row whose table derives from Piping gives {Pipe: true, Piping: false}; a
    /// later Piping row sets Piping to true. Keys ignore case.
    /// </summary>
    internal static Dictionary<string, bool> GetClassesWithContent(AcPpDataLinksManagerImp* i, PnPRowIdArray dwgids, bool bConcreteOnly)
    {
        DataLinksImp s = i->State;
        Dictionary<string, bool> classes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (int d in dwgids)
            foreach (int r in s.LinkedRows(d, null))
            {
                PnPRow row = s.Database.GetRow(r);
                if (row == null)
                    continue;
                classes[row.Table.Name] = true;
                // The loop condition checks bConcreteOnly first, so with it set no base table is
                // visited; the ContainsKey test keeps a true entry from being lowered to false.
                for (PnPTable t = row.Table.BaseTable; !bConcreteOnly && t != null; t = t.BaseTable)
                    if (!classes.ContainsKey(t.Name))
                        classes[t.Name] = false;
            }
        return classes;
    }

    internal static bool HasLinks(AcPpDataLinksManagerImp* i, int rowid, bool bInMemoryOnly)
    {
        PpObjectIdArray oids = null;
        // True only when the lookup succeeds and finds at least one object; a failed lookup counts
        // as no links.
        return FindPpObjectIds(i, rowid, ref oids, bInMemoryOnly) == _EPpDataLinksStatus.ePpDLOk && oids.Count > 0;
    }

    internal static bool HasLinks(AcPpDataLinksManagerImp* i, int rowid)
    {
        // This overload counts only links from drawings that are open.
        return HasLinks(i, rowid, true);
    }

    internal static bool HasLinks(AcPpDataLinksManagerImp* i, PpObjectId oid)
    {
        return i->State.LinkedRow(oid) != -1;
    }

    internal static bool HasLinksInDwg(AcPpDataLinksManagerImp* i, int rowid, int dwgid)
    {
        // Both conditions are joined with AND, so only links of that row from that one drawing
        // count.
        return i->State.Links(DataLinksImp.LINKROW + "=" + rowid + " AND " + DataLinksImp.LINKDWG + "=" + dwgid).Length > 0;
    }

    internal static void RefreshLinkMap(AcPpDataLinksManagerImp* i, int dwgid)
    {
        // links are read from the database each time
    }

    internal static void ReloadLinkMap(AcPpDataLinksManagerImp* i)
    {
    }

    /// <summary>
    /// Each row is fetched and discarded; ids with no row are skipped without an error.
    /// </summary>
    internal static _EPpDataLinksStatus EnsureRowsLoaded(AcPpDataLinksManagerImp* i, PnPRowIdArray rowids)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => { foreach (int r in rowids) s.Database.GetRow(r); return _EPpDataLinksStatus.ePpDLOk; });
    }

    /// <summary>
    /// Two left outer joins: query rows to LINKS on PnPID = LINKROW, then to DRAWINGS on LINKDWG =
    /// PnPID. Rows with no link stay in the result with empty link and drawing columns, and a row
    /// linked from three objects appears three times.
    /// </summary>
    internal static PnPQuerySpecification JoinWithDrawingInfo(PnPQuerySpecification qspec)
    {
        PnPQuerySpecification links = new PnPEqualJoinQuerySpecification(JoinType.LeftOuter, DataLinksImp.Names(PnPDatabase.PnPID), DataLinksImp.Names(DataLinksImp.LINKROW),
            qspec, new PnPTableQuerySpecification(DataLinksImp.LINKS));
        return new PnPEqualJoinQuerySpecification(JoinType.LeftOuter, DataLinksImp.Names(DataLinksImp.LINKDWG), DataLinksImp.Names(PnPDatabase.PnPID),
            links, new PnPTableQuerySpecification(DataLinksImp.DRAWINGS));
    }
    #endregion

    #region relationships
    /// <summary>
    /// A relationship is stored as two REL entries with roles swapped: rows 4 and 7 give (ROLE1 4,
    /// ROLE2 7) and (ROLE1 7, ROLE2 4). If the second entry fails, the first is kept. A row related
    /// to itself is refused.
    /// </summary>
    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* i, int rid1, int rid2)
    {
        if (rid1 == rid2)
            return _EPpDataLinksStatus.ePpDLSelfRelationship;
        _EPpDataLinksStatus st = Relate(i, DataLinksImp.REL, DataLinksImp.ROLE1, rid1, DataLinksImp.ROLE2, rid2);
        return st != _EPpDataLinksStatus.ePpDLOk ? st : Relate(i, DataLinksImp.REL, DataLinksImp.ROLE1, rid2, DataLinksImp.ROLE2, rid1);
    }

    /// <summary>
    /// Removes both directions; if the first removal fails, the second is not tried.
    /// </summary>
    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* i, int rid1, int rid2)
    {
        _EPpDataLinksStatus st = Unrelate(i, DataLinksImp.REL, DataLinksImp.ROLE1, rid1, DataLinksImp.ROLE2, rid2);
        return st != _EPpDataLinksStatus.ePpDLOk ? st : Unrelate(i, DataLinksImp.REL, DataLinksImp.ROLE1, rid2, DataLinksImp.ROLE2, rid1);
    }

    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* i, PpObjectId oid1, PpObjectId oid2)
    {
        // Either object without a linked row gives ePpDLNotLinked before any relationship is made.
        int rid1 = i->State.LinkedRow(oid1), rid2 = i->State.LinkedRow(oid2);
        if (rid1 == -1 || rid2 == -1)
            return _EPpDataLinksStatus.ePpDLNotLinked;
        return Relate(i, rid1, rid2);
    }

    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* i, PpObjectId oid1, PpObjectId oid2)
    {
        return Unrelate(i, i->State.LinkedRow(oid1), i->State.LinkedRow(oid2));
    }

    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* i, string type, string role1, PpObjectId oid1, string role2, PpObjectId oid2)
    {
        return Relate(i, type, role1, i->State.LinkedRow(oid1), role2, i->State.LinkedRow(oid2));
    }

    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* i, string type, string role1, PpObjectId oid1, string role2, PpObjectId oid2)
    {
        return Unrelate(i, type, role1, i->State.LinkedRow(oid1), role2, i->State.LinkedRow(oid2));
    }

    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* i, string type, string role1, int rowid1, string role2, int rowid2)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLRelateFailed, () =>
        {
            // Looks up the relationship type by name, creates the relationship with both roles and
            // adds it; listeners get RelationshipCreated only after it is added.
            PnPRelationshipType rtype = s.Database.RelationshipTypes[type];
            PnPRelationship rel = rtype.CreateRelationship(new KeyValuePair<string, int>[] {
                new KeyValuePair<string, int>(role1, rowid1), new KeyValuePair<string, int>(role2, rowid2) });
            rtype.Relationships.Add(rel);
            s.Fire(new DataLinkEventArgs(DataLinkAction.RelationshipCreated, new PpCommonRelationship(rel.RelationshipId, type, role1, rowid1, role2, rowid2)));
            return _EPpDataLinksStatus.ePpDLOk;
        });
    }

    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* i, string type, string role1, int rowid1, string role2, int rowid2)
    {
        DataLinksImp s = i->State;
        return s.Guard(_EPpDataLinksStatus.ePpDLUnrelateFailed, () =>
        {
            // Deletes every relationship of the type with role1 on rowid1 whose role2 is rowid2,
            // so duplicates all go; finding none still returns ePpDLOk.
            foreach (PnPRelationship rel in s.Database.RelationshipTypes[type].GetRelationships(new KeyValuePair<string, int>(role1, rowid1)))
                if (rel[role2] == rowid2)
                    rel.Delete();
            return _EPpDataLinksStatus.ePpDLOk;
        });
    }

    internal static _EPpDataLinksStatus GetRelatedRowIds(AcPpDataLinksManagerImp* i, int rowid, ref PnPRowIdArray rowids)
    {
        return GetRelatedRowIds(i, DataLinksImp.REL, DataLinksImp.ROLE1, rowid, DataLinksImp.ROLE2, ref rowids);
    }

    internal static _EPpDataLinksStatus GetRelatedRowIds(AcPpDataLinksManagerImp* i, string type, string role1, int rowid, string role2, ref PnPRowIdArray rowids)
    {
        DataLinksImp s = i->State;
        // rowids is always replaced by a new array, never appended to.
        PnPRowIdArray res = new PnPRowIdArray();
        _EPpDataLinksStatus st = s.Guard(_EPpDataLinksStatus.ePpDLFailed, () =>
        {
            foreach (int r in s.Database.RelationshipTypes[type].FindRelatedRows(new KeyValuePair<string, int>(role1, rowid), role2))
                res.AddLast(r);
            return _EPpDataLinksStatus.ePpDLOk;
        });
        rowids = res;
        return st;
    }

    internal static _EPpDataLinksStatus GetRelatedPpObjectIds(AcPpDataLinksManagerImp* i, PpObjectId oid, ref PpObjectIdArray oids)
    {
        return GetRelatedPpObjectIds(i, DataLinksImp.REL, DataLinksImp.ROLE1, oid, DataLinksImp.ROLE2, ref oids);
    }

    internal static _EPpDataLinksStatus GetRelatedPpObjectIds(AcPpDataLinksManagerImp* i, string type, string role1, PpObjectId oid, string role2, ref PpObjectIdArray oids)
    {
        PnPRowIdArray rows = null;
        // rows is non-null even when the lookup fails, since GetRelatedRowIds always assigns it.
        // Objects are gathered from all drawings, open or not, and after the first failed lookup
        // the rest are skipped while the failure is returned.
        _EPpDataLinksStatus st = GetRelatedRowIds(i, type, role1, i->State.LinkedRow(oid), role2, ref rows);
        PpObjectIdArray res = new PpObjectIdArray();
        foreach (int r in rows)
            if (st == _EPpDataLinksStatus.ePpDLOk)
                st = FindPpObjectIds(i, r, ref res, false);
        oids = res;
        return st;
    }
    #endregion

    #region tag registries
    internal static StringCollection GetTagRegistryNames(AcPpDataLinksManagerImp* i)
    {
        return i->State.RegistryNames();
    }

    internal static bool IsServerTagUnique(AcPpDataLinksManagerImp* i, string tag)
    {
        // A tag is unique only if no registry of the data cache holds a row for it.
        foreach (AcPpTagRegistry reg in i->State.AllRegistries())
            if (reg.FindRegistryRowByTag(tag) != null)
                return false;
        return true;
    }

    // A tag reserved on the server is held in every tag registry of the data cache (row id -1).
    internal static bool ReserveServerTag(AcPpDataLinksManagerImp* i, string tag)
    {
        List<AcPpTagRegistry> regs = i->State.AllRegistries();
        // Refused when the data cache has no registry, the tag is not valid, or any registry
        // already holds it.
        if (regs.Count == 0 || !AcPpTagRegistry.IsValidTag(tag) || !IsServerTagUnique(i, tag))
            return false;
        foreach (AcPpTagRegistry reg in regs)
            reg.Reserve(tag, -1, string.Empty, string.Empty);
        return true;
    }

    internal static bool UpdateServerTag(AcPpDataLinksManagerImp* i, string tag, string oldTag)
    {
        // The new tag is checked before the old one is deleted, so a refused update keeps the old
        // tag. Passing the same tag as both arguments is refused, because the old reservation
        // makes it not unique.
        if (i->State.AllRegistries().Count == 0 || !AcPpTagRegistry.IsValidTag(tag) || !IsServerTagUnique(i, tag))
            return false;
        DeleteServerTag(i, oldTag);
        return ReserveServerTag(i, tag);
    }

    internal static void DeleteServerTag(AcPpDataLinksManagerImp* i, string tag)
    {
        // Only rows reserved on the server, with row id -1, are deleted; a tag held by a real row
        // stays in that registry.
        foreach (AcPpTagRegistry reg in i->State.AllRegistries())
        {
            PnPRow row = reg.FindRegistryRowByTag(tag);
            if (row != null && DataLinksImp.Int(row[AcPpTagRegistry.TAGROW]) == -1)
                reg.DeleteTag(row);
        }
    }
    #endregion

    internal static void SuspendOperationOccuredEventHandling(AcPpDataLinksManagerImp* i)
    {
        // A counter, so suspends nest: two suspends need two resumes before handling starts again.
        i->State.SuspendedOps++;
    }

    internal static void ResumeOperationOccuredEventHandling(AcPpDataLinksManagerImp* i)
    {
        // Stops at zero, so an extra resume does not leave the count negative.
        if (i->State.SuspendedOps > 0) i->State.SuspendedOps--;
    }

    internal static void SuspendRowDeletingEvents(AcPpDataLinksManagerImp* i)
    {
        // Counts nested suspends of row-deleting events like SuspendedOps.
        i->State.SuspendedDeleting++;
    }

    internal static void ResumeRowDeletingEvents(AcPpDataLinksManagerImp* i)
    {
        // Never goes below zero, however many resumes are called.
        if (i->State.SuspendedDeleting > 0) i->State.SuspendedDeleting--;
    }
}
