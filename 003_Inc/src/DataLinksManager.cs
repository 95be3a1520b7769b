using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Specialized;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>
    /// This class manages links between P&amp;PID database objects and data ojects.
    /// All conceptual database and query-related functions are implemented by this class.
    /// The interface to the DataLinks Manger.
    /// to the P&amp;ID application.
    /// </summary>
    public unsafe partial class DataLinksManager : IDisposable
    {
        protected AcPpDataLinksManagerImp* m_imp;

        private DataLinksOpetationListener* m_listener;

        /// <summary>
        /// Flag to indicate if this is a enlisted DataLinksManager, which means it doesn't
        /// have an open database.
        /// </summary>
        protected bool m_bEnlisted = false;

        /// <summary>
        /// Error codes start 100 above the sync custom error base. With a base of B,
        /// DLM_DUPLICATED_TAG is B + 101.
        /// </summary>
        public static int DLM_SYNC_ERROR_BASE = PnPSyncConflict.SYNC_CUSTOME_ERROR_BASE + 100;
        public static int DLM_DUPLICATED_TAG = DLM_SYNC_ERROR_BASE + 1;

        /// <summary>
        /// To create a tool that is enlisted as a DataLinksManager.
        /// </summary>
        /// <param name="unmanagedPointer"></param>
        internal DataLinksManager(System.IntPtr unmanagedPointer, bool bEnlisted)
        {
            // Set first, so the flag is in place before the listener is registered and the manager
            // is used.
            m_bEnlisted = bEnlisted;
            unsafe
            {
                // The IntPtr must point to a native AcPpDataLinksManager. m_imp is taken from it,
                // not from the pointer itself.
                m_imp = AcPpDataLinksManager.Get((AcPpDataLinksManager*)unmanagedPointer.ToPointer());
            }
            // Cleared before addUnmanagedListener runs, so the listener field never holds an
            // uninitialised value.
            m_listener = null;
            addUnmanagedListener();
        }

        internal DataLinksManager() : base()
        {
            unsafe
            {
                // With m_imp null, every member that goes through CheckDisposed throws
                // ObjectDisposedException until m_imp is assigned.
                m_imp = null;
            }
            m_listener = null;
            // by default this manager doesn't hadle drawing events.
            m_bEnlisted = false;
        }

        /// <summary>
        /// Native state is released only on the explicit Dispose path (bDisposing true). A call
        /// with false does nothing here.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                delete();
            }
        }

        #region Methods
        /// <summary>
        /// Returns whether the drawing has DataLinks or not
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool DrawingHasBlob(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // A null database is reported as DLStatus.NullPointer rather than as a
            // NullReferenceException from UnmanagedObject.
            if (db == null)
            {
                DLException.ThrowError(DLStatus.NullPointer);
            }
            unsafe
            {
                // Static, so it needs no manager instance and never calls CheckDisposed.
                return AcPpDataLinksManager.HasBlob((AcDbDatabase*)db.UnmanagedObject.ToPointer());
            }
        }

        /// <summary>
        /// Upgrde the DataLinksManager even if the database instance is different.
        /// </summary>
        public void Upgrade()
        {

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Upgrade(this.CheckDisposed()));
                // Holds this manager alive until the native call has returned. Without it the GC
                // could treat the object as dead once m_imp has been read, while native code is
                // still using the pointer taken from it.
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns the name of the database.
        /// </summary>
        public string Name
        {
            get
            {
                string name;
                unsafe
                {
                    // The native string is converted to a managed string before the manager can be
                    // collected.
                    name = AcStringHelper.GetString(AcPpDataLinksManager.Name(this.CheckDisposed()));
                    GC.KeepAlive(this);
                    return name;
                }
            }
        }

        /// <summary>
        /// Specifies that objects-to-rows links are maintained by the DLM
        /// Automatically.
        /// </summary>
        public bool Automanage
        {
            get
            {
                bool automanage;
                unsafe
                {
                    automanage = AcPpDataLinksManager.Automanage(this.CheckDisposed());
                    GC.KeepAlive(this);
                    return automanage;
                }
            }
            // Marshals the bool as a single byte to match the one-byte native bool.
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                unsafe
                {
                    AcPpDataLinksManager.Automanage(this.CheckDisposed(), value);
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Specifies whether to enable or disable link map caching.
        /// </summary>
        public bool EnableCaching
        {
            get
            {
                unsafe
                {
                    var enableCaching = AcPpDataLinksManager.EnableCaching(this.CheckDisposed());
                    GC.KeepAlive(this);
                    return enableCaching;
                }
            }
            set
            {
                unsafe
                {
                    // Sets the native caching flag.
                    AcPpDataLinksManager.EnableCaching(this.CheckDisposed(), value);
                }
            }
        }

        /// <summary>
        /// Get and set the database that is currently being writing out.
        /// This property is useful if you don't know when the database
        /// is being written out. e.g., DLM is handling acdbSysEndWriteDwg,
        /// and the app is also handling the event. You can't tell who
        /// gets handled first. So you can set this property in your app
        /// when the database is being written out.
        /// </summary>
        static public Database DatabaseToForceSaveComplete
        {
            get
            {
                unsafe
                {
                    var db = AcPpDataLinksManager.GetDatabaseToForceSaveComplete();
                    // Avoids wrapping a null pointer. Callers get null when no database has been
                    // set.
                    if (db == null) return null;
                    // The last argument is false, so disposing the returned Database wrapper does
                    // not delete the native database, which stays owned elsewhere. A null native
                    // pointer yields null instead of a wrapper.
                    return DisposableWrapper.Create(typeof(Database), new IntPtr(db), false) as Database;
                }
            }
        }

        /// <summary>
        /// Reports the m_bEnlisted flag exactly as it was set at construction.
        /// </summary>
        public bool HandlingDrawingEvents
        {
            get
            {
                return m_bEnlisted;
            }
        }

        /// <summary>
        /// Begin to merge many drawings at one time.
        /// Calling this function is optional. You can call this function
        /// to indicate the beginning of the merge, or skip it. If you skip
        /// calling the function, DataLinks will check blob merge for every
        /// time the dwg is started to save. If you call the function, merge
        /// will not occur for every scan. But it will when you call the
        /// EndMultiDrawingMerge.
        /// </summary>
        public void BeginMultiDrawingMerge()
        {
            unsafe
            {
                AcPpDataLinksManager.BeginMultiDrawingMerge(this.CheckDisposed());
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Call this function to finish multi-drawing merge.
        /// </summary>
        public void EndMultiDrawingMerge()
        {
            unsafe
            {
                AcPpDataLinksManager.EndMultiDrawingMerge(this.CheckDisposed());
                GC.KeepAlive(this);
            }
        }

        public void AddDrawing(Autodesk.AutoCAD.DatabaseServices.Database db, string fileName, bool bReadWrite)
        {
            PnPSyncConflicts conflicts = null;
            // Forwards to the five-argument overload with true and a null conflicts list; any
            // conflicts it reports are discarded.
            this.AddDrawing(db, fileName, bReadWrite, true, ref conflicts);
        }

        public void AddDrawing(Autodesk.AutoCAD.DatabaseServices.Database db, string fileName)
        {
            PnPSyncConflicts conflicts = null;
            // Defaults to read-only (false) for the same forwarding as the overload above.
            this.AddDrawing(db, fileName, false, true, ref conflicts);
        }

        /// <summary>
        /// Add a drawing to the list of opened drawings.
        /// If the database pointer is not currently in the list, the DLManager
        /// will start a new Project for it.
        /// </summary>
        /// <param name="db">Pointer to the Databse.</param>
        /// <param name="bReadWrite">A boolean flag which shows whether
        /// the database is open for read or write.
        /// if it is open for read/write the DLManager gets the exclusive lock for
        /// the drawing file sesssion.
        /// while it is for readonly, more than one DLManager users can work
        /// in the session.
        /// </param>
        public void AddDrawing(Autodesk.AutoCAD.DatabaseServices.Database db, bool bReadWrite)
        {
            // Checked before the pointer is taken, because db.UnmanagedObject cannot be read on
            // null.
            if (db == null)
            {
                DLException.ThrowError(DLStatus.NullPointer);
            }
            unsafe
            {
                AcDbDatabase* dbptr = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                // The file name is passed as null, so the native side works from the database
                // alone.
                DLException.ThrowError(AcPpDataLinksManager.AddDrawing(this.CheckDisposed(), dbptr, null, bReadWrite));
                GC.KeepAlive(this);
            }
        }

        public void AddDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Read-only by default; pass true to take the exclusive read/write lock described
            // above.
            AddDrawing(db, false);
        }

        /// <summary>
        /// This function updates drawings for all the drawing info stored with the DataLinksManager.
        /// This overload updates all the related DataLinksManagers of all the drawings involved.
        /// The input parameter is a list of file names. Those files must have already been registered
        /// with Data Managers. Before calling this function the user should close all the database instances
        /// for those files.
        /// </summary>
        /// <param name="srcDwgNames"></param>
        /// <returns></returns>
        public PnPRowIdArray UpdateDrawings(StringCollection srcDwgNames, ref PnPSyncConflicts conflicts)
        {
            PnPRowIdArray dwgids = new PnPRowIdArray();
            unsafe
            {
                // dwgids starts empty and is filled by the native call. On a failing status
                // ThrowError throws and the array is never returned.
                DLException.ThrowError(AcPpDataLinksManager.UpdateDrawings(this.CheckDisposed(), srcDwgNames, dwgids, ref conflicts));
                GC.KeepAlive(this);
            }
            return dwgids;
        }

        public PnPRowIdArray UpdateDrawings(PnPRowIdArray dwgids, DataLinksManager srcdlm, PnPRowIdArray srcdwgids, ref PnPSyncConflicts conflicts)
        {
            // All three arguments are checked together. Any one of them null fails with
            // DLStatus.NullPointer before either manager is touched.
            if (dwgids == null || srcdlm == null || srcdwgids == null)
            {
                DLException.ThrowError(DLStatus.NullPointer);
            }
            PnPRowIdArray retVal = new PnPRowIdArray();

            unsafe
            {
                // Both managers must be live. A disposed source manager throws
                // ObjectDisposedException before the update starts.
                var pDes = CheckDisposed();
                var pSrc = srcdlm.CheckDisposed();
                DLException.ThrowError(AcPpDataLinksManager.UpdateDrawings(pDes, dwgids, pSrc, srcdwgids, retVal, ref conflicts));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public PnPRowIdArray CollectDrawingsRowIds(PnPRowIdArray dwgids, ref PnPRowIdArray externalRowIds, ref PnPRowIdArray tableIds)
        {
            PnPRowIdArray retVal = null;
            // Passed by ref, so the native call may replace this array instead of filling it.
            retVal = new PnPRowIdArray();

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.CollectRowIds(this.CheckDisposed(), dwgids, ref retVal, ref externalRowIds, ref tableIds));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public void EnlistDrawing(Autodesk.AutoCAD.DatabaseServices.Database db, bool bReadWrite)
        {
            // A null second argument is forwarded; bReadWrite decides the lock mode.
            EnlistDrawing(db, null, bReadWrite);
        }

        public void EnlistDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Enlists read-only by default.
            EnlistDrawing(db, null, false);
        }

        public void UnenlistDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            if (db == null)
            {
                DLException.ThrowError(DLStatus.NullPointer);
            }
            unsafe
            {
                AcDbDatabase* dbptr = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                DLException.ThrowError(AcPpDataLinksManager.UnenlistDrawing(this.CheckDisposed(), dbptr));
                GC.KeepAlive(this);
            }
        }

        public void RemoveDrawing(int dwgId)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.RemoveDrawing(this.CheckDisposed(), dwgId));
                GC.KeepAlive(this);
            }
        }

        public void RemoveDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            if (db == null)
            {
                DLException.ThrowError(DLStatus.NullPointer);
            }
            unsafe
            {
                AcDbDatabase* dbptr = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                DLException.ThrowError(AcPpDataLinksManager.RemoveDrawing(this.CheckDisposed(), dbptr));
                GC.KeepAlive(this);
            }
        }

        public void EndSaveDwg(Autodesk.AutoCAD.DatabaseServices.Database db, bool bCommit)
        {
            // Enlisted managers are rejected before db is touched, so only non-enlisted managers
            // reach EndSaveDwg.
            if (m_bEnlisted)
            {											// Enlisted managers don't handle events.
                DLException.ThrowError(DLStatus.NotSupportedByEnlistedManager);
            }
            unsafe
            {
                // db is not null-checked here, unlike AddDrawing and RemoveDrawing.
                AcDbDatabase* pdb = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                AcPpDataLinksManager.EndSaveDwg(this.CheckDisposed(), pdb, bCommit);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Create a folder under the given id. If the id is empty, the new
        /// item will be put under the root folder.
        /// </summary>
        /// <param name="parentFolderId">Guid string of the parent folder. Set it to "" is
        /// to put it under the root folder.</param>
        /// <param name="foldername">name of the new folder.</param>
        public int CreateFolder(string parentFolderId, string foldername)
        {
            int retVal;
            unsafe
            {
                // The returned id comes straight from native code without going through
                // DLException.ThrowError.
                retVal = AcPpDataLinksManager.CreateFolder(this.CheckDisposed(), parentFolderId, foldername);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        /// <summary>
        /// Create a simple item with the given type and name. This is often used when
        /// user asks to create a new file.
        /// </summary>
        /// <param name="itemtype"></param>
        /// <param name="itemname"></param>
        /// <returns></returns>
        public int CreateItem(string itemtype, string itemname)
        {
            int retVal;
            unsafe
            {
                retVal = AcPpDataLinksManager.CreateItem(this.CheckDisposed(), itemtype, itemname);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        /// <summary>
        /// Delete the given folder or item.
        /// </summary>
        /// <param name="guid"></param>
        public void RemoveItem(string guid)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.RemoveItem(this.CheckDisposed(), guid));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Delete the given item.
        /// </summary>
        /// <param name="itemId"></param>
        public void RemoveItem(int itemId)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.RemoveItem(this.CheckDisposed(), itemId));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Get the int id of the given folder guid.
        /// </summary>
        /// <param name="folderGuid"></param>
        /// <returns></returns>
        public int GetFolderId(string folderGuid)
        {
            int retVal;
            unsafe
            {
                retVal = AcPpDataLinksManager.GetFolderId(this.CheckDisposed(), folderGuid);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        /// <summary>
        /// Get the int id of the given item guid.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <returns></returns>
        public int GetItemId(string itemGuid)
        {
            int retVal;
            unsafe
            {
                retVal = AcPpDataLinksManager.GetItemId(this.CheckDisposed(), itemGuid);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        /// <summary>
        /// Get the ids of all items under the given parent folder.
        /// </summary>
        /// <param name="parentGuid">Guid string of the parent folder. "" to mean the root folder.</param>
        /// <returns>PnPRowIdArray array of ids of children.</returns>
        public PnPRowIdArray GetChildrenItemIds(string parentGuid)
        {
            PnPRowIdArray retVal;
            unsafe
            {
                retVal = AcPpDataLinksManager.GetChildrenItemIds(this.CheckDisposed(), parentGuid);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        /// <summary>
        /// Get ids of all items of the given type
        /// </summary>
        /// <param name="type">Type of the items to search for.</param>
        /// <returns>PnPRowIdArray array containing ids of found items.</returns>
        public PnPRowIdArray GetItemIdsByType(string type)
        {
            PnPRowIdArray retVal;
            unsafe
            {
                retVal = AcPpDataLinksManager.GetItemIdsByType(this.CheckDisposed(), type);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        /// <summary>
        /// Update the item to use parent as its parent.
        /// </summary>
        /// <param name="itemid">intId of the item to update.</param>
        /// <param name="parentid">guid of the new parent.</param>
        public void SetItemParent(int itemid, string parentid)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.SetItemParent(this.CheckDisposed(), itemid, parentid));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Set the DrawingBlobMergeConflictResolver as the ConflictResolver. 
        /// It returns the old DrawingBlobMergeConflictResolver as the return value.
        /// </summary>
        public DrawingBlobMergeConflictResolver ConflictResolver
        {
            get
            {
                DrawingBlobMergeConflictResolver retVal;
                unsafe
                {
                    retVal = AcPpDataLinksManager.ConflictResolver(this.CheckDisposed());
                    GC.KeepAlive(this);
                }
                return retVal;
            }
            set
            {
                unsafe
                {
                    // Replaces the resolver on the native manager.
                    AcPpDataLinksManager.ConflictResolver(this.CheckDisposed(), value);
                }
            }
        }

        #endregion

        #region cachedRowAccess

        /// <summary>
        /// Returns whether the database is enlisted as read/write.
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public bool IsDrawingEnlistedAsReadWrite(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // A null database yields false instead of throwing, unlike AddDrawing and
            // RemoveDrawing.
            if (db == null)
            {
                GC.KeepAlive(this);
                return false;
            }
            bool retVal;
            unsafe
            {
                AcDbDatabase* dbptr = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                retVal = AcPpDataLinksManager.IsDrawingEnlistedAsReadWrite(this.CheckDisposed(), dbptr);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public int GetDrawingId(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // A null database yields -1 instead of throwing. Callers must treat -1 as "no
            // drawing".
            if (db == null)
            {
                GC.KeepAlive(this);
                return -1;
            }
            int retVal;
            unsafe
            {
                AcDbDatabase* dbptr = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                retVal = AcPpDataLinksManager.GetDrawingId(this.CheckDisposed(), dbptr);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        /// <summary>
        /// This function checks if the objectd with the given id has a DwgId which
        /// is equal to the drawing the drawing for the given dwgid. If it does it returns
        /// the pointer to the Database object. If not it performs a linear search on
        /// all the drawings in its list, and returns the pointer to any
        /// drawing which has the given id.
        /// </summary>
        /// <param name="id">A PpObject Id.</param>
        /// <returns></returns>
        public Autodesk.AutoCAD.DatabaseServices.Database GetDrawing(PpObjectId id)
        {
            // Looks up by the drawing id carried inside the PpObjectId. The ObjectId part plays no
            // role in choosing the drawing.
            Autodesk.AutoCAD.DatabaseServices.Database retVal = GetDrawing(id.DwgId);
            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// This function checks if the objectd with the given id has a DwgId which
        /// is equal to the dwgid of the active document. If it does it returns
        /// the pointer to the Database object. If not it performs a linear search on
        /// all the drawings in its list, and returns the pointer to any
        /// drawing which has the given id.
        /// </summary>
        /// <param name="id">A PpObject Id.</param>
        /// <returns></returns>
        public List<Autodesk.AutoCAD.DatabaseServices.Database> GetDrawings(PpObjectId id)
        {
            // Like GetDrawing, this looks up by id.DwgId only and returns every matching database.
            List<Autodesk.AutoCAD.DatabaseServices.Database> retVal = GetDrawings(id.DwgId);
            GC.KeepAlive(this);
            return retVal;
        }

        public bool GetDrawingOutOfSyncStatus(int dwgid)
        {
            bool retVal;
            unsafe
            {
                retVal = AcPpDataLinksManager.GetDrawingOutOfSyncStatus(this.CheckDisposed(), dwgid);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public void SetDrawingOutOfSyncStatus(int dwgid, bool status)
        {
            unsafe
            {
                AcPpDataLinksManager.SetDrawingOutOfSyncStatus(this.CheckDisposed(), dwgid, status);
                GC.KeepAlive(this);
            }
        }

        public PnPRowIdArray GetDrawingIdsOutOfSync()
        {
            PnPRowIdArray dwgids;
            unsafe
            {
                dwgids = AcPpDataLinksManager.GetDrawingIdsOutOfSync(this.CheckDisposed());
                // The array comes directly from native code.
                GC.KeepAlive(this);
            }
            return dwgids;
        }

        public List<KeyValuePair<String, String>> GetDrawingProperties(int dwgId)
        {
            StringCollection names = null;
            StringCollection values = null;

            unsafe
            {
                // Reached only when the status is success. After that, names is dereferenced below
                // without a null check, so the native call must fill it in.
                DLException.ThrowError(AcPpDataLinksManager.GetDrawingProperties(this.CheckDisposed(), dwgId, ref names, ref values));
            }

            // Names and values are paired by index, so values must hold at least names.Count
            // entries or the indexer throws. The list follows the order of names, and duplicate
            // names are kept as separate pairs.
            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<String, String>>();

            int strIdx = 0;
            while (strIdx < names.Count)
            {
                string val = values[strIdx];
                string name = names[strIdx];
                KeyValuePair<string, string> prop = new KeyValuePair<String, String>(name, val);
                properties.Add(prop);
                ++strIdx;
            }
            // Placed after the loop so the manager stays reachable until the whole result has been
            // built.
            GC.KeepAlive(this);
            return properties;
        }

        static public System.ValueType GetDwgSaveTimestampGuidFromDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Returns null for a null database. Otherwise the result is a boxed value from the
            // drawing itself, with no manager instance needed.
            if (null == db) return null;
            unsafe
            {
                return AcPpDataLinksManager.GetDwgSaveTimestampGuid((AcDbDatabase*)db.UnmanagedObject.ToPointer());
            }
        }

        public System.ValueType GetDwgSaveTimestampGuidFromCache(int dwgId)
        {
            System.ValueType retVal;
            unsafe
            {
                // Reads the cached value for dwgId, not the drawing. It can differ from
                // GetDwgSaveTimestampGuidFromDrawing if the drawing changed after caching.
                retVal = AcPpDataLinksManager.GetDwgSaveTimestampGuidFromCache(this.CheckDisposed(), dwgId);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        static public string GetTitleFromDrawing(Autodesk.AutoCAD.DatabaseServices.Database dwg)
        {
            if (null == dwg) return null;
            unsafe
            {
                return AcPpDataLinksManager.GetTitleFromDrawing((AcDbDatabase*)dwg.UnmanagedObject.ToPointer());
            }
        }

        public PpObjectId MakeAcPpObjectId(Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            // Sub-id 0 is used when only the AutoCAD ObjectId is known.
            return MakeAcPpObjectId(id, 0);
        }

        /// <summary>
        /// Clear changed bit of data objects in the cache and accept all changes.
        /// </summary>
        /// <param name="dwgid"></param>
        public void AcceptChanges(int dwgid)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.AcceptChanges(this.CheckDisposed(), dwgid));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Clear changed bit of all data objects in the cache and accept all changes for all drawings.
        /// </summary>
        public void AcceptChanges()
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.AcceptChanges(this.CheckDisposed()));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Undo all changes made to data objects since last accept changes. For new objects created by
        /// CreateLinkSetProperties since last accept changes are removed from memory, setting their RowIds
        /// to -2 along the way. For existing objects modified since last accept changes, the changes are undone
        /// restoring the objects to their state at the time of last call to AcceptChanges. 
        /// </summary>
        /// <param name="dwgid"></param>
        public void RejectChanges(int dwgid)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.RejectChanges(this.CheckDisposed(), dwgid));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Undo all changes made to data objects since last accept changes. For new objects created by
        /// CreateLinkSetProperties since last accept changes are removed from memory, setting their RowIds
        /// to -2 along the way. For existing objects modified since last accept changes, the changes are undone
        /// restoring the objects to their state at the time of last call to AcceptChanges. This is done for all
        /// drawings.
        /// </summary>
        public void RejectChanges()
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.RejectChanges(this.CheckDisposed()));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Metadata changes must cause Project Explorer to be told to update itself.
        /// </summary>
        public void AcceptMetadataChanges()
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.AcceptMetadataChanges(this.CheckDisposed()));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Make metadata reject changes so Project Explorer doesn't update on next scan.
        /// </summary>
        public void RejectMetadataChanges()
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.RejectMetadataChanges(this.CheckDisposed()));
                GC.KeepAlive(this);
            }
        }

        public void Link(Autodesk.AutoCAD.DatabaseServices.ObjectId oid, int rowid)
        {
            // Converts with sub-id 0 and then links through the PpObjectId overload.
            PpObjectId ppid = MakeAcPpObjectId(oid, 0);
            Link(ppid, rowid);
        }

        public int CreateLink(Autodesk.AutoCAD.DatabaseServices.ObjectId oid, string classname)
        {
            int rowid;
            unsafe
            {
                PpObjectId ppid = MakeAcPpObjectId(oid, 0);
                // rowid starts at -1; that value is returned if the native call succeeds without
                // writing it.
                rowid = -1;
                DLException.ThrowError(AcPpDataLinksManager.CreateLink(this.CheckDisposed(), ppid, classname, ref rowid));
                GC.KeepAlive(this);
            }
            return rowid;
        }

        public int CreateLink(PpObjectId oid, string classname)
        {
            // rowid starts at -1, and the native call writes the new row id back through ref.
            int rowid = -1;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.CreateLink(this.CheckDisposed(), oid, classname, ref rowid));
                GC.KeepAlive(this);
            }
            return rowid;
        }

        public int CreateLinkSetProperties(Autodesk.AutoCAD.DatabaseServices.ObjectId oid, string classname,
                                                StringCollection pnames, StringCollection pvals)
        {
            int rowid;
            unsafe
            {
                PpObjectId ppid = MakeAcPpObjectId(oid, 0);
                // Properties are set in the same call that creates the link. pnames and pvals are
                // passed unchanged and paired by the native side.
                rowid = -1;
                DLException.ThrowError(AcPpDataLinksManager.CreateLinkSetProperties(this.CheckDisposed(), ppid,
                                                        classname, pnames, pvals, ref rowid));
                GC.KeepAlive(this);
            }
            return rowid;
        }

        public int CreateLinkSetProperties(PpObjectId oid, string classname, StringCollection pnames, StringCollection pvals)
        {
            int rowid = -1;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.CreateLinkSetProperties(this.CheckDisposed(), oid, classname, pnames, pvals, ref rowid));
                GC.KeepAlive(this);
            }
            return rowid;

        }

        public void SetProperties(PpObjectId oid, StringCollection pnames, StringCollection pvals)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.SetProperties(this.CheckDisposed(), oid, pnames, pvals));
                GC.KeepAlive(this);
            }
        }

        public void SetProperties(int rowid, StringCollection pnames, StringCollection pvals)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.SetProperties(this.CheckDisposed(), rowid, pnames, pvals));
                GC.KeepAlive(this);
            }
        }

        public StringCollection GetProperties(PpObjectId oid, StringCollection pnames, bool bCurrentVersion)
        {
            // Stays null unless the native call fills it through ref. A failing status throws
            // before the return.
            StringCollection retVal = null;

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetProperties(this.CheckDisposed(), oid, pnames, ref retVal, bCurrentVersion));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public StringCollection GetProperties(int rowid, StringCollection pnames, bool bCurrentVersion)
        {
            StringCollection retVal = null;

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetProperties(this.CheckDisposed(), rowid, pnames, ref retVal, bCurrentVersion));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public List<KeyValuePair<String, String>> GetAllProperties(int rowid, bool bCurrentVersion)
        {
            StringCollection names = null;
            StringCollection values = null;

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetAllProperties(this.CheckDisposed(), rowid, ref names, ref values, bCurrentVersion));
            }

            // Same pairing as GetDrawingProperties: element i of names goes with element i of
            // values. If names comes back empty, the result is an empty list.
            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<String, String>>();

            int strIdx = 0;
            while (strIdx < names.Count)
            {
                string val = values[strIdx];
                string name = names[strIdx];
                KeyValuePair<string, string> prop = new KeyValuePair<String, String>(name, val);
                properties.Add(prop);
                ++strIdx;
            }
            GC.KeepAlive(this);
            return properties;
        }

        public List<KeyValuePair<String, String>> GetAllProperties(PpObjectId oid, bool bCurrentVersion)
        {
            StringCollection names = null;
            StringCollection values = null;

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetAllProperties(this.CheckDisposed(), oid, ref names, ref values, bCurrentVersion));
            }

            // Same index pairing as the row id overload. Element i of values must exist for every
            // name.
            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<String, String>>();

            int strIdx = 0;
            while (strIdx < names.Count)
            {
                string val = values[strIdx];
                string name = names[strIdx];
                KeyValuePair<string, string> prop = new KeyValuePair<String, String>(name, val);
                properties.Add(prop);
                ++strIdx;
            }
            GC.KeepAlive(this);
            return properties;
        }

        public bool HasProperty(int rowId, string iPropertyName)
        {
            bool retVal = false;

            unsafe
            {
                retVal = AcPpDataLinksManager.HasProperty(this.CheckDisposed(), rowId, iPropertyName);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public bool HasProperty(PpObjectId oid, string iPropertyName)
        {
            bool retVal = false;

            unsafe
            {
                retVal = AcPpDataLinksManager.HasProperty(this.CheckDisposed(), oid, iPropertyName);
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public string GetObjectClassname(int oid)
        {
            string retVal = null;

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetObjectClassname(this.CheckDisposed(), oid, ref retVal));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public string GetObjectClassname(PpObjectId oid)
        {
            string retVal = null;

            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetObjectClassname(this.CheckDisposed(), oid, ref retVal));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public void Unlink(PpObjectId oid, bool bDelete)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Unlink(this.CheckDisposed(), oid, bDelete));
                GC.KeepAlive(this);
            }
        }


        // DwgId == -1 means any dwg
        public PpObjectIdArray FindAcPpObjectIds(int dbid, bool bInMemoryOnly)
        {
            PpObjectIdArray retVal = null;

            unsafe
            {
                // A dbid of -1 searches all drawings, as the comment above states. bInMemoryOnly
                // restricts the search to objects already loaded.
                DLException.ThrowError(AcPpDataLinksManager.FindPpObjectIds(this.CheckDisposed(), dbid, ref retVal, bInMemoryOnly));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public PpObjectIdArray FindAcPpObjectIds(int dbid)
        {
            PpObjectIdArray retVal = null;
            unsafe
            {
                // This overload always searches in memory only (true).
                DLException.ThrowError(AcPpDataLinksManager.FindPpObjectIds(this.CheckDisposed(), dbid, ref retVal, true));
                GC.KeepAlive(this);
            }
            return retVal;
        }

        public int FindAcPpRowId(PpObjectId oid)
        {
            // Starts at -1; that value is returned when the native call succeeds without writing a
            // row id.
            int retVal = -1;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.FindRowId(this.CheckDisposed(), oid, ref retVal));
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public PpObjectIdArray SelectObjectSubIds(PpObjectId oid)
        {
            PpObjectIdArray retVal = null;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.SelectObjectSubIds(this.CheckDisposed(), oid, ref retVal));
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public Dictionary<string, bool> GetClassesWithContent(PnPRowIdArray dwgids, bool bConcreteOnly)
        {
            Dictionary<string, bool> retVal;

            unsafe
            {
                // The returned dictionary comes directly from native code. bConcreteOnly limits it
                // to concrete classes.
                retVal = AcPpDataLinksManager.GetClassesWithContent(this.CheckDisposed(), dwgids, bConcreteOnly);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        #endregion
        #region relations

        public bool HasLinks(int rowid, bool bInMemoryOnly)
        {
            bool retVal = false;
            unsafe
            {
                retVal = AcPpDataLinksManager.HasLinks(this.CheckDisposed(), rowid, bInMemoryOnly);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public bool HasLinks(int rowid)
        {
            bool retVal = false;
            unsafe
            {
                // This overload passes no in-memory flag, so the choice is left to the native
                // default.
                retVal = AcPpDataLinksManager.HasLinks(this.CheckDisposed(), rowid);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public bool HasLinks(PpObjectId oid)
        {
            bool retVal = false;
            unsafe
            {
                retVal = AcPpDataLinksManager.HasLinks(this.CheckDisposed(), oid);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public bool HasLinksInDwg(int rowid, int dwgid)
        {
            bool retVal = false;
            unsafe
            {
                // The result is limited to links in the drawing dwgid.
                retVal = AcPpDataLinksManager.HasLinksInDwg(this.CheckDisposed(), rowid, dwgid);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public void RefreshLinkMap(int dwgid)
        {
            unsafe
            {
                // No status is returned or checked for the refresh.
                AcPpDataLinksManager.RefreshLinkMap(this.CheckDisposed(), dwgid);
                GC.KeepAlive(this);
            }
        }

        public void ReloadLinkMap()
        {
            unsafe
            {
                AcPpDataLinksManager.ReloadLinkMap(this.CheckDisposed());
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Create an association between the two objects. It's the equivalent of calling
        /// Relate("associate", rowid1, rowid2).
        /// </summary>
        /// <param name="rid1"></param>
        /// <param name="rid"></param>
        public void Relate(int rid1, int rid)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Relate(this.CheckDisposed(), rid1, rid));
                GC.KeepAlive(this);
            }
        }

        public void Relate(PpObjectId oid1, PpObjectId oid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Relate(this.CheckDisposed(), oid1, oid2));
                GC.KeepAlive(this);
            }
        }

        public void Relate(string relationshipType, string role1, int rowid1, string role2, int rowid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Relate(this.CheckDisposed(), relationshipType, role1, rowid1, role2, rowid2));
                GC.KeepAlive(this);
            }
        }

        public void Relate(string relationshipType, string role1, PpObjectId oid1, string role2, PpObjectId oid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Relate(this.CheckDisposed(), relationshipType, role1, oid1, role2, oid2));
                GC.KeepAlive(this);
            }
        }

        public void Relate(string relationshipType, string role1, Autodesk.AutoCAD.DatabaseServices.ObjectId oid1, string role2, Autodesk.AutoCAD.DatabaseServices.ObjectId oid2)
        {
            // Both row ids are resolved before the native call, and the relation is then made by
            // row id.
            int rid1 = FindAcPpRowId(oid1);
            int rid = FindAcPpRowId(oid2);
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Relate(this.CheckDisposed(), relationshipType, role1, rid1, role2, rid));
                GC.KeepAlive(this);
            }
        }

        public void Unrelate(int rid1, int rid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Unrelate(this.CheckDisposed(), rid1, rid2));
                GC.KeepAlive(this);
            }
        }

        public void Unrelate(PpObjectId oid1, PpObjectId oid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Unrelate(this.CheckDisposed(), oid1, oid2));
                GC.KeepAlive(this);
            }
        }

        public void Unrelate(string relationshipType, string role1, int rowid1, string role2, int rowid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Unrelate(this.CheckDisposed(), relationshipType, role1, rowid1, role2, rowid2));
                GC.KeepAlive(this);
            }
        }

        public void Unrelate(string relationshipType, string role1, PpObjectId oid1, string role2, PpObjectId oid2)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Unrelate(this.CheckDisposed(), relationshipType, role1, oid1, role2, oid2));
                GC.KeepAlive(this);
            }
        }

        public void Unrelate(string relationshipType, string role1, Autodesk.AutoCAD.DatabaseServices.ObjectId oid1, string role2, Autodesk.AutoCAD.DatabaseServices.ObjectId oid2)
        {
            // Row ids are resolved first, as in the Relate overload, and the relation is removed
            // by row id.
            int rid1 = FindAcPpRowId(oid1);
            int rid = FindAcPpRowId(oid2);
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.Unrelate(this.CheckDisposed(), relationshipType, role1, rid1, role2, rid));
                GC.KeepAlive(this);
            }
        }


        public PpObjectIdArray GetRelatedAcPpObjectIds(PpObjectId oid)
        {
            // Filled through ref by the native call. A failing status throws instead of returning
            // null.
            PpObjectIdArray restIds = null;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetRelatedPpObjectIds(this.CheckDisposed(), oid, ref restIds));
                GC.KeepAlive(this);
            }

            return restIds;
        }

        public PpObjectIdArray GetRelatedAcPpObjectIds(string relationshipType, string role1, PpObjectId oid,
                                                string role2)
        {
            PpObjectIdArray restIds = null;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetRelatedPpObjectIds(this.CheckDisposed(), relationshipType, role1, oid, role2, ref restIds));
                GC.KeepAlive(this);
            }

            return restIds;
        }

        public PnPRowIdArray GetRelatedRowIds(int rid)
        {
            PnPRowIdArray restRowIds = null;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetRelatedRowIds(this.CheckDisposed(), rid, ref restRowIds));
                GC.KeepAlive(this);
            }

            return restRowIds;
        }

        public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, int rid,
                                                string role2)
        {
            PnPRowIdArray restRowIds = null;
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.GetRelatedRowIds(this.CheckDisposed(), relationshipType, role1, rid, role2, ref restRowIds));
                GC.KeepAlive(this);
            }

            return restRowIds;
        }

        public void EnsureRowsLoaded(PnPRowIdArray rowids)
        {
            unsafe
            {
                DLException.ThrowError(AcPpDataLinksManager.EnsureRowsLoaded(this.CheckDisposed(), rowids));
                // The native status is raised as a DLException on failure.
                GC.KeepAlive(this);
            }
        }

        #endregion
        #region queries

        public static PnPQuerySpecification JoinWithDrawingInfo(PnPQuerySpecification qspec)
        {
            // Static, so it needs no manager instance and never calls CheckDisposed. The query
            // specification is handed to native code unchanged.
            return AcPpDataLinksManager.JoinWithDrawingInfo(qspec);
        }

        #endregion
        #region TagRegistry

        public StringCollection TagRegistryNames
        {
            get
            {
                StringCollection retVal;
                unsafe
                {
                    retVal = AcPpDataLinksManager.GetTagRegistryNames(this.CheckDisposed());
                    GC.KeepAlive(this);
                }

                return retVal;
            }
        }

        public bool IsServerTagUnique(string tag)
        {
            bool retVal = false;
            unsafe
            {
                retVal = AcPpDataLinksManager.IsServerTagUnique(this.CheckDisposed(), tag);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public bool ReserveServerTag(string tag)
        {
            bool retVal = false;
            unsafe
            {
                // The result is the native outcome as a bool. No DLException is raised for a tag
                // that cannot be reserved.
                retVal = AcPpDataLinksManager.ReserveServerTag(this.CheckDisposed(), tag);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public bool UpdateServerTag(string tag, string oldTag)
        {
            bool retVal = false;
            unsafe
            {
                // The status comes back as a bool; failures are not turned into exceptions.
                retVal = AcPpDataLinksManager.UpdateServerTag(this.CheckDisposed(), tag, oldTag);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public void DeleteServerTag(string tag)
        {
            unsafe
            {
                // No status is returned or checked. A tag that does not exist raises nothing here.
                AcPpDataLinksManager.DeleteServerTag(this.CheckDisposed(), tag);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// This function Gets the list off all drawings that must be saved before the given list can
        /// be saved.
        /// </summary>
        /// <param name="dwgId"></param>
        /// <returns></returns>
        public PnPRowIdArray DrawingsSaveSet(PnPRowIdArray dwgId)
        {
            PnPRowIdArray retVal = null;
            unsafe
            {
                // The native status is not checked, so retVal may still be null on return.
                AcPpDataLinksManager.DrawingsSaveSet(this.CheckDisposed(), dwgId, ref retVal);
                GC.KeepAlive(this);
            }

            return retVal;
        }

        public void DumpDrawingBlobsToFile(PnPRowIdArray dwgIds, string dstname)
        {
            unsafe
            {
                // The native status is not checked.
                AcPpDataLinksManager.DumpDrawingBlobsToFile(this.CheckDisposed(), dwgIds, dstname);
                GC.KeepAlive(this);
            }
        }

        #endregion
        #region force overwrite / suppress

        /// <summary>
        /// Called by a background job server that overwrites changes in an old dwg without
        /// prompt or merge.
        /// </summary>
        public void SuspendOperationOccuredEventHandling()
        {
            unsafe
            {
                // Uses m_imp directly, not CheckDisposed. Call ResumeOperationOccuredEventHandling
                // afterwards to restore event handling.
                AcPpDataLinksManager.SuspendOperationOccuredEventHandling(m_imp);
                GC.KeepAlive(this);
            }
        }

        public void ResumeOperationOccuredEventHandling()
        {
            unsafe
            {
                AcPpDataLinksManager.ResumeOperationOccuredEventHandling(m_imp);
                GC.KeepAlive(this);
            }
        }


        /// <summary>
        /// Regenerated objects during SaveAs might be deleted, we must handle the row deleting
        /// on behalf, otherwise this will cause some problem.
        /// </summary>
        public void SuspendRowDeletingEvents()
        {
            unsafe
            {
                // Uses m_imp directly, like SuspendOperationOccuredEventHandling. Pair it with
                // ResumeRowDeletingEvents.
                AcPpDataLinksManager.SuspendRowDeletingEvents(m_imp);
                GC.KeepAlive(this);
            }
        }

        public void ResumeRowDeletingEvents()
        {
            unsafe
            {
                AcPpDataLinksManager.ResumeRowDeletingEvents(m_imp);
                GC.KeepAlive(this);
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Each accessor rebuilds the delegate with Delegate.Combine or Delegate.Remove. Removing a
        /// handler that was never added leaves the list unchanged.
        /// </summary>
        public event DataLinkEventHandler DataLinkOperationOccurred { add { m_OnDataLinkOperationOccurred = (DataLinkEventHandler)Delegate.Combine(m_OnDataLinkOperationOccurred, value); GC.KeepAlive(this); } remove { m_OnDataLinkOperationOccurred = (DataLinkEventHandler)Delegate.Remove(m_OnDataLinkOperationOccurred, value); GC.KeepAlive(this); } }
        public event TagRegistryEventHandler TagRegistryEventOccurred { add { m_OnTagRegistryEventOccurred = (TagRegistryEventHandler)Delegate.Combine(m_OnTagRegistryEventOccurred, value); GC.KeepAlive(this); } remove { m_OnTagRegistryEventOccurred = (TagRegistryEventHandler)Delegate.Remove(m_OnTagRegistryEventOccurred, value); GC.KeepAlive(this); } }
        public event AuditionEventHandler AuditionEventOccurred { add { m_onAuditionEventOccurred = (AuditionEventHandler)Delegate.Combine(m_onAuditionEventOccurred, value); GC.KeepAlive(this); } remove { m_onAuditionEventOccurred = (AuditionEventHandler)Delegate.Remove(m_onAuditionEventOccurred, value); GC.KeepAlive(this); } }
        public event DrawingEventHandler DrawingEventOccurred { add { m_onDrawingEventOccurred = (DrawingEventHandler)Delegate.Combine(m_onDrawingEventOccurred, value); GC.KeepAlive(this); } remove { m_onDrawingEventOccurred = (DrawingEventHandler)Delegate.Remove(m_onDrawingEventOccurred, value); GC.KeepAlive(this); } }
        public event BlobMergingEventHandler BlobMerging { add { m_onBlobMergingEvent = (BlobMergingEventHandler)Delegate.Combine(m_onBlobMergingEvent, value); GC.KeepAlive(this); } remove { m_onBlobMergingEvent = (BlobMergingEventHandler)Delegate.Remove(m_onBlobMergingEvent, value); GC.KeepAlive(this); } }
        public event ErrorOccurredEventHandler ErrorOccurred { add { m_onErrorOccurredEvent = (ErrorOccurredEventHandler)Delegate.Combine(m_onErrorOccurredEvent, value); GC.KeepAlive(this); } remove { m_onErrorOccurredEvent = (ErrorOccurredEventHandler)Delegate.Remove(m_onErrorOccurredEvent, value); GC.KeepAlive(this); } }

        internal DataLinkEventHandler m_OnDataLinkOperationOccurred;
        internal TagRegistryEventHandler m_OnTagRegistryEventOccurred;
        internal AuditionEventHandler m_onAuditionEventOccurred;
        internal DrawingEventHandler m_onDrawingEventOccurred;
        internal BlobMergingEventHandler m_onBlobMergingEvent;
        internal ErrorOccurredEventHandler m_onErrorOccurredEvent;
        #endregion

        public PnPDatabase GetDrawingBlobDatabase(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            unsafe
            {
                // db is dereferenced without a null check here.
                var pdb = (AcDbDatabase*)db.UnmanagedObject.ToPointer();
                PnPDatabase retVal = AcPpDataLinksManager.GetDrawingBlobDatabase(this.CheckDisposed(), pdb);
                GC.KeepAlive(this);
                return retVal;
            }
        }

        /// <summary>
        /// Raised with this manager as sender, and does nothing when no handler is attached.
        /// Exceptions from handlers propagate to the caller.
        /// </summary>
        internal void OnDataLinkOperationOccurred(DataLinkEventArgs args)
        {
            if (m_OnDataLinkOperationOccurred != null)
            {
                m_OnDataLinkOperationOccurred(this, args);
            }
        }

        internal void OnTagRegistryEventOccurred(TagRegistryEventArgs args)
        {
            if (m_OnTagRegistryEventOccurred != null)
            {
                m_OnTagRegistryEventOccurred(this, args);
            }
        }

        internal void OnAuditionEventOccurred(AuditionEventArgs args)
        {
            if (m_onAuditionEventOccurred != null)
            {
                m_onAuditionEventOccurred(this, args);
            }
        }

        internal void OnDrawingEventOccurred(DrawingEventArgs args)
        {
            if (m_onDrawingEventOccurred != null)
            {
                m_onDrawingEventOccurred(this, args);
            }
        }

        /// <summary>
        /// The blob merge handlers run synchronously. Any changes they make to args are visible to
        /// the caller once this returns.
        /// </summary>
        internal void OnBlobMerging(DrawingBlobMergeEventArgs args)
        {
            if (m_onBlobMergingEvent != null)
            {
                m_onBlobMergingEvent(this, args);
            }
        }

        internal void OnErrorOccurred(ErrorOccurredEventArgs args)
        {
            if (m_onErrorOccurredEvent != null)
            {
                m_onErrorOccurredEvent(this, args);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose has already released the native side, so finalization is suppressed.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Every native call reaches m_imp through here. A disposed manager, or one built with the
        /// parameterless constructor, has m_imp null, so the caller gets ObjectDisposedException
        /// instead of passing a null pointer into native code.
        /// </summary>
        internal AcPpDataLinksManagerImp* CheckDisposed()
        {
            if (m_imp == null)
            {
                throw new System.ObjectDisposedException(typeof(DataLinksManager).Name);
            }
            // Keeps the wrapper reachable up to the point where the pointer is handed back, so it
            // cannot be collected while that pointer is still about to be used.
            GC.KeepAlive(this);
            return m_imp;
        }

    }
}
