namespace Autodesk.ProcessPower.DataObjects;

#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

/// <summary>
/// An abstract class that represents an relationship in the repository, defn. is taken from OGIS SFA.
/// An PnPRelationship instance represents the class of all sets of associations in the real world, such
/// as commands, that share a common definition, such as a structural relationship.  The roles defined 
/// for a structural relationship are its parent and its child. Wherever possible, property names defined
/// by these classes should be used in preference to the implementing technology.
/// </summary>
public abstract class PnPRelationship : IDisposable
{
    PnPRelationshipType m_rtype;
    int m_relid;

    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="role">The role type</param>
    /// <returns>The row id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public abstract int this[PnPRoleType role] { get; }

    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="index">The index of the role </param>
    /// <returns>The id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public abstract int this[int index] { get; }

    /// <summary>
    /// This gets the role membership for this relationship by role name.
    /// </summary>
    /// <param name="name">The role name</param>
    /// <returns>The id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public abstract int this[string name] { get; internal set; }

    /// <summary>
    /// This gets/sets the property values for relationship.
    /// </summary>
    public abstract PnPRelationshipPropertyValues PropertyValues { get; }

    /// <summary>
    /// This deletes a relationship from the database.
    /// </summary>
    public abstract void Delete();

    /// <summary>
    /// This gets or sets the unique relationship guid.
    /// </summary>
    public abstract Guid RelationshipGuid {
        get;
        internal set;
    }

    /// <summary>
    /// This gets or sets the relationship timestamp.
    /// </summary>
    public abstract long Timestamp
    {
        get;
        internal set;
    }

    /// <summary>
    /// Prepares the relationship object for editing.
    /// </summary>
    public abstract void BeginEdit();

    /// <summary>
    /// Ends editing of the relationship object properties.
    /// </summary>
    public abstract void EndEdit();

    /// <summary>
    /// Cancels editing of the relationship properties.
    /// </summary>
    public abstract void CancelEdit();

    /// <summary>
    /// This sets the value of the relationship guid column.
    /// This method is obsolete since this function is not supported.
    /// </summary>
    /// <param name="val">The guid of the relationship</param>
    [Browsable(false)]
    public abstract void SetRelationshipGuid(Guid val);

    /// <summary>
    /// This sets the timestamp on the relationship. Since timestamp is returned
    /// from server setting for this instance is obsolete. 
    /// </summary>
    /// <param name="ts">The timestamp</param>
    [Browsable(false)]
    public abstract void SetTimestamp(long ts);

    /// <summary>
    /// This gets the Data relationship state of the row.
    /// This row state is synced from the server on each invocation.
    /// </summary>
    public abstract DataRowState RelationshipState { get; }

    /// <summary>
    /// Gets the value of the named column. This private function does not check for the validity of the value
    /// that is pased for Convert to Integer when the value is DBNull this might result in the application to
    /// crash. This is needed since only relmember column might contain DBNull. 
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <returns>Value of the property.</returns>
    internal abstract object GetPropertyValue(string name);

    /// <summary>
    /// Sets the value of the named column.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="val">The value of the property.</param>
    internal abstract void SetPropertyValue(string name, object val);

    /// <summary>
    /// Tests if the named column has been set to null.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <returns>True if the value of the property is null; otherwise false.</returns>
    internal abstract bool IsPropertyValueNull(string name);

    internal PnPRelationship(PnPRelationshipType rtype, int relid)
    {
        m_rtype = rtype;
        m_relid = relid;
    }

    /// <summary>
    /// -1 is the row id until one is assigned through RelationshipId. It is the same value the role
    /// indexers return for an unassigned member.
    /// </summary>
    internal PnPRelationship(PnPRelationshipType rtype)
    {
        m_rtype = rtype;
        m_relid = -1;
    }

    #region IDisposable Members
    /// <summary>
    /// Releases all of the resources used by this class.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        // Derived classes release resources in Dispose(bool). Finalization is suppressed once that
        // has run.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases all of the resources used by this class.
    /// </summary>
    /// <param name="disposing">Dispose of resources.</param>
    protected virtual void Dispose(bool disposing)
    {
    }
    #endregion
    #region Properties

