/*
 * Keeps a PnPDatabase project cache and the AutoCAD drawings open against it. Drawings are
 * registered by fingerprint guid. Objects are linked to rows by drawing id, handle and sub index.
 * Each row the manager changes for a drawing is recorded, so EndChanges can accept or reject
 * exactly those rows together with the drawing's own rows. Saving a drawing first merges a blob
 * written elsewhere, then accepts the drawing's changes, stamps a new guid and rewrites the blob
 * from DrawingRows. Tag registries are tables wrapped in cached AcPpTagRegistry objects;
 * SetProperties checks tag uniqueness before any value is written, and the audits repair links and
 * registries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using S = Autodesk.ProcessPower.DataLinks._EPpDataLinksStatus;

/// <summary>
/// The state and work of one DataLinks manager: the project data cache (PnPDatabase), its drawings
/// (PnPDrawings), the project items and folders (PnPProjectItems), the links of drawing objects to rows
/// (PnPDataLinks) and the tag registries (PnPTagRegistries, PnPTagEnlistedColumns, one table of tags per registry).
/// A drawing saved through the manager carries its blob: an xrecord PnPDataLinksBlob in its named objects holding
/// its save timestamp guid (also kept in its PnPDrawings row) and its rows of the data cache as PnPDatabase xml.
/// </summary>
internal sealed class DataLinksImp
{
    internal const string DRAWINGS = "PnPDrawings", LINKS = "PnPDataLinks", TAGREGISTRIES = "PnPTagRegistries", ENLISTED = "PnPTagEnlistedColumns";
    internal const string DWGNAME = "Dwg Name", TITLE = "Title", PATH = "Path", SAVESTAMP = "DwgSaveTimestampGuid", BLOB = "PnPDataLinksBlob";
    internal const string ITEMS = "PnPProjectItems", ITEMTYPE = "ItemType", ITEMNAME = "ItemName", ITEMPARENT = "ParentGuid", FOLDER = "Folder";
    /// <summary>
    /// A link row joins one drawing object, identified by drawing row id, handle and sub index, to
    /// one row id; ObjectFilter and ToOid read and write these four columns.
    /// </summary>
    internal const string LINKDWG = "DwgId", LINKHANDLE = "DwgHandle", LINKSUB = "DwgSubIndex", LINKROW = "LinkedRowId";
    internal const string REGNAME = "TagRegistryName";
    internal const string REL = "ReferenceRelationship", ROLE1 = "Referencing", ROLE2 = "Referenced";

    /// <summary>
    /// Unmanaged UTF-16 copy of the manager name, allocated by the constructor and freed only in
    /// Release.
    /// </summary>
    internal readonly IntPtr NameString;
    internal readonly PnPDatabase Database;
    internal DataLinksManager Owner;
    /// <summary>
    /// Passed to AcPpTagRegistry.CreateInstance whenever GetRegistry builds a registry wrapper.
    /// </summary>
    internal unsafe AcPpDataLinksManagerImp* Imp;
    internal bool Automanage = true;
    internal bool EnableCaching = true;
    /// <summary>
    /// While SuspendedOps is nonzero, Fire sends no events; SuspendedDeleting suppresses only
    /// RowDeleted events.
    /// </summary>
    internal int SuspendedOps, SuspendedDeleting;
    internal DrawingBlobMergeConflictResolver Resolver = new DrawingBlobMergeConflictResolver();
    internal bool Deferring;
    internal readonly List<Database> Deferred = new List<Database>();   // drawings whose save waits for EndMultiDrawingMerge
    /// <summary>
    /// Maps a drawing's row id in PnPDrawings to its open Database; DrawingId searches it by
    /// reference.
    /// </summary>
    internal readonly Dictionary<int, Database> Open = new Dictionary<int, Database>();
    /// <summary>
    /// Row ids of drawings whose latest AddDrawing call asked for read-write.
    /// </summary>
    internal readonly HashSet<int> ReadWrite = new HashSet<int>();
    internal readonly HashSet<int> OutOfSync = new HashSet<int>();
    /// <summary>
    /// Per drawing id, the row ids this manager changed that DrawingRows may no longer find, such
    /// as deleted links and deleted rows; EndChanges adds them to its set and then drops the entry.
    /// </summary>
    internal readonly Dictionary<int, HashSet<int>> Touched = new Dictionary<int, HashSet<int>>();
    /// <summary>
    /// Wrappers are cached by name ignoring case, so "Tags" and "TAGS" share one wrapper; they are
    /// disposed in Release and when CreateRegistry restarts a registry.
    /// </summary>
    internal readonly Dictionary<string, AcPpTagRegistry> Registries = new Dictionary<string, AcPpTagRegistry>(StringComparer.OrdinalIgnoreCase);

    internal DataLinksImp(string name, PnPDatabase db)
    {
        NameString = Marshal.StringToHGlobalUni(name);
        Database = db;
    }

    /// <summary>
    /// Disposes every cached registry wrapper, forgets the open drawings and frees NameString, so
    /// the instance must not be used afterwards.
    /// </summary>
    internal void Release()
    {
        foreach (AcPpTagRegistry reg in Registries.Values)
            reg.Dispose();
        Registries.Clear();
        Open.Clear();
        Marshal.FreeHGlobal(NameString);
    }

    #region schema and helpers
    /// <summary>
    /// Idempotent: creates only the tables, the save-stamp column and the relationship type that
    /// are missing. SAVESTAMP is checked separately so that an existing drawings table without it
    /// still gains the column. Changes are accepted only when something was added.
    /// </summary>
    internal static void EnsureSchema(PnPDatabase db)
    {
        bool changed = AddTable(db, DRAWINGS, Str(DWGNAME), Str(TITLE), Str(PATH));
        if (!db.Tables[DRAWINGS].Columns.Contains(SAVESTAMP))
        {
            db.Tables[DRAWINGS].Columns.Add(Str(SAVESTAMP));
            changed = true;
        }
        changed |= AddTable(db, ITEMS, Str(ITEMTYPE), Str(ITEMNAME), Str(ITEMPARENT));
        // The handle column is long because drawing handles are 64-bit values; the other link
        // columns are int.
        changed |= AddTable(db, LINKS, Int(LINKDWG), new PnPColumn(LINKHANDLE, typeof(long), -1), Int(LINKSUB), Int(LINKROW));
        changed |= AddTable(db, TAGREGISTRIES, Str(REGNAME));
        changed |= AddTable(db, ENLISTED, Str(REGNAME), Str(AcPpTagRegistry.TAGTAB), Str(AcPpTagRegistry.TAGCOL));
        // Both roles range over PnPBase with cardinality Many, so any row may reference many rows
        // and be referenced by many rows.
        if (!db.RelationshipTypes.Contains(REL))
        {
            PnPRelationshipType rtype = new PnPRelationshipType(REL);
            rtype.RoleTypes.Add(new PnPRoleType(ROLE1, PnPDatabase.PnPBase, RoleCardinality.Many));
            rtype.RoleTypes.Add(new PnPRoleType(ROLE2, PnPDatabase.PnPBase, RoleCardinality.Many));
            db.RelationshipTypes.Add(rtype);
            changed = true;
        }
        if (changed)
            db.AcceptChanges();
        // the engine creates a table when its first row comes; these are read before that
        db.MaterializeTables(true, Names(PnPDatabase.PnPBase, DRAWINGS, ITEMS, LINKS, TAGREGISTRIES, ENLISTED));
    }

    /// <summary>
    /// Returns false and leaves an existing table untouched, even when its columns differ. A new
    /// table derives from PnPBase. CreateRegistry uses the false result to empty an existing table
    /// instead.
    /// </summary>
    internal static bool AddTable(PnPDatabase db, string name, params PnPColumn[] cols)
    {
        if (db.Tables.Contains(name))
            return false;
        PnPTable table = new PnPTable(name, db.Tables[PnPDatabase.PnPBase], false);
        foreach (PnPColumn col in cols)
            table.Columns.Add(col);
        db.Tables.Add(table);
        return true;
    }

    internal static PnPColumn Str(string name) => new PnPColumn(name, typeof(string), 255);
    internal static PnPColumn Int(string name) => new PnPColumn(name, typeof(int), -1);
    internal static int Int(object value) => Convert.ToInt32(value);

    internal static StringCollection Names(params string[] names)
    {
        StringCollection sc = new StringCollection();
        sc.AddRange(names);
        return sc;
    }

    /// <summary>
    /// Turns any exception from body into the given failure status. It first stores the exception
    /// in DLException.InternalException and raises ErrorOccurred with that status as the code, so
    /// callers get a status rather than an exception.
    /// </summary>
    internal S Guard(S fail, Func<S> body)
    {
        try
        {
            return body();
        }
        catch (Exception ex)
        {
            DLException.InternalException = ex;
            ReportError((int)fail, ex.Message, ex);
            return fail;
        }
    }

    /// <summary>
    /// Without an owning manager, errors are dropped silently.
    /// </summary>
    internal void ReportError(int code, string msg, Exception ex)
    {
        if (Owner != null)
            Owner.OnErrorOccurred(new ErrorOccurredEventArgs(code, msg, ex));
    }

    /// <summary>
    /// Example: with SuspendedOps 0 and SuspendedDeleting 1, a RowModified event reaches the owner
    /// but a RowDeleted event does not.
    /// </summary>
    internal void Fire(DataLinkEventArgs e)
    {
        if (Owner != null && SuspendedOps == 0 && (e.Action != DataLinkAction.RowDeleted || SuspendedDeleting == 0))
            Owner.OnDataLinkOperationOccurred(e);
    }

    /// <summary>
    /// Creates the drawing's set on first use; a row touched twice is kept once.
    /// </summary>
    private void Touch(int dwgid, int rowid)
    {
        HashSet<int> set;
        if (!Touched.TryGetValue(dwgid, out set))
            Touched[dwgid] = set = new HashSet<int>();
        set.Add(rowid);
    }
    #endregion

    #region drawings
    /// <summary>
    /// Gives the drawing a braces-form fingerprint guid when it has none, so GuidRow can find its
    /// PnPDrawings row later. For a drawing already known, only Open and ReadWrite are updated; its
    /// name, title and path stay as first recorded.
    /// </summary>
    internal void AddDrawing(Database dwg, string fileName, bool bReadWrite, bool bMergeAsNew, PnPSyncConflicts conflicts)
    {
        if (string.IsNullOrEmpty(dwg.FingerprintGuid))
            dwg.FingerprintGuid = Guid.NewGuid().ToString("B");
        PnPRow row = GuidRow(DRAWINGS, dwg.FingerprintGuid);
        if (row == null)
        {
            PnPTable table = Database.Tables[DRAWINGS];
            row = table.NewRow();
            row[PnPInformationSchema.PNPBASE_TABLE.PNPGUID] = new Guid(dwg.FingerprintGuid);
            // The explicit file name wins over the drawing's own. Example: "P1\A-101.dwg" gives
            // Dwg Name "A-101.dwg" and Title "A-101"; with no path, these three columns stay
            // empty.
            string path = string.IsNullOrEmpty(fileName) ? dwg.Filename : fileName;
            if (!string.IsNullOrEmpty(path))
            {
                row[PATH] = path;
                row[DWGNAME] = System.IO.Path.GetFileName(path);
                row[TITLE] = System.IO.Path.GetFileNameWithoutExtension(path);
            }
            // The row must be added before Merge, because Merge limits the target side to
            // DrawingRows of this row id.
            table.Rows.Add(row);
            TypedValue[] blob = BlobRecord(dwg);
            // Copying the blob's stamp into the row makes a later SaveDrawing see matching stamps,
            // so it does not merge the same blob again.
            if (bMergeAsNew && blob != null)
            {
                Merge(BlobDatabase(dwg), null, row.RowId, conflicts);
                row[SAVESTAMP] = (string)blob[0].Value;
            }
        }
        Open[row.RowId] = dwg;
        // The last call decides the mode, so a drawing added read-write and then added read-only
        // loses its read-write entry.
        if (bReadWrite)
            ReadWrite.Add(row.RowId);
        else
            ReadWrite.Remove(row.RowId);
    }

    /// <summary>
    /// Linear search by reference; returns -1 for a drawing that is not open here.
    /// </summary>
    internal int DrawingId(Database dwg)
    {
        foreach (KeyValuePair<int, Database> e in Open)
            if (ReferenceEquals(e.Value, dwg))
                return e.Key;
        return -1;
    }

    /// <summary>
    /// Returns null for text that is not a guid; Guid.TryParse accepts the braces form and the
    /// plain form alike. Scans every row of the table.
    /// </summary>
    internal PnPRow GuidRow(string table, string guid)
    {
        Guid g;
        if (!Guid.TryParse(guid, out g))
            return null;
        foreach (PnPRow row in Database.Tables[table].Select())
            if (row.RowGuid == g)
                return row;
        return null;
    }

    /// <summary>
    /// Rejects ids that are not rows of PnPDrawings. It deletes the drawing's links and its row and
    /// touches each one, so EndChanges can still include them after DrawingRows no longer finds
    /// them. The linked rows themselves are kept.
    /// </summary>
    internal S RemoveDrawing(int dwgid)
    {
        PnPRow dwg = Database.GetRow(dwgid);
        if (dwg == null || PnPDatabase.CompareIdentifiers(dwg.Table.Name, DRAWINGS) != 0)
            return S.ePpDLInvalidInput;
        foreach (PnPRow link in Links(LINKDWG + "=" + dwgid))
        {
            Touch(dwgid, link.RowId);
            link.Delete();
        }
        Touch(dwgid, dwgid);
        dwg.Delete();
        Open.Remove(dwgid);
        ReadWrite.Remove(dwgid);
        return S.ePpDLOk;
    }

    // The drawing's rows: its row, its links and the linked rows.
    internal PnPRowIdArray DrawingRows(int dwgid)
    {
        // Order is linked rows first, then link rows, then the drawing row; LinkedRows already
        // drops repeated row ids.
        PnPRowIdArray ids = LinkedRows(dwgid, null);
        foreach (PnPRow link in Links(LINKDWG + "=" + dwgid))
            ids.AddLast(link.RowId);
        ids.AddLast(dwgid);
        return ids;
    }

    // Accept or reject what this manager changed for the drawing: its rows and the rows it touched.
    internal S EndChanges(int dwgid, bool accept)
    {
        PnPRowIdArray ids = DrawingRows(dwgid);
        HashSet<int> touched;
        if (Touched.TryGetValue(dwgid, out touched))
            foreach (int r in touched)
                ids.AddLast(r);
        PnPRowIdArray unique = new PnPRowIdArray(new HashSet<int>(ids));
        if (accept)
        {
            Dictionary<int, int> set = new Dictionary<int, int>();
            foreach (int r in unique)
                set[r] = r;
            if (Owner != null)
                Owner.OnDrawingEventOccurred(new DrawingEventArgs(DrawingEventType.ePpDwgAcceptingChanges, dwgid, set));
            Database.AcceptChanges(unique);
        }
        else
        {
            Database.RejectChanges(unique);
        }
        Touched.Remove(dwgid);
        return S.ePpDLOk;
    }
    #endregion

    #region drawing blobs
    // The drawing's blob xrecord: its save timestamp guid and its rows as xml; null when it has none.
    internal static TypedValue[] BlobRecord(Database dwg)
    {
        using (Transaction tr = dwg.TransactionManager.StartTransaction())
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForRead);
            return nod.Contains(BLOB) ? ((Xrecord)tr.GetObject(nod.GetAt(BLOB), OpenMode.ForRead)).Data.AsArray() : null;
        }
    }

    /// <summary>
    /// The xml text is encoded as UTF-8 and opened as an in-memory PnPDatabase named after the
    /// blob.
    /// </summary>
    internal static PnPDatabase BlobDatabase(Database dwg)
    {
        TypedValue[] blob = BlobRecord(dwg);
        return blob == null ? null : PnPDatabase.Open(BLOB, new MemoryStream(System.Text.Encoding.UTF8.GetBytes((string)blob[1].Value)));
    }

    // The rows of the drawings as the blobs hold them.
    internal void WriteBlob(PnPRowIdArray dwgids, Stream stream)
    {
        // Collects DrawingRows for each drawing and writes only those rows as xml.
        PnPRowIdArray ids = new PnPRowIdArray();
        foreach (int d in dwgids)
            foreach (int r in DrawingRows(d))
                ids.AddLast(r);
        Database.WriteXml(ids, stream);
    }

    // A drawing saved elsewhere first brings its blob in (its save waits for EndMultiDrawingMerge while merges are
    // deferred); then its changes are accepted and it takes a new save timestamp guid and blob.
    internal S SaveDrawing(Database dwg)
    {
        // A blob stamp that differs from the row's stamp means the drawing was saved through
        // another data cache. A row with no stamp reads as "" here, so a drawing carrying any blob
        // is merged.
        int dwgid = DrawingId(dwg);
        TypedValue[] blob = BlobRecord(dwg);
        PnPRow row = Database.GetRow(dwgid);
        if (blob != null && row[SAVESTAMP].ToString() != (string)blob[0].Value)
        {
            // While merges are deferred, the drawing is only queued: no stamp is taken, nothing is
            // accepted and the blob is left as it is.
            if (Deferring)
            {
                Deferred.Add(dwg);
                return S.ePpDLOk;
            }
            Merge(BlobDatabase(dwg), null, dwgid, new PnPSyncConflicts());
        }
        // The new stamp is set before EndChanges, so the stamp change is accepted together with
        // the drawing row.
        string stamp = Guid.NewGuid().ToString("B");
        row[SAVESTAMP] = stamp;
        S st = EndChanges(dwgid, true);
        // The blob is written after acceptance, so it holds the accepted values; Position is reset
        // so the reader starts at the beginning of the stream.
        MemoryStream xml = new MemoryStream();
        WriteBlob(new PnPRowIdArray(new[] { dwgid }), xml);
        xml.Position = 0;
        using (Transaction tr = dwg.TransactionManager.StartTransaction())
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForWrite);
            Xrecord rec = new Xrecord();
            rec.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, stamp), new TypedValue((int)DxfCode.Text, new StreamReader(xml).ReadToEnd()));
            // SetAt replaces any earlier blob entry under the same key; the new Xrecord must also
            // be registered with the transaction before commit.
            nod.SetAt(BLOB, rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            tr.Commit();
        }
        return st;
    }

    // Merges a drawing's data (its blob, or its rows in another data cache) into the drawing's rows here through the
    // sync classes and the manager's resolver; BlobMerging may cancel it.
    internal void Merge(PnPDatabase source, PnPRowIdArray sourceRows, int dwgid, PnPSyncConflicts conflicts)
    {
        // A BlobMerging handler that sets Cancel skips the whole merge, and no conflicts are
        // added.
        DrawingBlobMergeEventArgs e = new DrawingBlobMergeEventArgs(source, dwgid);
        if (Owner != null)
            Owner.OnBlobMerging(e);
        if (e.Cancel)
            return;
        // ToServerOnly with ClientWins pushes the source (client side) into this database (server
        // side), and source values win conflicts. The server side is limited to the drawing's
        // current rows.
        PnPSyncAgentFilter agent = new PnPSyncAgentFilter(PnPSyncDirection.ToServerOnly, PnPSyncConflictResolution.ClientWins);
        agent.ClientProvider = new PnPSyncProviderFilter(source, sourceRows, new XlateProvider(), false);
        agent.ServerProvider = new PnPSyncProviderFilter(Database, DrawingRows(dwgid), new XlateProvider(), false);
        agent.ConflictResolver = Resolver;
        // The shared resolver is pointed at both databases and bracketed by Start and End around
        // this one synchronization; its conflicts are appended to the caller's collection.
        Resolver.SourceDatabase = source;
        Resolver.TargetDatabase = Database;
        Resolver.Start();
        agent.Synchronize();
        Resolver.End();
        conflicts.AddRange(agent.Conflicts);
    }
    #endregion

    #region project items
    // A folder is an item of type Folder; an item's parent is its folder's guid, "" for the root.
    internal int CreateItem(string parentGuid, string type, string name)
    {
        string parent = Parent(parentGuid);
        if (parent == null)
            return -1;
        PnPTable table = Database.Tables[ITEMS];
        PnPRow row = table.NewRow();
        row[ITEMTYPE] = type;
        row[ITEMNAME] = name;
        row[ITEMPARENT] = parent;
        table.Rows.Add(row);
        return row.RowId;
    }

    /// <summary>
    /// Null unless the guid names an item whose type is exactly "Folder" (case-sensitive
    /// comparison).
    /// </summary>
    internal PnPRow FolderRow(string guid)
    {
        PnPRow row = GuidRow(ITEMS, guid);
        return row != null && row[ITEMTYPE].ToString() == FOLDER ? row : null;
    }

    // "" for the root, else the guid of an existing folder; null when there is no such folder.
    internal string Parent(string parentGuid)
    {
        if (string.IsNullOrEmpty(parentGuid))
            return string.Empty;
        PnPRow folder = FolderRow(parentGuid);
        return folder == null ? null : folder.RowGuid.ToString("B");
    }

    /// <summary>
    /// Compares each item's column value as text for equality; scans every item.
    /// </summary>
    internal PnPRowIdArray ItemIds(string column, string value)
    {
        PnPRowIdArray ids = new PnPRowIdArray();
        foreach (PnPRow row in Database.Tables[ITEMS].Select())
            if (row[column].ToString() == value)
                ids.AddLast(row.RowId);
        return ids;
    }

    // A folder goes with what it holds.
    internal S RemoveItem(PnPRow item)
    {
        if (item == null)
            return S.ePpDLInvalidInput;
        foreach (int child in ItemIds(ITEMPARENT, item.RowGuid.ToString("B")))
            RemoveItem(Database.Tables[ITEMS].Rows.Find(child));
        item.Delete();
        return S.ePpDLOk;
    }

    /// <summary>
    /// An empty parentGuid moves the item to the root; an unknown item or folder returns
    /// ePpDLInvalidInput and changes nothing.
    /// </summary>
    internal S SetItemParent(int itemid, string parentGuid)
    {
        PnPRow item = Database.Tables[ITEMS].Rows.Find(itemid);
        string parent = Parent(parentGuid);
        if (item == null || parent == null)
            return S.ePpDLInvalidInput;
        item[ITEMPARENT] = parent;
        return S.ePpDLOk;
    }
    #endregion

    #region links
    internal PnPRow[] Links(string filter) => Database.Tables[LINKS].Select(filter);

    /// <summary>
    /// Example: DwgId 5, handle 42, SubIndex 3 gives "DwgId=5 AND DwgHandle=42 AND DwgSubIndex=3".
    /// Without the sub index, the filter matches every sub object of the object.
    /// </summary>
    internal static string ObjectFilter(PpObjectId oid, bool bSubIndex)
    {
        string filter = LINKDWG + "=" + oid.DwgId + " AND " + LINKHANDLE + "=" + oid.dbHandle;
        return bSubIndex ? filter + " AND " + LINKSUB + "=" + oid.SubIndex : filter;
    }

    internal static PpObjectId ToOid(PnPRow link) => new PpObjectId(Int(link[LINKDWG]), Convert.ToInt64(link[LINKHANDLE]), Int(link[LINKSUB]));

    /// <summary>
    /// Uses only the first matching link; -1 when the object is not linked.
    /// </summary>
    internal int LinkedRow(PpObjectId oid)
    {
        PnPRow[] links = Links(ObjectFilter(oid, true));
        return links.Length == 0 ? -1 : Int(links[0][LINKROW]);
    }

    // Rows linked to objects of the drawing, of the given table (or its derived tables) when one is named.
    internal PnPRowIdArray LinkedRows(int dwgid, string tabname)
    {
        PnPRowIdArray rowids = new PnPRowIdArray();
        foreach (PnPRow link in Links(LINKDWG + "=" + dwgid))
        {
            int rowid = Int(link[LINKROW]);
            if (rowids.Contains(rowid))
                continue;
            if (tabname != null)
            {
                PnPRow row = Database.GetRow(rowid);
                if (row == null || !row.Table.IsKindOf(tabname))
                    continue;
            }
            rowids.AddLast(rowid);
        }
        return rowids;
    }

    /// <summary>
    /// Keeps one link per object and sub index: an existing link is pointed at the new row rather
    /// than duplicated. The link and the row are both touched, so EndChanges covers them.
    /// </summary>
    internal void Link(PpObjectId oid, int rowid)
    {
        PnPRow[] links = Links(ObjectFilter(oid, true));
        PnPRow link;
        if (links.Length > 0)
        {
            link = links[0];
            link[LINKROW] = rowid;
        }
        else
        {
            PnPTable table = Database.Tables[LINKS];
            link = table.NewRow();
            link[LINKDWG] = oid.DwgId;
            link[LINKHANDLE] = oid.dbHandle;
            link[LINKSUB] = oid.SubIndex;
            link[LINKROW] = rowid;
            table.Rows.Add(link);
        }
        Touch(oid.DwgId, link.RowId);
        Touch(oid.DwgId, rowid);
    }

    // SubIndex 0 unlinks the object with all its sub objects.
    internal S Unlink(PpObjectId oid, bool bDelete)
    {
        // SubIndex 0 drops the sub-index term, so every link of the object matches; otherwise only
        // the exact sub object matches. Returns ePpDLNotLinked when nothing matches.
        PnPRow[] links = Links(ObjectFilter(oid, oid.SubIndex != 0));
        if (links.Length == 0)
            return S.ePpDLNotLinked;
        foreach (PnPRow link in links)
        {
            int rowid = Int(link[LINKROW]);
            // The event carries the deleted link's own object id, including its sub index, not the
            // id passed in.
            PpObjectId linked = ToOid(link);
            Touch(oid.DwgId, link.RowId);
            link.Delete();
            PnPRow row = bDelete ? Database.GetRow(rowid) : null;
            if (row != null)
            {
                Touch(oid.DwgId, rowid);
                row.Delete();
                Fire(new DataLinkEventArgs(DataLinkAction.RowDeleted, linked, rowid));
            }
        }
        return S.ePpDLOk;
    }
    #endregion

    #region properties
    /// <summary>
    /// Works in two passes. Every registry watching a column of this row's table is checked first,
    /// so a tag clash returns ePpDLTagRegistryFailed before any value is written. Then the values
    /// are written and the registries are updated. A tag already registered to this same row is
    /// accepted.
    /// </summary>
    internal S SetProperties(int rowid, StringCollection propnames, StringCollection propvals, bool bFire)
    {
        PnPRow row = Database.GetRow(rowid);
        if (row == null)
            return S.ePpDLInvalidInput;
        if (propnames == null || propvals == null)
            return S.ePpDLOk;
        // an enlisted column takes only a tag that no other row holds in its registry
        List<KeyValuePair<AcPpTagRegistry, int>> tags = new List<KeyValuePair<AcPpTagRegistry, int>>();
        foreach (AcPpTagRegistry reg in AllRegistries())
        {
            string col = reg.WatchedColumn(row.Table);
            int i = col == null ? -1 : propnames.IndexOf(col);
            if (i < 0 || i >= propvals.Count || !AcPpTagRegistry.IsValidTag(propvals[i]))
                continue;
            int holder = reg.FindRegistryRowIdByTag(row.Table.Name, col, propvals[i], rowid);
            if (holder != -1 && Int(Database.Tables[reg.Name].Rows.Find(holder)[AcPpTagRegistry.TAGROW]) != rowid)
            {
                DLException.InternalException = new DLException(DLStatus.TagRegistryFailed, propvals[i]);
                return S.ePpDLTagRegistryFailed;
            }
            tags.Add(new KeyValuePair<AcPpTagRegistry, int>(reg, i));
        }
        SetRowProperties(row, propnames, propvals);
        foreach (KeyValuePair<AcPpTagRegistry, int> t in tags)
            t.Key.SetRowTag(row, propnames[t.Value], row[propnames[t.Value]].ToString());
        if (bFire)
            Fire(new DataLinkEventArgs(DataLinkAction.RowModified, PpObjectId.Null, rowid));
        return S.ePpDLOk;
    }

    /// <summary>
    /// Pairs names and values by index and ignores the longer list's extra entries. Example: names
    /// {A, B} and values {"1"} consider only A. Unknown and read-only columns are skipped, as are
    /// values equal to the current one (ordinal text comparison). BeginEdit runs at the first real
    /// change only, so nothing is edited when nothing differs. A failure cancels the edit and
    /// rethrows.
    /// </summary>
    internal static void SetRowProperties(PnPRow row, StringCollection propnames, StringCollection propvals)
    {
        bool flag = false;
        try
        {
            PnPTable table = row.Table;
            for (int i = 0; i < Math.Min(propnames.Count, propvals.Count); i++)
            {
                string text = propnames[i];
                if (table.AllColumns.Contains(text) && !table.AllColumns[text].IsReadOnly)
                {
                    object value = row[text];
                    if (value == DBNull.Value || string.Compare(value.ToString(), propvals[i], StringComparison.Ordinal) != 0)
                    {
                        if (!flag)
                        {
                            row.BeginEdit();
                            flag = true;
                        }
                        row.SetPropertyValue(text, propvals[i]);
                    }
                }
            }
            if (flag)
                row.EndEdit();
        }
        catch (Exception)
        {
            if (flag)
                row.CancelEdit();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the id is not a table row or no names are given. Each name yields one
    /// entry, so results line up index for index with propnames. Null, DBNull or a failing read
    /// (such as an unknown column) give "". Original values are read unless bCurrentVersion is set.
    /// </summary>
    internal StringCollection GetProperties(int rowid, StringCollection propnames, bool bCurrentVersion)
    {
        PnPTableRow row = Database.GetRow(rowid) as PnPTableRow;
        if (row == null || propnames == null)
            return null;
        StringCollection propvals = new StringCollection();
        DataRowVersion version = bCurrentVersion ? DataRowVersion.Current : DataRowVersion.Original;
        foreach (string name in propnames)
        {
            try
            {
                object value = row[name, version];
                propvals.Add(value == null || value is DBNull ? string.Empty : value.ToString());
            }
            catch (Exception)
            {
                propvals.Add(string.Empty);
            }
        }
        return propvals;
    }
    #endregion

    #region tag registries and audits
    /// <summary>
    /// Names listed in PnPTagRegistries, in row order.
    /// </summary>
    internal StringCollection RegistryNames()
    {
        StringCollection names = new StringCollection();
        foreach (PnPRow row in Database.Tables[TAGREGISTRIES].Select())
            names.Add(row[REGNAME].ToString());
        return names;
    }

    /// <summary>
    /// Builds a wrapper lazily, only when the name has a table and is listed as a registry;
    /// otherwise returns null. A wrapper stays cached until Release or CreateRegistry.
    /// </summary>
    internal unsafe AcPpTagRegistry GetRegistry(string name)
    {
        AcPpTagRegistry reg;
        if (!Registries.TryGetValue(name, out reg) && Database.Tables.Contains(name) && RegistryNames().Contains(name))
            Registries[name] = reg = AcPpTagRegistry.CreateInstance(Imp, name);
        return reg;
    }

    /// <summary>
    /// Listed names without a usable wrapper are left out.
    /// </summary>
    internal List<AcPpTagRegistry> AllRegistries()
    {
        List<AcPpTagRegistry> regs = new List<AcPpTagRegistry>();
        foreach (string name in RegistryNames())
        {
            AcPpTagRegistry reg = GetRegistry(name);
            if (reg != null)
                regs.Add(reg);
        }
        return regs;
    }

    // A registry of that name starts anew: its tags and enlisted columns go.
    internal S CreateRegistry(string name)
    {
        AcPpTagRegistry reg;
        if (Registries.TryGetValue(name, out reg))
        {
            reg.Dispose();
            Registries.Remove(name);
        }
        if (!AddTable(Database, name, Str(AcPpTagRegistry.TAG), Int(AcPpTagRegistry.TAGROW), Str(AcPpTagRegistry.TAGTAB), Str(AcPpTagRegistry.TAGCOL)))
            foreach (PnPRow row in Database.Tables[name].Select())
                row.Delete();
        foreach (PnPRow row in Database.Tables[ENLISTED].Select(REGNAME + "=" + PnPDatabase.ToSQLLiteral(name)))
            row.Delete();
        if (!RegistryNames().Contains(name))
        {
            PnPTable table = Database.Tables[TAGREGISTRIES];
            PnPRow row = table.NewRow();
            row[REGNAME] = name;
            table.Rows.Add(row);
        }
        Database.AcceptSchemaChanges();
        Database.MaterializeTables(false, Names(name));
        return S.ePpDLOk;
    }

    /// <summary>
    /// Returns the Continue value as the handlers leave it; the audits stop when it is false.
    /// </summary>
    internal bool Audit(AuditionEventType type, int rowid, string tag)
    {
        AuditionEventArgs e = new AuditionEventArgs(type, rowid, tag);
        if (Owner != null)
            Owner.OnAuditionEventOccurred(e);
        return e.Continue;
    }

    // Links whose object or row is gone are removed.
    internal S AuditDrawing(Database dwg)
    {
        int dwgid = DrawingId(dwg);
        if (dwgid == -1)
            return S.ePpDLInvalidInput;
        foreach (PnPRow link in Links(LINKDWG + "=" + dwgid))
        {
            ObjectId id;
            int rowid = Int(link[LINKROW]);
            AuditionEventType? problem = !dwg.TryGetObjectId(new Handle(Convert.ToInt64(link[LINKHANDLE])), out id) ? AuditionEventType.ObjectNotFound
                : Database.GetRow(rowid) == null ? AuditionEventType.RowNotFound : (AuditionEventType?)null;
            if (problem == null)
                continue;
            Touch(dwgid, link.RowId);
            link.Delete();
            if (!Audit(problem.Value, rowid, string.Empty))
                break;
        }
        return S.ePpDLOk;
    }

    // Tags of enlisted columns missing from the registry are added, duplicates reported, entries of removed rows dropped.
    internal S AuditTagRegistry(AcPpTagRegistry reg)
    {
        foreach (PnPRow entry in Database.Tables[reg.Name].Select(AcPpTagRegistry.TAGROW + ">0"))
            if (Database.GetRow(Int(entry[AcPpTagRegistry.TAGROW])) == null)
            {
                int rowid = Int(entry[AcPpTagRegistry.TAGROW]);
                string tag = entry[AcPpTagRegistry.TAG].ToString();
                reg.DeleteTag(entry);
                if (!Audit(AuditionEventType.RowNotFound, rowid, tag))
                    return S.ePpDLOk;
            }
        foreach (KeyValuePair<string, string> tc in reg.GetEnlistedColumns())
        {
            if (!Database.Tables.Contains(tc.Key))
                continue;
            foreach (PnPRow row in Database.Tables[tc.Key].Select(tc.Value + " is not null"))
            {
                string tag = row[tc.Value].ToString();
                PnPRow entry = reg.FindRegistryRowByTag(tag);
                if (entry != null && Int(entry[AcPpTagRegistry.TAGROW]) == row.RowId)
                    continue;
                if (entry == null)
                    reg.SetRowTag(row, tc.Value, tag);
                if (!Audit(entry == null ? AuditionEventType.TagNotRegistered : AuditionEventType.DuplicatedTag, row.RowId, tag))
                    return S.ePpDLOk;
            }
        }
        return S.ePpDLOk;
    }
    #endregion
}
