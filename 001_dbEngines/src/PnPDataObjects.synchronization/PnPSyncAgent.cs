using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

using System.Resources;
namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
	// Summary:
	//     The main object used to run snchronization and handle events, conflicts, respecting options, and
	//     resulting outcome of the synchronization.  The provider to be syncrhonized with is passed to this object.

	// Remarks:
	//     An instance of PnPSyncAgent is constructed in Server or Client code specifying a
	//     client or server provider to be syncrhonized with and a sync direction.  Options to synchronize
	//     metadata can also be specified. Conflict resolution policies can also be specified and a
	//     default resolver will be instantiated.  Alternatively, a custom conflict resolver can be instantiated
	//     and assigned.  Additional policies also control how data and meta data are merged. Once the
	//     client and server providers are set, the provider operation options can be specified to configure
	//     and tune the syncrhonization process.  The client or server code can then start the
	//     synchronization process.  First a list of conflicts can optionally be requested. Conflicts
	//     can be inspected and resolution options (choose client, choose server, merge
	//     client/server) set.  The agent synchronize function is called.  The agent synchronize function creates
	//     snapshots from the respective provider dbs and causes the providers to collect conflicts.
	//     Agent Options to synchronize meta data are processed against the collected conflicts.  Meta data
	//     will be synchronized before data based on the options set.   Once met tadata is synchronized
	//     the data is syncrhonized conditioned on the accumulated list of conflicts and preset conflict
	//     options and subsequent conditions encountered such as foreign key relationships, event handlers,
	//     etc.  Custom OnProgress events can be subscribed to get feedback on the syncrhonization process
	//     for custom status reporting.  These events are not connected to the cancel process in this
	//     version of the sync client.  Forward declaration of the synchronization progress event is in the PnPSyncAgent class.
	//     Forward declaration of the conflict resolution interface can be found in the PnPSyncConflictResolver class.
	//     Forward declaration of  SynchronizeChanges() can be found in the PnPSyncProvider class.
	//
	public abstract class PnPSyncAgent
	{
		#region Protected fields
		// Hold server data and utilities (e.g. sync progress events)
		protected PnPSyncProvider m_server;
		
		// Hold client data and utilities (e.g. sync progress events)
		protected PnPSyncProvider m_client;
		#endregion Protected fields

		#region Private fields
		private PnPSyncProgressEventHandler m_progressHandler;

		private IPnPSyncConflictResolver m_resolver = null;

		private PnPSyncConflicts m_conflicts = null;
		private List<PnPSyncId> m_syncIdConflicts;

		private bool m_bSyncMetadata = false;
		private PnPSyncDirection m_direction;
		private PnPSyncConflictResolution m_resolution;

		#endregion Private fields



		#region public abstract
		// Abstract method to allow syncronization agent provider and client objects to gather a list of possible conflicts.
		// This action is independent from actually performing the syncrhonization.
		// A client application can use this method to determine if conflicts exist before executing the syncgronization.
		// It can also be used to test conflics throughout a prototyping process, or to provide a status or warning dialog.
		//
		public abstract void CollectConflicts();

		// Syncronizes data elements based on the condition of meta data and resolving any occurred conflicts.
		//
		public abstract void Synchronize();

		#endregion public abstract

		#region Protected
		//Abstract constructor
		protected PnPSyncAgent(PnPSyncDirection dir, PnPSyncConflictResolution resolution)
		{
			m_client = null;
			m_server = null;
			m_progressHandler = null;
			m_resolver = new PnPSyncDefaultConflictResolver(dir, resolution);
			m_syncIdConflicts = new List<PnPSyncId>();
			m_conflicts = new PnPSyncConflicts();
			m_bSyncMetadata = false;
			m_direction = dir;
			m_resolution = resolution;
		}
		#endregion

		#region properties
		public PnPSyncProvider ClientProvider
		{
			get
			{
				return m_client;
			}
			set
			{
				m_client = value;
			}
		}

		public PnPSyncProvider ServerProvider
		{
			get
			{
				return m_server;
			}
			set
			{
				m_server = value;
			}
		}

		// Allows agent options to specify if convergence of meta data structures should occur prior to data
		// synchronization.
		//
		// NOTE: For incremental updates, metadata sync may not be neccessary as future updated will
		//			be merged to this revision of the metadata.
		//
		public bool SynchronizeMetadata
		{
			get
			{
				return m_bSyncMetadata;
			}
			set
			{
				m_bSyncMetadata = value;
			}
		}

		// Allows agent options to specify direction of synchronization (i.e. Bi-Directional, Server | Client Only)
		//
		public PnPSyncDirection Direction
		{
			get
			{
				return m_direction;
			}
			set
			{
				m_direction = value;
			}
		}

		// Allows agent options to specify default conflict resolution option (i.e. ChooseServer, ChooseClient, etc)
		//
		public PnPSyncConflictResolution Resolution
		{
			get
			{
				return m_resolution;
			}
			set
			{
				m_resolution = value;
			}
		}

		// Exposes a method to assign a custom conflict resolver that implements specific conflict resolution options
		//
		public IPnPSyncConflictResolver ConflictResolver
		{
			get
			{
				return m_resolver;
			}
			set
			{
				m_resolver = value;
			}
		}

		// Exposes collection of sync conflicts.  Details of conflict data can be used to determine specifics of a
		// conflict to make a resolution decision in the absence of a custom resolver.
		//
		public PnPSyncConflicts Conflicts
		{
			get
			{
				return m_conflicts;
			}
		}


		// The primary event of the sync client used to communicate progress of a synchroinzation event to a client event handler.  A client
		// can add options, watch the up-download status, registger a conflict handler, etc with this event.
		//
		public event PnPSyncProgressEventHandler OnSyncProgress
		{
			add {m_progressHandler +=value;}
			remove {m_progressHandler -=value;}
		}
		#endregion properties

		protected void FireSyncProgress(PnPSyncProgressEventArgs args)
		{
			if (m_progressHandler != null)
				m_progressHandler(this, args);
		}

        // Collect metadata conflicts across the current provider and target provider databases.
        protected void CollectMetadataConflicts()
        {
			PnPSyncProvider sourceDatabase=null;
			PnPSyncProvider targetDatabase=null;
			if (Direction == PnPSyncDirection.ToServerOnly)
			{
				sourceDatabase = ServerProvider;
				targetDatabase = ClientProvider;
			}
			else if (Direction == PnPSyncDirection.ToClientOnly)
			{
				sourceDatabase = ClientProvider;
				targetDatabase = ServerProvider;
			}
			else
				return;

            CollectTableMetadataConflicts(sourceDatabase, targetDatabase);
            CollectRelationshipMetadataConflicts(sourceDatabase, targetDatabase);
        }

		// Collect metadata table conflicts across the current provider and target provider databases.  The tables
		// common to both client and server are forwarded to the column conflict collector.
		//
		private void CollectTableMetadataConflicts(PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			PnPDatabase sdb = sourceProvider.Database;
			PnPDatabase tdb = targetProvider.Database;
			StringCollection ss = new StringCollection();
			foreach(PnPTable tt in tdb.Tables)
			{
				if (!sdb.Tables.Contains(tt.Name))
				{
					PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.TableRemove, tt.Name, sourceProvider, targetProvider);
					Conflicts.AddMetadataConflict(smc);
				}
				else
				{
					PnPTable ts = sdb.Tables[tt.Name];
					if (tt.SchemaRevision != ts.SchemaRevision)
					{
						PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.TableUpdate, tt.Name, sourceProvider, targetProvider);
						Conflicts.AddMetadataConflict(smc);
					}
					ss.Add(tt.Name);
				}
			}
			foreach(PnPTable ts in sdb.Tables)
			{
				if (!tdb.Tables.Contains(ts.Name))
				{
					PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.TableAdd, ts.Name, sourceProvider, targetProvider);
					Conflicts.AddMetadataConflict(smc);
				}
			}
			CollectTableConflicts(ss, targetProvider, sourceProvider);
			CollectColumnAttributes(targetProvider, sourceProvider);
			CollectTableAttributes(targetProvider, sourceProvider);
		}

		// Collect database relationship metadata conflicts across the current provider and target provider databases.
		//
		private void CollectRelationshipMetadataConflicts(PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			PnPDatabase sdb = sourceProvider.Database;
			PnPDatabase tdb = targetProvider.Database;
			StringCollection ss = new StringCollection();
			foreach(PnPRelationshipType rt in tdb.RelationshipTypes)
			{
				if (!sdb.RelationshipTypes.Contains(rt.Name))
				{
					PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.RelationshipTypeRemove, rt.Name,  sourceProvider, targetProvider);
					Conflicts.AddMetadataConflict(smc);
				}
			}
			foreach(PnPRelationshipType rs in sdb.RelationshipTypes)
			{
				if (!tdb.RelationshipTypes.Contains(rs.Name))
				{
					PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.RelationshipTypeAdd, rs.Name, sourceProvider, targetProvider);
					Conflicts.AddMetadataConflict(smc);
				}
			}
		}

		// Collect table conflicts across a common list of tables in the current provider and target provider databases.
		//
		private void CollectTableConflicts(StringCollection matchtabs, PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			PnPDatabase sdb = sourceProvider.Database;
			PnPDatabase tdb = targetProvider.Database;
			foreach(string tn in matchtabs)
			{
				PnPTable tt = tdb.Tables[tn];
				PnPTable ts = sdb.Tables[tn];
				CollectColumnConflicts(tt, ts, targetProvider, sourceProvider);
			}
		}

		// Collect column conflicts across a common list of columns in the current provider and target provider databases.
		//
		private void CollectColumnConflicts(PnPTable tt, PnPTable ts, PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			PnPDatabase sdb = sourceProvider.Database;
			PnPDatabase tdb = targetProvider.Database;
			StringCollection addedfields = new StringCollection();
			StringCollection removedfields = new StringCollection();
			StringCollection updatedfields = new StringCollection();
			foreach(PnPColumn tf in tt.Columns)
			{
				if (!ts.Columns.Contains(tf.Name))	// Client table has column that has been removed from the server base fields table
				{
					removedfields.Add(tf.Name);
					PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.ColumnRemove, ts.Name, tf.Name, sourceProvider, targetProvider );
					Conflicts.AddMetadataConflict(smc);
				}
				else
				{
					updatedfields.Add(tf.Name);
				}
			}
			foreach(PnPColumn sf in ts.Columns)
			{
				if (!tt.Columns.Contains(sf.Name))	// Client table missing new column
				{
					addedfields.Add(sf.Name);
					PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.ColumnAdd, ts.Name, sf.Name, sourceProvider, targetProvider);
					Conflicts.AddMetadataConflict(smc);
				}
			}

			foreach(string sfn in updatedfields)
			{
				PnPColumn sf = ts.Columns[sfn];
				PnPColumn tf = tt.Columns[sfn];
				if (sf.IsExpression && sf.Expression != PnPColumn.Callback && sf.Expression != PnPColumn.ReadWriteCallback &&
					tf.IsExpression && tf.Expression != PnPColumn.Callback && tf.Expression != PnPColumn.ReadWriteCallback)
				{
					if (String.Compare(sf.Expression, tf.Expression, StringComparison.Ordinal) != 0)
					{
						PnPSyncMetadataConflict smc = new PnPSyncMetadataConflict(PnPSyncMetadataConflictType.ColumnUpdate, ts.Name, sfn, sourceProvider, targetProvider);
						Conflicts.AddMetadataConflict(smc);
					}
				}
			}
		}

		#region ColumnAttributes
		// Collect column attribute conflicts across the current provider and target provider databases.
		//
		private void CollectColumnAttributes(PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			PnPDatabase tdb = targetProvider.Database;
			PnPDatabase sdb = sourceProvider.Database;

			// Get the column attributes tables
			DataTable tdt = tdb.GetColumnAttributesTable();
			DataTable sdt = sdb.GetColumnAttributesTable();

			CollectFromDataTables(tdt, sdt, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE, true, targetProvider, sourceProvider);
		}
		#endregion
		#region TableAttributes
		// Collect table attribute conflicts across the current provider and target provider databases.
		//
		private void CollectTableAttributes(PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			PnPDatabase tdb = targetProvider.Database;
			PnPDatabase sdb = sourceProvider.Database;

			// Get the table attributes tables
			DataTable tdt = tdb.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
			DataTable sdt = sdb.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);

			CollectFromDataTables(tdt, sdt, PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE, false, targetProvider, sourceProvider);
		}
		#endregion

        #region DataTable Utils
        // Collect attribute conflicts across the current provider and target provider attribute tables.
        //
		private void CollectFromDataTables(DataTable tdt, DataTable sdt, string colname, bool bColumnAttrConflicts, PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			// setup some data table sorting and indexes so we can get a dataset iteration that allows two walk
			// based traversals.
			DataRowStringComparer rc = new DataRowStringComparer(tdt.PrimaryKey);

			DataRow[] tr = tdt.Select(null);
			DataRow[] sr = sdt.Select(null);

			if (tr != null)
				Array.Sort(tr, rc);

			if (sr != null)
				Array.Sort(sr, rc);

			int n = -1;
			int m = -1;
			bool sel = sr!=null && sr.Length != 0;
			bool tel = tr!=null && tr.Length != 0;
			DataRow sdr = null;
			DataRow tdr = null;

			// This loop provides a parallel data attribute compare algorithm by walking a source data table
			// and a target data table comparing key values.  An action or no action is taken based on
			// the non-key value comparsion of a key match. (e.g. key match, value changed, add, or remove).
			while (sel || tel)
			{
				if (sel)
				{
					if (sr!=null)
					{
						n++;
						if (n < sr.Length)
						{
							sdr = sr[n];
						}
						else
						{
							sdr = null;
						}
					}
					else
					{
						sdr = null;
					}
				}
				if (tel)
				{
					if (tr!=null)
					{
						m++;
						if (m < tr.Length)
						{
							tdr = tr[m];
						}
						else
						{
							tdr = null;
						}
					}
					else
					{
						tdr = null;
					}
				}

				if ( (sdr == null) && (tdr == null) )
				{
					sel = false;
					tel = false;
				}
				else
				{
					int cmp = 0;
					if ( (sdr != null) && (tdr != null) )
					{
						cmp = rc.Compare(sdr, tdr);
					}

					if ( (sdr!= null) && (tdr != null) && (cmp == 0) )
					{
						sel = true;
						tel = true;
						object stid = sdr[colname];
						object ttid = tdr[colname];

						string stidn = Convert.IsDBNull(stid) ? String.Empty : Convert.ToString(stid);
						string ttidn = Convert.IsDBNull(ttid) ? String.Empty : Convert.ToString(ttid);

						if (String.Compare(stidn, ttidn, StringComparison.Ordinal) != 0)
						{
							PnPSyncMetadataConflictType conflictType;
							if (bColumnAttrConflicts)
							{
								conflictType = PnPSyncMetadataConflictType.ColumnAttributeUpdate;
							}
							else
							{
								conflictType = PnPSyncMetadataConflictType.TableAttributeUpdate;
							}
							PnPSyncMetadataConflict conflict = MakeMetadataAttribConflict(sdr, conflictType, targetProvider, sourceProvider);
							if (conflict != null)
							{
								Conflicts.AddMetadataConflict(conflict);
							}
						}
					}
					else if ( (tdr == null) || ( (sdr != null) && (cmp < 0) ) )
					{
						PnPSyncMetadataConflictType conflictType;
						if (bColumnAttrConflicts)
						{
							conflictType = PnPSyncMetadataConflictType.ColumnAttributeAdd;
						}
						else
						{
							conflictType = PnPSyncMetadataConflictType.TableAttributeAdd;
						}

						PnPSyncMetadataConflict conflict = MakeMetadataAttribConflict(sdr, conflictType, targetProvider, sourceProvider);
						if (conflict != null)
						{
							Conflicts.AddMetadataConflict(conflict);
						}
						tel = false;
						sel = true;
					}
					else if ( (sdr == null) || ( (tdr != null) && (cmp > 0) ) )
					{
						PnPSyncMetadataConflictType conflictType;
						if (bColumnAttrConflicts)
						{
							conflictType = PnPSyncMetadataConflictType.ColumnAttributeRemove;
						}
						else
						{
							conflictType = PnPSyncMetadataConflictType.TableAttributeRemove;
						}
						PnPSyncMetadataConflict conflict = MakeMetadataAttribConflict(tdr, conflictType, targetProvider, sourceProvider);
						if (conflict != null)
						{
							Conflicts.AddMetadataConflict(conflict);
						}
						tel = true;
						sel = false;
					}
				}
			}
		}

		// Build a meta data synchronization conflict from an attribute data row based on the type of conflict
		// (e.g. ColumnAttribute or TableAttribute Conflict).
		//
		private PnPSyncMetadataConflict MakeMetadataAttribConflict(DataRow drow, PnPSyncMetadataConflictType type, PnPSyncProvider targetProvider, PnPSyncProvider sourceProvider)
		{
			if (drow == null)
				return null;

			string tablename, columnname, attributename;
			columnname = string.Empty;
			tablename = string.Empty;
			attributename = string.Empty;

			if ( (type == PnPSyncMetadataConflictType.ColumnAttributeRemove) ||
				(type == PnPSyncMetadataConflictType.ColumnAttributeAdd) ||
				(type == PnPSyncMetadataConflictType.ColumnAttributeUpdate) )
			{
				tablename = Convert.ToString(drow[PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME]);
				columnname = Convert.ToString(drow[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME]);
				attributename = Convert.ToString(drow[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME]);
			}
			else
			{
				tablename = Convert.ToString(drow[PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME]);
				attributename = Convert.ToString(drow[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME]);
			}
			PnPSyncMetadataConflict conflict = new PnPSyncMetadataConflict(type, tablename, columnname, attributename, sourceProvider, targetProvider);
			return conflict;

		}
		#endregion

		#region resolution
		// Synchronizes agent generated meta data synch conflicts based on the selected conflict option
		//
		protected void ResolveMetadata(PnPSyncConflicts conflicts)
		{			
			if (!SynchronizeMetadata)
				return;

			MergeTableMetadata(conflicts);
			MergeRelationshipTypeMetadata(conflicts);
		}

		#region resolution methods
		private void MergeTableMetadata(PnPSyncConflicts conflicts)
		{
			PnPSyncProvider sourceProvider;
			PnPSyncProvider targetProvider;
			if (Direction == PnPSyncDirection.ToServerOnly)
			{
				sourceProvider = m_client;
				targetProvider = m_server;
			}
			else if (Direction == PnPSyncDirection.ToClientOnly)
			{
				sourceProvider = m_server;
				targetProvider = m_client;
			}
			else
			{
	    		return;
			}
    		PnPDatabase sourceDB = sourceProvider.Database;
    		PnPDatabase targetDB = targetProvider.Database;

			ArrayList addTableConflicts = new ArrayList();
			ArrayList removeTableConflicts = new ArrayList();
			ArrayList updateTableConflicts = new ArrayList();
		    Dictionary<string, int> ignoredTables;
		    Dictionary<string, int> removeTables;
		    int n;

		    for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved)
                {
                    if (conflict.Type == PnPSyncMetadataConflictType.TableAdd)
                        addTableConflicts.Add(conflict);
                    if (conflict.Type == PnPSyncMetadataConflictType.TableRemove)
                        removeTableConflicts.Add(conflict);
                    if (conflict.Type == PnPSyncMetadataConflictType.TableUpdate)
                        updateTableConflicts.Add(conflict);
                }
            }

		    // Process any database table structure (Table remove) conflicts due to existing errors or inability to
    		// resolve.
		    ignoredTables = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		    removeTables = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            n = 0;
            do
            {
                n = 0;
                foreach(PnPSyncMetadataConflict conflict in removeTableConflicts)
                {
                    try
                    {
                        string tableName = conflict.TableName;
                        if (ignoredTables.ContainsKey(tableName))
                            continue;

                        if (targetDB.Tables.Contains(tableName))
                        {
                            PnPTable targetTable = targetDB.Tables[tableName];
                            // Check for derived tables.  If derived tables exist, we cannot delete until they are gone first.
                            if (!targetTable.HasDerivedTables)
                            {
                                if (targetTable.HasRows)
                                {
                                    removeTables[tableName] = 0;
                                }
                                else
                                {
                                    targetDB.Tables.Remove(tableName);
                                }
                                ignoredTables[tableName] = 0;
                                n++;
                                conflict.Resolved = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            while(n > 0);

            // Process any database table column structure errors or conflicts due to existing errors or inability to
    		// resolve.
            MergeTableColumns(conflicts, sourceProvider, targetProvider);

    		// Process any database table structures (Table add) due to new database tables being available.
    		// Check for base tables, if base table hasn't been added yet, check pass to resolve table dependencies.
            ignoredTables.Clear();
            do
            {
                n= 0;
                foreach(PnPSyncMetadataConflict conflict in addTableConflicts)
                {
                    try
                    {
                        string tableName = conflict.TableName;
                        if (ignoredTables.ContainsKey(tableName))
                            continue;

                        if (!targetDB.Tables.Contains(tableName))
                        {
                            PnPTable tableStruct = sourceDB.Tables[tableName];
                            if (targetDB.Tables.Contains(tableStruct.BaseTable))
                            {
                                AddTable(targetDB, tableStruct, conflict.IgnoreColumns);

                                ignoredTables[tableName] = 0;
                                n++;
                                conflict.Resolved = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            while(n > 0);

    		// Process any database table structures (Table subfield additions or changes) due to schema revisions.
            ignoredTables.Clear();
            foreach(PnPSyncMetadataConflict conflict in updateTableConflicts)
            {
                try
                {
                    string tableName = conflict.TableName;
                    if (ignoredTables.ContainsKey(tableName))
                        continue;

                    PnPTable tableStruct=null;
                    PnPTable targetTableStruct=null;
                    if (targetDB.Tables.Contains(tableName))
                        targetTableStruct = targetDB.Tables[tableName];

                    if (sourceDB.Tables.Contains(tableName))
                        tableStruct = sourceDB.Tables[tableName];

                    if ((tableStruct != null) && (targetTableStruct != null))
                        targetTableStruct.SchemaRevision = tableStruct.SchemaRevision;

                    ignoredTables[tableName] = 0;
                    n++;
                    conflict.Resolved = true;
                }
                catch (Exception ex)
                {
                    conflict.Error = ex;
                }
            }

		    // Process any database column attribute structures (ColumnAttribute add) due to ColumnAttribute removable.
            MergeColumnAttributes(conflicts, sourceProvider, targetProvider, removeTables);

		    // Process any database column attribute structures (TableAttribute add) due to TableAttribute removable.
            MergeTableAttributes(conflicts, sourceProvider, targetProvider, removeTables);
		}

		private void MergeRelationshipTypeMetadata(PnPSyncConflicts conflicts)
		{
			PnPSyncProvider sourceProvider;
			PnPSyncProvider targetProvider;
			if (Direction == PnPSyncDirection.ToServerOnly)
			{
				sourceProvider = m_client;
				targetProvider = m_server;
			}
			else if (Direction == PnPSyncDirection.ToClientOnly)
			{
				sourceProvider = m_server;
				targetProvider = m_client;
			}
			else
			{
	    		return;
			}
    		PnPDatabase sourceDB = sourceProvider.Database;
    		PnPDatabase targetDB = targetProvider.Database;

			ArrayList addRelTypeConflicts = new ArrayList();
			ArrayList removeRelTypeConflicts = new ArrayList();

		    for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved)
                {
                    if (conflict.Type == PnPSyncMetadataConflictType.RelationshipTypeAdd)
                        addRelTypeConflicts.Add(conflict);
                    if (conflict.Type == PnPSyncMetadataConflictType.RelationshipTypeRemove)
                        removeRelTypeConflicts.Add(conflict);
                }
            }

		    // Process any database relationship type structure (RelationshipType remove) conflicts.
            foreach(PnPSyncMetadataConflict conflict in removeRelTypeConflicts)
            {
                string relationshipTypeName = conflict.TableName;	//	conflict table name is relationship name for relTypes collection

                // Check for existing relationships.  If relationships exist, the type cannot be deleted.
                if (!targetDB.RelationshipTypes[relationshipTypeName].HasRelationships)
                {
                    targetDB.RelationshipTypes.Remove(relationshipTypeName);
                }
            }

    		// Process any database table structures (RelationshipType add) due to new database tables being available.
            // There are no pre-requisites for adding defined relationships, no need for an iterative "mini-schedule".
            foreach(PnPSyncMetadataConflict conflict in addRelTypeConflicts)
            {
                String relationshipTypeName = conflict.TableName;	// conflict table name is relationship name for reltypes collection
                PnPRelationshipType relationshipType = sourceDB.RelationshipTypes[relationshipTypeName];
                AddRelationshipType(targetDB, relationshipType);
            }
		}

		// Add a specific table definition to the target database as dictated by source database reconciliation.
		//
		private void AddTable(PnPDatabase targetDb, PnPTable stab, StringCollection ignoreColumns)
		{
            PnPTable baseTable = null;
            if (targetDb.Tables.Contains(stab.BaseTableName))
            {
                baseTable = targetDb.Tables[stab.BaseTableName];
            }

            PnPTable targetTable = new PnPTable(stab.Name, baseTable, stab.IsAbstract);

            foreach(PnPColumn tc in stab.Columns)
            {
                if (!ignoreColumns.Contains(tc.Name))
                {
                    PnPColumn nc = (PnPColumn) tc.Clone();
                    targetTable.Columns.Add(nc);
                }
            }
            targetDb.Tables.Add(targetTable);
		}

		// Add a specific relationship type definition to the target database as dictated by source database reconciliation.
		//
		private void AddRelationshipType(PnPDatabase targetDb, PnPRelationshipType rtype)
		{
            PnPRelationshipType nrt = new PnPRelationshipType(rtype.Name);

            foreach (PnPRoleType tr in rtype.RoleTypes)
            {
                PnPRoleType nr = new PnPRoleType(tr.Name, tr.RelatedTable, tr.Cardinality);
                nrt.RoleTypes.Add(nr);
            }
            foreach (PnPRelationshipProperty tp in rtype.Properties)
            {
                PnPRelationshipProperty np = (PnPRelationshipProperty) tp.Clone();
                nrt.Properties.Add(np);
            }
            targetDb.RelationshipTypes.Add(nrt);
		}

		private void MergeTableColumns(PnPSyncConflicts conflicts, PnPSyncProvider source, PnPSyncProvider target)
		{
    		PnPDatabase ssdb = source.Database;
    		PnPDatabase tsdb = target.Database;
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved)
                {
                    try
                    {
                        if (conflict.Type == PnPSyncMetadataConflictType.ColumnRemove)
                        {
                            tsdb.Tables[conflict.TableName].Columns.Remove(conflict.ColumnName);
                            conflict.Resolved = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved)
                {
                    try
                    {
                        if (conflict.Type == PnPSyncMetadataConflictType.ColumnAdd)
                        {
                            PnPTable ts = ssdb.Tables[conflict.TableName];
                            PnPTable tt = tsdb.Tables[conflict.TableName];
                            PnPColumn nc = (PnPColumn) ts.Columns[conflict.ColumnName].Clone();
                            tt.Columns.Add(nc);
                            conflict.Resolved = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved)
                {
                    try
                    {
                        if (conflict.Type == PnPSyncMetadataConflictType.ColumnUpdate)
                        {
                            PnPTable ts = ssdb.Tables[conflict.TableName];
                            PnPTable tt = tsdb.Tables[conflict.TableName];
                            PnPColumn ns = ts.Columns[conflict.ColumnName];
                            PnPColumn nt = tt.Columns[conflict.ColumnName];
                            if (ns.IsExpression && ns.Expression != PnPColumn.Callback && ns.Expression != PnPColumn.ReadWriteCallback &&
                                nt.IsExpression && nt.Expression != PnPColumn.Callback && nt.Expression != PnPColumn.ReadWriteCallback)
                            {
                                nt.Expression = ns.Expression;
                            }
                            conflict.Resolved = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
		}
		private void MergeColumnAttributes(PnPSyncConflicts conflicts, PnPSyncProvider source, PnPSyncProvider target, Dictionary<string, int> ignoredTables)
		{
    		PnPDatabase ssdb = source.Database;
    		PnPDatabase tsdb = target.Database;

    		// Get the column attributes tables
    		DataTable tdt = tsdb.GetColumnAttributesTable();
    		DataTable sdt = ssdb.GetColumnAttributesTable();

            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved && conflict.Type == PnPSyncMetadataConflictType.ColumnAttributeRemove)
                {
	                if (ignoredTables.ContainsKey(conflict.TableName) )
	                {
	                    conflict.Resolved = true;
	                    continue;
	                }
                    try
                    {
                        object[] key = {conflict.TableName, conflict.ColumnName, conflict.AttributeName};
                        DataRow dr = tdt.Rows.Find(key);
                        if (dr != null)
                            dr.Delete();

                        conflict.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved && conflict.Type == PnPSyncMetadataConflictType.ColumnAttributeAdd)
                {
                    try
                    {
                        object[] key = {conflict.TableName, conflict.ColumnName, conflict.AttributeName};
                        DataRow sr = sdt.Rows.Find(key);
                        if (sr != null)
                        {
                            DataRow dr = tdt.NewRow();
                            foreach (DataColumn dc in sdt.Columns)
                            {
                                dr[dc.ColumnName] = sr[dc.ColumnName];
                            }
                            tdt.Rows.Add(dr);
                        }
                        conflict.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved && conflict.Type == PnPSyncMetadataConflictType.ColumnAttributeUpdate)
                {
                    try
                    {
                        object[] key = {conflict.TableName, conflict.ColumnName, conflict.AttributeName};

                        DataRow sr = sdt.Rows.Find(key);
                        if (sr != null)
                        {
                            DataRow dr = tdt.Rows.Find(key);
                            if (dr != null)
                            {
                                dr.BeginEdit();
                                try
                                {
                                    foreach (DataColumn dc in sdt.Columns)
                                    {
                                        dr[dc.ColumnName] = sr[dc.ColumnName];
                                    }
                                }
                                catch {}
                                dr.EndEdit();
                            }
                        }
                        conflict.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
		}
		private void MergeTableAttributes(PnPSyncConflicts conflicts, PnPSyncProvider source, PnPSyncProvider target, Dictionary<string, int> ignoredTables)
		{
    		PnPDatabase ssdb = source.Database;
    		PnPDatabase tsdb = target.Database;

    		// Get the table attributes tables
    		DataTable tdt = tsdb.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
    		DataTable sdt = ssdb.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);

            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved && conflict.Type == PnPSyncMetadataConflictType.TableAttributeRemove)
                {
                    try
                    {
		                if (ignoredTables.ContainsKey(conflict.TableName) )
		                {
		                    conflict.Resolved = true;
		                    continue;
		                }
                        object[] key = {conflict.TableName, conflict.AttributeName};
                        DataRow dr = tdt.Rows.Find(key);
                        if (dr != null)
                            dr.Delete();
                        conflict.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved && conflict.Type == PnPSyncMetadataConflictType.TableAttributeAdd)
                {
                    try
                    {
                        object[] key = {conflict.TableName, conflict.AttributeName};
                        DataRow sr = sdt.Rows.Find(key);
                        if (sr != null)
                        {
                            DataRow dr = tdt.NewRow();
                            foreach (DataColumn dc in sdt.Columns)
                            {
                                dr[dc.ColumnName] = sr[dc.ColumnName];
                            }
                            tdt.Rows.Add(dr);
                        }
                        conflict.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
            for(int ix=0; ix<conflicts.MetadataConflictsCount; ix++)
            {
                PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(ix);
                if (!conflict.Resolved && conflict.Type == PnPSyncMetadataConflictType.TableAttributeUpdate)
                {
                    try
                    {
                        object[] key = {conflict.TableName, conflict.AttributeName};
                        DataRow sr = sdt.Rows.Find(key);
                        if (sr != null)
                        {
                            DataRow dr = tdt.Rows.Find(key);
                            if (dr != null)
                            {
                                dr.BeginEdit();
                                try
                                {
                                foreach (DataColumn dc in sdt.Columns)
                                {
                                    dr[dc.ColumnName] = sr[dc.ColumnName];
                                }
                                }
                                catch {}
                                dr.EndEdit();
                            }
                        }
                        conflict.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        conflict.Error = ex;
                    }
                }
            }
		}


		// Apply a resolution decision to a specific conflict instance.
		//
		protected void Resolve(PnPSyncConflict conflict)
		{
			if (conflict.Resolved)
				return;

			//	If a resolver is assigned, connect it to the conflict.
			//	This method should be resolving a conflict when it has not beeen done so previously.
			//	Postponing a resolution needs to be resolved after pending transactions are completed.
            if (m_resolver != null)
            {
            	// if the dataset exists in the resolved list then do not use the resolver again.  It has already
            	//	been resolved, skip and continue.
                if ((conflict.ClientSyncId != null) && (m_syncIdConflicts.Contains(conflict.ClientSyncId)))
                    return;

                m_resolver.Resolve(conflict);
                if (conflict.ClientSyncId != null)
                    m_syncIdConflicts.Add(conflict.ClientSyncId);
            }
		}

		// Apply a resolution decision to a set of conflict instances.
		//
		protected void Resolve(PnPSyncConflicts conflicts)
		{
			//	Meta-data sync should be resolved prior to Data sync if requested.
			//	Meta-data sync can also be globally set by options based on the desired strategy.
			if (m_resolver != null)
			{
				bool bIssueConflict = true;
				if (m_resolver.StartResolving(conflicts))
				{
					ResolveMetadata(conflicts);
					m_resolver.Resolve(conflicts);
					bIssueConflict = false;
				}
				m_resolver.DoneResolving(conflicts, bIssueConflict);
			}
		}
		#endregion resolution methods
		#endregion resolution
	}
}
