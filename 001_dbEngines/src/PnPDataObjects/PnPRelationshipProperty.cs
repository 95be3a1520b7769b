using System;
using System.Data;
using Autodesk.ProcessPower.DataObjects.DataTypes;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{

/// <summary>
/// A class to encapsulate collections of relationship properties (metadata)
/// </summary>
public class PnPRelationshipProperties : PnPIndexedCollection<PnPRelationshipProperty>, ICollection<PnPRelationshipProperty>, IEnumerable<PnPRelationshipProperty>, IDisposable
    {
    private PnPRelationshipType m_reltype;
    private ArrayList m_props;
    private Dictionary<string, PnPRelationshipProperty> m_propmap;

    internal PnPRelationshipProperties(PnPRelationshipType tab)
        {
        m_reltype = tab;
        m_propmap = new Dictionary<string, PnPRelationshipProperty>(StringComparer.OrdinalIgnoreCase);
        m_props = new ArrayList();
        }

    internal void Initialize()
        {
        m_props.Clear();
        m_propmap.Clear();
        if (RelationshipType != null)
            {
            foreach (DataColumn col in RelationshipType.AsDataTable().Columns)
                {
                DataRow prop = null;
                if (RelationshipType.Database != null)
                    {
                    DataTable ptab = RelationshipType.Database.GetDataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);
                    if (ptab != null)
                        {
                        object[] keys = { RelationshipType.Name, col.ColumnName };
                        prop = ptab.Rows.Find(keys);
                        }
                    if (prop == null) // exclude columns not in our property table
                        continue;
                    }
                if (PnPDatabase.CompareIdentifiers(col.ColumnName, PnPDatabase.PnPID) != 0 && PnPDatabase.CompareIdentifiers(col.ColumnName, PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID) != 0 && PnPDatabase.CompareIdentifiers(col.ColumnName, PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP) != 0)
                    AddItem(new PnPRelationshipProperty(RelationshipType, col, prop));
                }
            }
        }

    /// <summary>
    /// Called by memory management to dispose of any allocated memory objects.
    /// </summary>
    public void Dispose()
        {
        if (m_props != null)
            {
            m_props.Clear();
            m_props = null;
            }
        m_reltype = null;
        if (m_propmap != null)
            {
            m_propmap.Clear();
            m_propmap = null;
            }
        GC.SuppressFinalize(this);
        }

    /// <summary>
    /// Returns the PnPRelationshipType for this collection of properties.
    /// </summary>
    public PnPRelationshipType RelationshipType
        { get { return m_reltype; } }

    /// <summary>
    /// Returns the number of properties in this collection.
    /// </summary>
    public int Count
        {
        get
            {
            if (m_props == null)
                return 0;
            return m_props.Count;
            }
        }

    /// <summary>
    /// Returns false (this collection is not read-only).
    /// </summary>
    public bool IsReadOnly
        { get { return false; } }

    /// <summary>
    /// Adds a new column (property) to this collection.
    /// </summary>
    /// <param name="item">The new column to be added to this collection.</param>
    public void Add(PnPRelationshipProperty item)
        { m_reltype.AddProperty(item); }

    /// <summary>
    /// Removes all properties from this collection (not supported).
    /// </summary>
    public void Clear()
        { throw new NotSupportedException("Not supported by PnPRelationshipProperties collection"); }

    /// <summary>
    /// Checks to see if this collection contains the given property.
    /// </summary>
    /// <param name="prop">The PnPRelationshipProperty object to be checked.</param>
    /// <returns>True if this collection contains the given property, otherwise false.</returns>
    public bool Contains(PnPRelationshipProperty prop)
        { return Contains(prop.Name); }

    /// <summary>
    /// Checks for the given column in this collection of columns.
    /// </summary>
    /// <param name="colname">The name of the column to be checked.</param>
    /// <returns>True if this collection contains the given column, otherwise false.</returns>
    public bool Contains(string colname)
        { return m_propmap.ContainsKey(colname); }

    /// <summary>
    /// Copies the contents of this collection to an array of PnPRelationshipProperty objects.
    /// </summary>
    /// <param name="arr">An array of the appropriate type.</param>
    /// <param name="startAt">The index into the destination array where the copy should start.</param>
    public void CopyTo(PnPRelationshipProperty[] arr, int startAt)
        {
        if (arr == null)
            throw new ArgumentNullException();
        if (startAt < 0)
            throw new ArgumentOutOfRangeException();
        if (arr.Rank != 1 || startAt >= arr.Length || (Count + startAt) > arr.Length)
            throw new ArgumentException();

        for (int i = 0 ; i < Count ; i++)
            arr[startAt + i] = this[i];
        }

    /// <summary>
    /// Removes the given PnPRelationshipProperty from this collection of properties.
    /// </summary>
    /// <param name="item">The PnPRelationshipProperty to be removed from this collection.</param>
    /// <returns>True if the property was removed, otherwise false.</returns>
    public bool Remove(PnPRelationshipProperty item)
        { return Remove(item.Name); }

    /// <summary>
    /// Removes the property from the collection with the given property name.
    /// </summary>
    /// <param name="name">The name of the column to be removed.</param>
    /// <returns>True if the column was removed, otherwise false.</returns>
    public bool Remove(string name)
        {
        RelationshipType.RemoveProperty(name);
        return true;
        }

    public new IEnumerator<PnPRelationshipProperty> GetEnumerator()
        { return new PnPEnumerator<PnPRelationshipProperty, PnPRelationshipProperties>(this); }

    /// <summary>
    /// Returns an enumerator that can be used to iterate the collection of properties.
    /// </summary>
    /// <returns>An System.Collections.IEnumerator object.</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        { return GetEnumerator(); }

    /// <summary>
    /// Provides numeric indexing of this collection of properties.
    /// </summary>
    public PnPRelationshipProperty this[Int32 idx]
        {
        get
            {
            if (idx < 0 || idx >= m_props.Count)
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            return (PnPRelationshipProperty)m_props[idx];
            }
        }

    /// <summary>
    /// Returns the PnPRelationshipProperty for the given name. Throws an exception of type PnPException
    /// if no such metadata for properties exists.
    /// </summary>
    /// <param name="propname">The name of the property.</param>
    /// <returns>The requested column.</returns>
    public PnPRelationshipProperty this[string propname]
        {
        get {
            PnPRelationshipProperty prop = null;
            if (m_propmap.TryGetValue(propname, out prop))
                return prop;
            throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, RelationshipType.Name, propname);
            }
        }

    internal void AddItem(PnPRelationshipProperty prop)
        {
        m_props.Add(prop);
        m_propmap.Add(prop.Name, prop);
        }

    internal void RemoveItem(PnPRelationshipProperty prop)
        {
        m_props.Remove(prop);
        m_propmap.Remove(prop.Name);
        }
    }

