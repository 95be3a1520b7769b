using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.DataLinks
{
    public unsafe partial class DataLinksManager
    {
        /// <summary>
        /// Opens the data cache of the given name (a database file or a database link file) and returns its manager.
        /// </summary>
        public static DataLinksManager GetManager(string name)
        {
            return AcPpDataLinksManager.Make(name, PnPDatabase.Open(name), true);
        }

        /// <summary>
        /// Returns a manager of the data cache read from the xml stream.
        /// </summary>
        public static DataLinksManager GetManager(string name, Stream xmlstream)
        {
            return AcPpDataLinksManager.Make(name, PnPDatabase.Open(name, xmlstream), false);
        }

        /// <summary>
        /// Creates the data cache database the link names and returns its manager.
        /// </summary>
        public static DataLinksManager Create(string name, PnPDatabaseLink dblink)
        {
            return AcPpDataLinksManager.Make(name, PnPDatabase.Create(dblink), true);
        }

        /// <summary>
        /// Returns whether the table is one of the data cache's own (PnP...) tables.
        /// </summary>
        public static bool IsSystemTable(string tableName)
        {
            return tableName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase);
        }

        public PnPDatabase GetPnPDatabase()
        {
            PnPDatabase db = CheckDisposed()->State.Database;
            GC.KeepAlive(this);
            return db;
        }

        /// <summary>
        /// Closes the data cache database.
        /// </summary>
        public void Close()
        {
            CheckDisposed()->State.Database.Close();
            GC.KeepAlive(this);
        }

        private void delete()
        {
            if (m_imp != null)
            {
                AcPpDataLinksManager.Release(m_imp);
                m_imp = null;
            }
        }

        private void addUnmanagedListener()
        {
            CheckDisposed()->State.Owner = this;
        }

        public void EnlistDrawing(Database db, string fileName, bool bReadWrite)
        {
            PnPSyncConflicts conflicts = null;
            AddDrawing(db, fileName, bReadWrite, false, ref conflicts);
        }

        public void AddDrawing(Database db, string fileName, bool bReadWrite, bool bMergeAsNew, ref PnPSyncConflicts conflicts)
        {
            if (db == null)
            {
                DLException.ThrowError(DLStatus.NullPointer);
            }
            DLException.ThrowError(AcPpDataLinksManager.AddDrawing(CheckDisposed(), (AcDbDatabase*)db.UnmanagedObject.ToPointer(), fileName, bReadWrite, bMergeAsNew, ref conflicts));
            GC.KeepAlive(this);
        }

        public Database GetDrawing(int dwgId)
        {
            Database db;
            CheckDisposed()->State.Open.TryGetValue(dwgId, out db);
            return db;
        }

        public List<Database> GetDrawings(int dwgId)
        {
            List<Database> list = new List<Database>();
            Database db = GetDrawing(dwgId);
            if (db != null)
            {
                list.Add(db);
            }
            return list;
        }

        public int GetDrawingId(string dwgGuid)
        {
            int retVal = AcPpDataLinksManager.GetDrawingId(CheckDisposed(), dwgGuid);
            GC.KeepAlive(this);
            return retVal;
        }

        public string GetDrawingGuid(int dwgId)
        {
            string retVal = AcPpDataLinksManager.GetDrawingGuid(CheckDisposed(), dwgId);
            GC.KeepAlive(this);
            return retVal;
        }

        public void RemoveDrawing(string dwgGuid)
        {
            RemoveDrawing(GetDrawingId(dwgGuid));
        }

        public void SetDrawingProperties(int dwgId, StringCollection names, StringCollection values)
        {
            SetProperties(dwgId, names, values);
        }

        /// <summary>
        /// Row ids linked to objects of the drawing.
        /// </summary>
        public PnPRowIdArray SelectAcPpRowIds(int dwgId)
        {
            return SelectAcPpRowIds(dwgId, null);
        }

        /// <summary>
        /// Row ids of the table (or of its derived tables) linked to objects of the drawing.
        /// </summary>
        public PnPRowIdArray SelectAcPpRowIds(int dwgId, string tableName)
        {
            PnPRowIdArray retVal = CheckDisposed()->State.LinkedRows(dwgId, tableName);
            GC.KeepAlive(this);
            return retVal;
        }

        public PpObjectId MakeAcPpObjectId(ObjectId id, int subIndex)
        {
            if (id.IsNull)
            {
                DLException.ThrowError(DLStatus.NullObjectId);
            }
            return new PpObjectId(GetDrawingId(id.Database), id.Handle.Value, subIndex);
        }

        public void Link(PpObjectId oid, int rowid)
        {
            DLException.ThrowError(AcPpDataLinksManager.Link(CheckDisposed(), oid, rowid));
            GC.KeepAlive(this);
        }

        public int FindAcPpRowId(ObjectId oid)
        {
            return FindAcPpRowId(MakeAcPpObjectId(oid, 0));
        }

        /// <summary>
        /// Removes the links of the drawing whose object or row is gone, reporting each through AuditionEventOccurred.
        /// </summary>
        public void AuditDrawing(Database db)
        {
            DataLinksImp s = CheckDisposed()->State;
            DLException.ThrowError(s.Guard(_EPpDataLinksStatus.ePpDLFailed, () => s.AuditDrawing(db)));
            GC.KeepAlive(this);
        }

        #region TagRegistry members

        /// <summary>
        /// Creates a tag registry; an existing one of that name starts anew.
        /// </summary>
        public void CreateTagRegistry(string name)
        {
            DataLinksImp s = CheckDisposed()->State;
            DLException.ThrowError(s.Guard(_EPpDataLinksStatus.ePpDLTagRegistryFailed, () => s.CreateRegistry(name)));
            GC.KeepAlive(this);
        }

        public void EnlistColumnInTagRegistry(string name, string tableName, string columnName)
        {
            AcPpTagRegistry reg = Registry(name);
            DataLinksImp s = CheckDisposed()->State;
            DLException.ThrowError(s.Guard(_EPpDataLinksStatus.ePpDLTagRegistryFailed, () => { reg.EnlistColumn(tableName, columnName); return _EPpDataLinksStatus.ePpDLOk; }));
        }

        /// <summary>
        /// The enlisted columns of the registry as pairs of table name and column name.
        /// </summary>
        public List<KeyValuePair<string, string>> GetTagEnlistedColumns(string name)
        {
            return new List<KeyValuePair<string, string>>(Registry(name).GetEnlistedColumns());
        }

        /// <summary>
        /// The row holding the tag in the registry, -1 if none.
        /// </summary>
        public int FindRowByTag(string name, string tag)
        {
            return Registry(name).FindRowByTag(tag);
        }

        /// <summary>
        /// Brings the registry in line with the tags of its enlisted columns, reporting each finding through AuditionEventOccurred.
        /// </summary>
        public void AuditTagRegistry(string name)
        {
            AcPpTagRegistry reg = Registry(name);
            DataLinksImp s = CheckDisposed()->State;
            DLException.ThrowError(s.Guard(_EPpDataLinksStatus.ePpDLTagRegistryFailed, () => s.AuditTagRegistry(reg)));
        }

        private AcPpTagRegistry Registry(string name)
        {
            AcPpTagRegistry reg = CheckDisposed()->State.GetRegistry(name);
            if (reg == null)
            {
                DLException.ThrowError(DLStatus.TagRegistryFailed);
            }
            GC.KeepAlive(this);
            return reg;
        }

        #endregion
    }
}
