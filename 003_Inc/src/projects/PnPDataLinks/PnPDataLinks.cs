/*
 * Bridges native data-link calls, which arrive as raw pointers to managers, drawings, link maps,
 * relationships and tag registries, to managed overloads of the same names. Most methods turn
 * their arguments into managed values (char* through new string, AcPpObjectId* through
 * ToPpObjectId, string arrays through ToStringCollection) and call the managed overload. Results
 * are written back to caller pointers only when the status is ePpDLOk. Manager-level entry points
 * first fetch the general manager and fail or do nothing when there is none. Relationship and
 * tag-registry calls catch exceptions, passing them to ReportError with a numeric code and
 * returning a failure status, or returning a -1 or false default.
 */
#pragma warning disable 1591

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using ManagedHelpers;

unsafe static partial class PnPDataLinksWrapper
{
    #region Operation listener defaults
    /// <summary>
    /// Default link-action handler: ignores the listener, action, object id and row id and returns
    /// with no effect; the other void handlers in this region behave the same way for their events.
    /// </summary>
    internal static void OnLinkAction(AcPpDataLinkOperationListener* listener, _EPpDataLinksAction action, AcPpObjectId* oid, int* rowId)
    {
    }

    internal static void OnRelationshipAction(AcPpDataLinkOperationListener* listener, _EPpDataLinksAction action, AcPpCommonRelationship* rel)
    {
    }

    /// <summary>
    /// Leaves candidatevalue, bCancel and bHandled untouched, so whatever the caller stored in them
    /// before the call is what it reads back.
    /// </summary>
    internal static void OnTagRegistryAction(AcPpDataLinkOperationListener* listener, _EPpTagRegistryAction action, char* registryname, char* tablename, char* columnname, int* rowid, char* tagvalue, char** candidatevalue, bool* bCancel, bool* bHandled)
    {
    }

    /// <summary>
    /// Default audit handler: returns true for every event, row id and tag without reading any of
    /// them.
    /// </summary>
    internal static bool OnAudit(AcPpDataLinkOperationListener* listener, _EPpAuditionEvent auditEvent, int* rowId, char* tag)
    {
        return true;
    }

    internal static void OnDrawingEvent(AcPpDataLinkOperationListener* listener, _EPpDrawingEvent drawingEvent, int dwgId, AcDbIntArray* rowIds)
    {
    }

    internal static void OnMerge(AcPpDataLinkOperationListener* listener, void* mergeData)
    {
    }

    internal static void OnMergeEnded(AcPpDataLinkOperationListener* listener)
    {
    }

    internal static void OnError(AcPpDataLinkOperationListener* listener, int errorCode, AcString* msg, void* exceptionData)
    {
    }

    internal static void OnRowChanged(AcPpDataLinkOperationListener* listener, AcPpObjectId* oid, int* rowId)
    {
    }
    #endregion

    /// <summary>
    /// Case-insensitive ordering for wide strings: takes the raw character pointers of both strings
    /// through _Myptr and compares them with _wcsicmp. The result is true only when left sorts
    /// strictly before right, so "Pipe" and "PIPE" are each not less than the other and count as
    /// the same key in any ordered container that uses this comparer.
    /// </summary>
    internal static bool Less(cicomparer* comparer, std.wstring* _left, std.wstring* _right)
    {
        var right = _Myptr((std._String_val*)_right);
        return _wcsicmp(_Myptr((std._String_val*)_left), right) < 0;
    }

    #region Data links managers
    /// <summary>
    /// Resolves the implementation object behind the public manager pointer and forwards the buffer
    /// and its length unchanged; GetAcApDLDrawing below follows the same pattern.
    /// </summary>
    internal static _EPpDataLinksStatus RevertOperation(AcPpDataLinksManager* pDataLinksManager, sbyte* pBuffer, int nLen)
    {
        return RevertOperation(GetImplementation(pDataLinksManager), pBuffer, nLen);
    }

    internal static _EPpDataLinksStatus GetAcApDLDrawing(AcPpDataLinksManager* pDataLinksManager, AcDbDatabase* pDb, AcPpDLDrawing** pDLDrawing)
    {
        return GetAcApDLDrawing(GetImplementation(pDataLinksManager), pDb, pDLDrawing);
    }

    /// <summary>
    /// *manager is cleared first so that every failure path leaves the caller with null. The data
    /// links are created first, and only when that returns ePpDLOk are they opened by the same
    /// name, with no user name or password. A failed create returns its own status, and the open
    /// step is then skipped.
    /// </summary>
    internal static _EPpDataLinksStatus CreateDataLinks(char* name, AcPpStringArray* parnames, AcPpStringArray* parvalues, AcPpDataLinksManager** manager)
    {
        *manager = null;
        _EPpDataLinksStatus status;
        var generalManager = GetGeneralManager();
        if (generalManager == null)
        {
            status = _EPpDataLinksStatus.ePpDLFailed;
        }
        else
        {
            status = CreateDataLinks(generalManager, name, parnames, parvalues);
            if (status == _EPpDataLinksStatus.ePpDLOk)
            {
                // Opening the links just created is what fills *manager; any status from this step
                // is passed straight back to the caller.
                status = GetDataLinks(generalManager, name, null, null, manager);
            }
        }
        return status;
    }

    /// <summary>
    /// A null pointer or an empty name (first character '\0') is rejected with ePpDLFailed before
    /// the general manager is looked up.
    /// </summary>
    internal static _EPpDataLinksStatus GetDataLinks(char* name, AcPpDataLinksManager** manager)
    {
        *manager = null;
        if (name == null || *name == '\0')
        {
            return _EPpDataLinksStatus.ePpDLFailed;
        }
        var generalManager = GetGeneralManager();
        if (generalManager == null)
        {
            return _EPpDataLinksStatus.ePpDLFailed;
        }
        return GetDataLinks(generalManager, name, null, null, manager);
    }