    /// <summary>
    /// This retrieves the PnPRelationship type that this
    /// relationship belongs to.
    /// </summary>
    public virtual PnPRelationshipType RelationshipType
    {
        get
        {
            return m_rtype;
        }
    }
    /// <summary>
    /// This gets/sets row id for this PnPRelationship.
    /// </summary>
    public virtual int RelationshipId
    {
        get
        {
            return m_relid;
        }

        internal set
        {
            m_relid = value;
        }
    }
    #endregion
}
/// <summary>
/// This is a class that represents an in memory PnPRelationship instance.
/// </summary>
public class PnPMemoryRelationship : PnPRelationship
{
    DataRow m_row;
    PnPRelationshipPropertyValues m_propvals;

    /// <summary>
    /// This is the internal constructor that should be called when the PnPDataRow
    /// is obtained via a query to the database.
    /// </summary>
    /// <param name="rtype">The PnPRelationship type that the relationship instance belongs</param>
    /// <param name="row">The row that was returned</param>
    /// <param name="relid">The row id of the relationship instance</param>
    internal PnPMemoryRelationship(PnPRelationshipType rtype, DataRow row, int relid)
        : base(rtype, relid)
    {
        m_row = row;
        m_propvals = new PnPRelationshipPropertyValues(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // After disposal PropertyValues returns null. The row is kept, so other members still
            // work.
            m_propvals = null;
        }

        base.Dispose(disposing);
    }
    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="role">The role type</param>
    /// <returns>The row id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public override int this[PnPRoleType role]
    {
        get
        {
            // An unassigned role column holds DBNull and is returned as -1.
            object o = GetDataRowCheck()[role.Name];
            if (Convert.IsDBNull(o))
                return -1;
            return Convert.ToInt32(o);
        }
    }

    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="idx">The index of the role</param>
    /// <returns>The id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public override int this[int idx]
    {
        get
        {
            // An index equal to or beyond the role count throws RelationshipDegreeViolation. For
            // example, a relationship with two roles accepts 0 and 1.
            if (idx >= RelationshipType.RoleTypes.Count)
                throw PnPException.Create(PnPCompletionStatus.RelationshipDegreeViolation);

            return this[RelationshipType.RoleTypes[idx]];
        }
    }
    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="name">The name of the role</param>
    /// <returns>The id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public override int this[string name]
    {
        get
        {
            // The name is checked against the type's roles before the column is read, so an
            // unknown role gives RoleDoesNotExist rather than a DataRow column error.
            if (!RelationshipType.RoleTypes.Contains(name))
                throw PnPException.Create(PnPCompletionStatus.RoleDoesNotExist);

            return this[RelationshipType.RoleTypes[name]];
        }

        internal set
        {
            // This writes the column directly. It skips the role-name check and the
            // SetRelatedRowsAsModified call that SetPropertyValue makes.
            GetDataRowCheck()[name] = value;
        }
    }

    /// <summary>
    /// This deletes a relationship from the database.
    /// </summary>
    public override void Delete()
    {
        // Without a relationship type there is nothing to remove from, and the call does nothing.
        if (RelationshipType != null)
            RelationshipType.RemoveRelationship(this);
    }

    /// <summary>
    /// This gets or sets the unique relationship guid.
    /// </summary>
    public override Guid RelationshipGuid
    {
        get
        {
            return PnPHelpers.GetGuid(GetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID));
        }

