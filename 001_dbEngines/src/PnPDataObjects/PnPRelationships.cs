using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// Custom enumerator class for a PnPRelationship enumeration over cached relationships.
/// </summary>
public class PnPCachedRelationshipsEnumerator : IEnumerator<PnPRelationship>
    {
    public PnPRelationshipType m_reltype;
    public IEnumerator m_iter;


    internal PnPCachedRelationshipsEnumerator(PnPRelationshipType rtype, IEnumerator iter)
        {
        m_reltype = rtype;
        m_iter = iter;
        }

    /// <summary>
    /// Returns the current row in this enum.
    /// </summary>
    public PnPRelationship Current
        {
        get { return (PnPRelationship)m_iter.Current; }
        }

    /// <summary>
    /// Moves to the next element in this enumeration.
    /// </summary>
    /// <returns>True if the move succeeded (there is a current row). False if the enumeration has ended.</returns>
    public bool MoveNext()
        { return m_iter.MoveNext(); }

    /// <summary>
    /// Resets the enumerator back to the beginning.
    /// </summary>
    public void Reset()
        { m_iter.Reset(); }

    public void Dispose()
        {
        if (m_iter != null)
            m_iter = null;
        }

    object IEnumerator.Current
        { get { return m_iter.Current; } }
    }

/// <summary>
/// Encapsulation of a PnPRelationship collection - use PnPDatabase.RelationshipType[].Relationships to access
/// relationships.
/// </summary>
public sealed class PnPRelationships : ICollection<PnPRelationship>, IEnumerable<PnPRelationship>, IDisposable
    {
    private PnPRelationshipType m_rtype;
    private Dictionary<int, PnPRelationship> m_relsmap;

    internal PnPRelationships(PnPRelationshipType rtype)
        {
        m_rtype = rtype;
        m_relsmap = new Dictionary<int, PnPRelationship>();
        }

    public void Dispose()
        {
        if (m_relsmap != null)
            {
            m_relsmap.Clear();
            m_relsmap = null;
            }
        GC.SuppressFinalize(this);
        }

    internal void Initialize()
        {
        if (RelationshipType == null)
            return;
        DataTable dt = RelationshipType.AsDataTable();
        foreach (DataRow r in dt.Rows)
            {
            if (r.RowState != DataRowState.Deleted)
                {
                int relid = Convert.ToInt32(r[PnPDatabase.PnPID]);
                AddItem(new PnPMemoryRelationship(RelationshipType, r, relid));
                }
            }
        }

    internal void Initialize(PnPRowIdArray rowids)
        {
        if (RelationshipType == null || rowids == null || rowids.Count == 0)
            return;

        DataTable dt = RelationshipType.AsDataTable();
        foreach (int id in rowids)
            {
            if (!IsLoaded(id))
                {
                DataRow r = dt.Rows.Find(id);
                if (r != null)
                    AddItem(new PnPMemoryRelationship(RelationshipType, r, id));
                }
            }
        }

    /// <summary>
    /// Returns false (this collection is not read-only).
    /// </summary>
    public bool IsReadOnly
        { get { return false; } }

    /// <summary>
    /// Returns the number of relationships in this type.
    /// </summary>
    public int Count
        { get { return m_relsmap.Count; } }

    /// <summary>
    /// Adds a new relationship to this collection of relationships.
    /// </summary>
    /// <param name="item">The relationship to be added</param>
    public void Add(PnPRelationship item)
        { RelationshipType.AddRelationship(item); }

    /// <summary>
    /// Removes all relationships from this collection (does nothing).
    /// </summary>
    public void Clear()
        { return; }

    /// <summary>
    /// Tests to see if the given relationship is in this collection of relationships (always returns false).
    /// </summary>
    /// <param name="item">The relationship to test for containment in this collection</param>
    /// <returns>False.</returns>
    public bool Contains(PnPRelationship item)
        { return false; }

    /// <summary>
    /// Copies the relationships in this collection to the given array.
    /// </summary>
    /// <param name="arr">The destination array.</param>
    /// <param name="startAt">The index at which to start the copy.</param>
    public void CopyTo(PnPRelationship[] arr, int startAt)
        {
        if (arr == null)
            throw new ArgumentNullException();
        if (startAt < 0)
            throw new ArgumentOutOfRangeException();
        if (arr.Rank != 1 || startAt >= arr.Length || (Count + startAt) > arr.Length)
            throw new ArgumentException();

        int i = 0;
        foreach (PnPRelationship rel in this)
            {
            arr[startAt + i] = rel;
            i++;
            }
        }

    /// <summary>
    /// Removes the given relationship from this collection.
    /// </summary>
    /// <param name="item">The relationship to be removed.</param>
    /// <returns>True if the relationship was removed.</returns>
    public bool Remove(PnPRelationship item)
        {
        if (RelationshipType.RemoveRelationship(item))
            return true;
        return false;
        }

    /// <summary>
    /// Returns a relationship object with the requested ID.
    /// </summary>
    /// <param name="relId">The relationship ID of the relationship to be retrieved.</param>
    /// <returns>The relationship, or null if the relationship is not found.</returns>
    public PnPRelationship Find(int relId)
        {
        PnPRelationship rel = null;
        if (relId <= 0)
            return null;
        rel = FindCached(relId);
        if (rel == null)
            {
            if (RelationshipType != null)
                {
                if (RelationshipType.Database.IsRelationshipDeleted(relId))
                    return null;
                if (RelationshipType.Database.UsingPersistentLocalCache)
                    return RelationshipType.Database.PersistentCache.GetRelationship(RelationshipType, relId, true);
                else
                    {
                    PnPRowIdArray ar = new PnPRowIdArray();
                    ar.AddLast(relId);
                    PnPRelationship[] result = RelationshipType.Select(ar);
                    if (result != null && result.Length > 0)
                        rel = result[0];
                    }
                }
            }
        return rel;
        }

    internal PnPRelationship FindCached(int relId)
        {
        PnPRelationship rel = null;
        m_relsmap.TryGetValue(relId, out rel);
        return rel;
        }

    internal bool IsLoaded(int relId)
        {
        return m_relsmap.ContainsKey(relId);
        }

    /// <summary>
    /// Returns an enumerator that iterates the loaded relationships of this type.
    /// </summary>
    /// <returns>An IEnumerator object</returns>
    public IEnumerator<PnPRelationship> GetEnumerator()
        { return new PnPCachedRelationshipsEnumerator(RelationshipType, m_relsmap.Values.GetEnumerator()); }

    /// <summary>
    /// Returns the PnPRelationshipType object associated with this collection of relationships.
    /// </summary>
    public PnPRelationshipType RelationshipType
        { get { return m_rtype; } }

    /// <summary>
    /// Returns an enumerator that iterates the loaded relationships of this type.
    /// </summary>
    /// <returns>An System.Collections.IEnumerator object</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        { return GetEnumerator(); }

    /// <summary>
    /// Internal function - do not use.
    /// </summary>
    /// <param name="rel"></param>
    internal void AddItem(PnPRelationship rel)
        {
        m_relsmap.Add(rel.RelationshipId, rel);
        foreach (PnPRoleType rt in RelationshipType.RoleTypes)
            rt.AddRowIdRelEntry(rel);
        }

    internal void RemoveItem(PnPRelationship rel, int relId)
        {
        foreach (PnPRoleType rt in RelationshipType.RoleTypes)
            rt.RemoveRowIdRelEntry(rel);
        m_relsmap.Remove(relId);
        }
    }
}