    /// <summary>
    /// Same checks as the name-only overload, but the user name and password pointers are passed
    /// through as given, and either may be null.
    /// </summary>
    internal static _EPpDataLinksStatus GetDataLinks(char* name, char* username, char* password, AcPpDataLinksManager** manager)
    {
        *manager = null;
        if (name == null || *name == '\0')
        {
            return _EPpDataLinksStatus.ePpDLFailed;
        }
        var generalManager = GetGeneralManager();
        if (generalManager == null)
        {
            return _EPpDataLinksStatus.ePpDLFailed;
        }
        return GetDataLinks(generalManager, name, username, password, manager);
    }

    /// <summary>
    /// Looks up the data links bound to a drawing database; a null pDb fails at once and *manager
    /// stays null.
    /// </summary>
    internal static _EPpDataLinksStatus GetDataLinks(AcDbDatabase* pDb, AcPpDataLinksManager** manager)
    {
        *manager = null;
        if (pDb == null)
        {
            return _EPpDataLinksStatus.ePpDLFailed;
        }
        var generalManager = GetGeneralManager();
        if (generalManager == null)
        {
            return _EPpDataLinksStatus.ePpDLFailed;
        }
        return GetDataLinks(generalManager, pDb, manager);
    }

    /// <summary>
    /// With no general manager this does nothing, and lmnames keeps whatever entries it already
    /// had.
    /// </summary>
    internal static void AddManagerNames(AcPpStringArray* lmnames)
    {
        var generalManager = GetGeneralManager();
        if (generalManager != null)
        {
            AddManagerNames(generalManager, lmnames);
        }
    }

    internal static void SetDatabase(AcDbDatabase* db)
    {
        var generalManager = GetGeneralManager();
        if (generalManager != null)
        {
            SetDatabase(generalManager, db);
        }
    }

    /// <summary>
    /// Returns null both when no general manager exists and when the manager itself returns null.
    /// </summary>
    internal static AcDbDatabase* GetDatabase()
    {
        var generalManager = GetGeneralManager();
        if (generalManager != null)
        {
            return GetDatabase(generalManager);
        }
        return null;
    }
    #endregion

    #region Data links manager implementation
    /// <summary>
    /// These shortcut overloads pass false for the flag that RefreshDrawing sets to true and start
    /// with a null conflicts holder. This one always merges as new; the next lets the caller
    /// choose, and the third also hands the conflicts back through ref.
    /// </summary>
    internal static _EPpDataLinksStatus OpenDrawing(AcPpDataLinksManagerImp* imp, AcDbDatabase* db, char* fileName, bool bReadWrite)
    {
        PnPSyncConflicts conflicts = null;
        return OpenDrawing(imp, db, false, fileName, bReadWrite, true, ref conflicts);
    }

    internal static _EPpDataLinksStatus OpenDrawing(AcPpDataLinksManagerImp* imp, AcDbDatabase* db, char* fileName, bool bReadWrtie, bool bMergeAsNew)
    {
        PnPSyncConflicts conflicts = null;
        return OpenDrawing(imp, db, false, fileName, bReadWrtie, bMergeAsNew, ref conflicts);
    }

    internal static _EPpDataLinksStatus OpenDrawing(AcPpDataLinksManagerImp* imp, AcDbDatabase* db, char* fileName, bool bReadWrtie, bool bMergeAsNew, ref PnPSyncConflicts conflicts)
    {
        return OpenDrawing(imp, db, false, fileName, bReadWrtie, bMergeAsNew, ref conflicts);
    }

    /// <summary>
    /// The drawing is closed by its numeric id, which is resolved from the GUID string through
    /// GetDrawingId before closing.
    /// </summary>
    internal static _EPpDataLinksStatus CloseDrawing(AcPpDataLinksManagerImp* imp, string guid)
    {
        return CloseDrawing(imp, GetDrawingId(imp, guid));
    }

    /// <summary>
    /// Returns ePpDLOk for any input and does not read imp, dwgId or bOutOfSync.
    /// </summary>
    internal static _EPpDataLinksStatus SetDrawingOutOfSync(AcPpDataLinksManagerImp* imp, int dwgId, bool bOutOfSync)
    {
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// Unlike the overloads that take a class name, here *dboid is an input: the row id to link to
    /// is read from it, and nothing is written back.
    /// </summary>
    internal static _EPpDataLinksStatus Link(AcPpDataLinksManagerImp* imp, AcPpObjectId* oid, int* dboid)
    {
        var rowId = *dboid;
        var ppoid = ToPpObjectId(oid);
        return Link(imp, ppoid, rowId);
    }

    /// <summary>
    /// A null object id gives ePpDLNullObjectId and a null class name gives ePpDLInvalidInput.
    /// rowId starts at -1 and is copied into *dboid only on ePpDLOk, so on failure *dboid keeps its
    /// previous value.
    /// </summary>
    internal static _EPpDataLinksStatus Link(AcPpDataLinksManagerImp* imp, AcPpObjectId* oid, char* classname, int* dboid)
    {
        if (IsNull(oid))
        {
            return _EPpDataLinksStatus.ePpDLNullObjectId;
        }
        if (classname == null)
        {
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        }
        var rowId = -1;
        var status = Link(imp, ToPpObjectId(oid), new string(classname), ref rowId);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            *dboid = rowId;
        }
        return status;
    }

