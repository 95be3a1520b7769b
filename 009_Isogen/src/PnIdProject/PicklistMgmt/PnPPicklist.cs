using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;

// import namespace of user defined classes of Process Power
using Autodesk.ProcessPower.DataObjects;

// import third party namespaces
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Represents a picklist in the PlantProject.
    /// </summary>
    public class PnPPicklist : PnPCollectionItem, 
        System.Collections.Generic.ICollection<PnPPicklistItem>
    {
        #region Constructor/Destructor
        protected PnPPicklist()
        {
        }
        #endregion

        #region Constructor/Destructor
        internal PnPPicklist(string strName)
            : base(strName)
        {
            m_strType = Project.PicklistRegular;
            m_strDisplay = String.Empty;
            // Items are keyed by their value and ordered by PnPPicklistValueComparer, so the
            // integer indexer and the enumerator follow that order and not the order of insertion.
            // SortedList refuses a duplicate value with an ArgumentException.
            m_items = new SortedList<string, PnPPicklistItem>(
                new PnPPicklistValueComparer());
            // -1 means the picklist is not yet tied to a row of the picklist table. While it stays
            // -1, UpdateStorage returns false, so the Name, DisplayName and Type setters roll back
            // and throw.
            m_nRowId = -1;
        }

        internal PnPPicklist(string strName, string strDisplay, string strType)
            : base(strName)
        {
            m_strType = strType;
            m_strDisplay = strDisplay;
            m_items = new SortedList<string, PnPPicklistItem>(
                new PnPPicklistValueComparer());
            m_nRowId = -1;
        }
        #endregion

        #region Protected Methods and Properties
        /// <summary>
        /// Gets the Project for this picklist.
        /// </summary>
        protected Project Project
        {
            get
            {
                // Null when the picklist is not held by a PnPPicklistCollection. Add then always
                // throws, and UpdateStorage always fails.
                PnPPicklistCollection col = Owner as PnPPicklistCollection;
                if (col == null)
                    return null;
                return col.Owner;
            }
        }
        #endregion

        #region Public Methods and Properties
        /// <summary>
        /// Returns a PnPPicklistItem from the picklist with the given string value.
        /// </summary>
        /// <param name="strValue">string value of the picklist item</param>
        public PnPPicklistItem this[string strValue]
        {
            // An unknown value throws KeyNotFoundException from SortedList. Remove(string) depends
            // on this and catches it.
            get { return m_items[strValue]; }
        }

        /// <summary>
        /// Returns a PnPPicklistItem from the picklist with the given index value.
        /// </summary>
        /// <param name="index">Index value of the picklist item</param>
        public PnPPicklistItem this[int index]
        {
            // The index is the position in comparer order, so adding a value can shift the index
            // of every later item.
            get { return m_items.Values[index]; }
        }

        /// <summary>
        /// Gets the full name of the picklist including project prefix. You can set the name
        /// as well.
        /// </summary>
        /// <remarks>
        /// This is the name used in internal storage. It is the fully qualified name and 
        /// <b>not</b> just the name of the picklist.
        /// </remarks>
        public override string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                // An unchanged name returns early and skips the storage write. DisplayName and
                // Type have no such check, so assigning their current value still writes, and it
                // throws on a detached picklist.
                if (String.Compare(Name, value) == 0)
                    return;
                string strOldVal = Name;
                // The field is set before UpdateStorage because UpdateStorage writes the current
                // members to the row. On failure the old value is put back, so memory and storage
                // stay in step.
                base.Name = value;
                if (!UpdateStorage()) 
                {
                    base.Name = strOldVal;
                    throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
                }
            }
        }

        /// <summary>
        /// Gets or sets the display name for the picklist.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return m_strDisplay;
            }

            set
            {
                string strOldValue = m_strDisplay;
                m_strDisplay = value;
                if (!UpdateStorage())
                {
                    m_strDisplay = strOldValue;
                    throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of the picklist. Type of the picklist controls the behavior of
        /// the UI wherein the picklist is used.
        /// </summary>
        /// <remarks>
        /// Type of the picklist can be Project.PicklistRegular, or Project.PicklistSymbol. 
        /// Only symbol picklists can be used as blockpickers so the corresponding value should be used
        /// when creating symbol picklists.
        /// </remarks>
        ///
        public string Type
        {
            get
            {
                return m_strType;
            }

            set
            {
                string strOldValue = m_strType;
                m_strType = value;
                if (!UpdateStorage()) 
                {
                    m_strType = strOldValue;
                    throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
                }
            }
        }

        /// <summary>
        /// Gets the number of picklist values in this picklist.
        /// </summary>
        public int Count   // number of elements in the collection
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// Virtual method to add a picklist value to this picklist.
        /// </summary>
        /// <param name="item">a non-null PnPPicklistItem instance</param>
        /// <exception cref="System.Exception">if the item to be added in null or if any other 
        /// exception is encountered</exception>
        /// 
        public virtual void Add(PnPPicklistItem item)   // adds item to the collection
        {
            if (item == null)
                throw new ArgumentNullException();
            if(String.IsNullOrEmpty(item.Value))
                throw new ArgumentException();

            // Add it to storage
            if (Project != null)
            {
                // The storage row is written first. The item enters the in-memory list only when
                // storage returns a row id of 0 or more.
                int nRowId = Project.AddPickListValue(Name, item.Value, item.Description);
                if (nRowId > -1)
                {
                    m_items.Add(item.Value, item);
                    item.Owner = this;
                    item.RowId = nRowId;
                    return;
                }
            }
            // Reached when the picklist has no project or when storage returned -1. The item is
            // then not added and not owned.
            throw new System.Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
        }

        /// <summary>
        /// Virtual method to add a picklist value to this picklist.
        /// </summary>
        /// <param name="strValue">non-null picklist item value</param>
        /// <param name="strDesc">non-null picklist item description</param>
        /// <exception cref="System.Exception">if the item to be added in null or if any other 
        /// exception is encountered</exception>
        /// 
        public virtual PnPPicklistItem Add(string strValue, string strDesc)
        {
            return Add(strValue, strDesc, false);
        }

        /// <summary>
        /// This method is used internally. Do not use this in your code.
        /// </summary>
        internal virtual PnPPicklistItem Add(string strValue, string strDesc, bool bSuppressStorage)
        {
            // When bSuppressStorage is true, the item is added only in memory, with no row id from
            // storage. A SystemException, such as a duplicate value, is then swallowed and the new
            // item is still returned, although it is not in the list.
            PnPPicklistItem item = new PnPPicklistItem(strValue, strDesc);
            try
            {
                if (bSuppressStorage == false)
                    Add(item);
                else
                {
                    m_items.Add(strValue, item);
                    item.Owner = this;
                }
            }
            catch(System.SystemException )
            {
                if (bSuppressStorage == false)
                    throw;
            }
            return item;
        }

        /// <summary>
        /// Removes all the picklist values and clears this picklist instance.
        /// </summary>
        /// <remarks>Note that this method will actually delete all the items of the 
        /// picklist from the database.
        /// </remarks>
        public virtual void Clear()   // removes all elements from the collection
        {
            // The values are copied first because Remove changes m_items during the loop. An item
            // whose storage removal fails stays in the picklist.
            foreach (PnPPicklistItem i in new List<PnPPicklistItem>(m_items.Values))
            {
                Remove(i);
            }
        }

        /// <summary>
        /// Determines if the picklist contains the given picklist item.
        /// </summary>
        /// <param name="item">non-null picklist item instance</param>
        /// <returns>true if the item was found, false otherwise.</returns>
        public bool Contains(PnPPicklistItem item)   // determines if the collection contains the given element
        {
            // This is a linear search using the item's equality. Lookup by value goes through
            // Contains(string) and the comparer.
            return m_items.ContainsValue(item);
        }

        /// <summary>
        /// Determines if the picklist value exists.
        /// </summary>
        /// <param name="strValue">non-empty string value of the picklist item</param>
        /// <returns>true if a picklist item with the give string value is found. false otherwise</returns>
        public virtual bool Contains(string strValue)   // determines if the collection contains the given element
        {
            return m_items.ContainsKey(strValue);
        }

        /// <summary>
        /// Copies the contents of this picklist to the given array.
        /// </summary>
        /// <param name="array">a non-null array</param>
        /// <param name="arrayIndex">starting index for the array</param>
        /// <exception cref="System.Exception">if any exception is encountered</exception>
        public void CopyTo(PnPPicklistItem[] array, int arrayIndex)   // copies the contents of the collection starting at arrayIndex
        {
            m_items.Values.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the given picklist item from the picklist.
        /// </summary>
        /// <param name="item">non-null picklist item instance, usually retrieved from the same
        /// picklist using its indexer</param>
        /// <exception cref="System.Exception">if any exception is encountered</exception>
        public virtual bool Remove(PnPPicklistItem item)  // removes an element from the collection, returns false is not found
        {
            // Remove from storage
            PnPPicklistCollection col = Owner as PnPPicklistCollection;
            // Removal from memory happens only after the storage row is deleted by its RowId. A
            // picklist not held by a collection always returns false and keeps the item.
            if (col != null && col.Owner.RemovePickListValue(item.RowId))
            {
                m_items.Remove(item.Value);
                item.Owner = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the picklist item of the given value.
        /// </summary>
        /// <param name="strValue">string value to uniquely identify the picklist</param>
        /// <exception cref="System.Exception">if any exception is encountered</exception>
        ///
        public bool Remove(string strValue)  // removes an element from the collection, returns false is not found
        {
            bool bRemoved = false;
            try
            {
                // A missing or null value throws from the indexer. The exception is caught here
                // and reported as false, like any failure during removal.
                bRemoved = Remove(this[strValue]);
            }
            catch
            {
                bRemoved = false;
            }
            return bRemoved;
        }
       
        /// <summary>
        /// Gets whether the contents of this picklist are read-only (true) or not.
        /// </summary>
        public bool IsReadOnly  // is this collection a read only collection?
        {
            get { return false; }
        }

        /// <summary>
        /// Gets an enumerator over the picklist items. 
        /// </summary>
        public IEnumerator<PnPPicklistItem> GetEnumerator()   // gets an enumerator for this collection
        {
            return m_items.Values.GetEnumerator();
        }
     
        /// <summary>
        /// The non-generic enumerator is required by IEnumerable and walks the same sorted values.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()  // gets an enumerator for this collection
        {
            return m_items.Values.GetEnumerator();
        }
        #endregion

        #region Private Members
        protected string m_strDisplay;
        protected string m_strType;
        protected SortedList<string, PnPPicklistItem> m_items;
        protected int m_nRowId;
        #endregion

        #region Internal Helper Methods - Please do not use these in your code
        /// <summary>
        /// This method is used internally. Do not use it in your code
        /// </summary>
        internal int RowId
        {
            get { return m_nRowId; }
            set { m_nRowId = value; }
        }
        #endregion

        /// <summary>
        /// Writes the name, display name and type of this picklist to the picklist table.
        /// </summary>
        protected virtual bool UpdateStorage()
        {
            bool bUpdated = false;
            // A detached picklist, or one with no row yet, is never written and reports failure.
            if (Project == null || m_nRowId == -1)
                return bUpdated;
            try
            {
                PnPDatabase database = Project.DataLinksManager.GetPnPDatabase();
                PnPTable table = database.Tables[Project.PICKLISTTABLE];
                PnPRow row = table.Rows.Find(m_nRowId);
                // A row that cannot be found still counts as an update, so the setters keep the
                // new value in memory. Any exception from the database leaves the result false.
                if (row != null)
                {
                    row[Project.PICKLISTNAMECOLUMN] = Name;
                    row[Project.PICKLISTDISPLAYNAMECOLUMN] = m_strDisplay;
                    row[Project.PICKLISTTYPECOLUMN] = m_strType;
                }
                bUpdated = true;
            }
            catch
            {
            }
            return bUpdated;
        }
    }
}
