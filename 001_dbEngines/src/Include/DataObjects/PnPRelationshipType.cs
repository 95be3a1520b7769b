using System;
using System.Data;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.DataObjects
{
	//======================================================



	public class PnPRelationshipType : IListSource, IDisposable
	{

		// The Database object this table belongs to
		private PnPDatabase				m_db;

		// The DataRow object that represents this table inside its DataTable
		// in the Database object
		private DataRow					m_row;

		// The name of the table
		// (we make it a member, because we need it even if not connected yet)
		private string					m_name;

		// Collection of columns
		private PnPRoleTypes				m_rolescoll;
		private PnPRelationshipProperties	m_propscoll;

		// Collection of rows
		PnPRelationships				m_relationships;

		// The DataTable we are wrapping
		private DataTable				m_table;

		// The list of columns aggregated in a StringCollection
		StringCollection				m_sellist;
		private Dictionary<string, int> m_ordinals;

		// Notifiers
		PnPRelationshipChangeEventHandler m_OnRelationshipDeleted;
		PnPRelationshipChangeEventHandler m_OnRelationshipDeleting;
		PnPNewRelationshipEventHandler    m_OnNewRelationship;

		private bool m_bSyncTimestampChanged;

		public bool NoticationsEnabled { get; set; } = true;


		//--------------------------------------------------
		// Constructors
		//

		// We use this one to create the PnPRelationshipType objects that live inside the
		// Database object
		//
		internal PnPRelationshipType(	PnPDatabase		db,
										DataTable		dbtab,
										DataRow			row)
		{
			// Initialize member variables
			//
			m_bSyncTimestampChanged = false;
			m_db = db;

			m_ordinals	= null;
			m_sellist	= null;

			InitializeFromDataSet(dbtab, row);
		}

		// We use this one to create stand alone PnPRelationshipType objects
		// that can later be inserted into a Database object
		//
		public PnPRelationshipType(string name)
		{
			// A null name throws here before the length check applies.
			if (name.Length > PnPDatabase.MaxColumnNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);
			
			// Initialize member variables
			//
			m_bSyncTimestampChanged = false;
			m_name = name;
			m_ordinals	= null;
			m_sellist	= null;

			// Create a DataTable object
			//
			m_table = new DataTable(name);

			// Add the mandatory columns to the new table
			//
			AddRelIDColumn(m_table);
			AddSyncColumns(m_table);

		    // Create the Columns and Rows collection objects
			//
			InitializeRolesCollection();
			InitializePropertiesCollection();
			InitializeRelationshipsCollection();
		}

		public void Dispose()
		{
			// Only the relationships collection is released, and IsDisposed relies on it being
			// null afterwards.
			if (m_relationships != null)
			{
				m_relationships.Dispose();
				m_relationships = null;
			}

			// GC Optimization.
			GC.SuppressFinalize(this);
		}

		public bool IsDisposed()
		{
			return (m_relationships == null);
		}


		//--------------------------------------------------
		// PnPRelationshipType API
		//

		// Retrieve the name of the table as in the database
		// It may be different from the name the DataTable has in-memory, because of 
		// case sensitivity issues with some databases.
		//
		public string		Name
		{
			get
			{
				return m_name;
			}
		}

		// The physical name (may differ from this.Name)
		//
		internal string	PhysicalName
		{
			get
			{
				return m_table.TableName;
			}
		}

		// The collection of columns in this table
		//
		public PnPRoleTypes	RoleTypes
		{
			get
			{
				return m_rolescoll;
			}
		}

		public PnPRelationshipProperties	Properties
		{
			get
			{
				return m_propscoll;
			}
		}

		// 
		public PnPRelationship CreateRelationship(KeyValuePair<string, int>[] roles)
		{
			PnPRelationship	newrel;
			DataRow	row;
			if (roles == null)
				throw new NullReferenceException();

			// One entry is required per role type. For example, a type with 2 roles needs exactly
			// 2 pairs.
			if (roles.Length != RoleTypes.Count)
				throw PnPException.Create(PnPCompletionStatus.RelationshipDegreeViolation);

			// Scan the roles and make sure they are used correctly
			//
			for (int i = 0; i < roles.Length; i++)
			{
				string	rolename = roles[i].Key;
				int	rolerow = roles[i].Value;

				// Is the role a valid one?
				//
				if (!RoleTypes.Contains(rolename))
					throw PnPException.Create(PnPCompletionStatus.RoleDoesNotExist);

				// Is the specified row actually a row in the database?
				//
				string	tablename = Database.GetRowTableName(rolerow);
				// The row id must map to a known table, or RowNotFound is thrown.
				if (string.IsNullOrEmpty(tablename))
					throw PnPException.Create(PnPCompletionStatus.RowNotFound);
				PnPTable tab = Database.Tables[tablename];

				// Does the specified row belong to the correct type?
				//
				PnPRoleType	role = RoleTypes[rolename];
				// The row's table must pass IsKindOf against the role's RelatedTable. The
				// exception carries the table, type and role names.
				if (!tab.IsKindOf(role.RelatedTable))
				{
					PnPException ex = PnPException.Create(PnPCompletionStatus.WrongRowForRole);
					ex.Parameters[PnPException.PARAM_TABLENAME] = tablename;
					ex.Parameters[PnPException.PARAM_RELATIONSHIPTYPE] = this.Name;
					ex.Parameters[PnPException.PARAM_ROLENAME] = rolename;
					throw ex;
				}

				// Mark base table row as modified
				//
				PnPRow	baserow = tab.Rows.Find(rolerow);
				// Rows that are still Added are not restamped, since they have not been
				// synchronised yet.
				if (baserow != null && baserow.RowState != DataRowState.Added)
					baserow.Timestamp = DateTime.UtcNow.Ticks;
			}

			// Create a relationship table
			//
			row = m_table.NewRow();
			// The id stays -1 until AddRelationship assigns a counter value.
			newrel = new PnPMemoryRelationship(this, row, -1);

			// Now that we have the relationship, we can set the roles,
			// the right way
			//
			for (int i = 0; i < roles.Length; i++)
			{
				string	rolename = roles[i].Key;
				int	rolerow = roles[i].Value;
				
				// Now set the role to the correct value
				//
				newrel[rolename] = rolerow;
			}

			// when we create the item it is up to date as far as syncing is concerned
			//
			newrel.RelationshipGuid = Guid.NewGuid();
			newrel.Timestamp = DateTime.UtcNow.Ticks;

			// We don't add the relationship to the database, because this
			// can be also used for creating temporary relationships.
			// We will leave this up to the caller of this method.

			return newrel;
		}


		// Get the collection of rows in this table
		//
		public PnPRelationships	Relationships
		{
			get
			{
				return m_relationships;
			}
		}


		// The Database object that this PnPRelationshipType belongs to. It is null if this
		// object has been created as a stand-alone.
		//
		public PnPDatabase	Database
		{
			get
			{
				return m_db;
			}
		}

		internal DataTable AsDataTable()
		{
			return m_table;
		}
		
		//--------------------------------------------------
		// Notification methods intended for the Database object
		//

		// Initializes the class from an existing record inside a Database object.
		// The row parameter is the row from PnPInformationSchema.RELATIONSHIPTYPES_TABLE table
		//
		internal void InitializeFromDataSet(DataTable dbtab,  DataRow row)
		{
			m_row = row;

			m_table = dbtab;
		
			// Initialize the in-memory parameters
			//
			InitalizeFromRow(row);

			// Create the Columns and Rows collection objects
			//
			InitializeRolesCollection();
			InitializePropertiesCollection();
			InitializeRelationshipsCollection();
		}
	
		internal void InitalizeFromRow(DataRow row)
		{
			// Read the name, which is written into the RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME cell
			//
			m_name				= (string)m_row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME];
		}
		
		internal void InitializeRolesCollection()
		{
			m_rolescoll = new PnPRoleTypes(this);
			m_rolescoll.Initialize();
		}

		internal void InitializePropertiesCollection()
		{
			m_propscoll = new PnPRelationshipProperties(this);
			m_propscoll.Initialize();
		}

		internal void InitializeRelationshipsCollection()
		{
			m_relationships = new PnPRelationships(this);
			m_relationships.Initialize();
		}

		internal void Adopt(PnPDatabase db,  DataTable tab, DataRow row)
		{
			m_db = db;
			m_table = tab;
			m_row = row;

			InitializeRelationshipsCollection();
		}

		internal void AddRole(PnPRoleType role)
		{
			// Create column object
			//
			DataColumn	col = role.AsDataColumn();
			try
			{
				// Clear internal arrays
				//
				m_sellist = null;
				m_ordinals = null;

				// Add this column to the table
				//
				m_table.Columns.Add(col);
			
				// Write the new record to the database (if this table is inside a Database)
				//
				if (Database!= null)
					Database.WriteRoleTypeRecord(this, role);
				
				RoleTypes.AddItem(role);

				role.Adopt(this, col, null);
			}
			catch (Exception ex)
			{
				// Remove the column from the table
				//
				if (col.Table == m_table)
					m_table.Columns.Remove(col.ColumnName);

				throw PnPException.Create(PnPCompletionStatus.FailedToAddRoleType, ex);
			}
		}

		internal void AddProperty(PnPRelationshipProperty prop)
		{
			// Clear internal arrays
			//
			m_sellist = null;
			m_ordinals = null;

			// Create column object
			//
			DataColumn				col = prop.AsDataColumn();
			try
			{
				m_table.Columns.Add(col);

				// Write the new record to the database (if this table is inside a Database)
				//
				if (Database != null)
					Database.WriteRelationshipPropertyRecord(this, prop);

				// Notify the columns collection that the row has been added
				//
				Properties.AddItem(prop);

				// Notify the prop object that its now attached to this type
				//
				prop.Adopt(this, col, null);
			}
			catch (Exception ex)
			{
				// Remove the column from the table
				//
				if (col.Table == m_table)
					m_table.Columns.Remove(col.ColumnName);

				throw PnPException.Create(PnPCompletionStatus.FailedToAddRelationshipProperty, ex, Name, prop.Name);
			}
		}

		internal void RemoveProperty(string propname)
		{
			// Clear internal arrays
			//
			m_sellist = null;
			m_ordinals = null;

			try
			{
				// Remove the column metadata from the Database (if this table is inside one)
				//
				if (Database != null)
					Database.DeleteRelationshipPropertyRecord(this, propname);
	
				// Remove the column object
				//
				PnPRelationshipProperty	prop = Properties[propname];
				// The database record is deleted before the column is removed. Nothing in the
				// catch block restores that record.
				m_table.Columns.Remove(propname);

				Properties.RemoveItem(prop);
			}
			catch (Exception ex)
			{
				throw PnPException.Create(PnPCompletionStatus.FailedToRemoveRelationshipProperty, ex, Name, propname);
			}
		}


		static internal DataColumn AddRelIDColumn(DataTable table)
		{
			DataColumn col = new DataColumn(PnPDatabase.PnPID, typeof(Int64));
			table.Columns.Add(col);
		
			// Add a primary key constraint

			table.Constraints.Add("PK", col, true);
			
			return col;
		}

		static internal void AddSyncColumns(DataTable table)
		{
			// Create the columns that never change
			//
			DataColumn					col = null;

			// PNPGUID column
			//
			col  = PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, 
    					PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, 
				    	typeof(Guid), -1, false);
			table.Columns.Add(col);

			// Create the TIMESTAMP column
			//
			col = PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, 
						PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, 
						typeof(Int64), -1, false);

			table.Columns.Add(col);
		}

		// Adds a PnPRelationship row to the database, using the internal object internal identifier as the identifier
		//
		internal void AddRelationship(PnPRelationship rel)
		{
			if (Database == null)
				throw PnPException.Create(PnPCompletionStatus.RelationshipIsNotPartOfDatabase);

			// Get a row identifier
			//
			int		relid = Database.GetNextCounterValue(PnPDatabase.RELATIONSHIPCOUNTER, PnPDatabase.PnPID);

			AddRelationship(relid, rel);
		}


		/// <summary>
		/// The caller supplies the id here. The other overload takes the next RELATIONSHIPCOUNTER
		/// value.
		/// </summary>
		internal void AddRelationship(int relid, PnPRelationship newrel)
		{
			if (Database == null)
				throw PnPException.Create(PnPCompletionStatus.RelationshipIsNotPartOfDatabase);

			// Keep a reference to the underlying memory row
			//
			PnPMemoryRelationship	memrow = newrel as PnPMemoryRelationship;
			if (memrow == null)
				throw PnPException.Create(PnPCompletionStatus.Failed);

            // The duplicate check runs before any state changes, so a rejected add leaves the
            // table, collections and base rows untouched.
            if (RelationshipExists(memrow))
                throw PnPException.Create(PnPCompletionStatus.DuplicatedRelationship);

			// Write the data down to the DataTable
			//
			DataRow				datarow = memrow.GetDataRow();
			// The id must be set before Rows.Add, because PnPID is the primary key. A repeated id
			// makes Add throw after the duplicate check has already passed.
			datarow[PnPDatabase.PnPID] = relid;
			memrow.RelationshipId = relid;
			
			// Update database
			//			
			m_table.Rows.Add(datarow);
			
			// Update base tables
			//
			SetRelatedRowsAsModified(memrow);

			// Update collection
			//
			Relationships.AddItem(memrow);
			
			// Update relations
			//
			Database.InsertRowRelations(memrow);
			// Clears any deleted-list entry for this id, so re-adding an id that was removed
			// earlier is not also written as a delete.
			Database.RemoveDeletedRelationship(relid);

            if (NoticationsEnabled)
	            // Notification
		        Database.OnRelationshipOperationOccurred(PnPOperationCode.NewRelationship, memrow);
			if (NoticationsEnabled)
				OnNewRelationship(new PnPNewRelationshipEventArgs(memrow));
		}
		
		internal bool RelationshipExists(PnPMemoryRelationship rel)
        {
            // Searches by the Many role with the smallest CardinalityMeasure, which keeps the
            // candidate list short. If no role is Many, it falls back to the first role, so a type
            // needs at least one role here.
            PnPRoleType bestRole = null;
            int countRows = int.MaxValue;
            foreach (PnPRoleType role in RoleTypes)
            {
                if (role.Cardinality == RoleCardinality.Many && role.CardinalityMeasure < countRows)
                {
                    bestRole = role;
                    countRows = role.CardinalityMeasure;
                }
            }
            if (bestRole == null)
                bestRole = RoleTypes[0];

            // The in-memory index is used only when every related base row is already loaded.
            // Otherwise GetRelationships is used, which may load rows from the store.
            bool bAllRowsLoaded = true;
            foreach (PnPRoleType role in RoleTypes)
            {
                int rowId = rel[role];
                if (!Database.IsBaseRowLoaded(rowId))
                {
                    bAllRowsLoaded = false;
                    break;
                }
            }

            PnPRelationship[] list = null;
            if (bAllRowsLoaded)
                list = GetCachedRelationships(bestRole, rel[bestRole]);
            else
                list = GetRelationships(new KeyValuePair<string, int>(bestRole.Name, rel[bestRole]));

            if (list != null && list.Length > 0)
            {
                // Feeds the observed count back into the role's measure, which steers the choice
                // of role in later duplicate checks.
                bestRole.AdjustMeasure(list.Length);
                foreach (PnPRelationship r in list)
                {
                    // Duplicates are exact matches on every role value. Property values are not
                    // compared.
                    bool bIsEqual = true;
                    foreach (PnPRoleType role in RoleTypes)
                    {
                        int val2 = r[role]; 
                        int val1 = rel[role];
                        if (val2 != val1)
                        {
                            bIsEqual = false;
                            break;
                        }
                    }
                    if (bIsEqual)
                        return true;
                }
            }

            return false;
        }

		internal void SetRelatedRowsAsModified(PnPRelationship rel)
		{
			foreach (PnPRoleType role in RoleTypes)
			{
				int rowid = rel[role];
				PnPRow	row = Database.PrincipalBaseTable.Rows.Find(rowid);
				// SetModified is only valid on Unchanged rows. Rows already Added, Modified or
				// Deleted keep their state, and their timestamp is not touched.
				if (row != null && row.RowState == DataRowState.Unchanged)
				{
					row.SetModified();
					row.Timestamp = DateTime.UtcNow.Ticks;
				}
			}
		}

		internal PnPRelationship UneraseRelationship(int relId)
		{
			if (Database == null)
				throw PnPException.Create(PnPCompletionStatus.RelationshipIsNotPartOfDatabase);

			// Un-delete database
			//
			PnPRelationship	rel = Database.UndeleteRelationship(relId);
			if (rel != null)
			{
				// Update collection
				//
				Relationships.AddItem(rel);
			
				// Update relations
				//
				Database.InsertRowRelations(rel);
				Database.RemoveDeletedRelationship(relId);
				
				// Update base tables
				//
				SetRelatedRowsAsModified(rel);

				// Notification
				//
				if (NoticationsEnabled)
					Database.OnRelationshipOperationOccurred(PnPOperationCode.NewRelationship, rel);
			}

			return rel;
		}

		internal  bool RemoveRelationship(PnPRelationship delrel)
		{
			if (Database == null)
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);
			// The version check runs before any argument checks or state changes.
			Database.CheckVersion();

			if (delrel == null)
				throw new NullReferenceException();

			// Keep a reference to the underlying memory row
			//
			PnPMemoryRelationship	memrow = delrel as PnPMemoryRelationship;
			if (memrow == null)
				throw PnPException.Create(PnPCompletionStatus.Failed);

			// Assume all goes well
			//
			bool	bResult = true;

			int relid = memrow.RelationshipId;
			if (NoticationsEnabled)
			{
				// The Deleting event fires before the collection, relations and base rows change,
				// so handlers still see the relationship in place.
				OnRelationshipDeleting(new PnPRelationshipChangeEventArgs(PnPRelationshipAction.Delete, memrow, this.Name, relid));

				// Notification
				Database.OnRelationshipOperationOccurred(PnPOperationCode.RelationshipDeleted, memrow);
			}

			// Update collection
			//
			Relationships.RemoveItem(memrow, relid);
			
			// Update relations
			//
			Database.RemoveRowRelations(memrow);
			
			// Update base tables
			//
			SetRelatedRowsAsModified(delrel);

			// Update database
			//
			Database.AddDeletedRelationship(relid, memrow);

			// Notification
			if (NoticationsEnabled)
				Database.OnRelationshipOperationOccurred(PnPOperationCode.RelationshipAfterDeleted, memrow);


			// Mark the DataRow-class Relationship as Deleted
			//
			DataRow	row = memrow.GetDataRow();
			// Under DataRow semantics, deleting a row whose state is Added removes it outright and
			// leaves it Detached. Such a relationship never reached the store, so it is taken off
			// the deleted list again.
			row.Delete();
			if (row.RowState == DataRowState.Detached)
				Database.RemoveDeletedRelationship(relid);

			// Send event to caller
			//
			if (NoticationsEnabled)
				OnRelationshipDeleted(new PnPRelationshipChangeEventArgs(PnPRelationshipAction.Delete, memrow, this.Name, relid));

			return bResult;
		}

		public int[] FindRelatedRows(KeyValuePair<string, int> namedRole, string inRoleName)
		{
			PnPRoleType roleType = RoleTypes[namedRole.Key];
			if (Database.UsingPersistentLocalCache)
			{
				PnPRelationship[] relationships = roleType.SelectRelationships(namedRole.Value);

				List<int>	list = new List<int>();
				foreach (PnPRelationship rel in relationships)
				{
					int hisrow = rel[inRoleName];
					// Only positive row ids are returned, so a role value that is zero or negative
					// counts as no related row.
					if (hisrow > 0)
						list.Add(hisrow);
				}

				return list.ToArray();
			}
			
			// If the base row cannot be loaded, the result is an empty array rather than null.
			if (!Database.LoadBaseRow(namedRole.Value))
				return new int[0];

			HashSet<int> rowIds = roleType.GetRelationshipIds(namedRole.Value);
			List<int> relatedRowIds = new List<int>();
			if (rowIds != null)
				foreach (int rowId in rowIds)
				{
					PnPRelationship rel = Relationships.Find(rowId);
					int relatedRowId = rel[inRoleName];
					if (relatedRowId > 0)
						relatedRowIds.Add(relatedRowId);
				}
			return relatedRowIds.ToArray();
		}

        public int[] FindRelatedRows(string namedRole, PnPRowIdArray rowids, string inRoleName)
		{
			List<int>	relatedrows = new List<int>();

            // Related rows are deduplicated across all input rows and keep their first-seen order.
            Dictionary<int, bool> seen = new Dictionary<int, bool>();
			if (Database.UsingPersistentLocalCache)
			{
                PnPRelationship[] rels = (RoleTypes[namedRole].SelectRelationships(rowids));
                foreach (PnPRelationship rel in rels)
                {
                    int relid = rel[inRoleName];
                    if (relid > 0 && !seen.ContainsKey(relid))
                    {
                        relatedrows.Add(relid);
                        seen[relid] = false;
                    }
                }
				return relatedrows.ToArray();
			}

			foreach (int rowid in rowids)
			{
				int[] result = FindRelatedRows(new KeyValuePair<string, int>(namedRole, rowid), inRoleName);
				if (result != null)
					foreach (int relatedRowId in result)
                        if (!seen.ContainsKey(relatedRowId))
                        {
                            relatedrows.Add(relatedRowId);
                            seen[relatedRowId] = false;
                        }
			}
			return relatedrows.ToArray();
		}

		public bool HasRelatedRows(KeyValuePair<string, int> namedRole, string inRoleName)
		{
			PnPRoleType roleType = RoleTypes[namedRole.Key];
			if (Database.UsingPersistentLocalCache)
				return roleType.HasRelationships(namedRole.Value);
			else
			{
				int [] relatedRowIds = FindRelatedRows(namedRole, inRoleName);
				return (relatedRowIds != null && relatedRowIds.Length > 0);
			}
		}


		// Get all the relationships that bear this exact value for a given role
		//
		public PnPRelationship[] GetRelationships(KeyValuePair<string, int> namedRole)
		{
			PnPRoleType roleType = RoleTypes[namedRole.Key];
			if (Database.UsingPersistentLocalCache)
				return roleType.SelectRelationships(namedRole.Value);
			else
			{
				if (!Database.LoadBaseRow(namedRole.Value))
					return new PnPRelationship[0];

				HashSet<int> rowIds = roleType.GetRelationshipIds(namedRole.Value);
				List<PnPRelationship> rels = new List<PnPRelationship>();
				if (rowIds != null)
					foreach (int rowId in rowIds)
					{
						PnPRelationship rel = Relationships.Find(rowId);
        			    if (rel != null)
					        rels.Add(rel);
					}
                return rels.ToArray();
			}
		}
		
		// Get all the relationships that are stored in memory and bear this exact value for a given role
		//
		internal PnPRelationship[] GetCachedRelationships(PnPRoleType role, int rowid)
		{
			HashSet<int> rowIds = role.GetRelationshipIds(rowid);
			System.Collections.ArrayList rels = new System.Collections.ArrayList();
			if (rowIds != null)
				foreach (int rowId in rowIds)
				{
					PnPRelationship rel = Relationships.Find(rowId);
					if (rel != null)
						rels.Add(rel);
				}

			return (PnPRelationship[])rels.ToArray(typeof(PnPRelationship));
		}

		public void DeleteRowRelationships(int rowid)
		{
			// Ids are collected into a set first. A relationship that names the row in two roles
			// is then removed only once, and the role indexes are not changed while they are being
			// enumerated.
			HashSet<int> list = new HashSet<int>();
			foreach (PnPRoleType role in RoleTypes)
			{
				HashSet<int> rowIds = role.GetRelationshipIds(rowid);
				if (rowIds != null)
					foreach (int rowId in rowIds)
					{
						list.Add(rowId);
					}
			}
			foreach (int relId in list)
			{
				PnPRelationship rel = Relationships.Find(relId);
				RemoveRelationship(rel);
			}
		}

		public PnPRelationship[] Select()
		{
			return Select((PnPRowIdArray)null);
		}
		public PnPRelationship[] Select(PnPRowIdArray relIds)
		{
			return Select(relIds, true);
		}

		public PnPRelationship[] Select(PnPRowIdArray relIds, bool bSyncCache)
		{
			// Local caching database
			//
			if (Database.UsingPersistentLocalCache)
			{
                // The rows from the store are merged with the in-memory relationships keyed by id.
                // A cached object replaces the store row with the same id, so pending local edits
                // win.
                Dictionary<int, PnPRelationship> seen = new Dictionary<int, PnPRelationship>();

				ArrayList	res = Database.SelectRelationshipRows(this, relIds, bSyncCache);
				if (relIds == null)
					foreach (PnPRelationship rel in Relationships)
					{
						seen[rel.RelationshipId] = rel;
					}
				else
					foreach (int rowId in relIds)
					{
						PnPRelationship rel = Relationships.FindCached(rowId);
						if (rel != null)
							seen[rel.RelationshipId] = rel;
					}

                ArrayList res2 = res;
                // When nothing is cached and nothing is pending deletion, the store result is
                // returned as it is.
                if (seen.Count > 0 || Database.HasDeletedRelationships())
                {
                    res2 = new ArrayList();
                    if (res != null)
                        foreach (PnPRelationship rel in res)
                        {
                            int rowid = rel.RelationshipId;
                            // Relationships deleted locally but not yet written are left out.
                            if (!Database.IsRelationshipDeleted(rowid))
                            {
                                PnPRelationship rel2 = null;
                                if (seen.TryGetValue(rowid, out rel2))
                                {
                                    res2.Add(rel2);
                                    seen.Remove(rowid);
                                }
                                else
                                    res2.Add(rel);
                            }
                        }
                    // Cached relationships with no store row, such as new ones, are appended after
                    // the store rows.
                    foreach (KeyValuePair<int, PnPRelationship> pair in seen)
                        res2.Add(pair.Value);
                }

                // A null store result with no merge becomes an empty array, never null.
                if (res2 == null)
                    return new PnPRelationship[0];
                else
                    return (PnPRelationship[])res2.ToArray(typeof(PnPRelationship));

			}
			else
			{
				HashSet<int>	seen = new HashSet<int>();
				List<PnPRelationship> list = new List<PnPRelationship>();

				Database.FillPnPRelationship(this, relIds);
				if (relIds != null)
				{
					// Requested ids are deduplicated and returned in request order. Ids with no
					// cached relationship are skipped without error.
					foreach (int rowId in relIds)
					{
						if (!seen.Contains(rowId))
						{
							seen.Add(rowId);
							PnPRelationship rel = Relationships.FindCached(rowId);
							if (rel != null)
								list.Add(rel);
						}
					}
				}
				else
				{
					foreach (PnPRelationship rel in Relationships)
						list.Add(rel);
				}
				return list.ToArray();
			}
		}

		public PnPRelationship[] Select(Guid[] relids)
		{
			return Select(relids, true);
		}

		public PnPRelationship[] Select(Guid[] relids, bool bSyncCache)
		{
			Dictionary<Guid, bool>	idlist = new Dictionary<Guid, bool>();
			// Every relationship of the type is loaded, then filtered by GUID. A null array
			// throws, and GUIDs with no match are ignored.
			foreach (Guid guid in relids)
				idlist[guid] = false;

			ArrayList	alist = new ArrayList();
			PnPRelationship[] all = Select((PnPRowIdArray)null, bSyncCache);
			foreach (PnPRelationship rel in all)
			{
				if (idlist.ContainsKey(rel.RelationshipGuid))
					alist.Add(rel);
			}

			return (PnPRelationship[])alist.ToArray(typeof(PnPRelationship));
		}

		public PnPRelationship[] SelectHasRowId(int rowId)
		{
			ArrayList	alist = new ArrayList();
            foreach (PnPRoleType roleType in RoleTypes)
            {
                PnPRelationship[] rels = GetRelationships(new KeyValuePair<string, int>(roleType.Name, rowId));
                if (rels != null)
                {
                    foreach (PnPRelationship rel in rels)
                        alist.Add(rel);
                }
            }

			return (PnPRelationship[])alist.ToArray(typeof(PnPRelationship));
		}

		// Properties of the whole table
		//
		public bool HasRelationships
		{
			get
			{
                // Loaded relationships answer without a store query. Only an empty in-memory
                // collection falls back to the database, and a stand-alone type then reports
                // false.
                if (Relationships.Count > 0)
                    return true;
				if (Database == null)
					return false;
				return Database.TableHasRelationships(this);
			}
		}


		internal PnPMemoryRelationship CacheDirectRelationship(PnPDirectRelationship rel, bool bRefreshCached)
		{
			PnPRowIdArray	rowids = new PnPRowIdArray();
			int rowId = rel.RelationshipId;
			rowids.AddLast(rowId);

			LoadRelationshipRow(rel, bRefreshCached);
			// Builds the wrapper for the row just loaded, so that FindCached can return it as a
			// memory relationship.
			Relationships.Initialize(rowids);

			return (PnPMemoryRelationship)Relationships.FindCached(rowId);
		}

		internal void LoadRelationshipRow(PnPDirectRelationship rel, bool bRefreshCached)
		{
			object[]	vals = rel.Values;
			if (vals != null)
				m_table.LoadDataRow(vals, LoadOption.PreserveChanges);
		}

		
		internal StringCollection	SelectListColumns
		{
			get
			{
                if (m_sellist == null)
				{
                    // Ordinals match column names case-insensitively but follow the DataTable
                    // column order. For a new type that order is PnPID, the GUID, TIMESTAMP, then
                    // roles and properties in the order they were added.
                    m_ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int i = 0;
					m_sellist = new StringCollection();
					foreach (DataColumn col in m_table.Columns)
                    {
                        m_sellist.Add(col.ColumnName);
                        m_ordinals[col.ColumnName] = i;
                        i++;
                    }
				}
				return m_sellist;
			}
		}
		
		internal Dictionary<string, int>	SelectListColumnOrdinals
		{
			get
			{
                // Reading SelectListColumns rebuilds m_ordinals too, because both caches are built
                // in the same pass and cleared together. Reading m_ordinals directly after a
                // column change would return null.
                _ = SelectListColumns;
                return m_ordinals;
			}
		}
		
		internal int GetColumnOrdinal(string colname)
		{
			// Forces the column caches to rebuild first, so m_ordinals is never null here. Returns
			// -1 for an unknown name rather than throwing.
			_ = SelectListColumns;
            if (m_ordinals.TryGetValue(colname, out int ord))
                return ord;
            return -1;
		}
		
		//--------------------------------------------------
		// Disconnecting everything
		//

		internal	void Disconnecting()
		{
			RoleTypes.Disconnecting();
		}



		//--------------------------------------------------
		// IListSource implementation
		//

		public System.Collections.IList GetList()
		{
			return new PnPDataView(this);
		}

		public bool ContainsListCollection
		{
			get
			{
				return false;
			}
		}

		//--------------------------------------------------
		// Event handling
		//

		public event PnPRelationshipChangeEventHandler RelationshipDeleting
		{
			add
			{
				m_OnRelationshipDeleting += value;
			}
			remove
			{
				m_OnRelationshipDeleting -= value;
			}
		}

		public event PnPRelationshipChangeEventHandler RelationshipDeleted
		{
			add
			{
				m_OnRelationshipDeleted += value;
			}
			remove
			{
				m_OnRelationshipDeleted -= value;
			}
		}

		public event PnPNewRelationshipEventHandler NewRelationship
		{
			add
			{
				m_OnNewRelationship += value;
			}
			remove
			{
				m_OnNewRelationship -= value;
			}
		}

		void OnRelationshipDeleted(PnPRelationshipChangeEventArgs args)
		{
			if (m_OnRelationshipDeleted != null)
				m_OnRelationshipDeleted(this, args);
		}

		void OnRelationshipDeleting(PnPRelationshipChangeEventArgs args)
		{
			if (m_OnRelationshipDeleting != null)
				m_OnRelationshipDeleting(this, args);
		}

		void OnNewRelationship(PnPNewRelationshipEventArgs args)
		{
			if (m_OnNewRelationship != null)
				m_OnNewRelationship(this, args);
		}



		internal DateTime	LastSyncDateTime
		{
			get
			{
				DateTime timestamp = new DateTime();
				// Returns the default DateTime (0 ticks) for a stand-alone type or an unset
				// timestamp.
				if (m_row == null || m_row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP] is DBNull)
					timestamp = new DateTime();
				else
					timestamp = new DateTime(Convert.ToInt64(m_row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP]));
				return timestamp;
			}

			set
			{
				// On a stand-alone type the value is dropped and the change flag stays unset.
				if(m_row == null)
					return;

				m_bSyncTimestampChanged = true;
				m_row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP] = value.Ticks;
			}
		}

		internal bool WasLastSyncDateTimeChanged 
		{
			set
			{
				m_bSyncTimestampChanged = value;
			}

			get
			{
				return m_bSyncTimestampChanged;
			}
		}
	}


}