    internal static _EPpDataLinksStatus Link(AcPpDataLinksManagerImp* imp, AcDbObjectId* oid, char* classname, int* dboid)
    {
        // The AcDbObjectId counts as null when its first pointer-sized field is null. ToObjectId
        // reads the same field, and the native id pointer is passed on without conversion.
        if (*(void**)oid == null)
        {
            return _EPpDataLinksStatus.ePpDLNullObjectId;
        }
        if (classname == null)
        {
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        }
        var rowId = -1;
        var status = Link(imp, oid, new string(classname), ref rowId);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            *dboid = rowId;
        }
        return status;
    }

    /// <summary>
    /// Names and values are converted into two separate collections and handed over together. As in
    /// the overload above, *dboid is written only when linking succeeds.
    /// </summary>
    internal static _EPpDataLinksStatus LinkWithProperties(AcPpDataLinksManagerImp* imp, AcPpObjectId* oid, char* classname, AcPpStringArray* propnames, AcPpStringArray* propvals, int* dboid)
    {
        if (IsNull(oid))
        {
            return _EPpDataLinksStatus.ePpDLNullObjectId;
        }
        if (classname == null)
        {
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        }
        var rowId = -1;
        var values = ToStringCollection(propvals);
        var names = ToStringCollection(propnames);
        var status = LinkWithProperties(imp, ToPpObjectId(oid), new string(classname), names, values, ref rowId);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            *dboid = rowId;
        }
        return status;
    }

    internal static _EPpDataLinksStatus LinkWithProperties(AcPpDataLinksManagerImp* imp, AcDbObjectId* oid, char* classname, AcPpStringArray* propnames, AcPpStringArray* propvals, int* dboid)
    {
        if (*(void**)oid == null)
        {
            return _EPpDataLinksStatus.ePpDLNullObjectId;
        }
        if (classname == null)
        {
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        }
        var rowId = -1;
        var values = ToStringCollection(propvals);
        var names = ToStringCollection(propnames);
        var status = LinkWithProperties(imp, oid, new string(classname), names, values, ref rowId);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            *dboid = rowId;
        }
        return status;
    }

    /// <summary>
    /// Converts both string arrays and returns the managed overload's status unchanged. The object
    /// id is passed through as a native pointer.
    /// </summary>
    internal static _EPpDataLinksStatus SetObjectProperties(AcPpDataLinksManagerImp* imp, AcDbObjectId* oid, AcPpStringArray* propnames, AcPpStringArray* propvals)
    {
        var values = ToStringCollection(propvals);
        var names = ToStringCollection(propnames);
        return SetObjectProperties(imp, oid, names, values);
    }

    /// <summary>
    /// The class name is copied into the caller's buffer through CopyString, with the length capped
    /// by len, and only when the lookup succeeds. A null buffer returns ePpDLInvalidInput before
    /// the row id is read.
    /// </summary>
    internal static _EPpDataLinksStatus GetClassName(AcPpDataLinksManagerImp* imp, int* rowid, char* classname, int len)
    {
        if (classname == null)
        {
            return _EPpDataLinksStatus.ePpDLInvalidInput;
        }
        string name = null;
        var status = GetClassName(imp, *rowid, ref name);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            CopyString(name, classname, len);
        }
        return status;
    }

    /// <summary>
    /// The class name is converted to a managed string, and the row ids found are written straight
    /// into the caller's native dboids array.
    /// </summary>
    internal static _EPpDataLinksStatus GetRowIds(AcPpDataLinksManagerImp* imp, AcDbDatabase* dwg, char* classname, AcDbIntArray* dboids)
    {
        return GetRowIds(imp, dwg, new string(classname), dboids);
    }

    /// <summary>
    /// A relationship is described by a type name plus one role for each object: role1 goes with
    /// oid1 and role2 with oid2. All are converted and passed to the managed overload in that
    /// order.
    /// </summary>
    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* imp, char* relationshipType, char* role1, AcPpObjectId* oid1, char* role2, AcPpObjectId* oid2)
    {
        var second = ToPpObjectId(oid2);
        var secondRole = new string(role2);
        var first = ToPpObjectId(oid1);
        var firstRole = new string(role1);
        var type = new string(relationshipType);
        return Relate(imp, type, firstRole, first, secondRole, second);
    }

    /// <summary>
    /// Same as the AcPpObjectId form, except that the two AcDbObjectId pointers are forwarded
    /// without conversion.
    /// </summary>
    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* imp, char* relationshipType, char* role1, AcDbObjectId* oid1, char* role2, AcDbObjectId* oid2)
    {
        var secondRole = new string(role2);
        var firstRole = new string(role1);
        var type = new string(relationshipType);
        return Relate(imp, type, firstRole, oid1, secondRole, oid2);
    }

    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* imp, AcPpObjectId* oid1, AcPpObjectId* oid2)
    {
        var second = ToPpObjectId(oid2);
        var first = ToPpObjectId(oid1);
        return Relate(imp, first, second);
    }

    /// <summary>
    /// Converting the native relationship and relating it both run inside the try. An exception
    /// from either step is reported with code 18, the code every Relate failure path here uses, and
    /// turned into ePpDLRelateFailed.
    /// </summary>
    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* imp, AcPpCommonRelationship* rel)
    {
        try
        {
            var relationship = GetManagedRelationship(imp, rel);
            Relate(imp, relationship);
        }
        catch (System.Exception ex)
        {
            ReportError(imp, 18, ex);
            return _EPpDataLinksStatus.ePpDLRelateFailed;
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// rel is a boxed managed relationship value, like the one GetManagedRelationship returns. Its
    /// creation failures are reported the same way as in the native overload.
    /// </summary>
    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* imp, ValueType rel)
    {
        try
        {
            CreateRelationship(imp, rel);
        }
        catch (System.Exception ex)
        {
            ReportError(imp, 18, ex);
            return _EPpDataLinksStatus.ePpDLRelateFailed;
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// Identical row ids are rejected with ePpDLSelfRelationship before any work is done. The
    /// relation is recorded in both directions. If the second RelateRows throws, the first
    /// direction is already in place while the caller still receives ePpDLRelateFailed.
    /// </summary>
    internal static _EPpDataLinksStatus Relate(AcPpDataLinksManagerImp* imp, int rid1, int rid2)
    {
        if (rid1 == rid2)
        {
            return _EPpDataLinksStatus.ePpDLSelfRelationship;
        }
        try
        {
            RelateRows(imp, rid1, rid2);
            RelateRows(imp, rid2, rid1);
        }
        catch (System.Exception ex)
        {
            ReportError(imp, 18, ex);
            return _EPpDataLinksStatus.ePpDLRelateFailed;
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// Mirrors the typed Relate overload: type, roles and both ids are converted, and the managed
    /// Unrelate decides the status.
    /// </summary>
    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* imp, char* relationshipType, char* role1, AcPpObjectId* oid1, char* role2, AcPpObjectId* oid2)
    {
        var second = ToPpObjectId(oid2);
        var secondRole = new string(role2);
        var first = ToPpObjectId(oid1);
        var firstRole = new string(role1);
        var type = new string(relationshipType);
        return Unrelate(imp, type, firstRole, first, secondRole, second);
    }

    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* imp, char* relationshipType, char* role1, AcDbObjectId* oid1, char* role2, AcDbObjectId* oid2)
    {
        var secondRole = new string(role2);
        var firstRole = new string(role1);
        var type = new string(relationshipType);
        return Unrelate(imp, type, firstRole, oid1, secondRole, oid2);
    }

    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* imp, AcPpObjectId* oid1, AcPpObjectId* oid2)
    {
        var second = ToPpObjectId(oid2);
        var first = ToPpObjectId(oid1);
        return Unrelate(imp, first, second);
    }

    /// <summary>
    /// Deletion failures are reported with code 20, the code both Unrelate catch blocks use, and
    /// returned as ePpDLUnrelateFailed.
    /// </summary>
    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* imp, ValueType rel)
    {
        try
        {
            DeleteRelationship(imp, rel);
        }
        catch (System.Exception ex)
        {
            ReportError(imp, 20, ex);
            return _EPpDataLinksStatus.ePpDLUnrelateFailed;
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// Unlike Relate, equal row ids are not rejected here. Both directions are removed, and an
    /// exception in the second call leaves the first removal in effect.
    /// </summary>
    internal static _EPpDataLinksStatus Unrelate(AcPpDataLinksManagerImp* imp, int rid1, int rid2)
    {
        try
        {
            UnrelateRows(imp, rid1, rid2);
            UnrelateRows(imp, rid2, rid1);
        }
        catch (System.Exception ex)
        {
            ReportError(imp, 20, ex);
            return _EPpDataLinksStatus.ePpDLUnrelateFailed;
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// ids is filled by the managed overload and copied into oids only on ePpDLOk. This overload
    /// does not empty oids first, so on failure the caller's array keeps its old contents.
    /// </summary>
    internal static _EPpDataLinksStatus GetRelatedObjects(AcPpDataLinksManagerImp* imp, char* relationshipType, char* role1, AcPpObjectId* oid1, char* role2, AcPpObjectIdArray* oids)
    {
        PpObjectIdArray ids = null;
        var secondRole = new string(role2);
        var first = ToPpObjectId(oid1);
        var firstRole = new string(role1);
        var type = new string(relationshipType);
        var status = GetRelatedObjects(imp, type, firstRole, first, secondRole, ref ids);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            CopyObjectIds(ids, oids);
        }
        return status;
    }

    internal static _EPpDataLinksStatus GetRelatedObjects(AcPpDataLinksManagerImp* imp, char* relationshipType, char* role1, AcDbObjectId* oid1, char* role2, AcDbObjectIdArray* oids)
    {
        var secondRole = new string(role2);
        var firstRole = new string(role1);
        var type = new string(relationshipType);
        return GetRelatedObjects(imp, type, firstRole, oid1, secondRole, oids);
    }

    /// <summary>
    /// oids is truncated to length 0 before the lookup, so a failed lookup leaves the caller with
    /// an empty array rather than stale ids.
    /// </summary>
    internal static _EPpDataLinksStatus GetRelatedObjects(AcPpDataLinksManagerImp* imp, AcPpObjectId* oid, AcPpObjectIdArray* oids)
    {
        PpObjectIdArray ids = null;
        SetLogicalLength(oids, 0);
        var ppoid = ToPpObjectId(oid);
        var status = GetRelatedObjects(imp, ppoid, ref ids);
        if (status == _EPpDataLinksStatus.ePpDLOk)
        {
            CopyObjectIds(ids, oids);
        }
        return status;
    }

    /// <summary>
    /// Uses DefaultRelationshipType, DefaultFirstRole and DefaultSecondRole, converted from
    /// character pointers, so callers only supply the row id.
    /// </summary>
    internal static _EPpDataLinksStatus GetRelatedRows(AcPpDataLinksManagerImp* imp, int rid, ref PnPRowIdArray rids)
    {
        var secondRole = new string(DefaultSecondRole);
        var firstRole = new string(DefaultFirstRole);
        var type = new string(DefaultRelationshipType);
        return GetRelatedRows(imp, type, firstRole, rid, secondRole, ref rids);
    }

    /// <summary>
    /// An exception from PnPDatabase.Open is caught and kept rather than rethrown. RegisterDatabase
    /// then receives either the opened database with a null error or a null database with the
    /// exception, and the status it returns decides the outcome.
    /// </summary>
    internal static _EPpDataLinksStatus OpenDatabase(AcPpDataLinksManagerImp* imp, char* name, PnPDatabaseLink dblink, bool bUsePersistentCache, bool bForceDropPersistentCache, bool bBuildPersistenCache)
    {
        System.Exception error = null;
        PnPDatabase database = null;
        try
        {
            database = PnPDatabase.Open(dblink, bUsePersistentCache, false, bForceDropPersistentCache, bBuildPersistenCache);
        }
        catch (System.Exception ex)
        {
            error = ex;
        }
        return RegisterDatabase(imp, name, database, error);
    }

    internal static _EPpDataLinksStatus OpenDatabase(AcPpDataLinksManagerImp* imp, char* name, char* userId, char* password)
    {
        System.Exception error = null;
        PnPDatabase database = null;
        // A null or empty user id or password becomes null rather than "", so Open sees an absent
        // credential in both cases.
        string user = (userId != null && *userId != '\0') ? new string(userId) : null;
        string pass = (password != null && *password != '\0') ? new string(password) : null;
        try
        {
            database = PnPDatabase.Open(new string(name), user, pass);
        }
        catch (System.Exception ex)
        {
            error = ex;
        }
        return RegisterDatabase(imp, name, database, error);
    }

    /// <summary>
    /// Re-runs OpenDrawing on an already open database with the flag set to true, no file name,
    /// read-write access and merge-as-new. The returned status and any conflicts collected are not
    /// passed back to the caller.
    /// </summary>
    internal static void RefreshDrawing(AcPpDataLinksManagerImp* imp, AcDbDatabase* A_0)
    {
        PnPSyncConflicts conflicts = null;
        OpenDrawing(imp, A_0, true, null, true, true, ref conflicts);
    }

    /// <summary>
    /// Each call creates a fresh random GUID, boxes it as a ValueType and assigns it to the
    /// drawing. The caller receives whatever the three-argument overload returns.
    /// </summary>
    internal static ValueType AssignDrawingGuid(AcPpDataLinksManagerImp* imp, AcDbDatabase* db)
    {
        ValueType clid = Guid.NewGuid();
        return AssignDrawingGuid(imp, db, clid);
    }

    /// <summary>
    /// Passes false for the extra flag and leaves the choice of rows to the four-argument overload.
    /// </summary>
    internal static void GetDrawingRowIds(AcPpDataLinksManagerImp* imp, PnPRowIdArray dwgids, ref PnPRowIdArray rowids)
    {
        GetDrawingRowIds(imp, dwgids, false, ref rowids);
    }

    /// <summary>
    /// If the drawing carries a managed database handle, it is a GCHandle stored as a pointer, so
    /// it is rebuilt with GCHandle.FromIntPtr and its Target is cast to PnPDatabase. The cast
    /// throws InvalidCastException if the handle holds another type. With no handle, the database
    /// of the drawing's data links manager implementation is used instead.
    /// </summary>
    internal static PnPDatabase GetDrawingDatabase(AcPpDLDrawing* dldwg, bool bIgnoreBlobMergeVariable)
    {
        var handle = GetManagedDatabaseHandle(dldwg, false, bIgnoreBlobMergeVariable);
        PnPDatabase database;
        if (handle != null)
        {
            var gcHandle = GCHandle.FromIntPtr(new IntPtr(handle));
            database = (PnPDatabase)gcHandle.Target;
        }
        else
        {
            database = GetPnPDatabase(GetDataLinksManagerImp(dldwg));
        }
        return database;
    }

    /// <summary>
    /// Fires a release-tag event that carries only the tag. Registry, table and column are passed
    /// as empty strings and the row as -1. The candidate value and the cancel, handled and
    /// processed flags are local and are dropped after the call.
    /// </summary>
    internal static void ReleaseTag(AcPpDataLinksManagerImp* imp, string tag)
    {
        var candidateValue = string.Empty;
        var bCancel = false;
        var bHandled = false;
        var bProcessed = false;
        FireTagRegistryEvent(imp, _EPpTagRegistryAction.ePpTagRegistryReleaseTag, string.Empty, string.Empty, string.Empty, -1, tag, ref candidateValue, ref bCancel, ref bHandled, ref bProcessed);
    }
    #endregion

    #region Tag registries
    /// <summary>
    /// An unknown registry name, or a registry that is not an AcPpTagRegistry (the as cast yields
    /// null), still returns ePpDLOk. Only an exception gives code 32 and ePpDLTagRegistryFailed.
    /// </summary>
    internal static _EPpDataLinksStatus EnlistColumn(AcPpDataLinksManagerImp* imp, char* name, char* tabname, char* colname)
    {
        try
        {
            var registry = GetRegistry(imp, name) as AcPpTagRegistry;
            if (registry != null)
            {
                var column = new string(colname);
                var table = new string(tabname);
                registry.EnlistColumn(table, column);
            }
        }
        catch (System.Exception ex)
        {
            ReportError(imp, 32, ex);
            return _EPpDataLinksStatus.ePpDLTagRegistryFailed;
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// Returns -1 when the registry is missing or any exception is raised; otherwise it returns
    /// whatever the registry's own lookup returns.
    /// </summary>
    internal static int FindRowByTag(AcPpDataLinksManagerImp* imp, char* name, char* tag)
    {
        try
        {
            var registry = GetRegistry(imp, name) as AcPpTagRegistry;
            if (registry != null)
            {
                return registry.FindRowByTag(new string(tag));
            }
        }
        catch (System.Exception)
        {
        }
        return -1;
    }

    /// <summary>
    /// Returns the old UseCachedTags value so callers can restore it later. false comes back both
    /// for a missing registry and for an exception. If the getter succeeds but the setter throws,
    /// previous already holds the old value and that is what is returned.
    /// </summary>
    internal static bool SetUseCachedTags(AcPpDataLinksManagerImp* imp, char* name, bool value)
    {
        var previous = false;
        try
        {
            var registry = GetRegistry(imp, name) as AcPpTagRegistry;
            if (registry != null)
            {
                previous = registry.UseCachedTags;
                registry.UseCachedTags = value;
                return previous;
            }
        }
        catch (System.Exception)
        {
        }
        return previous;
    }

    /// <summary>
    /// Same save-and-set pattern as SetUseCachedTags, applied to the registry's ImmediateCommit
    /// flag, with the same false default.
    /// </summary>
    internal static bool SetImmediateCommit(AcPpDataLinksManagerImp* imp, char* tagregname, bool value)
    {
        var previous = false;
        try
        {
            var registry = GetRegistry(imp, tagregname) as AcPpTagRegistry;
            if (registry != null)
            {
                previous = registry.ImmediateCommit;
                registry.ImmediateCommit = value;
                return previous;
            }
        }
        catch (System.Exception)
        {
        }
        return previous;
    }

    /// <summary>
    /// rowid is passed to the registry lookup unchanged. A missing registry or any exception gives
    /// -1.
    /// </summary>
    internal static int FindRegistryRowIdByTag(AcPpDataLinksManagerImp* imp, char* tagregname, char* tabname, char* colname, char* tag, int rowid)
    {
        try
        {
            var registry = GetRegistry(imp, tagregname) as AcPpTagRegistry;
            if (registry != null)
            {
                var tagValue = new string(tag);
                var column = new string(colname);
                var table = new string(tabname);
                return registry.FindRegistryRowIdByTag(table, column, tagValue, rowid);
            }
        }
        catch (System.Exception)
        {
        }
        return -1;
    }

    /// <summary>
    /// There is no try/catch here: exceptions from GetRegistry or GetEnlistedColumns reach the
    /// caller. A missing registry gives null.
    /// </summary>
    internal static Dictionary<string, string> GetEnlistedColumns(AcPpDataLinksManagerImp* imp, char* trname)
    {
        var registry = GetRegistry(imp, trname) as AcPpTagRegistry;
        if (registry == null)
        {
            return null;
        }
        return registry.GetEnlistedColumns();
    }

    /// <summary>
    /// This and the two cache methods after it do nothing when the registry is missing or of
    /// another type, and let exceptions propagate.
    /// </summary>
    internal static void LoadCache(AcPpDataLinksManagerImp* imp, char* tagregname)
    {
        var registry = GetRegistry(imp, tagregname) as AcPpTagRegistry;
        if (registry != null)
        {
            registry.LoadCache();
        }
    }

    internal static void ReleaseCache(AcPpDataLinksManagerImp* imp, char* tagregname)
    {
        var registry = GetRegistry(imp, tagregname) as AcPpTagRegistry;
        if (registry != null)
        {
            registry.ReleaseCache();
        }
    }

    internal static void CommitCache(AcPpDataLinksManagerImp* imp, char* tagregname)
    {
        var registry = GetRegistry(imp, tagregname) as AcPpTagRegistry;
        if (registry != null)
        {
            registry.CommitCache();
        }
    }

    /// <summary>
    /// imp is not used. The native relationship is reached through GetRelationshipImp and then
    /// converted by ToManagedRelationship.
    /// </summary>
    internal static ValueType GetManagedRelationship(AcPpDataLinksManagerImp* imp, AcPpCommonRelationship* rr)
    {
        return ToManagedRelationship(GetRelationshipImp(rr));
    }
    #endregion

    #region Drawing
    /// <summary>
    /// Takes no action when an object is appended; ObjectModified below likewise ignores its
    /// arguments.
    /// </summary>
    internal static void ObjectAppended(AcPpDLDrawing* drawing, AcDbDatabase* dwg, AcDbObject* dbObj)
    {
    }

    internal static void ObjectModified(AcPpDLDrawing* drawing, AcDbDatabase* dwg, AcDbObject* dbObj)
    {
    }
    #endregion

    #region Link map
    /// <summary>
    /// Tearing down a link map consists only of releasing its maps through ReleaseMaps.
    /// </summary>
    internal static void Destroy(AcPpDLMap* rThis)
    {
        ReleaseMaps(rThis);
    }

    /// <summary>
    /// Builds an object id that carries only the drawing id, with handle 0 and subindex 0, and
    /// links the row read from *dboid to it under classname.
    /// </summary>
    internal static _EPpDataLinksStatus AddLink(AcPpDLMap* rThis, int* dboid, string classname, int dwgId)
    {
        var rowId = *dboid;
        var cls = new PpObjectId(dwgId, 0L, 0);
        return AddLink(rThis, cls, rowId, classname);
    }

    /// <summary>
    /// Passes null property names and values, so the link is created without initial properties.
    /// The new row id comes back through dboid.
    /// </summary>
    internal static _EPpDataLinksStatus CreateLink(AcPpDLMap* rThis, PpObjectId oid, ref int dboid, string classname)
    {
        return CreateLink(rThis, oid, classname, (StringCollection)null, (StringCollection)null, ref dboid);
    }

    /// <summary>
    /// The row entry and the object entry are recorded with the same row id, database id, object id
    /// and class id, so lookups from either side agree. RemoveLink with meId undoes both.
    /// </summary>
    internal static _EPpDataLinksStatus AddLink(AcPpDLMap* rThis, int rowId, AcPpObjectId* oid, int* dboid, string clsname)
    {
        var dbid = *dboid;
        var ppoid = ToPpObjectId(oid);

        var clsid = GetClassId(rThis, clsname);
        AddRowEntry(rThis, rowId, dbid, ppoid, clsid);
        AddObjectEntry(rThis, rowId, dbid, ppoid, clsid);
        return _EPpDataLinksStatus.ePpDLOk;
    }

    internal static _EPpDataLinksStatus RemoveLinks(AcPpDLMap* rThis, AcPpObjectId* oid, bool bDelete)
    {
        var cls = ToPpObjectId(oid);
        return RemoveLinks(rThis, cls, bDelete);
    }

    /// <summary>
    /// A non-zero SubIndex names one sub-object, which is removed directly. SubIndex 0 expands
    /// through GetObjectIds to every linked sub-id and removes each one. The statuses of the single
    /// removals are not checked, so once the lookup succeeds the result is ePpDLOk. An unlinked
    /// object returns ePpDLNotLinked from the lookup.
    /// </summary>
    internal static _EPpDataLinksStatus RemoveLinks(AcPpDLMap* rThis, PpObjectId oid, bool bDelete)
    {
        if (oid.SubIndex != 0)
        {
            return RemoveLink(rThis, oid, bDelete);
        }
        PpObjectIdArray ids = null;
        _EPpDataLinksStatus result;
        if (_EPpDataLinksStatus.ePpDLOk != (result = GetObjectIds(rThis, oid, ref ids)))
        {
            return result;
        }
        foreach (var id in ids)
        {
            RemoveLink(rThis, id, bDelete);
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    internal static _EPpDataLinksStatus RemoveLink(AcPpDLMap* rThis, AcPpObjectId* oid, bool bDelete)
    {
        var cls = ToPpObjectId(oid);
        return RemoveLink(rThis, cls, bDelete);
    }

    /// <summary>
    /// Removes the object entry first and then the row entry keyed by the database id and meId,
    /// reversing what AddLink with a row id records.
    /// </summary>
    internal static _EPpDataLinksStatus RemoveLink(AcPpDLMap* rThis, int meId, AcPpObjectId* oid, int* dboid)
    {
        var dbid = *dboid;
        var ppoid = ToPpObjectId(oid);
        RemoveObjectEntry(rThis, ppoid);
        RemoveRowEntry(rThis, dbid, meId);
        return _EPpDataLinksStatus.ePpDLOk;
    }

    internal static void AddDrawingRow(AcPpDLMap* rThis, PnPRow dwgrow)
    {
        // Comparing against object forces a reference null check, so any == operator defined on
        // PnPRow is bypassed.
        if ((object)dwgrow != null)
        {
            LoadDrawingRow(rThis, dwgrow);
        }
    }

    /// <summary>
    /// Resolves the object's row through FindRowId and returns its failure status unchanged;
    /// GetProperties, GetAllProperties and HasProperty below use the same lookup before acting on
    /// the row id.
    /// </summary>
    internal static _EPpDataLinksStatus SetProperties(AcPpDLMap* rThis, PpObjectId oid, StringCollection propnames, StringCollection propvals)
    {
        int rowid = -1;

        _EPpDataLinksStatus result;
        if (_EPpDataLinksStatus.ePpDLOk != (result = FindRowId(rThis, oid, ref rowid)))
        {
            return result;
        }
        return SetProperties(rThis, rowid, propnames, propvals);
    }

    internal static _EPpDataLinksStatus GetProperties(AcPpDLMap* rThis, PpObjectId oid, StringCollection propnames, ref StringCollection propvals, bool bCurrentVersion)
    {
        int rowid = -1;

        _EPpDataLinksStatus result;
        if (_EPpDataLinksStatus.ePpDLOk != (result = FindRowId(rThis, oid, ref rowid)))
        {
            return result;
        }
        return GetProperties(rThis, rowid, propnames, ref propvals, bCurrentVersion);
    }

    internal static _EPpDataLinksStatus GetAllProperties(AcPpDLMap* rThis, PpObjectId oid, ref StringCollection propnames, ref StringCollection propvals, bool bCurrentVersion)
    {
        int rowid = -1;

        _EPpDataLinksStatus result;
        if (_EPpDataLinksStatus.ePpDLOk != (result = FindRowId(rThis, oid, ref rowid)))
        {
            return result;
        }
        return GetAllProperties(rThis, rowid, ref propnames, ref propvals, bCurrentVersion);
    }

    /// <summary>
    /// An object that is not linked to any row reports false rather than an error status.
    /// </summary>
    internal static bool HasProperty(AcPpDLMap* rThis, PpObjectId oid, string iPropertyName)
    {
        int rowid = -1;

        if (_EPpDataLinksStatus.ePpDLOk != FindRowId(rThis, oid, ref rowid))
        {
            return false;
        }
        return HasProperty(rThis, rowid, iPropertyName);
    }

    /// <summary>
    /// oids is allocated only when null, so ids are appended to any existing contents. The array is
    /// allocated even when the object turns out not to be linked and ePpDLNotLinked is returned.
    /// </summary>
    internal static _EPpDataLinksStatus GetObjectIds(AcPpDLMap* rThis, PpObjectId oid, ref PpObjectIdArray oids)
    {
        if (oids == null)
        {
            oids = new PpObjectIdArray();
        }
        var list = GetMapEntries(rThis, oid);
        if (null == list)
        {
            return _EPpDataLinksStatus.ePpDLNotLinked;
        }
        foreach (var idmapentry in list)
        {
            // A subindex-0 query collects every map entry, and a non-zero query collects only the
            // matching entry and then stops. Each output id keeps the query's drawing id and
            // handle but takes the entry's subindex. Example: query (drawing 3, handle 42, sub 0)
            // over entries with subindex 1 and 2 yields (3,42,1) and (3,42,2), while the query
            // (3,42,2) yields only (3,42,2).
            if (oid.SubIndex == 0 || oid.SubIndex == idmapentry.Subindex)
            {
                var subindex = idmapentry.Subindex;
                var dbHandle = oid.dbHandle;
                var dwgid = oid.DwgId;
                var cls = new PpObjectId(dwgid, dbHandle, subindex);
                oids.AddLast(cls);
                if (oid.SubIndex != 0)
                {
                    break;
                }
            }
        }
        return _EPpDataLinksStatus.ePpDLOk;
    }

    /// <summary>
    /// Reads the row id from the caller's pointer and converts the object id before the managed
    /// lookup.
    /// </summary>
    internal static PnPRow GetRow(AcPpDLMap* rThis, AcPpObjectId* oid, int* rowId)
    {
        var row = *rowId;
        return GetRow(rThis, ToPpObjectId(oid), row);
    }

    /// <summary>
    /// The ids collected by the managed overload are copied into the native array only on ePpDLOk.
    /// </summary>
    internal static _EPpDataLinksStatus GetLinkedObjects(AcPpDLMap* rThis, int* dboid, AcPpObjectIdArray* oids, bool bInMemOnly)
    {
        PpObjectIdArray ids = null;
        var result = GetLinkedObjects(rThis, *dboid, ref ids, bInMemOnly);
        if (result == _EPpDataLinksStatus.ePpDLOk)
        {
            CopyObjectIds(ids, oids);
        }
        return result;
    }

    /// <summary>
    /// An id counts as linked exactly when the map holds an entry for it.
    /// </summary>
    internal static bool IsLinked(AcPpDLMap* rThis, PpObjectId id)
    {
        return FindEntry(rThis, id) != null;
    }

    internal static bool IsLinked(AcPpDLMap* rThis, int rowid, bool bInMemoryOnly)
    {
        // Counts objects already in memory first. When there are none and loading is allowed, the
        // row is loaded through LoadRow and counted again. Example: row 15 with nothing cached and
        // bInMemoryOnly false triggers LoadRow(15), and a failed load gives false.
        var ret = GetObjectCount(rThis, rowid) > 0;
        if (!ret && !bInMemoryOnly)
        {
            if (_EPpDataLinksStatus.ePpDLOk != LoadRow(rThis, rowid))
            {
                return false;
            }
            return GetObjectCount(rThis, rowid) > 0;
        }
        return ret;
    }

    /// <summary>
    /// Checks memory only, so this overload never loads a row.
    /// </summary>
    internal static bool IsLinked(AcPpDLMap* rThis, int rowid)
    {
        return IsLinked(rThis, rowid, true);
    }

    /// <summary>
    /// Does nothing when the names, the values or the row is null.
    /// </summary>
    internal static void SetRowProperties(PnPRow row, StringCollection propnames, StringCollection propvals)
    {
        if (propnames != null && propvals != null && (object)row != null)
        {
            var flag = false;
            try
            {
                PnPTable table = ((PnPAbstractRow)row).Table;
                // Names and values are paired by index up to the shorter list, so three names with
                // two values updates only the first two.
                for (var i = 0; i < ((propnames.Count < propvals.Count) ? propnames.Count : propvals.Count); i++)
                {
                    var text = propnames[i];
                    try
                    {
                        // Unknown columns and read-only columns are skipped. An exception on a
                        // single property is swallowed, so the remaining properties are still
                        // applied.
                        if (table.AllColumns.Contains(text) && !table.AllColumns[text].IsReadOnly)
                        {
                            var value = ((PnPAbstractRow)row)[text];
                            var newvalue = propvals[i];
                            // A DBNull cell is always overwritten. Any other cell is written only
                            // when its text differs from the new value under an ordinal,
                            // case-sensitive comparison, so "abc" against "ABC" counts as a
                            // change.
                            if (value == System.DBNull.Value || string.Compare(value.ToString(), newvalue, StringComparison.Ordinal) != 0)
                            {
                                // BeginEdit is called on the first real change only, so a row
                                // whose values all match is never put into edit mode, and EndEdit
                                // runs only if editing began.
                                if (!flag)
                                {
                                    row.BeginEdit();
                                    flag = true;
                                }
                                row.SetPropertyValue(text, newvalue);
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
                if (flag)
                {
                    row.EndEdit();
                }
            }
            catch (System.Exception ex2)
            {
                // Any exception outside the per-property block, such as one from reading the table
                // or from EndEdit, cancels the edit and is thrown again.
                row.CancelEdit();
                throw ex2;
            }
        }
    }

    /// <summary>
    /// A null propnames or a null row returns early and leaves propvals as it was. Otherwise
    /// propvals is replaced by a new collection holding one entry per name, in the same order.
    /// </summary>
    internal static void GetProperties(PnPRow row, StringCollection propnames, ref StringCollection propvals, bool bCurrentVersion)
    {
        if (propnames == null)
        {
            return;
        }
        if ((object)row != null)
        {
            propvals = new StringCollection();
            // The cast throws if the row is not a PnPTableRow. It is outside the per-name try, so
            // that exception reaches the caller.
            var pnpTableRow = (PnPTableRow)(object)row;
            // bCurrentVersion chooses between the row's current values and its original values,
            // the ones held before uncommitted edits.
            var version = bCurrentVersion ? DataRowVersion.Current : DataRowVersion.Original;
            var stringEnumerator = propnames.GetEnumerator();
            try
            {
                while (stringEnumerator.MoveNext())
                {
                    var current = stringEnumerator.Current;
                    try
                    {
                        var value = pnpTableRow[current, version];
                        // DBNull and any read failure both become an empty string, so propvals
                        // always has exactly as many entries as propnames.
                        if (value.GetType() == typeof(System.DBNull))
                        {
                            propvals.Add(string.Empty);
                        }
                        else
                        {
                            propvals.Add(value.ToString());
                        }
                    }
                    catch (System.Exception)
                    {
                        propvals.Add(string.Empty);
                    }
                }
            }
            finally
            {
                // The enumerator is disposed only if it implements IDisposable; otherwise nothing
                // needs releasing.
                var disposable = (object)stringEnumerator as System.IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Clearing a link map is delegated entirely to ResetMaps.
    /// </summary>
    internal static void Reset(AcPpDLMap* rThis)
    {
        ResetMaps(rThis);
    }
    #endregion

    #region Relationships
    internal static char* GetFirstRoleName(AcPpRelationshipImp* rThis, AcString* rname)
    {
        // The first role is index 0 and the second is index 1. GetRoleName fills rname and returns
        // a character pointer.
        return GetRoleName(rThis, 0, rname);
    }

    internal static char* GetSecondRoleName(AcPpRelationshipImp* rThis, AcString* rname)
    {
        return GetRoleName(rThis, 1, rname);
    }

    /// <summary>
    /// Uses the same 0 and 1 indices as the role-name accessors to pick a side of the relationship.
    /// </summary>
    internal static int GetFirstIsOneOf(AcPpRelationshipImp* rThis)
    {
        return GetIsOneOf(rThis, 0);
    }

    internal static int GetSecondIsOneOf(AcPpRelationshipImp* rThis)
    {
        return GetIsOneOf(rThis, 1);
    }
    #endregion

    #region Conversions
    internal static string ToManagedString(char* A_0)
    {
        // new string(char*) copies characters up to the terminating null, and a null pointer gives
        // String.Empty.
        return new string(A_0);
    }

    internal static ObjectId ToObjectId(AcDbObjectId* oid)
    {
        // Wraps the first pointer-sized field of the native id as an IntPtr for the managed
        // ObjectId. The Link overloads test the same field for null.
        var result = new ObjectId(new IntPtr(*(void**)oid));

        return result;
    }

    internal static bool GetSystemVariable(char* varName, bool def)
    {
        // Without a variables dictionary, def is returned without reading anything. Otherwise the
        // lookup is delegated, with def passed as its fallback.
        if (GetVariablesDictionary() != null)
        {
            return GetBoolSystemVariable(varName, def);
        }
        return def;
    }

    /// <summary>
    /// Same fallback rule as the bool overload, for short-valued variables.
    /// </summary>
    internal static short GetSystemVariable(char* varName, short def)
    {
        if (GetVariablesDictionary() != null)
        {
            return GetShortSystemVariable(varName, def);
        }
        return def;
    }
    #endregion
}
