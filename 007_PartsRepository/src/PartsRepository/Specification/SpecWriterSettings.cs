/*
 * Holds the spec sheet display settings of a pipe part specification and the collections they own,
 * and reads and writes each of them as XML. SpecSheetSettings builds its class order, alias,
 * hidden-name and wall thickness collections in Construct and hands each one the same
 * PipePartSpecification, so they can reach back to the spec. SpecSheetClassOrder asks that spec
 * for its grouping mode when it compares or moves entries. Each type with an XML section keeps one
 * static XmlSerializer, built on first use and shared by all its instances. FromStream
 * deserializes a fresh instance, takes over its members, then points the collections back at this
 * instance's spec. SpecSheetAliasNames and AliasName report adds, removals and edits to the owning
 * spec when one is attached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;


namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	#region SpecSheetSettings
    /// <summary>
    /// Top-level settings object that owns the child collections and is serialized as a whole; the
    /// spec itself stays out of the XML because Specification carries XmlIgnore.
    /// </summary>
    [Serializable]
    [XmlType("SpecSheetSettings", IncludeInSchema = false)]
    public class SpecSheetSettings : SpecificationPackagePart
    {
        public string RangeDelimiter
        {
            get { return m_RangeDelimiter; }
            set { m_RangeDelimiter = value; }
        }

        public bool DisplayHeaders
        {
            get { return m_bDisplayColumnHeaders; }
            set { m_bDisplayColumnHeaders = value; }
        }

        public int SpecSheetGrouping
        {
            get { return m_SpecSheetGrouping; }
            set { m_SpecSheetGrouping = value; }
        }

        public Units SpecSheetUnits
        {
            get { return m_SpecSheetUnits; }
            set { m_SpecSheetUnits = value; }
        }

        /// <summary>
        /// There is no setter, so the instance comes from Construct or CopyFrom, and
        /// deserialization can only fill the object that already exists.
        /// </summary>
        public SpecSheetClassOrder ClassOrder
        {
            get { return m_ClassOrder; }
        }

        public SpecSheetAliasNames AliasNames
        {
            get { return m_AliasNames; }
        }

        public SpecSheetHiddenNames HiddenNames
        {
            get { return m_HiddenNames; }
        }

        /// <summary>
        /// Built on first read when null, so this getter never returns null. The setter can still
        /// store null, and the next read then replaces it with a default object.
        /// </summary>
        public BranchTableEditorSettings BranchTableEditorSettings
        {
            get
            {
                if (m_branchTableEditorSettings == null)
                {
                    m_branchTableEditorSettings = new BranchTableEditorSettings();
                }
                return m_branchTableEditorSettings;
            }
            set { m_branchTableEditorSettings = value; }  
        }

        public WallThicknessCriteria WallThicknessMatchProperties
        {
            get { return m_WallThicknessCriteria; }
        }

        public string LongDescPartSizeStyle
        {
            get { return m_LongDescPartSizeStyle; }
            set { m_LongDescPartSizeStyle = value; }
        }

        public string LongDescPartFamilyStyle
        {
            get { return m_LongDescPartFamilyStyle; }
            set { m_LongDescPartFamilyStyle = value; }
        }

        /// <summary>
        /// The default delimiter comes from the localized resources; CopyFrom and deserialization
        /// overwrite it.
        /// </summary>
        private string m_RangeDelimiter = LocalResources.IDS_SPECSHEETSETTING_DELIMITER;
        private bool m_bDisplayColumnHeaders;
        private int m_SpecSheetGrouping;
        private Units m_SpecSheetUnits;
        private SpecSheetClassOrder m_ClassOrder;
        private SpecSheetAliasNames m_AliasNames;
        private SpecSheetHiddenNames m_HiddenNames;
        private BranchTableEditorSettings m_branchTableEditorSettings;
        private WallThicknessCriteria m_WallThicknessCriteria;
        
        private string m_LongDescPartFamilyStyle = string.Empty;
        private string m_LongDescPartSizeStyle = string.Empty;

        /// <summary>
        /// Null after the parameterless constructor, which is the one XmlSerializer uses.
        /// Deserialized instances therefore start with no spec until Specification is set or
        /// FromStream supplies one.
        /// </summary>
        private PipePartSpecification m_spec;

        public SpecSheetSettings()
        {
            m_spec = null;
            Construct();
        }

        /// <summary>
        /// The spec is assigned before Construct so that the child collections receive the same
        /// spec.
        /// </summary>
        public SpecSheetSettings(PipePartSpecification spec)
        {
            m_spec = spec;
            Construct();
        }

        /// <summary>
        /// The setter is internal, so only this assembly can change the spec binding.
        /// </summary>
        [XmlIgnore]
        public PipePartSpecification Specification
        {
            get { return m_spec; }
            internal set { m_spec = value; }
        }

		private void Construct()
		{
            // Each child collection is built with the current m_spec, so m_spec must be assigned
            // before this runs. Setting Specification later does not update these children.
            m_ClassOrder = new SpecSheetClassOrder(m_spec);
            m_AliasNames = new SpecSheetAliasNames(m_spec);
            m_HiddenNames = new SpecSheetHiddenNames(m_spec);
            m_WallThicknessCriteria = new WallThicknessCriteria(m_spec);

        }

		public void AcceptChanges()
		{
			// Hands saving to the spec; this throws NullReferenceException when m_spec is null, as
			// it is after the parameterless constructor.
			m_spec.SaveSpecSheetSettings();
		}

		public void RejectChanges()
		{
			// Asks the spec to load its spec sheet settings again; m_spec must be non-null here as
			// well.
			m_spec.LoadSpecSheetSettings();
		}

        internal void CopyFrom(SpecSheetSettings other)
        {
            // Scalars are copied by value, but class-type members are assigned by reference, so
            // afterwards this instance and other share the same collection objects. m_spec is left
            // unchanged.
            m_RangeDelimiter = other.RangeDelimiter;
            m_bDisplayColumnHeaders = other.DisplayHeaders;
            m_SpecSheetGrouping = other.SpecSheetGrouping;
            m_SpecSheetUnits = other.SpecSheetUnits;
            m_ClassOrder = other.ClassOrder;
            m_AliasNames = other.AliasNames;
            m_HiddenNames = other.HiddenNames;
            m_WallThicknessCriteria = other.WallThicknessMatchProperties;
            m_LongDescPartFamilyStyle = other.LongDescPartFamilyStyle;
            m_LongDescPartSizeStyle = other.LongDescPartSizeStyle;

            // Reads the field rather than the property, so a null in other stays null here instead
            // of being replaced by a new default object.
            m_branchTableEditorSettings = other.m_branchTableEditorSettings;
        }

		#region XML Section
		/// <summary>
		/// Built by whichever To or From method runs first, then reused by every later call on this
		/// type.
		/// </summary>
		static private XmlSerializer s_serializer;

		//file
		public void ToXmlFile(string filename)
		{
			// Creates or overwrites the file, and closes the writer after a successful write.
			StreamWriter sw = new StreamWriter(filename);

			ToXmlStreamWriter(sw);

			sw.Close();
		}

		//Stream
		public void ToXmlStream(Stream stream)
		{
			// The writer is not closed here, so the caller's stream stays open after this returns.
			StreamWriter sw = new StreamWriter(stream);

			ToXmlStreamWriter(sw);
		}

		//StreamWriter
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			// Lazy creation of the shared serializer; the first XML call on this type pays the
			// cost of building it.
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetSettings));
			}
			s_serializer.Serialize(writer, this);
		}

		//file
		static public SpecSheetSettings FromXmlFile(string filename)
		{
			// The finally block closes the file whether or not deserialization succeeds.
			StreamReader sr = new StreamReader(filename);

			SpecSheetSettings settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//Stream
		static public SpecSheetSettings FromXmlStream(Stream stream)
		{
			// Closing the StreamReader in finally also closes the caller's stream, so the stream
			// cannot be read again afterwards.
			StreamReader sr = new StreamReader(stream);

			SpecSheetSettings settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//StreamReader
		static public SpecSheetSettings FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetSettings));
			}

			try
			{
				// Any failure while deserializing, such as malformed XML, is caught and turned
				// into a new default instance with a null spec. A bad document therefore yields
				// default settings instead of an exception.
				return (SpecSheetSettings)s_serializer.Deserialize(reader);
			}
			catch (System.Exception )
			{
				return new SpecSheetSettings();
			}
		}

		//Stream
		public void ToStream(Stream stream)
		{
			// The write half paired with FromStream: it writes this instance as XML to the stream.
			ToXmlStream(stream);
		}

		//Stream
		public void FromStream(Stream stream)
		{
			// Deserializes a temporary instance, whose collections have a null spec because it
			// came from the parameterless constructor, and takes over its members by reference
			// through CopyFrom. The stream is closed by FromXmlStream.
			CopyFrom(FromXmlStream(stream));

            // The adopted collections must point back at this instance's spec. Without this, class
            // order comparisons and moves would dereference a null spec, and alias changes would
            // raise no events.
            AliasNames.Specification = m_spec;
            ClassOrder.Specification = m_spec;
            HiddenNames.Specification = m_spec;
        }

		#endregion
	}

    #endregion
	
	#region SpecSheetClassOrder

    /// <summary>
    /// Ordered list of category/class pairs, with Key as the category and Value as the class, where
    /// position sets spec sheet order. Matching is by Key and Value throughout, not by reference.
    /// The category moves gather all entries of a key into one contiguous block.
    /// </summary>
    [Serializable]
    [XmlType("SpecSheetClassOrder", IncludeInSchema = false)]
    public class SpecSheetClassOrder : ICollection<SpecSheetClassOrderItem>, IEnumerable<SpecSheetClassOrderItem>
    {
        //handle the insertion, deletion, update and retrieval of elements from the collection
        #region "ICollection Implementation"

        //holds our node collection
        private ArrayList m_Items = new ArrayList();

        public virtual void Clear() { m_Items.Clear(); }

        public virtual void Add(SpecSheetClassOrderItem Item) { m_Items.Add(Item); }

        /// <summary>
        /// Compares by Key and Value using string equality, so a new item with the same pair counts
        /// as contained.
        /// </summary>
        public virtual bool Contains(SpecSheetClassOrderItem Item)
        {
            for (int i=0;i<m_Items.Count;i++)
            {
                if (((SpecSheetClassOrderItem)m_Items[i]).Key == Item.Key
                    && ((SpecSheetClassOrderItem)m_Items[i]).Value == Item.Value)
                {
                    return true; 
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first position whose pair equals Item's, or -1 if none does. Elements that
        /// are not SpecSheetClassOrderItem are skipped by the as-cast.
        /// </summary>
        public int IndexOf(SpecSheetClassOrderItem Item)
        {
            SpecSheetClassOrderItem item = null;
            for (int i = 0; i < Count; i++)
            {
                item = m_Items[i] as SpecSheetClassOrderItem;
                if (item != null && item.Key == Item.Key && item.Value == Item.Value)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Example: with Count 3 and an array of length 5, startAt 2 fills slots 2 to 4, while
        /// startAt 3 throws because 3 + 3 exceeds 5. startAt must also be below arr.Length even
        /// when the collection is empty.
        /// </summary>
        public virtual void CopyTo(SpecSheetClassOrderItem[] arr, int startAt)
        {
            if (arr == null)
                throw (new ArgumentNullException());
            if (startAt < 0)
                throw (new ArgumentOutOfRangeException());
            if ((arr.Rank != 1) || (startAt >= arr.Length) || ((Count + startAt) > arr.Length))
                throw (new ArgumentException());
            for (int i = 0; i < Count; i++)
                arr[startAt + i] = this[i];
        }

        /// <summary>
        /// Each match is found by pair, and m_Items.Remove then deletes the first occurrence of
        /// that exact object.
        /// </summary>
        public virtual bool Remove(SpecSheetClassOrderItem Item) 
        { 
            for (int i = 0; i < Count; i++)
            {
                SpecSheetClassOrderItem item = m_Items[i] as SpecSheetClassOrderItem;
                if (item != null && item.Key == Item.Key && item.Value == Item.Value)
                {
                    m_Items.Remove(item);
                }
            }
            return true;
        }

        public virtual int Count { get { return m_Items.Count; } }

        public virtual bool IsReadOnly { get { return false; } }

        #endregion

        #region "IEnumerable Implementation"
        /// <summary>
        /// Yields through the indexer and checks Count again on each step.
        /// </summary>
        public virtual IEnumerator<SpecSheetClassOrderItem> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) 
            { 
                yield return this[i]; 
            }
        }

        //Explicit interface implementation for IEnumerable.GetEnumerator
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        #endregion

        /// <summary>
        /// Read-only indexer; positions outside 0 to Count - 1 throw IndexOutOfRangeException.
        /// </summary>
        public virtual SpecSheetClassOrderItem this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                {
                    throw new IndexOutOfRangeException();
                }
                return (SpecSheetClassOrderItem)m_Items[index];
            }
        }

        /// <summary>
        /// The compare methods and the two-argument moves read SpecSettings.SpecSheetGrouping
        /// through this field, so it must be non-null before they are called.
        /// </summary>
        private PipePartSpecification m_spec;

        public SpecSheetClassOrder()
        {
            m_spec = null;
        }

        public SpecSheetClassOrder(PipePartSpecification spec)
        {
            m_spec = spec;
        }

        [XmlIgnore]
        public PipePartSpecification Specification
        {
            get { return m_spec; }
            internal set { m_spec = value; }
        }

        /// <summary>
        /// Copies item references, not new items, so both collections then hold the same
        /// SpecSheetClassOrderItem objects.
        /// </summary>
        internal void CopyFrom(SpecSheetClassOrder other)
        {
            Clear();
            foreach (SpecSheetClassOrderItem item in other)
            {
                m_Items.Add(item);
            }
        }

        public int CompareCategories(string Category1, string Category2)
        {
            // When grouping is 0, both names become "Dummy". Both lookups then land on the same
            // entry, or both miss, so the result is always 0.
            if (m_spec.SpecSettings.SpecSheetGrouping == 0)
            {
                Category1 = "Dummy";
                Category2 = "Dummy";
            }

            // Each loop pass overwrites the index, so the last entry of each category wins.
            // IndexOf(item) finds the first entry with that pair. Example: keys A, A, B give 1 for
            // A and 2 for B, so the result is -1 and A sorts first.
            int iOrder1 = -1;
            int iOrder2 = -1;
            foreach (SpecSheetClassOrderItem item in this)
            {
                if (item.Key == Category1)
                {
                    iOrder1 = IndexOf(item);
                }
                if (item.Key == Category2)
                {
                    iOrder2 = IndexOf(item);
                }
            }
            // Ordinal name order is used only when neither category is listed.
            if (iOrder1 == -1 && iOrder2 == -1)
            {
                return string.Compare(Category1, Category2, StringComparison.Ordinal);
            }
            return iOrder1 - iOrder2;
        }

        public int CompareClasses(string CategoryName, string ClassName1, string ClassName2)
        {
            // Grouping 0 forces the category to "Dummy", so classes are ranked among the "Dummy"
            // entries. Grouping 1 forces both class names to "Dummy", which makes every result 0.
            if (m_spec.SpecSettings.SpecSheetGrouping == 0)
            {
                CategoryName = "Dummy";
            }
            else if (m_spec.SpecSettings.SpecSheetGrouping == 1)
            {
                ClassName1 = "Dummy";
                ClassName2 = "Dummy";
            }

            // Only entries whose Key equals the category count, and the last matching position
            // wins for each class.
            int iOrder1 = -1;
            int iOrder2 = -1;
            foreach (SpecSheetClassOrderItem item in this)
            {
                if (item.Key == CategoryName)
                {
                    if (item.Value == ClassName1)
                    {
                        iOrder1 = IndexOf(item);
                    }
                    if (item.Value == ClassName2)
                    {
                        iOrder2 = IndexOf(item);
                    }
                }
            }
            // If either class is missing under that category, ordinal class-name order decides
            // instead of position. Example: positions 4 and 2 give 2, so ClassName2 sorts first.
            if (iOrder1 == -1 || iOrder2 == -1)
            {
                return string.Compare(ClassName1, ClassName2, StringComparison.Ordinal);
            }
            return iOrder1 - iOrder2;
        }

        public void MoveUp(string Category, string Class)
        {
            // Uses the same "Dummy" substitution as CompareClasses, so the probe pair matches
            // entries the same way the comparisons look them up.
            if (m_spec.SpecSettings.SpecSheetGrouping == 0)
            {
                Category = "Dummy";
            }
            else if (m_spec.SpecSettings.SpecSheetGrouping == 1)
            {
                Class = "Dummy";
            }

            // A new probe item is enough because Move finds the entry by Key and Value, not by
            // reference.
            SpecSheetClassOrderItem CategoryClass = new SpecSheetClassOrderItem(Category, Class);

            Move(CategoryClass, true);
        }

        public void MoveDown(string Category, string Class)
        {
            if (m_spec.SpecSettings.SpecSheetGrouping == 0)
            {
                Category = "Dummy";
            }
            else if (m_spec.SpecSettings.SpecSheetGrouping == 1)
            {
                Class = "Dummy";
            }

            SpecSheetClassOrderItem CategoryClass = new SpecSheetClassOrderItem(Category, Class);

            Move(CategoryClass, false);
        }

        public void MoveUp(string CategoryName)
        {
            // Moves every entry of the category as one block, in front of the first entry of the
            // preceding category.
            Move(CategoryName, true);
        }

        public void MoveDown(string CategoryName)
        {
            Move(CategoryName, false);
        }

        private void Move(SpecSheetClassOrderItem RowCategoryClass, bool bMoveUp)
        {
            // Swaps an entry with its neighbour only when the neighbour has the same Key, so a
            // class never leaves its category. An unlisted pair, or an entry already at the end it
            // is moving toward, stays put.
            int Index = IndexOf(RowCategoryClass);

            if (Index == -1)
            {
                return;
            }
            if (bMoveUp && Index == 0)
            {
                return;
            }
            if (!(bMoveUp) && Index == this.m_Items.Count - 1)
            {
                return;
            }

            if (bMoveUp)
            {
                Index--;
            }
            else
            {
                Index++;
            }

            // Example: with A/x, A/y, moving A/y up gives Index 0. Since this[0].Key is A, A/y is
            // removed and reinserted at 0, giving A/y, A/x.
            if (this[Index].Key == RowCategoryClass.Key)
            {
                // After this, the list holds the RowCategoryClass object itself rather than the
                // item that was stored before.
                Remove(RowCategoryClass);
                m_Items.Insert(Index, RowCategoryClass);
            }
        }

        private void Move(string CategoryName, bool bMoveUp)
        {
            // startIndex and endIndex become the first and last positions holding the category;
            // the neighbouring category is read from just outside that range.
            int startIndex = -1;
            int endIndex = -1;

            int i;
            for (i = 0; i < Count; i++)
            {
                if (this[i].Key == CategoryName)
                {
                    if (startIndex == -1)
                    {
                        startIndex = i;
                    }
                    endIndex = i;
                }
            }

            if (bMoveUp)
            {
                // A category that is absent (-1) or already first (0) is left where it is.
                if (startIndex <= 0)
                {
                    return;
                }

                // Captured before any removal, because the indexes shift once the category's
                // entries are taken out.
                string target = ((SpecSheetClassOrderItem)m_Items[startIndex - 1]).Key;

                //Backward Remove all items with the given key.
                // This leaves a copy of every item in -listItemsToMove-
                ArrayList listItemsToMove = new ArrayList();
                // Scanning backwards collects the movers in reverse order; inserting each at the
                // same index below puts them back in their original order.
                for (int indexRemove = Count - 1; indexRemove >= 0; indexRemove--)
                {
                    SpecSheetClassOrderItem t = this[indexRemove];
                    if (t.Key == CategoryName)
                    {
                        listItemsToMove.Add(t);
                        this.Remove(t);  //Remove from the original array
                    }
                }

                //Step 2, get the new index of t target (should be one less now than -startIndex-)
                int targetIndex = -1;
                // The first entry of the target category, so the block lands in front of the whole
                // target category.
                for (int indexGetTarget = 0; indexGetTarget < this.m_Items.Count; indexGetTarget++)
                {
                    if (this[indexGetTarget].Key == target)
                    {
                        targetIndex = indexGetTarget;
                        break;
                    }
                }

                //Insert each mover in front of the target.
                for (int indexMover = 0; indexMover < listItemsToMove.Count; indexMover++)
                {
                    SpecSheetClassOrderItem mover = (SpecSheetClassOrderItem )listItemsToMove[indexMover];
                    // Example: for A1, B1, B2, C1 moving B up, the movers are B2, B1 and the list
                    // becomes A1, C1. targetIndex is 0, and inserting B2 then B1 at 0 gives B1,
                    // B2, A1, C1.
                    m_Items.Insert(targetIndex, mover);
                }
            }
            else     //Move Down one.  Basically the same thing, but going forward.
            {

                // Returns when the category's last entry is already at the end. An absent category
                // passes this check but gathers no movers, so nothing changes.
                if (endIndex >= Count - 1)
                {
                    return;
                }

                // The key of the category just after this block, captured before any removal.
                string target = this[endIndex + 1].Key;

                ArrayList listItemsToMove = new ArrayList();
                for (int index = Count - 1; index >= 0; index--)
                {
                    SpecSheetClassOrderItem t = this[index];
                    if (t.Key == CategoryName)
                    {
                        listItemsToMove.Add(t);
                        // Removes by object reference, whereas the upward branch removes by pair
                        // through Remove.
                        this.m_Items.Remove(t);
                    }
                }

                int targetIndex = -1;
                // There is no break, so targetIndex ends on the last entry of the target category
                // and the block lands after it.
                for (int index = 0; index < this.Count; index++)
                {
                    if (this[index].Key == target)
                    {
                        targetIndex = index;
                    }
                }

                for (int index = 0; index < listItemsToMove.Count; index++)
                {
                    SpecSheetClassOrderItem mover = (SpecSheetClassOrderItem)listItemsToMove[index];
                    // Example: for A1, B1, B2, C1, C2 moving B down, the movers are B2, B1 and the
                    // list becomes A1, C1, C2. targetIndex is 2, and inserting B2 then B1 at 3
                    // gives A1, C1, C2, B1, B2.
                    m_Items.Insert(targetIndex + 1, mover);
                }
            }
        }

		#region XML Section
		/// <summary>
		/// This serializer is separate from the one in SpecSheetSettings and is built on first use
		/// by this type's XML methods.
		/// </summary>
		static private XmlSerializer s_serializer;

		//file
		public void ToXmlFile(string filename)
		{
			StreamWriter sw = new StreamWriter(filename);

			ToXmlStreamWriter(sw);

			sw.Close();
		}

		//Stream
		public void ToXmlStream(Stream stream)
		{
			StreamWriter sw = new StreamWriter(stream);

			ToXmlStreamWriter(sw);
		}

		//StreamWriter
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetClassOrder));
			}
			s_serializer.Serialize(writer, this);
		}

		//file
		static public SpecSheetClassOrder FromXmlFile(string filename)
		{
			StreamReader sr = new StreamReader(filename);

			SpecSheetClassOrder order = null;

			try
			{
				order = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return order;
		}

		//Stream
		static public SpecSheetClassOrder FromXmlStream(Stream stream)
		{
			StreamReader sr = new StreamReader(stream);

			SpecSheetClassOrder order = null;

			try
			{
				order = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return order;
		}

		//StreamReader
		static public SpecSheetClassOrder FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetClassOrder));
			}
			// Unlike SpecSheetSettings.FromXmlStreamReader, a parse failure reaches the caller as
			// an exception, and a successful result has a null spec.
			return (SpecSheetClassOrder)s_serializer.Deserialize(reader);
		}

		
		#endregion
	}

    #endregion

	#region SpecSheetClassOrderItem
    /// <summary>
    /// One category/class pair; SpecSheetClassOrder treats Key as the category and Value as the
    /// class.
    /// </summary>
    [Serializable]
    [XmlType("SpecSheetClassOrderItem", IncludeInSchema = false)]
    public class SpecSheetClassOrderItem
    {
        public string Key
        {
            get { return m_Key; }
            set { m_Key = value; }
        }

        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        
        private string m_Key = string.Empty;
        private string m_Value = string.Empty;
        
        private PipePartSpecification m_spec;

        public SpecSheetClassOrderItem()
        {
            m_spec = null;
        }

        public SpecSheetClassOrderItem(PipePartSpecification spec)
        {
            // Attaches a spec but leaves Key and Value empty, while the pair constructor leaves
            // the spec null.
            m_spec = spec;
        }

        public SpecSheetClassOrderItem(string Key, string Value)
        {
            m_Key = Key;
            m_Value = Value;
        }

        [XmlIgnore]
        public PipePartSpecification Specification
        {
            get { return m_spec; }
            internal set { m_spec = value; }
        }

        internal void CopyFrom(SpecSheetClassOrderItem other)
        {
            // Copies only the pair and keeps this item's own spec.
            Key = other.Key;
            Value = other.Value;
        }

		#region XML Section
		static private XmlSerializer s_serializer;

		//file
		public void ToXmlFile(string filename)
		{
			StreamWriter sw = new StreamWriter(filename);

			ToXmlStreamWriter(sw);

			sw.Close();
		}

		//Stream
		public void ToXmlStream(Stream stream)
		{
			StreamWriter sw = new StreamWriter(stream);

			ToXmlStreamWriter(sw);
		}

		//StreamWriter
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetClassOrderItem));
			}
			s_serializer.Serialize(writer, this);
		}

		//file
		static public SpecSheetClassOrderItem FromXmlFile(string filename)
		{
			StreamReader sr = new StreamReader(filename);

			SpecSheetClassOrderItem item = null;

			try
			{
				item = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return item;
		}

		//Stream
		static public SpecSheetClassOrderItem FromXmlStream(Stream stream)
		{
			StreamReader sr = new StreamReader(stream);

			SpecSheetClassOrderItem item = null;

			try
			{
				item = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return item;
		}

		//StreamReader
		static public SpecSheetClassOrderItem FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetClassOrderItem));
			}
			// Parse failures reach the caller as exceptions, and the result has a null spec.
			return (SpecSheetClassOrderItem)s_serializer.Deserialize(reader);
		}

		
		#endregion
	}

    #endregion

	#region SpecSheetAliasNames
    /// <summary>
    /// Named collection of AliasName entries. When a spec is attached, each add and each successful
    /// removal is reported to it through FireAliasNameOperationOccurred.
    /// </summary>
    [Serializable]
    [XmlType("SpecSheetAliasNames", IncludeInSchema = false)]
    public class SpecSheetAliasNames : Autodesk.ProcessPower.DataObjects.PnPGenericNamedCollection<AliasName>
    {

        private PipePartSpecification m_spec;

        public SpecSheetAliasNames()
        {
            m_spec = null;
        }

        public SpecSheetAliasNames(PipePartSpecification spec)
        {
            m_spec = spec;
        }


        public PipePartSpecification Specification
        {
            get { return m_spec; }
            internal set { m_spec = value; }
        }

        public void AddNewAlias(AliasName Alias)
        {
            // Removes any alias with the same name first, which raises Removed if one existed, and
            // then the new alias raises Added.
            this.Remove(Alias.Name);
            Add(Alias);
        }


        public bool HasAlias(string ClassName)
        {
            // Delegates to the base collection's lookup by string.
            if (Contains(ClassName))
            {
                return true;
            }
            return false;
        }

        public string GetAlias(string ClassName)
        {
            // Falls back to the class name itself, so callers can show the result without calling
            // HasAlias first. Example: with no entry named "Elbow", the result is "Elbow".
            foreach (AliasName c in this)
            {
                if (c.Name == ClassName)
                {
                    return c.Alias;
                }
            }
            return ClassName;
        }

        public override bool Remove(string name)
        {
            if (!Contains(name))
            {
                return false;
            }
            // Fetched before removal so that the event can carry the removed object.
            AliasName item = this[name];
            bool bRet = base.Remove(name);
            if (m_spec!=null && bRet)
            {
                m_spec.FireAliasNameOperationOccurred(AliasNameOperationID.Removed, item); 
            }
            return bRet;
        }

        public override bool Remove(AliasName item)
        {
            bool bRet = base.Remove(item);
            // The event fires only when the base collection reports a removal.
            if (bRet && m_spec != null)
            {
                m_spec.FireAliasNameOperationOccurred(AliasNameOperationID.Removed, item); 
            }
            return bRet;
        }

        public override void Add(AliasName alias)
        {
            // Added fires after the base add, so an exception from the base add means no event.
            base.Add(alias);
            if (m_spec != null)
            {
                m_spec.FireAliasNameOperationOccurred(AliasNameOperationID.Added, alias);
            }
        }

        internal void CopyFrom(SpecSheetAliasNames other)
        {
            // Adds fresh AliasName copies through the overridden Add, so each one raises Added
            // when this collection has a spec.
            Clear();
            foreach (AliasName item in other)
            {
                Add(new AliasName(item.Name,item.Alias));
            }
        }

		#region XML Section
		static private XmlSerializer s_serializer;

		//file
		public void ToXmlFile(string filename)
		{
			StreamWriter sw = new StreamWriter(filename);

			ToXmlStreamWriter(sw);

			sw.Close();
		}

		//Stream
		public void ToXmlStream(Stream stream)
		{
			StreamWriter sw = new StreamWriter(stream);

			ToXmlStreamWriter(sw);
		}

		//StreamWriter
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetAliasNames));
			}
			s_serializer.Serialize(writer, this);
		}

		//file
		static public SpecSheetAliasNames FromXmlFile(string filename)
		{
			StreamReader sr = new StreamReader(filename);

			SpecSheetAliasNames settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//Stream
		static public SpecSheetAliasNames FromXmlStream(Stream stream)
		{
			StreamReader sr = new StreamReader(stream);

			SpecSheetAliasNames settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//StreamReader
		static public SpecSheetAliasNames FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetAliasNames));
			}
			// Parse failures reach the caller as exceptions, and the result has a null spec.
			return (SpecSheetAliasNames)s_serializer.Deserialize(reader);
		}

		
		#endregion
	}

    #endregion

	#region AliasName
    /// <summary>
    /// Maps a class name, held in the inherited Name, to a display alias. It finds its spec through
    /// the owning collection instead of storing one.
    /// </summary>
    [Serializable]
    [XmlType("AliasName", IncludeInSchema = false)]
    public class AliasName : Autodesk.ProcessPower.DataObjects.PnPCollectionItem
    {
        #region "Properties"

        public string Alias
        {
            get { return m_AliasName; }
            set 
            {
                // Modified fires before the new value is stored, so handlers that read Alias still
                // see the old alias.
                if ( this.Specification != null )
                {
                    this.Specification.FireAliasNameOperationOccurred(AliasNameOperationID.Modified, this); 
                }
                m_AliasName = value; 
            }
        }

        [XmlIgnore]
        public PipePartSpecification Specification
        {
            get 
            {
                // An item not owned by a SpecSheetAliasNames reports no spec and so raises no
                // events.
                SpecSheetAliasNames aliasNames = this.Owner as SpecSheetAliasNames;
                if (aliasNames == null)
                {
                    return null;
                }
                return aliasNames.Specification;
            }
        }

        #endregion

        #region "Private Fields"

        private string m_AliasName = string.Empty;
        #endregion

        #region "Constructors"

        public AliasName()
        {
        }

        public AliasName(string ClassName, string Alias)
        {
            this.Name = ClassName;
            // Sets the field directly, so construction raises no Modified event.
            this.m_AliasName = Alias;
        }

        #endregion
    }

    #endregion

	#region SpecSheetHiddenNames
    /// <summary>
    /// Untyped ArrayList of names. CopyFrom casts each element to string, so every element must be
    /// a string or null.
    /// </summary>
    [Serializable]
    [XmlType("SpecSheetHiddenNames", IncludeInSchema = false)]
    public class SpecSheetHiddenNames : ArrayList
    {
        private PipePartSpecification m_spec;

        public SpecSheetHiddenNames()
        {
            m_spec = null;
        }

        public SpecSheetHiddenNames(PipePartSpecification spec)
        {
            m_spec = spec;
        }

        [XmlIgnore]
        public PipePartSpecification Specification
        {
            get { return m_spec; }
            internal set { m_spec = value; }
        }

        internal void CopyFrom(SpecSheetHiddenNames other)
        {
            Clear();
            // Each element is cast to string by foreach, so a non-string element throws
            // InvalidCastException here.
            foreach (string item in other)
            {
                Add(item);
            }
        }

		#region XML Section
		static private XmlSerializer s_serializer;

		//file
		public void ToXmlFile(string filename)
		{
			StreamWriter sw = new StreamWriter(filename);

			ToXmlStreamWriter(sw);

			sw.Close();
		}

		//Stream
		public void ToXmlStream(Stream stream)
		{
			StreamWriter sw = new StreamWriter(stream);

			ToXmlStreamWriter(sw);
		}

		//StreamWriter
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetHiddenNames));
			}
			s_serializer.Serialize(writer, this);
		}

		//file
		static public SpecSheetHiddenNames FromXmlFile(string filename)
		{
			StreamReader sr = new StreamReader(filename);

			SpecSheetHiddenNames settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//Stream
		static public SpecSheetHiddenNames FromXmlStream(Stream stream)
		{
			StreamReader sr = new StreamReader(stream);

			SpecSheetHiddenNames settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//StreamReader
		static public SpecSheetHiddenNames FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(SpecSheetHiddenNames));
			}
			// Parse failures reach the caller as exceptions, and the result has a null spec.
			return (SpecSheetHiddenNames)s_serializer.Deserialize(reader);
		}

		
		#endregion
	}

    #endregion

	#region BranchTableEditorSettings
    /// <summary>
    /// Display options for the branch table editor, serialized as part of SpecSheetSettings. Enum
    /// fields start at their zero value, and the axis titles default to "Header" and "Branch".
    /// </summary>
    [Serializable]
    [XmlType("BranchTableEditorSettings", IncludeInSchema = false)]
    public class BranchTableEditorSettings
    {
        #region "Properties"
       
        public bool IsDisplayCellShaded
        {
            get {return m_bDisplayCellShaded; }
            set {m_bDisplayCellShaded = value;}
        }

        public string HorizontalAxisTitle
        {
            get { return m_strHorizontalAxisTitle; }
            set { m_strHorizontalAxisTitle = value; }
        }

        public string VerticalAxisTitle
        {
            get { return m_strVerticalAxisTitle; }
            set { m_strVerticalAxisTitle = value; }
        }

        public string LegendNotes
        {
            get { return m_strLegendNotes; }
            set { m_strLegendNotes = value; }
        }
       
        public DisplayLegendNotesType DisplayLegendNotesType
        {
            get { return m_eDisplayLegendNotesType; }
            set { m_eDisplayLegendNotesType = value; }
        }

        public DisplayBranchCellsStyle DisplayBranchCellsStyle
        {
            get { return m_eDisplayBranchCellsStyle; }
            set { m_eDisplayBranchCellsStyle = value; }
        }
		#endregion

        #region "Private fields"

        private string m_specFullName = string.Empty;

        private string m_strHorizontalAxisTitle = "Header";
        private string m_strVerticalAxisTitle = "Branch";

        private string m_strLegendNotes = string.Empty;

        private DisplayLegendNotesType m_eDisplayLegendNotesType;

        private bool m_bDisplayCellShaded;
        private DisplayBranchCellsStyle m_eDisplayBranchCellsStyle;
		#endregion

		#region "Constructors"

        public BranchTableEditorSettings()
		{

		}

		#endregion

		
	}

    #endregion

	#region WallThicknessCriteria
    /// <summary>
    /// ArrayList of criteria entries, exposed by SpecSheetSettings as WallThicknessMatchProperties.
    /// </summary>
    [Serializable]
    [XmlType("WallThicknessCriteria", IncludeInSchema = false)]
    public class WallThicknessCriteria : ArrayList
    {
        private PipePartSpecification m_spec;

        public WallThicknessCriteria()
        {
            m_spec = null;
        }

        public WallThicknessCriteria(PipePartSpecification spec)
        {
            m_spec = spec;
        }

        [XmlIgnore]
        public PipePartSpecification Specification
        {
            get { return m_spec; }
            internal set { m_spec = value; }
        }

        internal void CopyFrom(WallThicknessCriteria other)
        {
            Clear();
            // Each element is cast to string by foreach, so the list must hold only strings or
            // nulls for the copy to succeed.
            foreach (string item in other)
            {
                Add(item);
            }
        }

		#region XML Section
		static private XmlSerializer s_serializer;

		//file
		public void ToXmlFile(string filename)
		{
			StreamWriter sw = new StreamWriter(filename);

			ToXmlStreamWriter(sw);

			sw.Close();
		}

		//Stream
		public void ToXmlStream(Stream stream)
		{
			StreamWriter sw = new StreamWriter(stream);

			ToXmlStreamWriter(sw);
		}

		//StreamWriter
		public void ToXmlStreamWriter(StreamWriter writer)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(WallThicknessCriteria));
			}
			s_serializer.Serialize(writer, this);
		}

		//file
		static public WallThicknessCriteria FromXmlFile(string filename)
		{
			StreamReader sr = new StreamReader(filename);

			WallThicknessCriteria settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//Stream
		static public WallThicknessCriteria FromXmlStream(Stream stream)
		{
			StreamReader sr = new StreamReader(stream);

			WallThicknessCriteria settings = null;

			try
			{
				settings = FromXmlStreamReader(sr);
			}
			finally
			{
				sr.Close();
			}

			return settings;
		}

		//StreamReader
		static public WallThicknessCriteria FromXmlStreamReader(StreamReader reader)
		{
			if (s_serializer == null)
			{
				s_serializer = new XmlSerializer(typeof(WallThicknessCriteria));
			}
			// Parse failures reach the caller as exceptions, and the result has a null spec.
			return (WallThicknessCriteria)s_serializer.Deserialize(reader);
		}

		
		#endregion
	}

    #endregion

}
