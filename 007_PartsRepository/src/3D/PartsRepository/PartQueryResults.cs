using System;
using System.Collections; 
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository
{
    #region public class PartQueryResults
    /// <summary>
    /// The results of a parts query.
    /// </summary>
    /// <remarks>
    /// This class is abstract.  Instances implement the query pattern.
    /// </remarks>
    public abstract class PartQueryResults : IDisposable
    {
        private PartsRepository m_repository;

        /// <summary>
        /// Return the next part in the query, or null if the query is exhausted
        /// </summary>
        public abstract Part NextPart();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="repository">The repository that the parts in the query belongs to</param>
        protected PartQueryResults(PartsRepository repository)
        {
            m_repository = repository;
        }
        #region IDisposable implementation
        /// <summary>
        /// Releases resources associated with this query
        /// </summary>
        public virtual void Dispose()
        {
            m_repository = null;
        }
        #endregion
        #region Properties

        /// <summary>
        /// Return the repository for this query result
        /// </summary>
        public PartsRepository Repository
        {
            get 
            {
                if (m_repository == null)
                    throw new ObjectDisposedException(typeof(PartsRepository).ToString ());
                return m_repository;
            }
            
        }
        #endregion Properties
    }
    #endregion public class PartQueryResults

    #region public class PartQueryResultsSingle
    /// <summary>
    /// An implementation of PartQueryResults for a single part type
    /// </summary>
    /// <remarks>
    /// This is the implementation for part types which validate and for single part types in
    /// multi-type queries.
    /// </remarks>
    public class PartQueryResultsSingle : PartQueryResults
    {
        ArrayList m_rows;
        int m_pos;
        PnPQryNode m_cond;

        /// <summary>
        /// Default constructore
        /// </summary>
        internal PartQueryResultsSingle()
            : base(null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rows">The rows matching the query</param>
        /// <param name="portids">Restricted query condition based on ports</param>
        /// <param name="cond">The query condition</param>
        /// <param name="repository">The PartsRepository object managing the query</param>
        internal PartQueryResultsSingle(PnPRow[] rows, Dictionary<int,int> portids, PnPQryNode cond,
            PartsRepository repository)
            : base(repository)
        {
            m_rows = new ArrayList(); 
            // Set up the parsed condition
            m_cond = cond;

            // If the query results are restricted to a specific set of ports, filter out
            // all rows not corresponding to those ports.
            PnPRelationshipType rel = repository.Database.RelationshipTypes["PartPort"];

            foreach (PnPRow row in rows)
            {
                bool bInclude = (portids == null);
                if (portids != null)
                {
                    foreach (int id in rel.FindRelatedRows(new KeyValuePair<string, int>("Part", row.RowId), "Port"))
                    {
                        if (portids.ContainsKey(id))
                        {
                            bInclude = true;
                            break;
                        }
                    }
                }
                if (bInclude)
                    m_rows.Add(row);
            }
            m_pos = -1;
        }
        #region IDisposable
        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion
        #region QueryResults implementation
        public override Part NextPart()
        {
            PnPDatabase db = this.Repository.Database;
            while (true)
            {
                // Advance our position in the set of row results
                if (m_pos == -1)
                    m_pos = 0;
                else
                    m_pos++;

                if (m_pos >= m_rows.Count)
                    return null;

                PnPRow row = m_rows[m_pos] as PnPRow;

                if (row == null)
                    continue;

                Part myPart = this.Repository.CreatePart(row);

                if (myPart == null)
                    continue;

                // Evaluate the expression
                if (m_cond == null || m_cond.executeBExpr(myPart))
                    return myPart;
            }
        }
        #endregion
    }
    #endregion public class PartQueryResultsSingle

    #region public PartQueryResultsMultiple
    /// <summary>
    /// An implementation of PartQueryResults for multiple part types
    /// </summary>
    /// <remarks>  This is the implementation for queries involving multiple part types. </remarks>
    public class PartQueryResultsMultiple : PartQueryResults
    {
        PartQueryResults[] m_results;
        int m_curresult;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rep">The PartsRepository object managing the query</param>
        /// <param name="results">The results of the component queries</param>
        public PartQueryResultsMultiple(PartsRepository rep, PartQueryResults[] results) : base(rep)
        {
            m_results = results;
            m_curresult = 0;
        }
        /// <summary>
        /// Releases any resources on the underlying query results
        /// </summary>
        public override void Dispose()
        {
            foreach (PartQueryResults result in m_results)
            {
                if (result != null)
                    result.Dispose();
            }
            m_results = null;
        }
        public override Part NextPart()
        {
            Part part = null;
            while (m_curresult < m_results.Length)
            {
                part = m_results[m_curresult].NextPart();
                if (part == null)
                    m_curresult++;
                else
                    break;
            }
            return part;
        }
    }
    #endregion public PartQueryResultsMultiple

    #region PartQueryResultsView
    #region public PartQueryResultsView
    /// <summary>
    /// 'Data-teasted' implementation of IList
    /// </summary>
    /// <remarks>
    /// This is part of a systematic approach to allow non-'data-aware' applications to use the parts repository.  In
    /// order to use this component, develoeprs should add a reference to System.Data in their application.  See the examples in the
    /// PartsRepository Help File to see the syntactic ways in which this component may be used.  Since it is dependent on the
    /// System.Data namespace, it is implemented in C#.
    /// </remarks>
    public class PartQueryResultsView :
        IDisposable, IList, IBindingListView, ITypedList, IListSource, IComparer, ISupportInitialize
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        internal PartQueryResultsView() {  }
        #region Constructor and basic methods
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="res">PartQueryResults object as a data source</param>
        public PartQueryResultsView(PartQueryResults res) { }
        /// <summary>
        /// Clean up parts query results and query results view.
        /// </summary>
        /// <remarks>
        /// Usage: 
        ///     res.Dispose();
        /// </remarks>
        public virtual void Dispose() {  }
        /// <summary>
        /// IList compatible usage pattern.  Not currently supported.
        /// </summary>
        /// <returns>Always returns 'null'.</returns>
        public virtual IList GetList () {  return null;  }
        #endregion
        #region Enumeration
        /// <summary>
        /// Get an enumerator over the parts.  Not currently supported.
        /// </summary>
        /// <returns>Always returns 'null'.</returns>

        public virtual IEnumerator<Part> GetEnumerator() {  return null; }
        #endregion

        #region ListSource implementation
        /// <summary>
        /// Whether or not this object can return collection of IList items.
        /// Since PartQueryResultsView is linear list so the returned value is false.
        /// </summary>
        public virtual bool ContainsListCollection { get  {   return false; } }
        #endregion
        #region IList implementation
        /// <summary>
        /// Whether or not the IList object is fixed size, used to determine whether we can add to this IList
        /// </summary>
        public virtual bool IsFixedSize { get {  return false; } }
        /// <summary>
        /// Whether or not this object is read only, used to determine whether we can edit this IList
        /// </summary>
        public virtual bool IsReadOnly { get { return true; } }
        /// <summary>
        /// Get item at position 'idx'.
        /// </summary>
        /// <param name="idx">item's index</param>
        /// <returns>item's row</returns>
        public virtual object this[int idx] { get { return null; } set { } }
        /// <summary>
        /// Add new object to this list and refresh underlying DataView
        /// </summary>
        /// <param name="value">	Object to add</param>
        /// <returns>Position of the added object in the list in the nonsorted state</returns>
        public virtual int Add (object value) { return 0; }
        /// <summary>
        /// Remove all items form this list.
        /// </summary>
        public virtual void Clear() { }
        /// <summary>
        /// Determines whether this contains a specific object
        /// </summary>
        /// <param name="value">Object in question</param>
        /// <returns>Boolean result</returns>
        public virtual bool Contains(object value){ return false; }
        /// <summary>
        /// Determines where this object occurs in the list
        /// </summary>
        /// <param name="value">Object in question</param>
        /// <returns>Number of object in nonsorted list</returns>
        public virtual int IndexOf(object value) { return -1; }
        /// <summary>
        /// Insert specified both into this list and underlying DataView
        /// </summary>
        /// <param name="index">Numeric position in list</param>
        /// <param name="value">Object to be inserted</param>
        public virtual void Insert(int index, object value) { }
        /// <summary>
        /// Remove the item from this list and underlying DataView
        /// </summary>
        /// <param name="value">Item to be removed from view</param>
        public virtual void Remove(object value) { }
        /// <summary>
        /// Remove an item in this list and underlying DataView at the specified index position
        /// </summary>
        /// <param name="index">Numeric index of object to be removed</param>
        public virtual void RemoveAt(int index) { }
        #endregion
        #region ICollection implementation
        /// <summary>
        /// Determins the count of items in the list
        /// </summary>
        /// <returns>Integer value of count</returns>
        public virtual int Count { get { return 0;  } }
        /// <summary>
        /// Whether or not this list is multi-thread safe
        /// </summary>
        public virtual bool IsSynchronized { get { return false; } }
        /// <summary>
        /// Multi-thread safety identifier.  Not currently supported, always returns 'null'.
        /// </summary>
        public virtual object SyncRoot { get { return null; } }
        /// <summary>
        /// Copies entire list to 'Array'
        /// </summary>
        /// <param name="arr">ICollection object to copy to</param>
        /// <param name="index">Index of 'arr' to set at</param>
        public void CopyTo(Array arr, int index) {  }
        /// <summary>
        /// GetEnumerator allows you to use 'foreach' over an enum-able object
        /// </summary>
        /// <returns>IEnumerator</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
        #region IBindingList and related items implementation
        /// <summary>
        /// Occurs when the list changes.
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual event ListChangedEventHandler ListChanged
        {
            add { }
            remove { }
        }
        /// <summary>
        /// Whether or not items in list support editing
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool AllowEdit {
            get { return false; }
            set {  }
        }

        /// <summary>
        /// Whether or not user can add new items to this list through the use of 'AddNew()'
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool AllowNew {
            get { return  false; }
            set { }
        }
        /// <summary>
        /// Return whether or not user can remove items from list
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool AllowRemove {
            get { return false; }
            set { }
        }
        /// <summary>
        /// Returns whether or not view supports changed event
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool SupportsChangeNotification { get { return false; } }
        /// <summary>
        /// Returns whether or not this data view supports searching
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool SupportsSearching { get { return false; } }
        /// <summary>
        /// Return whether or not this data view supports sorting
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool SupportsSorting { get { return false; } }
        /// <summary>
        /// Add a new Part object to the list element.  Not currently supported
        /// </summary>
        /// <returns>New item.  Not currently supported, always returns 'null'.</returns>
        public virtual object AddNew() { return null; }
        /// <summary>
        /// Return whether or not this view is currently sorted
        /// </summary>
        /// <remarks>Always returns 'false'.  Not currently supported.</remarks>
        public virtual bool IsSorted { get { return false; } }
        /// <summary>
        /// Return the direction of the sort
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual ListSortDirection SortDirection { get { return ListSortDirection.Ascending; } }
        /// <summary>
        /// If view is sorted, then returns the 'PropertyDescriptor' that this is sorted by.
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual PropertyDescriptor SortProperty { get { return null; } }
        /// <summary>
        /// Add an index to this object given a property descriptor
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual void AddIndex(PropertyDescriptor prop) {  }
        /// <summary>
        /// Apply a sort to list elements of this component.
        /// </summary>
        /// <param name="prop">Property by which to sort</param>
        /// <param name="direction">Direction (ascending/descending) by which to sort.</param>
        /// <remarks>Not currently supported.</remarks>
        public virtual void ApplySort(PropertyDescriptor prop, ListSortDirection direction) { }
        /// <summary>
        /// Find an item within this list
        /// </summary>
        /// <param name="prop">Property 'key' may occur within.</param>
        /// <param name="key">Search Item.</param>
        /// <returns>Whether or not the item was found.</returns>
        /// <remarks>Not currently supported.</remarks>
        public virtual int Find(PropertyDescriptor prop, object key) {  return 0;  }
        /// <summary>
        /// Remove an index from the column that this list uses for searching and property descriptor
        /// </summary>
        /// <param name="prop">Property to cancel index on.</param>
        /// <remarks>Not currently supported.</remarks>
        public virtual void RemoveIndex(PropertyDescriptor prop) { }
        /// <summary>
        /// Remove an existing sort for the associated underlying DataView
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual void RemoveSort() { }
        /// <summary>
        /// Remove current filter on this view
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual void RemoveFilter() {  }
        #endregion

        #region IBindingListView implementation
        /// <summary>
        /// Get or set whether or not this view is currently filtered
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual string Filter { get { return null; } set { } }
        /// <summary>
        /// Apply the sort specified by the Sort object to the associated DataView object
        /// </summary>
        /// <param name="sort"></param>
        /// <remarks>Not currently supported.</remarks>
        public virtual void ApplySort(ListSortDescriptionCollection sort) { }
        /// <summary>
        /// Return the current sort of underlying DataView object
        /// </summary>
        /// <returns></returns>
        /// <remarks>Not currently supported.</remarks>
        public virtual ListSortDescriptionCollection SortDescriptions { get {  return null;  } }

        /// <summary>
        /// Determine whether this list supports filtering
        /// </summary>
        /// <returns>True if supported</returns>
        public virtual bool SupportsFiltering { get {  return false;  } }

        /// <summary>
        /// Determine wether this list supports multi-column sorting
        /// </summary>
        /// <returns>True if supported</returns>
        /// <remarks>Not currently supported.</remarks>
        public virtual bool SupportsAdvancedSorting { get { return false; } }
        #endregion

        #region IComparer implementation
        /// <summary>
        /// IComparer compatibility method for comparing two items.  Currently not supported
        /// </summary>
        /// <param name="x">Object X</param>
        /// <param name="y">Object Y</param>
        /// <returns>Negative if x percedes y, 0 if they are equal, positive if y percedes x.</returns>
        /// <remarks>Not currently supported.</remarks>
        public virtual int Compare(object x, object y) { return 0; }
        #endregion

        #region ITypedList implementation
        /// <summary>
        /// Gets set of properties that correspond to raw XSD schema for this IList.
        /// </summary>
        /// <param name="listAccessors">Instance of PropertyDescriptors implemented as IList</param>
        /// <returns>Descriptions of properties</returns>
        /// <remarks>Not currently supported.</remarks>
        public virtual PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors) { return null; }
        /// <summary>
        /// Name of data source for which this list corresponds.
        /// </summary>
        /// <param name="listAccessors">Instance of PropertyDescriptors implemented as IList</param>
        /// <returns></returns>
        /// <remarks>Not currently supported.</remarks>
        public virtual string GetListName(PropertyDescriptor[] listAccessors) { return null; }
        #endregion

        #region ISupportInitializeEnd implementation
        /// <summary>
        /// Reset counters, pointers, etc., before using operator[] or foreach.
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual void BeginInit() {   }
        /// <summary>
        /// Clean up after operator[] usage or foreach class.
        /// </summary>
        /// <remarks>Not currently supported.</remarks>
        public virtual void EndInit() { }
        #endregion
    }
    #endregion public PartQueryResultsView
    #endregion
}
