/*
 * Defines the identifiers, relationship wrapper and merge-time types used when drawing data is
 * merged into a project database. PpObjectId names an object by drawing id, handle and subindex.
 * PpCommonRelationship reads a relationship either live from a PnPRelationship or from its own
 * stored fields. The merge event args carry a source-row-to-target map and a cancel flag.
 * DrawingBlobMergeConflictResolver raises StartConflictMerging when resolving begins, keeps the
 * handler's args as overrides if they map any rows, and checks those overrides before its own row
 * map. Start and End reset that per-merge state between runs.
 */
#pragma warning disable

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>
    /// Unique Identifier Typeattribute value suitable for identifying objects in a Datbase.
    /// This is a handle like object. Similar to AcDbObjectId and PpObjectId
    /// </summary>
    [Serializable]
    public partial struct PpObjectId : IComparable<PpObjectId>
    {
        /// <summary>
        /// Null Id to mark as invalid.
        /// </summary>
        public static PpObjectId Null;

        //private fields
#pragma warning disable
        private int m_dwgId;
        private long m_handle;
        private int m_subindex;
#pragma warning restore

        /// <summary>
        /// Null is built here so it holds drawing id 0 and handle 0.
        /// </summary>
        static PpObjectId()
        {
            Null = new PpObjectId(0, 0);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PpObjectId(Int32 dbid,Int64 handle,Int32 sindex)
        {
            m_dwgId = dbid;
            m_handle = handle;
            m_subindex = sindex;
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        public PpObjectId(Int32 dbid, Int64 handle)
        {
            m_dwgId = dbid;
            m_handle = handle;
        }

        #region Object operator overrides
        /// <summary>
        /// Check equality
        /// </summary>
        public override bool Equals(Object other)
        {
            // A boxed struct is never null, so only a null reference takes this branch.
            if(other==null)
            {
                return false;
            }
            // The runtime type must be exactly PpObjectId; any other type returns false, even one
            // with matching values.
            Type type = other.GetType();

            if(typeof(PpObjectId) != type)
            {
                return false;
            }

            // Equality means CompareTo returns zero, so Equals and the ordering used for sorting
            // always agree.
            return CompareTo((PpObjectId)other) == 0;
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Get the Uniue Id of the Drawing from which this object comes
        /// </summary>
        public Int32 DwgId {
            get { 
                return m_dwgId; 
            }
        }

        /// <summary>
        /// Get the handle to the object inside the Drawing
        /// </summary>
        public Int64 dbHandle {
            get {
                    return m_handle; 
            }
        }
        /// <summary>
        /// Gt the subindex value of the Object
        /// </summary>
        public Int32 SubIndex {
            get { 
                return m_subindex;
            }
        }

        #endregion
    }

    /// <summary>
    /// A linked list of object ids with the standard Dispose pattern; disposing releases nothing
    /// beyond what disposeStuff does.
    /// </summary>
    public class PpObjectIdArray : LinkedList<PpObjectId>, IDisposable
    {
        /// <summary>
        /// Class contructor.
        /// </summary>
        public PpObjectIdArray() : base()
        {
        }

        private void disposeStuff()
        {
        }

        /// <summary>
        /// disposing is true when called through Dispose(); the U1 marshalling fixes the bool at
        /// one byte for interop callers.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                disposeStuff();
            }
        }
        /// <summary>
        /// clean up
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tells the garbage collector that finalization is not needed once Dispose has run.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Works in one of two modes. When m_rel is set, every read-only property reads through to the
    /// live relationship and the stored fields are ignored. When m_rel is null, the stored fields
    /// are used, and -1 marks an unassigned relationship id or row id.
    /// </summary>
    public struct PpCommonRelationship
    {
        private PnPRelationship m_rel;
        private int m_relId;
        private String m_rtype;
        private String m_role1;
        private int m_rowid1;
        private String m_role2;
        private int m_rowid2;
        private Dictionary<String, Object> m_properties;

        /// <summary>
        /// Describes a relationship by type and role names only; the relationship id and both row
        /// ids stay -1 until assigned.
        /// </summary>
        public PpCommonRelationship(String rt, String r1, String r2)
        {
            m_rel = null;
            m_relId = -1;
            m_rtype = rt;
            m_role1 = r1;
            m_rowid1 = -1;// unassigned
            m_role2 = r2;
            m_rowid2 = -1;// unassigned
            m_properties = null;
        }

        public PpCommonRelationship(String rt, String r1, int obj1, String r2, int obj2)
        {
            m_rel = null;
            m_relId = -1;
            m_rtype = rt;
            m_role1 = r1;
            m_rowid1 = obj1;
            m_role2 = r2;
            m_rowid2 = obj2;
            m_properties = null;            
        }

        /// <summary>
        /// Fully detached form, with a known relationship id as well as both rows.
        /// </summary>
        public PpCommonRelationship(int relId, String rt, String r1, int obj1, String r2, int obj2)
        {
            m_rel = null;
            m_relId = relId;
            m_rtype = rt;
            m_role1 = r1;
            m_rowid1 = obj1;
            m_role2 = r2;
            m_rowid2 = obj2;
            m_properties = null;
        }

        // Reference db rows
        internal PpCommonRelationship(PnPRelationship rel)
        {
            // Stored fields are left empty or -1 because the getters read from rel for as long as
            // it stays attached.
            m_rel = rel;
            m_relId = -1;
            m_rtype = string.Empty;
            m_role1 = string.Empty;
            m_rowid1 = -1;
            m_role2 = string.Empty;
            m_rowid2 = -1;
            m_properties = null;
        }

        #region Exposed common read-only properties

        public String Type { 
            get { 
                return m_rel == null ? m_rtype : m_rel.RelationshipType.Name;
            }
        }

        public int RelationshipId { 
            get { 
                return m_rel == null ? m_relId : m_rel.RelationshipId;
            }
        }

        public String Role1 { 
            get { 
                // Role 1 is the first role type of the relationship type, and RowId1 reads the
                // first slot of the relationship.
                return m_rel == null ? m_role1 : m_rel.RelationshipType.RoleTypes[0].Name;
            }
        }

        public int RowId1 { 
            get { 
                return m_rel == null ? m_rowid1 : m_rel[0];
            }
        }
        
        public String Role2 { 
            get {
                return m_rel == null ? m_role2 : m_rel.RelationshipType.RoleTypes[1].Name;
            }
        }

        public int RowId2 { 
            get { 
                return  m_rel == null ? m_rowid2 : m_rel[1];
            }
        }

        /// <summary>
        /// Role names are matched with PnPDatabase.CompareIdentifiers, and Role1 is tested first.
        /// For roles "Pipe" and "Valve", GetRole("Valve") returns RowId2. If both roles share a
        /// name, RowId1 wins. Any name that matches neither role gives -1.
        /// </summary>
        public int GetRole(String rname)
        {
            if (PnPDatabase.CompareIdentifiers(rname, Role1) == 0)
            {
                return RowId1;
            }
            else if (PnPDatabase.CompareIdentifiers(rname, Role2) == 0)
            {
                return RowId2;
            }
            return -1;
        }

        public StringCollection GetRoleNames()
        {
            StringCollection names = new StringCollection();
            names.Add(Role1);
            names.Add(Role2);
            return names;
        }

        /// <summary>
        /// While attached, the names come from the relationship type's property definitions, even
        /// if values were set through the indexer. While detached, they are the dictionary keys.
        /// With neither, the collection is empty.
        /// </summary>
        public StringCollection GetPropertyNames()
        {
            StringCollection names = new StringCollection();
            if (m_properties != null || m_rel != null)
            {
                if (m_rel != null)
                {
                    foreach (PnPRelationshipProperty prop in m_rel.RelationshipType.Properties)
                    {
                        names.Add(prop.Name);
                    }
                    return names;
                }
                
                foreach(KeyValuePair<String,Object> pair in m_properties)
                {
                    names.Add(pair.Key);
                }
            }            
            return names;
        }

        public Object this [String name] { 
            get {
                Object value = null;
                if (m_properties == null)
                {
                    InitPropertyValues();
                }
                if (m_properties != null)
                {
                    m_properties.TryGetValue(name, out value);
                }
                return value;
            }
            set { 
                // The dictionary is filled from the live relationship before the assignment, so
                // the new value replaces the copied one rather than being overwritten by it.
                // Setting a value never writes back to m_rel.
                if(m_properties==null)
                {
                    m_properties = new Dictionary<string,Object>(StringComparer.OrdinalIgnoreCase);
                    InitPropertyValues();
                }
                m_properties[name] = value;
            }
        }
        
        #endregion

        #region Privates

        /// <summary>
        /// Copies every value through the properties while m_rel is still set. The copying must
        /// happen before m_rel is cleared, or the getters would return the empty stored fields.
        /// After this, the struct works on its own.
        /// </summary>
        public void Detach()
        {
            if(m_rel != null)
            {
                m_relId = RelationshipId;
                m_rtype = Type;
                m_role1 = Role1;
                m_rowid1 = RowId1;
                m_role2 = Role2;
                m_rowid2 = RowId2;

                //Preserve properties
                InitPropertyValues();
                m_rel = null;
            }
        }

        /// <summary>
        /// Does nothing when detached. The case-insensitive dictionary is created only if the
        /// relationship type has at least one property, so with zero properties m_properties stays
        /// null.
        /// </summary>
        private void InitPropertyValues()
        {
            if (m_rel != null)
            {
                foreach (PnPRelationshipProperty prop in m_rel.RelationshipType.Properties)
                {
                    if (m_properties == null)
                    {
                        m_properties = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
                    }
                    m_properties[prop.Name] = m_rel.PropertyValues[prop.Name];
                }
            }
        }
        #endregion
    }

    internal partial class XlateProvider : IPnPSyncXlateProvider
    {
        public XlateProvider()
        {
        }
    }

    /// <summary>
    /// Records a tag value that clashes in a given table column and row. Status starts at 0 and is
    /// the only field that can change afterwards.
    /// </summary>
    public class TagConflictData
    {
        private String m_tabname;
        private String m_colname;
        private String m_tagval;
        private int m_rowid;
        private int m_status;

        public TagConflictData(String tablename,String columnname,String tagvalue,int rowid)
        {
            m_tabname = tablename;
            m_colname = columnname;
            m_tagval = tagvalue;
            m_rowid = rowid;
            m_status = 0;
        }
        public String TableName {
            get {        
                return m_tabname; 
            }
        }
        public String ColumnName {
            get { 
                return m_colname; 
            }
        }
        public String TagValue { 
            get { 
                return m_tagval; 
            }
        }
        public int RowId {
            get { 
                return m_rowid; 
            }
        }
        public int Status {
            get { 
                return m_status; 
            }
            set { 
                m_status = value; 
            }
        }
        public override String ToString()
        {
            // Table "Pipe", column "Tag", value "P-1" and row 5 give "Pipe.Tag.P-1 (5)"; any null
            // part prints as empty.
            String str = string.Format("{0}.{1}.{2} ({3})",
                new Object[]{
                    m_tabname ?? String.Empty,
                    m_colname ?? String.Empty,
                    m_tagval ?? String.Empty,
                    m_rowid
                });
            // Keeps this object reachable until the string has been built.
            GC.KeepAlive(this);
            return str;
        }
    }

    /// <summary>
    /// The project row a source row merges into, plus per-property values that override the merged
    /// ones. Property names are case-insensitive.
    /// </summary>
    public class MergeTarget
    {
        #region Public 
        public MergeTarget(int rowid)
        {
            m_rowid = rowid;
            m_valoveride = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adding the same name again, in any letter case, replaces the earlier value.
        /// </summary>
        public void AddValueOverride(string name, Object val)
        {
            m_valoveride[name] = val;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns a new collection on each call, so changing it does not affect the overrides.
        /// </summary>
        public StringCollection OverridenProperties
        {
            get
            {
                var list = new StringCollection();
                foreach (var key in m_valoveride.Keys)
                {
                    list.Add(key);
                }
                GC.KeepAlive(this);
                return list;
            }
        }

        /// <summary>
        /// On a miss, TryGetValue sets val to null and this returns false.
        /// </summary>
        public Boolean TryGetOverrideValue(string name, ref Object val)
        {
            Boolean ret = m_valoveride.TryGetValue(name, out val);
            GC.KeepAlive(this);
            return ret;
        }

        #endregion

        #region Public Hidden 


        public int RowId
        {
            get { 
                return m_rowid; 
            }
        }

        #endregion

        #region Privates
#pragma warning disable
        private int m_rowid;
        private Dictionary<String, Object> m_valoveride;
#pragma warning restore
        #endregion

    }

    /// <summary>
    /// Base for merge events. It maps source row ids to MergeTarget entries and lets handlers
    /// cancel the merge. Only derived types can create it, because the constructor is protected.
    /// </summary>
    public class MergeEventArgs
    {

        #region Public
        /// <summary>
        /// A second entry for the same source row id replaces the first.
        /// </summary>
        public void AddMapEntry(int srcrid, MergeTarget target)
        {
            m_map[srcrid] = target;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// On a miss, target is set to null and false is returned.
        /// </summary>
        public Boolean TryGetMapEntry(int srcrid, ref MergeTarget target)
        {
            Boolean ret = m_map.TryGetValue(srcrid, out target);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Return the row ids mapped in the merge table. Note, only used when 
        /// overriding the merge. If none are mapped this array will be empty
        /// </summary>
        public PnPRowIdArray MappedRowIds
        {
            // Builds a new list on each call, in the dictionary's enumeration order; it is empty
            // when nothing is mapped.
            get
            {
                PnPRowIdArray ids = new PnPRowIdArray();
                foreach (Int32 k in m_map.Keys)
                {
                    ids.AddLast(k);
                }
                GC.KeepAlive(this);
                return ids;
            }
        }

        public Int32 MappedEntryCount{
            get { 
                var cnt = m_map.Count;
                GC.KeepAlive(this);
                return cnt;
            }
        }

        public Boolean Cancel {
            get {
                return m_cancel; 
            } 
            set {
                m_cancel = value; 
            }
        }
        #endregion

        #region Protected

        protected Dictionary<int, MergeTarget> m_map;
        protected Boolean m_cancel;
        #endregion

        #region Privates
        protected MergeEventArgs() : base()
        {
            m_map = new Dictionary<int, MergeTarget>();
            m_cancel = false;
        }
        #endregion
    }

    /// <summary>
    /// Carries the drawing database being merged and its drawing id; it can only be created inside
    /// this assembly.
    /// </summary>
    public class DrawingBlobMergeEventArgs : MergeEventArgs
    {
        #region Public Methods
        public PnPDatabase BlobDatabase {
            get { 
                return m_db; 
            }
        }
        public Int32 DwgId{
            get { 
                return m_dwgId; 
            }
        }
        #endregion

        #region Privates
        private PnPDatabase m_db;
        private Int32 m_dwgId;

        internal DrawingBlobMergeEventArgs(PnPDatabase db, int dwgId) : base()
        {
            m_db = db;
            m_dwgId = dwgId;
        }
        #endregion
    }

    /// <summary>
    /// Passed to StartConflictMerging handlers so they can inspect the conflicts, map rows or
    /// cancel.
    /// </summary>
    public class MergeConflictsEventArgs : MergeEventArgs
    {
        #region Public Interface


        public PnPDatabase SourceDatabase {
            get { 
                return m_srcdb; 
            }
        }
        public PnPDatabase TargetDatabase {
            get { 
                return m_tgtdb; 
            }
        }
        public PnPSyncConflicts Conflicts
        {
            get 
            { 
                return m_conflicts; 
            }
        }
        #endregion
        #region Privates
        private PnPDatabase m_srcdb;
        private PnPDatabase m_tgtdb;
        private PnPSyncConflicts m_conflicts;

        internal MergeConflictsEventArgs(PnPDatabase srcdb, PnPDatabase tgtdb, PnPSyncConflicts conflicts) : base()
        {
            m_srcdb = srcdb;
            m_tgtdb = tgtdb;
            m_conflicts = conflicts;
        }
        #endregion
    }

    public partial class DrawingBlobMergeConflictResolver : PnPSyncFilteredConflictResolver
    {
        #region PUBLIC INTERFACE

        /// <summary>
        /// By default it syncs in both directions with RecentWins resolution, and the merge type
        /// starts as OfflineEdits.
        /// </summary>
        public DrawingBlobMergeConflictResolver() : base(
            PnPSyncDirection.Bidirectional,
            PnPSyncConflictResolution.RecentWins)
        {
            m_overrides = null;
            m_bCanceled = false;
            m_rowidmap = new Dictionary<int, int>();
            m_mergeType = DrawingBlobMergeType.OfflineEdits;
        }

        /// <summary>
        /// The class used to fire merge override events
        /// </summary>
        public MergeEventArgs BlobMergeOverrides {
            get{ 
                return m_overrides; 
            }
            set { 
                m_overrides = value; 
            }
        }

        /// <summary>
        /// Look at the conflicts and determine if this needs to be handled without bothering the user.
        /// </summary>
        public override bool StartResolving(PnPSyncConflicts conflict)
        {
            // If the base resolver declines, no event is raised and false is returned.
            if (base.StartResolving(conflict) == false)
            {
                return false;
            }

            // Source and target come from this resolver's settable properties, so they need to be
            // assigned before resolving starts.
            MergeConflictsEventArgs args = new MergeConflictsEventArgs(SourceDatabase,TargetDatabase,conflict);
            OnStartConflictMerging(args);

            // The handler's Cancel choice is stored, so Canceled reports it after this call
            // returns.
            m_bCanceled = args.Cancel;

            if (Canceled)
            {
                return false;
            }

            // The args become the overrides only if a handler mapped at least one row. Otherwise
            // any earlier overrides are kept until Start or End clears them.
            if (args.MappedEntryCount > 0)
            {
                BlobMergeOverrides = args;
            }            
            return true;
        }

        public override void DoneResolving(PnPSyncConflicts conflict, bool bCanceled)
        {
            base.DoneResolving(conflict, bCanceled);
        }

        public override void Resolve(PnPSyncConflict conflict)
        {
            // Only table-level conflicts, other than ClientItemNoServerItem, go through
            // HandledMappedRow. Any conflict still unresolved afterwards falls back to the base
            // RecentWins policy.
            if (conflict.ConflictObjectType == PnPSyncObjectType.Table && (conflict.ConflictType != PnPSyncConflictType.ClientItemNoServerItem))
            {
                HandledMappedRow(conflict);
            }
            if (!conflict.Resolved)
            {
                base.Resolve(conflict);
            }
        }

        public override void OnError(PnPSyncConflict conflict, Exception ex)
        {
            base.OnError(conflict, ex);
        }

        /// <summary>
        /// Overwrites any earlier mapping for the same drawing row.
        /// </summary>
        public void AddRowMapping(int blobid, int prjid)
        {
            (m_rowidmap)[blobid] = prjid;
            GC.KeepAlive(this);
        }

        public void RemoveMappingForRow(int blobid)
        {
            this.m_rowidmap.Remove(blobid);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Event overrides take precedence over the local map. If row 7 maps to 20 locally and to
        /// 30 in the overrides, 30 is returned. If the overrides miss, the local map is tried; a
        /// miss there sets prjid to 0 and returns false.
        /// </summary>
        public Boolean TryGetRowMapping(int blobid, ref int prjid)
        {
            Boolean ret;
            MergeEventArgs m_overrides_ = m_overrides;
            if (m_overrides_ != null)
            {
                MergeTarget target = null;
                ret = m_overrides_.TryGetMapEntry(blobid, ref target);
                if (ret)
                {
                    prjid = target.RowId;
                }
                else
                {
                    ret = this.m_rowidmap.TryGetValue(blobid, out prjid);
                }
            }
            else
            {
                ret = this.m_rowidmap.TryGetValue(blobid, out prjid);
            }

            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// True if the row is mapped in either the overrides or the local map.
        /// </summary>
        public Boolean IsRowMapped(int blobid)
        {
            int prjid = 0;
            return TryGetRowMapping(blobid, ref prjid);
        }

        /// <summary>
        /// Set only by StartResolving; Start and End do not reset it.
        /// </summary>
        public Boolean Canceled
        {
            get {  
                return m_bCanceled; 
            }
        }

        public DrawingBlobMergeType MergeType
        {
            get { 
                return m_mergeType; 
            }
            set { 
                m_mergeType = value; 
            }
        }

        #endregion
        #region INTERNAL INTERFACE

        /// <summary>
        /// Start and End clear the overrides and the local row map. The databases, cancel flag,
        /// merge type and event handlers are left as they were.
        /// </summary>
        public virtual void Start()
        {
            m_overrides = null;
            this.m_rowidmap.Clear();
            GC.KeepAlive(this);
        }

        public virtual void End()
        {
            m_overrides = null;
            this.m_rowidmap.Clear();
            GC.KeepAlive(this);
        }

        public PnPDatabase TargetDatabase {
            get {
                return m_tgtdb; 
            }
            set {
                m_tgtdb = value; 
            }
        }

        public PnPDatabase SourceDatabase {
            get { 
                return m_srcdb; 
            }
            set { 
                m_srcdb = value; 
            }
        }

        /// <summary>
        /// The explicit accessors combine handlers into the private delegate field that
        /// OnStartConflictMerging invokes.
        /// </summary>
        public event MergingConflictsEventHandler StartConflictMerging
        {
            add
            {
                m_onMergingConflictStartEvent = (MergingConflictsEventHandler)Delegate.Combine(this.m_onMergingConflictStartEvent, value);
                GC.KeepAlive(this);
            }
            remove
            {
                m_onMergingConflictStartEvent = (MergingConflictsEventHandler)Delegate.Remove(this.m_onMergingConflictStartEvent, value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// With no handlers, the args keep their defaults: no cancel and no mappings.
        /// StartResolving then proceeds and leaves the existing overrides unchanged.
        /// </summary>
        protected void OnStartConflictMerging(MergeConflictsEventArgs args)
        {
            if (m_onMergingConflictStartEvent != null)
            {
                this.m_onMergingConflictStartEvent(this, args);
            }
        }
        #endregion
        #region PRIVATE STUFF
#pragma warning disable
        private MergeEventArgs m_overrides;
        private Dictionary<int, int> m_rowidmap;
        private MergingConflictsEventHandler m_onMergingConflictStartEvent;
        private PnPDatabase m_srcdb;
        private PnPDatabase m_tgtdb;
        private Boolean m_bCanceled;
        private DrawingBlobMergeType m_mergeType;
#pragma warning restore
        #endregion
    }

}

/// <summary>
/// Pairs an entry id with a 16-bit class id; both are fixed at construction.
/// </summary>
internal class MapEntry
{
    #region 
    private int m_meId;
    private ushort m_clsid;

    public MapEntry(int meId, ushort clsid)
    {
        m_meId = meId;
        m_clsid = clsid;
    }
    public int MeId {
        get {
            return m_meId; 
        }
    }
    public ushort ClassId { 
        get { 
            return m_clsid; 
        }
    }
    #endregion
}
/// <summary>
/// Adds a database row id, passed as rid, and a subindex to the base entry.
/// </summary>
internal class DbIdMapEntry : MapEntry
{
    private int m_subindex;
    private int m_dbid;

    public DbIdMapEntry(int meId, int rid, int subindex, ushort clsid) : base(meId, clsid)
    {
        m_dbid = rid;
        m_subindex = subindex;
    }
    public int DbId {
        get { 
            return m_dbid; 
        }
    }
    public int Subindex { 
        get { 
            return m_subindex; 
        } 
    }
}

/// <summary>
/// Holds a copy of a PpObjectId, since PpObjectId is a struct, alongside the entry id and class id.
/// </summary>
internal class PpObjectIdMapEntry : MapEntry
{
    private Autodesk.ProcessPower.DataLinks.PpObjectId m_oid;
    public PpObjectIdMapEntry(int meId, Autodesk.ProcessPower.DataLinks.PpObjectId oid, ushort clsid) : base(meId, clsid)
    {
        m_oid = oid;
    }
    public Autodesk.ProcessPower.DataLinks.PpObjectId ObjectId {
        get {
            return m_oid;
        }
    }
}