        internal set
        {
            SetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, value);
        }
    }

    /// <summary>
    /// This gets or sets the relationship timestamp.
    /// </summary>
    public override long Timestamp
    {
        get
        {
            // Unlike the direct relationship, conversion failures here are not wrapped. A DBNull
            // timestamp surfaces as the conversion exception itself.
            return Convert.ToInt64(GetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP));
        }

        internal set
        {
            SetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, value);
        }
    }

    /// <summary>
    /// This sets the value of the relationship guid column.
    /// This method is obsolete since this function is not supported.
    /// </summary>
    /// <param name="val">The guid of the relationship</param>
    [Browsable(false)]
    public override void SetRelationshipGuid(Guid val)
    {
        RelationshipGuid = val;
    }

    /// <summary>
    /// This sets the timestamp on the relationship. Since timestamp is the column
    /// of the relationship instance this sets the timestamp.
    /// </summary>
    /// <param name="ts">The timestamp</param>
    [Browsable(false)]
    public override void SetTimestamp(long ts)
    {
        Timestamp = ts;
    }

    /// <summary>
    /// This gets/sets the property values for relationship.
    /// </summary>
    public override PnPRelationshipPropertyValues PropertyValues
    {
        get { return m_propvals; }
    }

    /// <summary>
    /// Prepares the relationship object for editing.
    /// </summary>
    public override void BeginEdit()
    {
        GetDataRowCheck().BeginEdit();
    }

    /// <summary>
    /// Ends editing of the relationship object properties.
    /// </summary>
    public override void EndEdit()
    {
        GetDataRowCheck().EndEdit();
    }

    /// <summary>
    /// Cancels editing of the  relationship properties.
    /// </summary>
    public override void CancelEdit()
    {
        GetDataRowCheck().CancelEdit();
    }

    /// <summary>
    /// This sends the attribute row of the type that this relationship
    /// represents.
    /// </summary>
    /// <returns>An instance that represents the attribute row.</returns>
    internal DataRow GetDataRow()
    {
        return GetDataRowCheck();
    }

    /// <summary>
    /// This gets the Data relationship state of the row.
    /// This row state is synced from the server on each invocation.
    /// </summary>
    public override DataRowState RelationshipState
    {
        get
        {
            // A cleared row, as after RemoveFromCache, reports Detached without triggering a
            // refetch.
            if (m_row != null)
                return m_row.RowState;

            return DataRowState.Detached;
        }
    }

    internal void AcceptChanges()
    {
        if (m_row != null)
            m_row.AcceptChanges();
    }

    /// <summary>
    /// Drops the row from its table and clears m_row, so the next access through GetDataRowCheck
    /// refetches it. A row that is already detached is not in a table, so it is only released.
    /// </summary>
    internal void RemoveFromCache()
    {
        if (m_row != null && m_row.RowState != DataRowState.Detached)
        {
            // Delete followed by AcceptChanges removes the row from the table at once, instead of
            // leaving it marked Deleted for a later commit.
            m_row.Delete();
            m_row.AcceptChanges();
        }

        m_row = null;
    }
    /// <summary>
    /// Gets the value of the named column.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <returns>Value of the property.</returns>
    internal override object GetPropertyValue(string name)
    {
        return GetDataRowCheck()[name];
    }

    /// <summary>
    /// Sets the value of the named column.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="val">The value of the property.</param>
    internal override void SetPropertyValue(string name, object val)
    {
        GetDataRowCheck()[name] = val;
        // The row is updated first, and then the relationship type is told that related rows are
        // modified.
        RelationshipType.SetRelatedRowsAsModified(this);
    }

    /// <summary>
    /// Tests if the named column has been set to null.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <returns>True if the value of the property is null; otherwise false.</returns>
    internal override bool IsPropertyValueNull(string name)
    {
        return GetDataRowCheck().IsNull(name);
    }

    /// <summary>
    /// Returns the backing row, refetching it when m_row has been cleared by RemoveFromCache. The
    /// refetch goes through the persistent cache and CacheDirectRelationship, so this instance
    /// adopts the row of whichever memory relationship the type now caches. Every read, write and
    /// edit call on a memory relationship passes through here.
    /// </summary>
    internal DataRow GetDataRowCheck()
    {
        // since the caller is asking for the datarow, its assumed that the caller has the datarow
        // and derefenced this instance from the cache. This needs to be refetched.
        // When the caller is asking for the row that means the caller is fetching or updating in the row.
        // Hence there is no room for perf improvement. 
        if (m_row == null)
        {
            // A disposed relationship type throws ObjectExposed before its Database is touched for
            // a refetch.
            if (RelationshipType.IsDisposed())
                throw PnPException.Create(PnPCompletionStatus.ObjectExposed);

            PnPDirectRelationship rel = RelationshipType.Database.PersistentCache.GetRelationship(RelationshipType, RelationshipId, true);
            if (rel != null)
            {
                // The returned memory relationship may be a different instance from this one. Only
                // its DataRow is kept, so both objects then read and write the same row.
                PnPMemoryRelationship temprel = RelationshipType.CacheDirectRelationship(rel, true);
                m_row = temprel.GetDataRow();
            }
        }

        // This is reached both when the persistent cache has no such relationship and when caching
        // yields null. Either way the caller gets RowHasBeenDeleted rather than a null row.
        if (m_row == null)
            throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);

        return m_row;
    }
}
/// <summary>
/// This is a class that represents a Direct PnPRelationship instance.
/// When a database query is executed, the api is supposed to be
/// memory conservative. All its return value should be exposed through
/// a DirectRelationship. This class represents the Direct PnPRelationship query
/// information. This does not sync the values with its base repository.
/// The data scheme of the PnPRelationship is entirely dependent on the PnPRelationship type.
/// </summary>
public class PnPDirectRelationship : PnPRelationship
{
    Dictionary<string, int> m_ordinals;
    Object[] m_values;
    PnPRelationshipPropertyValues m_propvals;
    PnPMemoryRelationship m_rel;
    bool m_delayedBeginEdit;