///<summary>
///Encapsulates a relationship property or metadata for a relationship. Similar to PnPColumn for tables.
///</summary>
public class PnPRelationshipProperty : ICloneable
    {
    private DataColumn m_column;
    private PnPRelationshipType m_reltype;
    private DataRow m_row;

    internal PnPRelationshipProperty(PnPRelationshipType reltype, DataColumn col, DataRow row)
        {
        m_row = row;
        m_reltype = reltype;
        m_column = col;
        }

    internal PnPRelationshipProperty(PnPRelationshipType reltype, DataColumn col)
        {
        m_row = null;
        m_reltype = reltype;
        m_column = col;
        }

    internal PnPRelationshipProperty(PnPRelationshipProperty prop)
        {
        m_row = null;
        Initialize(prop.Name, prop.PropertyType, prop.Length);
        m_reltype = prop.RelationshipType;
        }

    /// <summary>
    /// Constructor for a new PnPRelationshipProperty object. Except for a few restrictions,
    /// this follows the same rules as PnPColumn.
    /// </summary>
    /// <param name="name">The name of the property. Cannot be null.</param>
    /// <param name="type">The data type of the column. Allowed types are value, string, and RowVersion</param>
    /// <param name="length">The length of the data. Ignored for any data type except string</param>
    public PnPRelationshipProperty(string name, Type type, int length)
        { Initialize(name, type, length); }

    private void Initialize(string name, Type type, int length)
        {
        if (name == null || type == null)
            throw new NullReferenceException();
        if (name.Length > PnPDatabase.MaxColumnNameLength)
            throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);
        if (!type.IsValueType && type != typeof(string) && type != typeof(RowVersion))
            throw PnPException.Create(PnPCompletionStatus.UnsupportedDataType);
        if (type != typeof(string))
            length = -1;

        m_column = PnPHelpers.CreateColumn(name, null, type, length, false);
        m_reltype = null;
        m_row = null;
        }

    /// <summary>
    /// Returns or sets the name of this property.
    /// Names are limited to PnPDatabase.MaxColumnNameLength characters.
    /// </summary>
    public string Name
        {
        get { return m_column.ColumnName; }
        internal set
            {
            if (value == null)
                throw new NullReferenceException();
            if (value.Length > PnPDatabase.MaxColumnNameLength)
                throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);
            m_column.ColumnName = value;
            }
        }

    /// <summary>
    /// The type of the property: System.String is used for string types, System.GUid is
    /// used for GUID columns, and all other types are defined/created by .NET base types.
    /// </summary>
    public Type PropertyType
        { get { return m_column.DataType; } }

    /// <summary>
    /// The maximum length for the property. Fixed for all but string-type columns; user-defined
    /// for string types.
    /// </summary>
    public int Length
        { get { return m_column.MaxLength; } }

    /// <summary>
    /// Returns the PnPRelationshipType map or definition to which this property belongs.
    /// </summary>
    public PnPRelationshipType RelationshipType
        { get { return m_reltype; } }

    /// <summary>
    /// Returns a copy of this property object.
    /// </summary>
    public virtual object Clone()
        { return new PnPRelationshipProperty(this); }

    internal DataColumn AsDataColumn()
        { return m_column; }

    internal void Adopt(PnPRelationshipType reltype, DataColumn col, DataRow row)
        {
        m_reltype = reltype;
        m_column = col;
        m_row = row;
        }

    }
}
