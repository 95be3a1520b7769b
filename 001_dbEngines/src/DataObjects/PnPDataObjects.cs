/*
 * Presents a row source (a table, a query or a relationship type) as a bindable, filterable and
 * sortable list of PnPRowView objects. A filter string is parsed with DataViewProduction, which
 * turns every column reference into a DataViewColReference; that node resolves the column's type
 * against this view's property descriptors and reads the value from each row. SelectRows keeps
 * each row from the source that passes the parsed condition. m_rows holds the visible rows in
 * order, and m_rid2idx maps row ids to positions; RefreshRowIdIndex must rebuild that map after
 * any reorder or removal. Events from the row source are mirrored into m_rows and raised again as
 * ListChanged notifications. Dispose sets m_rows to null, after which members that call
 * CheckDisposed throw ObjectDisposedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// Arguments for PrepareSortColumnEvent. A handler sees the column about to be sorted and may
    /// supply a SortCompareOverride, but ApplySort only uses it when the handler also sets Handled
    /// to true.
    /// </summary>
    public class PnPPrepareSortColumnEventArgs
    {
        PnPColumn m_column;
        public PnPPrepareSortColumnEventArgs(PnPColumn column)
        {
            m_column = column;
            // Unhandled by default, so an override is ignored unless a handler opts in.
            this.Handled = false;
        }

        public bool Handled { get; set; }
        public PnPColumn SortColumn { get{ return m_column; } }
        public PnPSortCompare SortCompareOverride { get; set; }
    }

    /// <summary>
    /// Expression node for a column named in a view filter. It resolves the column's type at
    /// prepare time and reads the column from each row at execution time.
    /// </summary>
    internal class DataViewColReference : PnPQryObjectRef
    {
        protected PnPDataView m_tabView;
        /// <summary>
        /// Set by prepareSExpr and read by executeSExpr, so a node must be prepared before it is
        /// executed.
        /// </summary>
        protected string m_name;

        public DataViewColReference(PnPDataView tabview): base()
        {
            m_tabView = tabview;
        }

        /// <summary>
        /// Copies base state and the owning view; m_name is not copied here and is filled in by
        /// prepareSExpr.
        /// </summary>
        public DataViewColReference(DataViewColReference other)
            : base()
        {
            CopyFrom(other);
            m_tabView = other.m_tabView;
        }

        /// <summary>
        /// Beyond the base state, only the view reference is copied, and only when the source is
        /// itself a DataViewColReference.
        /// </summary>
        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            DataViewColReference colref = o as DataViewColReference;
            if (colref != null)
                m_tabView = colref.m_tabView;
        }

        public override object Clone()
        {
            return new DataViewColReference(this);
        }

        /// <summary>
        /// Matches the referenced name against the view's descriptors ignoring case, so a filter
        /// naming "tag" finds a descriptor "Tag", and returns that descriptor's type through t. No
        /// match, or an exception while reading descriptors, ends in a column-not-found error.
        /// </summary>
        public override void prepareSExpr(ref Type t, object o)
        {
            try
            {
                PropertyDescriptorCollection props = m_tabView.GetPropertyDescriptorCollection();
                m_name = this.Name.Name.Body;
                // Cleared first so that t is non-null only after a match.
                t = null;
                foreach (PnPPropertyDescriptor pd in props)
                {
                    if (String.Compare(pd.Name, m_name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        t = pd.PropertyType;
                        break;
                    }
                }
                // Only a successful match returns; every other path falls through to the throw
                // below.
                if (t != null) return;
            }
            catch (System.Exception)
            {
            }
            PnPExpressionException ex = new PnPExpressionException(EQryError.eQrySynErColumnNotFound);
            // If reading the name threw, m_name keeps whatever value it held before this call.
            ex.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
            // The table name is attached only when the view has a row source.
            if (m_tabView.RowSource != null)
                ex.Parameters[PnPException.PARAM_TABLENAME] = m_tabView.RowSource.Name.Name.ToString();
            throw ex;
        }
    
        public override object executeSExpr(object o)
        {
            // The evaluator must pass a PnPRowView; any other object makes this cast throw.
            PnPRowView row = (PnPRowView)o;
            // A null column comes back as DBNull.Value rather than as the row's raw value.
            if (row.IsNull(m_name)) return System.DBNull.Value;
            return row[m_name];
        }
    }

    /// <summary>
    /// Handed to the parser in SelectRows so that every object reference in a filter becomes a
    /// column reference bound to this view.
    /// </summary>
    internal class DataViewProduction: PnPQryProduction
    {
        protected PnPDataView m_tabView;
        public DataViewProduction(PnPDataView tabview) :base()
        {
            m_tabView = tabview;
        }

        public override PnPQryObjectRef makeObjectRef()
        {
            return new DataViewColReference(m_tabView);
        }

    }

    /// <summary>
    /// Bindable view over a row source. It serves data binding through the IBindingList,
    /// IBindingListView and ITypedList contracts, and it also acts as its own fallback sort
    /// comparer.
    /// </summary>
    public class PnPDataView : IDisposable, IListSource, IBindingListView, ICollection, IList, IBindingList, ITypedList, IComparer, ISupportInitialize
    {
        private PnPRowSource m_rowsource;
        /// <summary>
        /// Visible rows in their current order. A null value means the view is disposed;
        /// CheckDisposed, Count and the Allow* getters test for it.
        /// </summary>
        private ArrayList m_rows;
        /// <summary>
        /// Row id to index in m_rows. It holds only the first index for each id, and it is stale
        /// after any change to m_rows until RefreshRowIdIndex runs.
        /// </summary>
        private Dictionary<int,int> m_rid2idx;
        /// <summary>
        /// The three local permissions are combined with the row source's own flags in the Allow*
        /// getters.
        /// </summary>
        private bool m_allowNew;
        private bool m_allowRemove;
        private bool m_allowEdit;
        /// <summary>
        /// While true, RowSourceEventOccurred reacts only to ColumnChanged and RowChanged.
        /// </summary>
        private bool m_bDisconnected;
        private ListSortDescriptionCollection m_sortSpec;
        private String m_filter;
        /// <summary>
        /// Row ids given through RowIdFilter. RefreshRowIdIndex rewrites it to hold the ids of the
        /// visible rows in view order.
        /// </summary>
        private PnPRowIdArray m_rowidarray = null;
        /// <summary>
        /// Private copy of the constructor's row ids, passed to the row source's Select to limit
        /// which rows load. It grows as NewRow events add rows.
        /// </summary>
        private PnPRowIdArray m_rowidscope = null;

        /// <summary>
        /// Cached descriptors, built lazily by GetItemProperties or RowSourceEventOccurred.
        /// </summary>
        private PropertyDescriptorCollection m_propdsc;

        public PnPDataView(PnPRowSource rowsource)
        {
            Initialize(rowsource, null, null);
        }

        public PnPDataView(PnPRowSource rowsource, String filter)
        {
            Initialize(rowsource, filter, null);
        }

        public PnPDataView(PnPRowSource rowsource, String filter, PnPRowIdArray rowids)
        {
            Initialize(rowsource, filter, rowids);
        }

        /// <summary>
        /// The table, query and relationship-type overloads each wrap their argument in the
        /// matching row source before calling Initialize.
        /// </summary>
        public PnPDataView(PnPTable table)
        {
            Initialize(new PnPTableRowSource(table), null, null);
        }

        public PnPDataView(PnPTable table, String filter)
        {
            Initialize(new PnPTableRowSource(table), filter, null);
        }

        public PnPDataView(PnPTable table, String filter, PnPRowIdArray rowids)
        {
            Initialize(new PnPTableRowSource(table), filter, rowids);
        }

        public PnPDataView(PnPQuery query)
        {
            Initialize(new PnPQueryRowSource(query), null, null);
        }

        public PnPDataView(PnPQuery query, String filter)
        {
            Initialize(new PnPQueryRowSource(query), filter, null);
        }

        public PnPDataView(PnPQuery query, String filter, PnPRowIdArray rowids)
        {
            Initialize(new PnPQueryRowSource(query), filter, rowids);
        }

        public PnPDataView(PnPRelationshipType reltype)
        {
            Initialize(new PnPRelationshipTypeRowSource(reltype), null, null);
        }

        /// <summary>
        /// Exceptions while disposing rows are swallowed so the row source is still released. A
        /// second call finds both fields null and does nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_rows != null)
                    foreach (PnPRowView row in m_rows)
                        row.Dispose();
            }
            catch { }
            m_rows = null;
            if (m_rowsource != null)
                m_rowsource.Dispose(); 
            m_rowsource = null;
        }

        /// <summary>
        /// Order matters here. m_rid2idx and m_rowidscope must exist before the RowIdFilter setter
        /// runs, because that setter loads rows through ApplyFilters, which uses the scope and
        /// rebuilds the index. This load happens even when rowids is null. The event handler is
        /// attached last, after the initial load.
        /// </summary>
        private void Initialize(PnPRowSource rowsource, String filter, PnPRowIdArray rowids)
        {
            m_bDisconnected = false;
            m_rows = null;
            m_rid2idx = new Dictionary<int,int>();
            rowsource.DataView = this;
            m_rowsource = rowsource;

            m_allowNew = rowsource.AllowNew;
            m_allowRemove = rowsource.AllowRemove;
            m_allowEdit = rowsource.AllowEdit;
            m_propdsc = null;
            m_sortSpec = null;
            m_rowidscope = null;
            m_rowidarray = null;
            m_filter = filter;

            if (rowids != null)
            {
                // Copied, so the NewRow handler's later additions do not change the caller's
                // array.
                m_rowidscope = new PnPRowIdArray();
                foreach (int rowid in rowids) m_rowidscope.AddLast(rowid);
            }
            RowIdFilter = rowids;

            m_rowsource.RowSourceEventOccurred += new PnPRowSourceEventHandler(RowSourceEventOccurred);
        }

        internal void CheckDisposed()
        {
            // m_rows is also null briefly during Initialize, before the first load replaces it.
            if (m_rows == null)
                throw new ObjectDisposedException("PnPDataView is disposed");
        }

        #region IListSource implementation
        public virtual IList GetList()
        {
            return (IList)this;
        }

        public virtual bool ContainsListCollection
        {
            get { return false; }
        }
        #endregion

        #region IList implementation
        public virtual bool IsFixedSize
        {
            // An edit-only view counts as fixed size, because only adding or removing rows changes
            // the size.
            get { return !(AllowNew || AllowRemove); }
        }

        public virtual bool IsReadOnly
        {
            get { return (!AllowNew && !AllowEdit && !AllowRemove); }
        }
        public virtual object this[int index]
        {
            get
            {
                CheckDisposed();
                return m_rows[index];
            }
            set
            {
                throw new NotSupportedException("The Item property is read-only.");
            }
        }
        /// <summary>
        /// Rows join the list only through AddNew or through NewRow events from the row source.
        /// </summary>
        public virtual int Add(object value)
        {
            throw new NotSupportedException("The list is read-only. You must use the AddNew method instead.");
        }
        /// <summary>
        /// Does nothing; the rows are left unchanged.
        /// </summary>
        public virtual void Clear()
        {
        }
        public virtual bool Contains(object value)
        {
            return (IndexOf(value) != -1);
        }
        /// <summary>
        /// Returns -1 for null, for non-row objects and for rows of another view. The map gives the
        /// index in one lookup; rows whose id is not mapped, such as id -1, fall back to a linear
        /// search.
        /// </summary>
        public virtual int IndexOf(object value)
        {
            CheckDisposed();
            PnPRowView rowview = value as PnPRowView;
            int index = -1;
            if (rowview != null && rowview.DataView == this)
            {
                if (!m_rid2idx.TryGetValue(rowview.RowId, out index))
                    index = m_rows.IndexOf(rowview);
            }
            return index;
        }
        public virtual void Insert(int index, object value)
        {
            throw new NotSupportedException("The list is read-only. Use the AddNew method.");
        }
        public virtual void Remove(object value)
        {
            int index = IndexOf(value);
            if (index >= 0) RemoveAt(index);
        }
        /// <summary>
        /// A persistent row is deleted through the row itself, and it leaves m_rows only if a
        /// RowDeleting event arrives for its row id. A non-persistent row is removed here, the
        /// index is rebuilt and ItemDeleted is raised. In both cases the row is detached
        /// afterwards.
        /// </summary>
        public virtual void RemoveAt(int index)
        {
            CheckDisposed();
            if (!AllowRemove)
                throw new InvalidOperationException("Row deletion is not allowed.");
            PnPRowView rowview = (PnPRowView)m_rows[index];
            if (rowview != null && rowview.IsPersistent())
                rowview.Delete();
            else
            {
                m_rows.RemoveAt(index);
                RefreshRowIdIndex();
                OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
            }
            rowview?.Detach();
        }
        internal void RemoveLast()
        {
            // On an empty view index is -1 and nothing happens; otherwise the same AllowRemove
            // check as RemoveAt applies.
            int index = m_rows.Count - 1;
            if (index >= 0)
                RemoveAt(index);
        }
        #endregion

        #region ICollection implementation
        public virtual int Count
        {
            get
            {
                // Returns 0 after Dispose instead of throwing.
                if (m_rows == null) return 0;
                return m_rows.Count;
            }
        }
        public virtual bool IsSynchronized
        {
            get { return false; }
        }
        public virtual object SyncRoot
        {
            get { return this; }
        }
        public virtual void CopyTo(Array arr, int startAt)
        {
            CheckDisposed();
            if (arr == null) 	
                throw new ArgumentNullException();
            if (startAt < 0)	
                throw new ArgumentOutOfRangeException();
            // With Count 3 and startAt 2, an array of length 5 fits, but one of length 4 throws.
            // startAt at or past the array's length throws even when the view is empty.
            if (arr.Rank > 1 || startAt >= arr.Length || Count + startAt > arr.Length)	
                throw new ArgumentException();
            for (int i = 0; i < Count; i++)
                arr.SetValue(m_rows[i], startAt + i);
        }

        // Type-safe enumerator over the rows of the view.
        public virtual System.Collections.Generic.IEnumerator<PnPRowView> GetEnumerator() 
        {
            CheckDisposed();
            return new PnPIListEnumerator<PnPRowView,PnPDataView>(this);
        }
		
        // Returns an enumerator that lets you iterate the table.
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion

        #region IBindingList implementation
        /// <summary>
        /// Backing delegate for ListChanged; adding or removing a handler requires an undisposed
        /// view.
        /// </summary>
        private ListChangedEventHandler onListChanged;
        protected virtual void OnListChanged(ListChangedEventArgs ev)
        {
            if (onListChanged != null)
                onListChanged(this, ev);
        }

        public event ListChangedEventHandler ListChanged
        {
            add
            {
                CheckDisposed();
                onListChanged += value;
            }
            remove
            {
                CheckDisposed();
                onListChanged -= value;
            }
        }

        public virtual bool AllowEdit
        {
            get 
            { 
                // All three getters return false after Dispose and whenever the row source forbids
                // the action. The setters change only the local flag, so setting AllowEdit to true
                // has no effect while the source disallows edits.
                if (m_rows == null) 
                    return false;
                if (!m_rowsource.AllowEdit) return false;
                return m_allowEdit; 
            }
            set { m_allowEdit = value;}
        }
        public virtual bool AllowNew
        {
            get 
            { 
                if (m_rows == null) 
                    return false;
                if (!m_rowsource.AllowNew) return false;
                return m_allowNew; 
            }
            set { m_allowNew = value; }
        }
        public virtual bool AllowRemove
        {
            get 
            {
                if (m_rows == null) 
                    return false;
                if (!m_rowsource.AllowRemove) return false;
                return m_allowRemove;
            }
            set { m_allowRemove = value; }
        }
        public virtual bool SupportsChangeNotification
        {
            get { return true; }
        }
        public virtual bool SupportsSearching
        {
            get { return true; }
        }
        public virtual bool SupportsSorting
        {
            get { return true; }
        }


		    /// <summary>
		    /// The new row is appended at the end and mapped by its id; Dictionary.Add throws if
		    /// that id is already mapped, after the row has already been added to m_rows.
		    /// </summary>
		    public virtual object AddNew()
		    {
			    CheckDisposed();
			    if (!AllowNew)
				    throw new InvalidOperationException("Add new is not allowed");

			    PnPRowView rowview = m_rowsource.NewRow();
			    m_rows.Add(rowview);
                m_rid2idx.Add(rowview.RowId, m_rows.Count-1);
			    OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, m_rows.Count-1));
			    return rowview;
		    }
        public virtual bool IsSorted
        {
            // True as soon as a sort spec has been stored, even if ApplySort had to use its
            // fallback sort.
            get { CheckDisposed(); return (m_sortSpec != null); }
        }
        public virtual ListSortDirection SortDirection
        {
            get 
            { 
                CheckDisposed();
                // Only single-column sorts are reported; with several columns this returns
                // Ascending and SortProperty returns null.
                if (m_sortSpec != null && m_sortSpec.Count == 1)
                    return m_sortSpec[0].SortDirection; 
                return ListSortDirection.Ascending;
            }
        }
        public virtual PropertyDescriptor SortProperty
        {
            get 
            { 
                CheckDisposed();
                if (m_sortSpec != null && m_sortSpec.Count == 1)
                    return m_sortSpec[0].PropertyDescriptor;
                return null;
            }
        }
        public virtual void AddIndex(PropertyDescriptor prop)
        {
            // Not necessary
        }
        public virtual void ApplySort(PropertyDescriptor prop, ListSortDirection direction)
        {
            CheckDisposed();
            ListSortDescriptionCollection sortspec = new ListSortDescriptionCollection(new ListSortDescription[] { new ListSortDescription(prop, direction) });
            ApplySort(sortspec);
        }
        /// <summary>
        /// Returns -1 for every key, so no row is ever reported as found.
        /// </summary>
        public virtual int Find(PropertyDescriptor prop, object key)
        {
            return -1;
        }
        public virtual void RemoveIndex(PropertyDescriptor prop)
        {
            // Not necessary
        }
        /// <summary>
        /// Only forgets the spec; rows keep their current order and no ListChanged is raised.
        /// </summary>
        public virtual void RemoveSort()
        {
            CheckDisposed();
            m_sortSpec = null;
        }
        #endregion

        /// <summary>
        /// Value reader passed to PnPOrderer; a container that is not a row yields DBNull.
        /// </summary>
        internal object sortValueGetter(object container, String name)
        {
            PnPRowView row = container as PnPRowView;

            if (row == null) 
                return DBNull.Value;

            return row[name];
        }

        #region PnPPrepareSortColumnEvent
        public event PnPPrepareSortColumnEventHandler PrepareSortColumnEvent
        {
            add
            {
                CheckDisposed();
                m_prepareSortColumnEvent += value;
            }
            remove
            {
                CheckDisposed();
                m_prepareSortColumnEvent -= value;
            }
        }
        
        /// <summary>
        /// All handlers share one args object, so the last Handled and SortCompareOverride values
        /// they set decide the outcome.
        /// </summary>
        private void FirePrepareSortColumnEvent(ref PnPPreparedSortItem si, PnPColumn column)
        {
            if (m_prepareSortColumnEvent == null) return;
            PnPPrepareSortColumnEventArgs args = new PnPPrepareSortColumnEventArgs(column);
            m_prepareSortColumnEvent(this, args);
            if (args.Handled)
                si.SortCompareOverride = args.SortCompareOverride;
        }
        #endregion

        private PnPPrepareSortColumnEventHandler m_prepareSortColumnEvent;

        /// <summary>
        /// Builds one prepared sort item per description and orders the rows with PnPOrderer. The
        /// descriptors must be PnPViewPropertyDescriptor; a failed cast, like any other exception,
        /// falls back to sorting with this view's Compare.
        /// </summary>
        public virtual void ApplySort(ListSortDescriptionCollection sortSpec)
        {
            CheckDisposed();

            // TickCount is in milliseconds, and start and stop are compared only for the listener
            // message.
            long start = System.Environment.TickCount;
            List<PnPPreparedSortItem> order = new List<PnPPreparedSortItem>();
            // Stored before the try block so that the fallback Compare sees the new spec.
            m_sortSpec = sortSpec;
            try
            {
                foreach (ListSortDescription sort in sortSpec)
                {
                    PnPColumn column = ((PnPViewPropertyDescriptor)sort.PropertyDescriptor).GetPnPColumn();                                        
                    PnPPreparedSortItem si = new PnPPreparedSortItem(column, sort.SortDirection);
                    FirePrepareSortColumnEvent(ref si, column);
                    order.Add(si);
                }
                SortValueGetter getter = new SortValueGetter(this.sortValueGetter);
                m_rows = PnPOrderer.OrderArray(m_rows, order, getter);
            }
            catch
            {
                m_rows.Sort(this);
            }
            long stop = System.Environment.TickCount;
		    PnPDatabase.WriteToListener(String.Format("ApplySort done in {0} ms", (stop - start)));
		
		    // Positions have changed, so the id map must be rebuilt before listeners are told to
		    // reset.
		    RefreshRowIdIndex();
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        public virtual ListSortDescriptionCollection SortDescriptions
        {
            get
            {
                return m_sortSpec;
            }
        }

        public virtual void RemoveFilter()
        {
            // Goes through the setter, which does nothing if no filter is set.
            Filter = String.Empty;
        }


        public virtual string Filter
        {
            get
            {
                return m_filter;
            }
            set
            {
                // Null and empty count as the same filter. The ordinal comparison below means a
                // change of case alone re-runs the filter.
                if (String.IsNullOrEmpty(m_filter) && String.IsNullOrEmpty(value))
                    return;
                if (String.Compare(m_filter, value, StringComparison.Ordinal) == 0)
                    return;
                m_filter = value;
                ApplyFilters();
            }
        }

        public virtual bool SupportsFiltering
        {
            get { return true; }
        }

        public virtual bool SupportsAdvancedSorting
        {
            get { return true; }
        }
		
        /// <summary>
        /// New rows are selected before the old ones are disposed, so a filter that fails to parse
        /// leaves the current rows in place. The stored sort is not reapplied: rows come back in
        /// source order while IsSorted stays true.
        /// </summary>
        private void ApplyFilters()
        {
            ArrayList newrows = SelectRows(m_rowsource, m_filter);
            if (m_rows != null)
            {
                foreach (PnPRowView row in m_rows)
                    row.Dispose();
                m_rows.Clear();
            }
            m_rows = newrows;
		
		        RefreshRowIdIndex();
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        #region IComparer implementation
        /// <summary>
        /// Fallback comparer. Columns are compared in spec order and the first non-zero result
        /// decides, negated for descending columns. For example, if prop.Compare returns -1 for
        /// sizes 2 and 5 on a descending column, the result becomes 1 and the size-5 row sorts
        /// first.
        /// </summary>
        public virtual int Compare(object x, object y)
        {
            if (m_sortSpec == null) return 0;
            PnPRowView left = (PnPRowView)x;
            PnPRowView right = (PnPRowView)y;
            int result = 0;
            foreach (ListSortDescription sort in m_sortSpec)
            {
                PnPPropertyDescriptor prop = (PnPPropertyDescriptor)sort.PropertyDescriptor;
                object vleft = left[prop.Name];
                object vright = right[prop.Name];
                result = prop.Compare(vleft, vright);
                if (result != 0)
                {
                    if (sort.SortDirection == ListSortDirection.Descending)
                        result = -result;
                    break;
                }
            }
            return result;
        }
        #endregion	


        #region ITypedList implementation
        /// <summary>
        /// With list accessors, an uncached collection of the same top-level columns is returned.
        /// Otherwise the cached collection is returned; RowSourceEventOccurred also updates it as
        /// properties are added or removed.
        /// </summary>
        public virtual PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            CheckDisposed();
            
            if (listAccessors != null && listAccessors.Length > 0)
                return GetPropertyDescriptorCollection();

            if (m_propdsc == null)
                m_propdsc = GetPropertyDescriptorCollection();
            return m_propdsc;
        }

        public virtual string GetListName(PropertyDescriptor[] listAccessors)
        {
            CheckDisposed();
            return m_rowsource.Name.Name;
        }
        #endregion

        #region ISupportInitialize implementation
        public virtual void BeginInit()
        {
            CheckDisposed();
            // not necessary
        }

        public virtual void EndInit()
        {
            CheckDisposed();
            // not necessary
        }
        #endregion

        /// <summary>
        /// Returns null after Dispose.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<PnPTable, PnPColumn>> DescribeResults()
        {
            if (m_rowsource == null)
                return null;
            return m_rowsource.Describe();
        }

        /// <summary>
        /// Builds a new collection on every call from the row source's column descriptors.
        /// </summary>
        internal PropertyDescriptorCollection GetPropertyDescriptorCollection()
        {
            if (m_rowsource != null)
            {
                PropertyDescriptorCollection propcoll = new PropertyDescriptorCollection((PropertyDescriptor[])m_rowsource.DescribeColumns().ToArray(typeof(PropertyDescriptor)));
                return propcoll;
            }
            return null;
        }


        /// <summary>
        /// The filter is passed to the row source's Select and is also evaluated here on each row
        /// it returns. prepareBExpr runs before any row is read, so an unknown column throws before
        /// selection starts. An empty filter keeps every row the source returns within
        /// m_rowidscope.
        /// </summary>
        internal ArrayList SelectRows(PnPRowSource rsource, String filter)
        {
            PnPQryNode condition = null;
            if (!String.IsNullOrEmpty(filter))
            {
                DataViewProduction production = new DataViewProduction(this);
                PnPQryParser parser = new PnPQryParser();
                parser.SetProduction(production);
                condition = parser.ParseCondition(filter);
                condition.prepareBExpr(null); 
            }

            ArrayList rows = new ArrayList();
            foreach (PnPRowView row in rsource.Select(filter, m_rowidscope))
            {
                if ((condition == null) || (condition.executeBExpr(row)))
                    rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The setter copies the ids and reloads the rows. The reload rewrites the array to the ids
        /// of the rows actually shown, so the getter may differ from what was set: ids the source
        /// did not return drop out, and the order follows the view. Null stops tracking.
        /// </summary>
        public PnPRowIdArray RowIdFilter
        {
            get { return m_rowidarray; }
            internal set 
            {
                if (value != null)
                {
                    m_rowidarray = new PnPRowIdArray();
                    foreach (int rowid in value) m_rowidarray.AddLast(rowid);
                }
                else
                    m_rowidarray = null; 
                ApplyFilters();
            }
        }

        /// <summary>
        /// Null rows and rows with id -1 are skipped, and for duplicate ids the first index wins.
        /// For example, ids [7, -1, 9] give the map {7:0, 9:2} and the array [7, 9].
        /// </summary>
        internal void RefreshRowIdIndex() 
        {
            m_rid2idx.Clear();
            if (m_rowidarray != null) m_rowidarray.Clear();
            for (int i = 0; i < m_rows.Count; i++)
            {
                PnPRowView v = (PnPRowView)m_rows[i];
                if (v != null && v.RowId != -1)
                {
                    if (!m_rid2idx.ContainsKey(v.RowId))
                        m_rid2idx.Add(v.RowId, i);
                    if (m_rowidarray != null)
                        m_rowidarray.AddLast(v.RowId);
                }
            }
        }

        public bool Disconnected
        {
            get { return m_bDisconnected; }
            set { m_bDisconnected = value; }
        }

        internal void RowSourceEventOccurred(object sender, PnPRowSourceEventArgs e)
        {
            // When in disconnected mode we should only react to ColumnChanged and RowChanged events
            // because we will use them to merge the data into dataset
            if (Disconnected)
            {
                if (e.Action != PnPRowSourceAction.ColumnChanged &&
                    e.Action != PnPRowSourceAction.RowChanged)
                    return;
            }
            // Built here so that the property events below have a collection to change.
            if (m_propdsc == null)
                m_propdsc = GetPropertyDescriptorCollection();

            // Same action for both queries and tables
            if (e.Action == PnPRowSourceAction.PropertyAdded)
            {
                PnPPropertyDescriptor prop = e.PropertyDescriptor;
                m_propdsc.Add(prop);
                OnListChanged(new ListChangedEventArgs(ListChangedType.PropertyDescriptorAdded, m_propdsc.Count-1, prop));
            }
            else if (e.Action == PnPRowSourceAction.PropertyRemoved)
            {
                // Matched ignoring case, by the name of the descriptor in the event.
                PropertyDescriptor prop = m_propdsc.Find(e.PropertyDescriptor.Name, true);
                m_propdsc.Remove(prop);
                OnListChanged(new ListChangedEventArgs(ListChangedType.PropertyDescriptorDeleted, prop));
            }
            else if (e.Action == PnPRowSourceAction.RowDeleting)
            {
                int index;
                // Only rows in this view are removed. Later rows shift down one place, so the map
                // is rebuilt before notifying.
                if (m_rid2idx.TryGetValue(e.RowId, out index))
                {
                    m_rows.RemoveAt(index);
                    RefreshRowIdIndex();
                    OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
                }
            }
            else if (e.Action == PnPRowSourceAction.RowChanged)
            {
                int index;
                if (m_rid2idx.TryGetValue(e.RowId, out index))
                {
                    OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index));
                }
            }
            else if (e.Action == PnPRowSourceAction.ColumnChanged)
            {
                int index;
                if (m_rid2idx.TryGetValue(e.RowId, out index))
                {
                    OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index));
                }
            }
            else if (e.Action == PnPRowSourceAction.NewRow)
            {
                int index;
                // A matching id whose row equals e.Row is an update to a row already shown, not a
                // new row. A -1 key can come only from AddNew or from this handler, since
                // RefreshRowIdIndex skips -1.
                if (m_rid2idx.TryGetValue(e.RowId, out index))
                {
                    // It should be an update to an added row
                    if (((PnPRowView)m_rows[index]).IsEqual(e.Row))
                    {
                        // If we send a RowId of -1 then this is an indication that it is an existing row that has been update while
                        // retain the rowid.
                        if (e.RowId == -1)
                        {
                            m_rid2idx.Remove(-1);
                            // Re-keys the entry from the placeholder -1 to the row's actual id,
                            // keeping its position.
                            m_rid2idx.Add(e.Row.RowId, index);
                        }
                        return;
                    }
                }

                // Otherwise an unseen id is appended and recorded in both id arrays. If a -1 entry
                // remains, that row is removed and the index is rebuilt. For example, with [A(5),
                // P(-1)] and B(8) arriving, the list becomes [A, P, B], then [A, B], with the map
                // {5:0, 8:1}. No ItemDeleted is raised for P.
                PnPRowView newrowview = e.Row;
                if (newrowview != null)
                {
                    if (!m_rid2idx.ContainsKey(newrowview.RowId))
                    {
                        m_rows.Add(newrowview);
                        if (m_rowidarray != null) m_rowidarray.AddLast(newrowview.RowId);
                        if (m_rowidscope != null) m_rowidscope.AddLast(newrowview.RowId);
                        m_rid2idx.Add(newrowview.RowId, m_rows.Count-1);
                        if (m_rid2idx.TryGetValue(-1, out index))
                        {
                            m_rows.RemoveAt(index);
                            m_rid2idx.Remove(-1);
                            RefreshRowIdIndex();
                        }
                        // The reported index is the last position, computed after any removal
                        // above.
                        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, m_rows.Count-1));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a standalone snapshot. Columns come from the row source's full column list rather
        /// than the cached descriptors, every column accepts nulls, and null values are written as
        /// DBNull.
        /// </summary>
        public DataTable GetDataTable()
        {
            DataTable dtView = new DataTable(m_rowsource.Name.Name);
            foreach (PnPPropertyDescriptor pd in m_rowsource.DescribeColumns())
            {
                // Change AllowDBNull to true for all the columns since it is annoying to 
                // a user if a column doesn't allow dbnull unless user really knows/wants it 
                DataColumn dc = pd.AsDataColumn();
                dc.AllowDBNull = true; 
                dtView.Columns.Add(dc);
            }

            foreach (PnPRowView rowview in m_rows)
            {
                DataRow dr = dtView.NewRow();
                foreach (DataColumn dc in dtView.Columns)
                {
                    if (rowview.IsNull(dc.ColumnName))
                        dr[dc.ColumnName] = DBNull.Value;
                    else
                        dr[dc.ColumnName] = rowview[dc.ColumnName];
                }
                dtView.Rows.Add(dr);
            }
            return dtView;
        }

        /// <summary>
        /// Null after Dispose.
        /// </summary>
        public PnPRowSource RowSource
        {
            get { return m_rowsource; }
        }

	}
}