    internal PnPDirectRelationship(PnPRelationshipType rtype, int relid,
        Object[] values, Dictionary<string, int> ordinals) :
        base(rtype, relid)
    {
        m_values = values;
        m_ordinals = ordinals;
        m_propvals = new PnPRelationshipPropertyValues(this);
        m_rel = null;
        m_delayedBeginEdit = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // After disposal PropertyValues and Values return null. Reads that fall back to the
            // snapshot then fail.
            m_propvals = null;
            m_values = null;
        }

        base.Dispose(disposing);
    }
    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="role">The role type</param>
    /// <returns>The row id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public override int this[PnPRoleType role]
    {
        get
        {
            return this[role.Name];
        }
    }

    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="idx">The index</param>
    /// <returns>The id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public override int this[int idx]
    {
        get
        {
            if (idx >= RelationshipType.RoleTypes.Count)
                throw PnPException.Create(PnPCompletionStatus.RelationshipDegreeViolation);

            return this[RelationshipType.RoleTypes[idx]];
        }
    }
    /// <summary>
    /// This gets the role membership for this relationship by role. 
    /// This retrieves the membership from the database by each invocation.
    /// </summary>
    /// <param name="name">The role name</param>
    /// <returns>The id of the member for the relationship. It 
    /// returns _INVALIDROWID if the role membership is not assigned.</returns>
    public override int this[string name]
    {
        get
        {
            int idx = 0;
            // Role reads come only from the m_values snapshot, even when a memory relationship is
            // cached in m_rel. A DBNull member gives -1, and a name with no ordinal throws
            // IndexOutOfRange.
            if (m_ordinals.TryGetValue(name, out idx))
            {
                Object o = m_values[idx];
                if (Convert.IsDBNull(o))
                    return -1;
                else
                    return Convert.ToInt32(o);
            }
            else
            {
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            }
        }

        internal set
        {
            // Role membership cannot be assigned through a direct relationship.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// This deletes a relationship from the database.
    /// </summary>
    public override void Delete()
    {
        // check if the object is within the same version
        if (RelationshipType != null)
        {
            // CheckVersion runs before the relationship is cached or deleted. The same check
            // guards SetPropertyValue.
            if (RelationshipType.Database != null)
                RelationshipType.Database.CheckVersion();
        }

        // Deletion is routed through a cached memory relationship, so the removal goes through
        // RelationshipType.RemoveRelationship the same way as for memory instances.
        if (m_rel == null)
            m_rel = RelationshipType.CacheDirectRelationship(this, true);
        if (m_rel != null)
            m_rel.Delete();
    }

    /// <summary>
    /// This gets/sets the property values for relationship.
    /// </summary>
    public override PnPRelationshipPropertyValues PropertyValues
    {
        get
        {
            return m_propvals;
        }
    }

    /// <summary>
    /// Prepares the relationship object for editing.
    /// </summary>
    public override void BeginEdit()
    {
        // detect if the object has already been updated in memory and
        // upgrade current representation of the direct relationship to a memoryrelationship
        // This is an important perf. optimization. We do not cache all direct relationships
        GetCachedRelationship();
        if (m_rel != null)
            m_rel.BeginEdit();
        else
            m_delayedBeginEdit = true;
    }

    /// <summary>
    /// Ends editing of the properties.
    /// </summary>
    public override void EndEdit()
    {
        // While the flag is still set, no value was written and BeginEdit never reached the row.
        // Ending or cancelling an edit on the row is then skipped, and only the flag is cleared.
        if (!m_delayedBeginEdit && m_rel != null)
            m_rel.EndEdit();

        m_delayedBeginEdit = false;
    }

    /// <summary>
    /// Cancels editing of the predpe properties.
    /// </summary>
    public override void CancelEdit()
    {
        if (!m_delayedBeginEdit && m_rel != null)
            m_rel.CancelEdit();

        m_delayedBeginEdit = false;
    }

    /// <summary>
    /// Gets the value of the named column.
    /// </summary>
    /// <param name="name">The name of the Pnp property.</param>
    /// <returns>Value of the property.</returns>
    internal override object GetPropertyValue(string name)
    {
        // A cached memory relationship takes precedence over the query snapshot in m_values, so
        // reads reflect in-memory edits once this object or another has promoted it.
        if (m_rel == null)
            m_rel = (PnPMemoryRelationship)RelationshipType.Relationships.FindCached(RelationshipId);

        if (m_rel != null)
            return m_rel.GetPropertyValue(name);
        else
        {
            int idx = 0;
            if (m_ordinals.TryGetValue(name, out idx))
                return m_values[idx];
            else
            {
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            }
        }
    }

    /// <summary>
    /// Sets the value of the named column.
    /// </summary>
    /// <param name="pname">The name of the Pnp property.</param>
    /// <param name="val">The value of the property.</param>
    internal override void SetPropertyValue(String pname, object val)
    {
        if (RelationshipType != null)
        {
            if (RelationshipType.Database != null)
                RelationshipType.Database.CheckVersion();
        }

        // Any write promotes this direct relationship into a cached memory relationship. m_values
        // is never written, so it stays the original query snapshot.
        if (m_rel == null)
            m_rel = RelationshipType.CacheDirectRelationship(this, true);
        if (m_rel != null)
        {
            // This completes a BeginEdit deferred by the flag. It runs after promotion and before
            // the first write, so the write falls inside the row's edit.
            if (m_delayedBeginEdit)
            {
                m_rel.BeginEdit();
                m_delayedBeginEdit = false;
            }
            m_rel.SetPropertyValue(pname, val);
        }
    }

    internal override bool IsPropertyValueNull(string name)
    {
        // The value is compared with the DBNull.Value singleton. A C# null is therefore reported
        // as not null.
        return GetPropertyValue(name) == DBNull.Value;
    }

    /// <summary>
    /// Helper function to retrieve cached relationships based on
    /// PnPRelationshipType and id.
    /// </summary>
    internal void GetCachedRelationship()
    {
        // constraints on relationships to avoid the cost of caching all direct relationships
        // when a database relationship is loaded it might tag on the result as a resolved
        // relationship
        if (m_rel == null)
            m_rel = (PnPMemoryRelationship)RelationshipType.Relationships.FindCached(RelationshipId);
    }

    /// <summary>
    /// This gets or sets the unique row guid.
    /// </summary>
    public override Guid RelationshipGuid
    {
        get
        {
            // Any failure reading the guid, including a DBNull value or a missing column, is
            // rethrown as NullSystemColumnValue. The message carries the type name, or an empty
            // string without a type, and the column name.
            try
            {
                return PnPHelpers.GetGuid(GetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID));
            }
            catch (Exception e)
            {
                throw PnPException.Create(PnPCompletionStatus.NullSystemColumnValue, e, 
                    (RelationshipType != null) ? RelationshipType.Name : string.Empty, 
                    PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID);
            }
        }

        internal set
        {
            SetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, value);
        }
    }

    /// <summary>
    /// This gets or sets the relationship timestamp.
    /// </summary>
    public override long Timestamp
    {
        get
        {
            // Convert.ToInt64 throws on DBNull, so a null timestamp ends up as
            // NullSystemColumnValue here rather than a raw cast error.
            try
            {
                return Convert.ToInt64(GetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP));
            }
            catch (Exception e)
            {
                throw PnPException.Create(PnPCompletionStatus.NullSystemColumnValue, e, 
                    (RelationshipType != null) ? RelationshipType.Name : string.Empty, 
                    PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP);
            }
        }

        internal set
        {
            SetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, value);
        }
    }

    /// <summary>
    /// This sets the value of the relationship guid column.
    /// This method is obsolete since this function is not supported.
    /// </summary>
    /// <param name="val">The guid of the relationship</param>
    [Browsable(false)]
    public override void SetRelationshipGuid(Guid val)
    {
        RelationshipGuid = val;
    }

    /// <summary>
    /// This sets the timestamp on the relationship. Since timestamp is returned
    /// from server setting for this instance is obsolete. 
    /// </summary>
    /// <param name="ts">The timestamp</param>
    [Browsable(false)]
    public override void SetTimestamp(long ts)
    {
        Timestamp = ts;
    }

    /// <summary>
    /// This gets the Data relationship state of the row.
    /// This row state is synced from the server on each invocation.
    /// </summary>
    public override DataRowState RelationshipState
    {
        get
        {
            if (m_rel != null)
                return m_rel.RelationshipState;

            // A direct relationship with no cached memory counterpart is reported as Unchanged,
            // because nothing has been written to it.
            return DataRowState.Unchanged;
        }
    }

    /// <summary>
    /// Exposes the snapshot array itself, so changes to its elements are seen by this instance.
    /// </summary>
    internal object[] Values
    {
        get { return m_values; }
    }
}
/// <summary>
/// A class that represents a RelationshipType property values.
/// </summary>
public class PnPRelationshipPropertyValues
{
    PnPRelationship m_rel;

    internal PnPRelationshipPropertyValues(PnPRelationship rel)
    {
        m_rel = rel;
    }

    public PnPRelationship Relationship
    {
        get { return m_rel; }
    }

    public Object this[PnPRelationshipProperty prop]
    {
        get
        {
            return this[prop.Name];
        }
        set
        {
            this[prop.Name] = value;
        }
    }

    public Object this[int idx]
    {
        get
        {
            // Indexes equal to or beyond the property count throw IndexOutOfRange. Otherwise the
            // index is turned into a property name and handled by the name indexer.
            if (idx >= Relationship.RelationshipType.Properties.Count)
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);

            String name = m_rel.RelationshipType.Properties[idx].Name;
            return this[name];
        }
        set
        {
            if (idx >= Relationship.RelationshipType.Properties.Count)
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);

            String name = m_rel.RelationshipType.Properties[idx].Name;
            this[name] = value;
        }
    }

    public Object this[string name]
    {
        // All access is delegated to the owning relationship, so direct relationships get
        // promotion and memory relationships get row refetching.
        get { return m_rel.GetPropertyValue(name); }
        set { m_rel.SetPropertyValue(name, value); }
    }

    public Boolean IsNull(PnPRelationshipProperty prop)
    {
        return IsNull(prop.Name);
    }

    public Boolean IsNull(string pname)
    {
        return m_rel.IsPropertyValueNull(pname);
    }

    public Boolean IsNull(int idx)
    {
        // This uses the same bound as the indexer. A valid index is resolved to its property name
        // before the null test.
        if (idx >= Relationship.RelationshipType.Properties.Count)
            throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);

        String name = m_rel.RelationshipType.Properties[idx].Name;
        return IsNull(name);
    }
}
