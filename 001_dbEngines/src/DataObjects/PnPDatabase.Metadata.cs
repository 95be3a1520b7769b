/*
 * Keeps the in-memory metadata tables of the dataset and the physical schema in the database
 * engine in step. The save path runs SaveTableMetadata and then SaveRelationshipMetadata. Each one
 * reads the pending deleted, added and modified rows of a metadata DataTable, makes the physical
 * change (tables, columns, views, indexes) and then writes those rows through that table's
 * adapter. AcceptMetadataChanges or RejectMetadataChanges then settles the in-memory rows.
 * SynchronizeMetadata works the other way: it compares local metadata with the engine's rows,
 * removes local tables, columns and attributes the engine no longer has, and refills the dataset.
 * Several methods return early when m_dbCache has no engine.
 */
using System;

using System.Xml.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Collections.Specialized;

using Autodesk.ProcessPower.Common;

using Autodesk.ProcessPower.DataObjects.DbEngine;
using System.Data;
using System.Data.Common;

namespace Autodesk.ProcessPower.DataObjects {
    public partial class PnPDatabase :IDisposable {

        /// <summary>
        /// Upgrade database metadata
        /// </summary>
        public void UpgradeMetadata() {

			// The flag is set only after a successful pass, so an upgrade that throws is tried
			// again on the next call. Without an engine there is no physical table to alter.
			if (m_bMetadataUpgraded || !m_dbCache.HasEngine)
				return;

			// The transaction is opened lazily, on the first column found missing. The flag
			// records whether it was opened, so commit and rollback run only when StartTransaction
			// was actually called.
			Boolean bchanges = false;
				
			try {
				DataTable dtprops = m_dataSet.Tables[PnPInformationSchema.PROPERTIES];
				// Each column check has its own empty catch, so a failure on one column does not
				// stop the checks of the others. A null PROPERTIES table also ends up here, as a
				// NullReferenceException on the Columns access, and is swallowed.
				try {
					DataColumn dcol = dtprops.Columns[PnPInformationSchema.PROPERTIES_TABLE.LENGTH];
					if (!m_dbCache.ColumnExists(PnPInformationSchema.PROPERTIES, dcol.ColumnName)) {
						if (!bchanges) { 
							m_dbCache.StartTransaction();
							bchanges = true;
						}
						m_dbCache.AlterTable(PnPInformationSchema.PROPERTIES, dcol);
					}
				}catch {
				}

				try {
					DataColumn dcol = dtprops.Columns[PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION];
					if (!m_dbCache.ColumnExists(PnPInformationSchema.PROPERTIES, dcol.ColumnName)) {
						if (!bchanges) { 
							m_dbCache.StartTransaction();
							bchanges = true;
						}
						m_dbCache.AlterTable(PnPInformationSchema.PROPERTIES, dcol);
					}
				}catch {
				}

				try {
					DataColumn dcol = dtprops.Columns[PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION];
					if (!m_dbCache.ColumnExists(PnPInformationSchema.PROPERTIES, dcol.ColumnName)) {
						if (!bchanges) { 
							m_dbCache.StartTransaction();
							bchanges = true;
						}
						m_dbCache.AlterTable(PnPInformationSchema.PROPERTIES, dcol);
					}
				}catch {
				}

				// With no missing columns no transaction exists, and nothing is committed.
				if (bchanges)
					m_dbCache.CommitTransaction();
					
				m_bMetadataUpgraded = true;
				
			}catch (Exception) {
				if (bchanges)
					m_dbCache.RollbackTransaction();
				throw;
			}
        }

        /// <summary>
        /// Rebuilds view definitions in one transaction. It covers every principal base table, then
        /// its derived tables recursively through CreateDerivedViews, and then every relationship
        /// type. A failing CreateViewDefinition is swallowed so the remaining views are still
        /// attempted. Any other exception rolls back and is rethrown. When the method returns, it
        /// returns true.
        /// </summary>
        public Boolean FixMetadata() {

			if (!m_dbCache.HasEngine)
				return true;

        	m_dbCache.StartTransaction();

			try {

				DataTable dttabs = null;


				dttabs = GetDataTable(PnPInformationSchema.TABLES);

				// A base view is created with a null base table, while CreateDerivedViews passes
				// each derived table its base's DataTable.
				foreach (String tabname in GetPrincipalBaseTables(dttabs)) {
					PnPTable pnptab = Tables[tabname];
					DataTable dtab = pnptab.AsDataTable();
					
					try {
						m_dbCache.CreateViewDefinition(dtab, null);
					}catch {
					}

					CreateDerivedViews(pnptab);
				}

				foreach (PnPRelationshipType rtype in RelationshipTypes) {
					DataTable dtab = rtype.AsDataTable();
					
					try {
						m_dbCache.CreateViewDefinition(dtab, null);
					}catch {
					}
				}

				m_dbCache.CommitTransaction();

			}catch (Exception) {
				m_dbCache.RollbackTransaction();
				throw;
			}

			return true;
		}
		

        /// <summary>
        /// Tables are saved before relationships. If either step reports a change, the schema
        /// revision is incremented and the DATABASE header row is written. Without an engine both
        /// helpers return true, so the revision is still incremented in memory, and the header
        /// write then depends only on the DBEngine check.
        /// </summary>
        internal Boolean SaveMetadata() {

			Boolean bUpdateTables = SaveTableMetadata();

			Boolean bUpdateRelationships = SaveRelationshipMetadata();
			
			if (bUpdateTables || bUpdateRelationships) {
				IncreamentSchemaRevision();
				
				DataTable dthdr = GetDataTable(PnPInformationSchema.DATABASE);
				if (dthdr != null && DBEngine != null) {
					m_dbCache.GetAdapter(dthdr).UpdateTable(dthdr);
				}
			}
			
			return (bUpdateTables || bUpdateRelationships);
		}

        /// <summary>
        /// Marks every metadata row as unchanged. It has to run after SaveMetadata, because the
        /// save steps find their work through GetChanges and would see nothing once the rows are
        /// accepted. Only the DATABASE table is null-checked; the other tables must exist.
        /// </summary>
        internal void AcceptMetadataChanges() {

        	DataTable dttab = GetDataTable(PnPInformationSchema.DATABASE);
			if (dttab != null) {
	        	dttab.AcceptChanges();
			}
			
			dttab = GetDataTable(PnPInformationSchema.TABLES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.PROPERTIES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
			dttab.AcceptChanges();

			dttab = GetDataTable(PnPInformationSchema.ROLETYPES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.INDEXES);
			dttab.AcceptChanges();
			
			dttab = GetDataTable(PnPInformationSchema.INDEXCOLUMNS);
			dttab.AcceptChanges();
        }

        /// <summary>
        /// Undoes pending metadata edits and the in-memory structures built from them. Constraint
        /// enforcement is off for the whole operation and is restored in the finally block. The
        /// dataset is then refilled and both collections are reinitialized. Any failure is wrapped
        /// in a PnPException with FailedToRejectChanged.
        /// </summary>
        public void RejectMetadataChanges() {

        	m_dataSet.EnforceConstraints = false;
			try {
				DataTable dttab;
				

				dttab = GetDataTable(PnPInformationSchema.DATABASE);
				dttab.RejectChanges();
					
				dttab = GetDataTable(PnPInformationSchema.TABLES);
					
				// Added rows must be read before RejectChanges, because rejecting removes Added
				// rows outright and their names could no longer be read.
				foreach (DataRow dtrow in dttab.Select(null, null, DataViewRowState.Added )) {
						
					String basetab = (String)dtrow[PnPInformationSchema.TABLES_TABLE.BASETABLE];
					String tab = (String)dtrow[PnPInformationSchema.TABLES_TABLE.TABLENAME];
					String phystab = (String)dtrow[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME];
						
					DataTable dtab = GetDataTable(phystab);

					if (dtab != null) {
						// Constraints are cleared first so that the table can be detached from the
						// DataSet.
						dtab.Constraints.Clear();
						m_dataSet.Tables.Remove(dtab);
					}
						
					// The PnPTable wrapper is removed as well, so the collection does not keep a
					// table whose metadata row is about to vanish.
					if (Tables.Contains(tab)) {
						PnPTable pnptab = Tables[tab];
						Tables.RemoveItem(pnptab);
					}
						
				}
				dttab.RejectChanges();
					
					
				dttab = GetDataTable(PnPInformationSchema.PROPERTIES);
					
				foreach (DataRow dtrow in dttab.Select(null, null, DataViewRowState.Added )) {
						
					String tabname = (String)dtrow[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME];
					String prpname = (String)dtrow[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME];
						
					// TABLES changes were already rejected above. For a property of a table that
					// was itself newly added, Find therefore returns null and nothing is removed
					// here; that table's DataTable was already removed from the set.
					DataRow dtrtab = GetDataTable(PnPInformationSchema.TABLES).Rows.Find(tabname);
					DataTable dtab = null;
					if (dtrtab != null) {
						String phystab = (String)dtrtab[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME];
						dtab = GetDataTable(phystab);
					}
					if (dtab != null && dtab.Columns.Contains(prpname)) {
						dtab.Columns.Remove(prpname);
					}
				}
					
				dttab.RejectChanges();

				dttab = GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
				dttab.RejectChanges();

				dttab = GetDataTable(PnPInformationSchema.ROLETYPES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.INDEXES);
				dttab.RejectChanges();
				
				dttab = GetDataTable(PnPInformationSchema.INDEXCOLUMNS);
				dttab.RejectChanges();
					
				
				m_dataSet.EnforceConstraints = false;

				m_dataSet.BeginInit();

				// Rebuilds the user data tables from the now-reverted metadata, inside
				// BeginInit/EndInit.
				FillDataTables(m_dataSet, Version, m_assemblies);
					
				m_dataSet.EndInit();

				m_tablecoll.Initialize(false, false);
				m_rtypecoll.Initialize(false, false);
				
			}catch (Exception ex) {
				throw PnPException.Create(PnPCompletionStatus.FailedToRejectChanged, ex);
			}finally {
				// Runs on success and on failure. Setting EnforceConstraints to true validates all
				// data, and it can throw ConstraintException if rows violate a constraint.
				m_dataSet.EnforceConstraints = true;
			}
		}


        /// <summary>
        /// Creates the engine table only if it does not exist yet. It returns false when the table
        /// already exists, and true when it creates the table or when there is no engine.
        /// </summary>
        internal Boolean CreatePhysicalTable(String logicalname, DataTable dtab, DataTable basetab, Boolean bDataTable) {
			
			if (!m_dbCache.HasEngine)
				return true;
			
			if (!m_dbCache.TableExists(dtab.TableName)) {
				
				String tabname = dtab.TableName;

				m_dbCache.CreateTable(dtab, basetab);

				// tabname holds the name from before CreateTable. A difference means the engine
				// stored the table under another name, which is written back as the physical name
				// of the TABLES row (data table) or the RELATIONSHIPTYPES row (relationship type).
				if (CompareIdentifiers(tabname, dtab.TableName) != 0) {
					if (bDataTable) {
						DataRow  dtrow = GetDataTable(PnPInformationSchema.TABLES).Rows.Find(logicalname);
						if (dtrow != null) {
							dtrow[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME] = dtab.TableName;
						}
					}else {
						DataRow  dtrow = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES).Rows.Find(logicalname);
						if (dtrow != null) {
							dtrow[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME] = dtab.TableName;
						}
					}
				}
				return true;
				
			}
			return false;
		}

		/// <summary>
		/// Works depth first: each derived table's view is built against its immediate base's
		/// DataTable, and then its own derived tables follow. A single failing view is swallowed.
		/// The recursion ends only if the derived-table hierarchy has no cycles.
		/// </summary>
		private void CreateDerivedViews(PnPTable basetab) {
			
			if (!m_dbCache.HasEngine)
				return;
			
			DataTable dtabbase = basetab.AsDataTable();

			StringCollection names = basetab.DerivedTables;

			if (names != null && names.Count > 0) {
				foreach (String name in names) {

					PnPTable pnptab = Tables[name];
					
					try {
						m_dbCache.CreateViewDefinition(pnptab.AsDataTable(), dtabbase);
					}catch {
					}

					CreateDerivedViews(pnptab);				
				}
			}
		}

		internal void CreateTableIndexes(PnPTable pnptab) {

			foreach (String name in IndexNames(pnptab.Name)) {
				CreatePhysicalIndex(name);
			}
		}
		
		
		/// <summary>
		/// Creates one single-column index per role type, named from the relationship type name and
		/// the role's position. For example, a type "Conn" with two roles gets "Conn_0" on the
		/// first role's column and "Conn_1" on the second. The method returns at the first index
		/// name that already exists, so later roles are not visited.
		/// </summary>
		internal void CreateRelationshipIndexes(PnPRelationshipType rtype) {

			if (!m_dbCache.TableExists(rtype.AsDataTable().TableName))
				return;

			int colno = 0;
			
			foreach (PnPRoleType role in rtype.RoleTypes) {

				// The post-increment makes the first role 0, the next 1, and so on.
				String idxname = String.Format("{0}_{1}", rtype.Name, colno++);

				if (m_dbCache.IndexExists(idxname, rtype.AsDataTable().TableName))
					return;

				StringCollection colnames = new StringCollection();
				colnames.Add(role.Name);
				m_dbCache.CreateIndex(idxname, rtype.AsDataTable().TableName, colnames);
			}
		}

        /// <summary>
        /// Does nothing when the index is unknown, when its table is not in the collection, when
        /// the index already exists, or when the physical table has not been created yet.
        /// </summary>
        internal void CreatePhysicalIndex(String idxname) {

			PnPTableIndex index = GetIndex(idxname);
			if (index==null) {
				return;
			}

			if (!Tables.Contains(index.TableName))
				return;

			if (m_dbCache.IndexExists(idxname, index.TableName)) {
				return;
			}

			DataTable dtab = Tables[index.TableName].AsDataTable();
				
			if (m_dbCache.TableExists(dtab.TableName)) {
				m_dbCache.CreateIndex(index.Name, index.TableName, index.Columns);
			}
		}

        /// <summary>
        /// Does nothing if the index is not present. Note the argument order: IndexExists takes
        /// (index, table), while DropIndex takes (table, index).
        /// </summary>
        internal void DropPhysicalIndex(String tabname, String idxname) {

			if (!m_dbCache.IndexExists(idxname, tabname)) {
				return;
			}

			m_dbCache.DropIndex(tabname, idxname);
		}

        /// <summary>
        /// Order of work: deleted tables are dropped, added tables are created, modified table rows
        /// are saved, deleted and added properties become physical column changes, views of the
        /// changed tables are rebuilt, and then modified properties, attributes, indexes and index
        /// columns are saved. Each group's rows go to the engine after their physical change.
        /// bchanges is set by the property, attribute and index groups and by table deletions, but
        /// not by added or modified TABLES rows. Without an engine the method returns true.
        /// </summary>
        internal Boolean SaveTableMetadata() {

			if (!m_dbCache.HasEngine)
				return true;
			
        	DataTable dttab = null;
			PnPPersistentCacheDataAdapter persistadapt = null;
			DataTable dtdel = null;
			DataTable dtabadd = null;
			DataTable dtadd = null;
			DataTable dtupd = null;
			Boolean bchanges = false;

			dttab = GetDataTable(PnPInformationSchema.TABLES);
			persistadapt =  m_dbCache.GetAdapter(dttab);
			// GetChanges returns a copy holding only the deleted rows, or null when there are
			// none.
			dtdel = dttab.GetChanges(DataRowState.Deleted);

			StringCollection dropedtabs = new StringCollection();

			if (dtdel != null) {

				bchanges = true;

				// The current values of a deleted row cannot be read. Rejecting the changes on the
				// copy restores them so that names and physical names can be read. The live table
				// still holds the deletions.
				dtdel.RejectChanges();
					
				// physically delete the user tables first.
				foreach (DataRow dtrow in dtdel.Rows) {
					// Every deleted table name is recorded, so that the property deletions below
					// skip the ALTER TABLE for tables whose physical table is gone.
					dropedtabs.Add((String)dtrow[PnPInformationSchema.TABLES_TABLE.TABLENAME]);
				}
				
				// Only principal base tables are dropped directly here. DropDerivedTables runs
				// before each base table's own drop.
				foreach (String tabname in GetPrincipalBaseTables(dtdel)) {
					DropDerivedTables(tabname, dtdel);

					DataRow dtrow =  dtdel.Rows.Find(tabname);
					
					m_dbCache.DropTable((String)dtrow[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME]);
					dropedtabs.Add(tabname);
				}
				
				// The copy was un-deleted above, so a fresh copy of the deletions is taken for the
				// adapter.
				dtdel = dttab.GetChanges(DataRowState.Deleted);
				
				persistadapt.UpdateTable(dtdel);
				dtdel.Dispose();
			}

			dtabadd = dttab.GetChanges(DataRowState.Added);
			if (dtabadd != null) {
				// When table creation is delayed, no physical table is made, but the added rows
				// are still saved.
				if (!m_delayTableCreation) {
					foreach (String tabname in GetPrincipalBaseTables(dtabadd)) {
						PnPTable pnptab = Tables[tabname];
						DataTable dtab = pnptab.AsDataTable();

						m_dbCache.CreateTable(dtab, (pnptab.IsPrincipalBase? null:pnptab.BaseTable.AsDataTable()));
						
						// CreateTable can change dtab.TableName. The final name is written into
						// both the copy that is saved and the live row, so the two agree.
						dtabadd.Rows.Find(pnptab.Name)[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME]  = dtab.TableName;
						dttab.Rows.Find(pnptab.Name)[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME]  = dtab.TableName;
						
						// Derived tables are created only after their base, because each one is
						// created against its base's DataTable.
						CreateDerivedTables(pnptab);
					}
				}
				persistadapt.UpdateTable(dtabadd);
			}

			dtupd = dttab.GetChanges(DataRowState.Modified);
			if (dtupd != null) {
				persistadapt.UpdateTable(dtupd);
				dtupd.Dispose();
			}


			dttab = GetDataTable(PnPInformationSchema.PROPERTIES);
			persistadapt =  m_dbCache.GetAdapter(dttab);

			// Collects the tables whose columns changed physically. Names are compared ignoring
			// case.
			Dictionary<String, Boolean> viewstoupdate = new Dictionary<String, Boolean>(StringComparer.OrdinalIgnoreCase);
			
			
			// Deleted rows throw on current-value access, so every field below is read with
			// DataRowVersion.Original.
			DataTable dtupdtab = dttab.GetChanges(DataRowState.Deleted);
			if (dtupdtab != null) {
				bchanges = true;

				foreach (DataRow dtrow in dtupdtab.Rows) {
				
					String tablename = (String)dtrow[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, DataRowVersion.Original];
					if (!dropedtabs.Contains(tablename)) {
						String propertyname = (String)dtrow[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME, DataRowVersion.Original];
						
						PnPTable pnptab = Tables[tablename];
						
						// A virtual column has no physical storage. If the PnPTable no longer
						// knows the column, the ISEXPRESSION flag saved in the row decides
						// instead.
						Boolean bphys = true;
						if (pnptab.Columns.Contains(propertyname)) {
							bphys = !pnptab.Columns[propertyname].IsVirtual;
						}else {
							Object val = dtrow[PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION, DataRowVersion.Original];
							// For example, "true" or "True" marks an expression and skips the
							// physical drop. DBNull or any other text leaves bphys true.
							if (val != DBNull.Value && String.Compare(val.ToString(), "TRUE", StringComparison.OrdinalIgnoreCase) == 0) {
								bphys = false;
							}
						}
						
						DataTable pubtab = pnptab.AsDataTable();
						
						if (bphys) {
							m_dbCache.AlterTable(pubtab.TableName, propertyname);
							viewstoupdate[pnptab.Name] = true;
						}
						// The adapter is invalidated even for virtual columns, because the table's
						// shape changed in either case.
						m_dbCache.InvalidateTableAdapter(pubtab);
					}
				}
				persistadapt.UpdateTable(dtupdtab);
				
				dtupdtab.Dispose();
			}

			dtadd = dttab.GetChanges(DataRowState.Added);
			if (dtadd != null) {
				bchanges = true;
				
				foreach (DataRow dtrow in dtadd.Rows) {
					String tablename = (String)dtrow[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME];
					// A property whose table was also added in this save is skipped, since that
					// table was just created with all its columns. If dtabadd is null, no tables
					// were added.
					if (dtabadd == null || dtabadd.Rows.Find(tablename) == null) {
						String propertyname = (String)dtrow[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME];

						String physicalname = GetTablePhysicalName(m_dataSet, tablename);

						PnPTable pnptab = Tables[tablename];
						Boolean bphys = true;
						if (pnptab.Columns.Contains(propertyname)) {
							bphys = !pnptab.Columns[propertyname].IsVirtual;
						}

						DataTable pubtab = pnptab.AsDataTable();
						if (bphys) {
							DataColumn dtcol = null;
							dtcol = pubtab.Columns[propertyname];
							m_dbCache.AlterTable(pubtab.TableName, dtcol);
							viewstoupdate[pnptab.Name] = true;
						}
						m_dbCache.InvalidateTableAdapter(pubtab);
					}
				}
				persistadapt.UpdateTable(dtadd);
				dtadd.Dispose();
			}

			// Only the topmost changed table of each inheritance chain is rebuilt, because
			// UpdateTableViews recurses into every derived table. Example: A is the base of B, and
			// B is the base of C, with columns changed in A and C. From C the walk passes B, finds
			// A in the set and breaks, so C is skipped. A has no base, so only A is rebuilt, and
			// that covers B and C.
			if (viewstoupdate.Count > 0) {
				// Update only the top most tables
				StringCollection tabstoupdate = new StringCollection();
				foreach (String tabname in viewstoupdate.Keys) {
					PnPTable pnptab = Tables[tabname];
					PnPTable basetab = pnptab.BaseTable;
					while (basetab != null) {
						if (viewstoupdate.ContainsKey(basetab.Name)) {
							break;
						}
						// go to the next level
						basetab = basetab.BaseTable;
					}
					if (basetab == null) {
						// add this to the list of tables to update
						tabstoupdate.Add(pnptab.Name);
					}
				}

				// Update the table views
				foreach (String tabname in tabstoupdate) {
					PnPTable pnptab = Tables[tabname];
					UpdateTableViews(pnptab);
				}
			}

			
			// Modified property rows are saved after the structural changes and need no physical
			// change.
			dtupd = dttab.GetChanges(DataRowState.Modified);
			if (dtupd != null) {
				bchanges = true;
				persistadapt.UpdateTable(dtupd);
			}

			
			// Update any Table Attributes
			dttab = GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
			// GetChanges with no argument returns added, modified and deleted rows together, so
			// one UpdateTable call covers all of them.
			DataTable dtattr = dttab.GetChanges();
			if (dtattr != null) {
				bchanges = true;
				// Each metadata table has its own adapter. persistadapt still held the PROPERTIES
				// adapter until this point.
				persistadapt =  m_dbCache.GetAdapter(dttab);
				persistadapt.UpdateTable(dtattr);
			}
			

			// Update any ColumnAttributes
			dttab = GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
			DataTable dtcolattr = dttab.GetChanges();
			if (dtcolattr != null) {
				bchanges = true;
				persistadapt =  m_dbCache.GetAdapter(dttab);
				persistadapt.UpdateTable(dtcolattr);
			}
					
			
			// Physical drops run before creates, so an index name removed in this save is gone
			// before any addition is checked with IndexExists.
			dttab = GetDataTable(PnPInformationSchema.INDEXES);

			dtupdtab = dttab.GetChanges(DataRowState.Deleted);
			if (dtupdtab != null) {
				bchanges = true;
				foreach (DataRow dupdrow in dtupdtab.Rows) {
					DropPhysicalIndex((String)dupdrow[PnPInformationSchema.INDEXES_TABLE.TABLENAME, DataRowVersion.Original],
						(String)dupdrow[PnPInformationSchema.INDEXES_TABLE.IDXNAME, DataRowVersion.Original]);
				}
				persistadapt =  m_dbCache.GetAdapter(dttab);
				persistadapt.UpdateTable(dtupdtab);
			}

			dttab = GetDataTable(PnPInformationSchema.INDEXES);
			DataTable dtaddidx = dttab.GetChanges(DataRowState.Added);
			if (dtaddidx != null) {
				bchanges = true;
				foreach (DataRow dupdrow in dtaddidx.Rows) {
					// CreatePhysicalIndex looks the definition up through GetIndex. That works
					// because the added row is still in the live table until the changes are
					// accepted.
					CreatePhysicalIndex((String)dupdrow[PnPInformationSchema.INDEXES_TABLE.IDXNAME]);
				}
				persistadapt =  m_dbCache.GetAdapter(dttab);
				persistadapt.UpdateTable(dtaddidx);
			}

			dttab = GetDataTable(PnPInformationSchema.INDEXCOLUMNS);
			DataTable dtaddicol = dttab.GetChanges();
			if (dtaddicol != null) {
				bchanges = true;
				persistadapt =  m_dbCache.GetAdapter(dttab);
				persistadapt.UpdateTable(dtaddicol);
			}
			
			return bchanges;
		}
		
		internal void UpdateTableViews(PnPTable pnptab) {
			
			DataTable dtpub = pnptab.AsDataTable();
			DataTable dtbase = null;
			
			PnPTable basetab = pnptab.BaseTable;
			if (basetab!=null) {
				dtbase = basetab.AsDataTable();
			}

			m_dbCache.DropViewDefinition(dtpub, dtbase);
			m_dbCache.CreateViewDefinition(dtpub, dtbase);
			
			foreach (String tabname in pnptab.DerivedTables) {
				PnPTable ctab = Tables[tabname];
						
				UpdateTableViews(ctab);
			}
		}

		/// <summary>
		/// Follows the same pattern as SaveTableMetadata. Deleted relationship types lose their
		/// physical table, and added or modified types are created unless creation is delayed. Role
		/// types and relationship properties are written only as metadata rows. Without an engine
		/// the method returns true.
		/// </summary>
		internal Boolean SaveRelationshipMetadata() {

			if (!m_dbCache.HasEngine)
				return true;

			DataTable dtrtypes = null;
			PnPPersistentCacheDataAdapter persistadapt = null;
			DataTable dtdel = null;
			DataTable dtadd = null;
			Boolean bchanges = false;

			dtrtypes = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
			persistadapt =  m_dbCache.GetAdapter(dtrtypes);
			dtdel = dtrtypes.GetChanges(DataRowState.Deleted);

			StringCollection temptable = new StringCollection();

			if (dtdel != null) {

				bchanges = true;
					
				// Reject on the copy restores the original values, so that the physical names of
				// the deleted rows can be read.
				dtdel.RejectChanges();
					
				// physically delete the user tables first.
				foreach (DataRow dtrow in dtdel.Rows) {
					
					String phystabname = (String)dtrow[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME];
					m_dbCache.DropTable(phystabname);
				}
				
				dtdel = dtrtypes.GetChanges(DataRowState.Deleted);
		
				persistadapt.UpdateTable(dtdel);
				dtdel.Dispose();
			}
			
			// The combined flags put both added and modified rows in one copy, so CreateTable is
			// called for modified types too.
			dtadd = dtrtypes.GetChanges(DataRowState.Added|DataRowState.Modified);
			if (dtadd != null) {
				bchanges = true;

				if (!m_delayTableCreation) {
					foreach (DataRow dtrow in dtadd.Rows) {
					
						String rtypename =  (String)dtrow[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME];
						
						PnPRelationshipType rtype = RelationshipTypes[rtypename];
						
						DataTable dtab = rtype.AsDataTable();
						m_dbCache.CreateTable(dtab, null);
						
						// The physical name, possibly changed by CreateTable, goes into the copy
						// that is saved and into the live row.
						dtrow[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME] = dtab.TableName;

						// update the physical table name in the relationship type list
						dtrtypes.Rows.Find(rtype.Name)[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME] = dtab.TableName;
					}
				}

				persistadapt.UpdateTable(dtadd);
				dtadd.Dispose();
			}

			dtrtypes = GetDataTable(PnPInformationSchema.ROLETYPES);
			persistadapt =  m_dbCache.GetAdapter(dtrtypes);

			// For role types and relationship properties, only Deleted and Added rows are sent,
			// with deletions first.
			DataTable dtroledel = dtrtypes.GetChanges(DataRowState.Deleted);
			if (dtroledel != null) {
				bchanges = true;
				persistadapt.UpdateTable(dtroledel);
				dtroledel .Dispose();
			}

			DataTable dtroleadd = dtrtypes.GetChanges(DataRowState.Added);
			if (dtroleadd != null) {
				bchanges = true;
				persistadapt.UpdateTable(dtroleadd);
				dtroleadd.Dispose();
			}

			dtrtypes = GetDataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);
			persistadapt =  m_dbCache.GetAdapter(dtrtypes);

			DataTable dtpropdel = dtrtypes.GetChanges(DataRowState.Deleted);
			if (dtpropdel != null) {
				bchanges = true;
				persistadapt.UpdateTable(dtpropdel);
				dtpropdel .Dispose();
			}

			dtroleadd = dtrtypes.GetChanges(DataRowState.Added);
			if (dtroleadd != null) {
				bchanges = true;
				persistadapt.UpdateTable(dtroleadd);
				dtroleadd.Dispose();
			}
			
			return bchanges;
		}

        //Synchronize metadata against the engine 
        public void SynchronizeMetadata() {

			// Check if schema revision has changed.
			int newrevision;
			// The new revision is stored only as the last step. If any step before it throws, the
			// old revision stays and the next call repeats the whole synchronization.
			if (!SchemaRevisionChanged(out newrevision)) {
				// nothing has changed at the schema level
				// So get out.
				return;
			}
			
			// Update table first
			SynchronizeTableMetadata();

			// Now update the relationships
			SynchronizeRelationshipMetadata();
			
			// reinitialize the metadata.

			m_dataSet.BeginInit();
			// Constraints stay off while the meta tables and data tables are refilled, and are
			// turned on again after EndInit, which validates the loaded data.
			m_dataSet.EnforceConstraints = false;

			FillMetaTables(m_dataSet);
			
			FillDataTables(m_dataSet, Version, m_assemblies);

			m_dataSet.EndInit();
			m_dataSet.EnforceConstraints = true;

			m_tablecoll.Initialize(false, true);
			m_rtypecoll.Initialize(false, true);
			
			// Then , the engine's internal metadata
			m_dbCache.SynchronizeMetadata();

			// finally update the schema revision
			SchemaRevision = newrevision;
		}

        /// <summary>
        /// Builds a name-to-revision map of the local tables, ignoring case, and reads every TABLES
        /// row from the engine. Tables with an equal revision are removed from the map. Tables with
        /// a different revision get the engine's value and go on the updated list. Tables the
        /// engine no longer lists keep their local revision, and that equality marks them as
        /// dropped.
        /// </summary>
        private void SynchronizeTableMetadata() {

			DataTable dttab = null;
			DbDataAdapter dtadpt = null;
			DbDataReader dtrdr = null;

			// Store all the user tables with their schema revision
			Dictionary<String, Int32> tables = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
			StringCollection updatedtables = new StringCollection();

			try {
				dttab = GetDataTable(PnPInformationSchema.TABLES);
				dtadpt = DBEngine.FindAdapter(dttab);

				foreach (PnPTable pnptab in Tables) {
					tables.Add(pnptab.Name, pnptab.SchemaRevision);
				}
				

				
				// Get the list of tables
				dtrdr = dtadpt.SelectCommand.ExecuteReader();
				while (dtrdr.Read()) {
					String tabname = (String)dtrdr[PnPInformationSchema.TABLES_TABLE.TABLENAME];
					Int32 schemarev = 0;

					Object schemarevobj = dtrdr[PnPInformationSchema.TABLES_TABLE.REVISION];
					if (schemarevobj != DBNull.Value) {
						// The unboxing cast needs the value to be exactly Int32. Any other numeric
						// type throws InvalidCastException. DBNull counts as revision 0.
						schemarev =  (Int32)schemarevobj;
					}
					Int32 rev = 0;

					// Engine rows for tables unknown locally are ignored. Example: local {Pump:3,
					// Valve:5}, engine Pump 3 and Valve 6. Pump is removed from the map, and Valve
					// becomes 6 and is listed as updated. The drop loop then skips Valve, because
					// its local revision 5 differs from 6.
					if (tables.TryGetValue(tabname, out rev)) {
						if (rev == schemarev) {
							// nothing has changed at the table level, remove it from the collection
							tables.Remove(tabname);
						}else {
							// Table structure has been updated, mark this for update
							tables[tabname] = schemarev;
							updatedtables.Add(tabname);
						}					
					}
				}
				dtrdr.Close();
				dtrdr.Dispose();
				dtrdr = null;

				// Only tables that have been dropped will be left in our collection at this point.

				Dictionary<String, Int32> droppedtables = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
				Int32 droped;
				// Only tables without derived tables are dropped in a pass. Passes repeat until
				// one drops nothing, so a base table gets another chance after its derived tables
				// were removed in an earlier pass. droppedtables stops a table from being handled
				// twice.
				do {
					droped = 0;
					
					foreach (KeyValuePair<String, Int32> kvp in tables) {
						if (!droppedtables.ContainsKey(kvp.Key) && Tables.Contains(kvp.Key)) {
							PnPTable pnptab = Tables[kvp.Key];
							if (pnptab.SchemaRevision == kvp.Value && !pnptab.HasDerivedTables) {
								DropTable(pnptab, true);
								Tables.RemoveItem(pnptab);
								droppedtables[kvp.Key] = 0;
								droped++;
							}
						}
					}
				}while (droped>0);


				// Now mark the properties and attributes that have been changed for update.
				// Any user table that is identified for update need only have their
				// schemarowset removed as the data model will cause the table's rowset 
				// to be uploaded when the table is first accessed.

				foreach (String tabname in updatedtables) {
					// Invalidating the adapter and cleaning the rowset schema makes the table's
					// schema be fetched from the server again when it is next accessed.
					PnPTable pnptab = Tables[tabname];

					// Forces the schema to be refetched from the server
					DBEngine.InvalidateTableAdapter(pnptab.AsDataTable());
					
					// Force the server schema to be fetched
					pnptab.CleanRowsetSchema();
				}

				// Only tables whose revision changed are checked for removed columns and
				// attributes.
				SynchronizeColumnsMetadata(updatedtables);
				
				SynchronizeColumnAttributes(updatedtables);
				SynchronizeTableAttributes(updatedtables);
				
			}finally {
				// Closes the reader if an exception left it open.
				if (dtrdr != null) {
					dtrdr.Close();
					dtrdr.Dispose();
					dtrdr = null;
				}
			}
		}

        //Synchronize columns metadata of the tables we have
        private void SynchronizeColumnsMetadata(StringCollection tabs) {

			// Computes a set difference. Every local (table, column) pair is added, and every
			// PROPERTIES row read from the engine removes its pair. What remains is removed
			// locally. Example: Pump has Tag and Size, the engine has only Pump/Tag, so Size is
			// removed.
			if (tabs == null || tabs.Count == 0)
				return;

			DataTable dttab = null;
			DbDataAdapter dtadpt = null;
			DbDataReader dtrdr = null;

			// Keys are string collections compared through StringCollectionEqualityComparer.
			// Dictionary.Add throws if two keys compare equal.
			Dictionary<StringCollection, Int32> columns = new Dictionary<StringCollection, Int32>(new StringCollectionEqualityComparer());
			try {

				dttab = GetDataTable(PnPInformationSchema.PROPERTIES);
				dtadpt = DBEngine.FindAdapter(dttab);

				foreach (String tabname in tabs) {
					foreach (PnPColumn pnpcol in Tables[tabname].Columns) {
						StringCollection names = new StringCollection();
						names.Add(tabname);
						names.Add(pnpcol.Name);
						columns.Add(names, 0);
					}
				}								
				dtrdr = dtadpt.SelectCommand.ExecuteReader();
				while (dtrdr.Read()) {
						
					String tabname = (String)dtrdr[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME];
					String colname = (String)dtrdr[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME];

					StringCollection names = new StringCollection();
					names.Add(tabname);
					names.Add(colname);

					// Rows for tables outside tabs, or unknown pairs, match no key, and Remove
					// simply returns false.
					columns.Remove(names);
				}
				dtrdr.Close();
				dtrdr.Dispose();
				dtrdr = null;

				// Now the dictionary contains columns that have been deleted and need to be physically
				// removed from their local tables
				
				foreach (KeyValuePair<StringCollection, Int32> kvp in columns) {
					String tabname = kvp.Key[0];
					String colname = kvp.Key[1];
					// The second argument is passed as true, as in the other removals during
					// synchronization.
					Tables[tabname].RemoveColumn(colname, true);
				}
				
			}finally {
				if (dtrdr != null) {
					dtrdr.Close();
					dtrdr.Dispose();
					dtrdr = null;
				}
			}
		}
		
		/// <summary>
		/// Applies the same set difference as SynchronizeColumnsMetadata to (table, attribute)
		/// pairs. The local names come from GetTableAttributeNamesLocal.
		/// </summary>
		private void SynchronizeTableAttributes(StringCollection tabs) {

			if (tabs == null || tabs.Count == 0)
				return;
			
			DataTable dttab = null;
			DbDataAdapter dtadpt = null;
			DbDataReader dtrdr = null;

			Dictionary<StringCollection, Int32> attrs = new Dictionary<StringCollection, Int32>(new StringCollectionEqualityComparer());
			try {
				
				dttab = GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
				dtadpt = DBEngine.FindAdapter(dttab);

				foreach (String tabname in tabs) {

					foreach (String attr in Tables[tabname].GetTableAttributeNamesLocal() ) {
						StringCollection names = new StringCollection();
						names.Add(tabname);
						names.Add(attr);
						attrs.Add(names, 0);
					}
				}

				dtrdr = dtadpt.SelectCommand.ExecuteReader();
				while (dtrdr.Read()) {
						
					String tabname = (String)dtrdr[PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME];
					String attrname = (String)dtrdr[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME];

					StringCollection names = new StringCollection();
					names.Add(tabname);
					names.Add(attrname);

					attrs.Remove(names);
				}
				dtrdr.Close();
				dtrdr.Dispose();
				dtrdr = null;

				// Now the dictionary contains attributes that have been deleted and need to be physically
				// removed from their local tables
				
				foreach (KeyValuePair<StringCollection, Int32> kvp in attrs) {
					String tabname = kvp.Key[0];
					String attrname = kvp.Key[1];
					
					// Only attributes the engine's TABLEATTRIBUTES rows no longer contain reach
					// this point.
					Tables[tabname].DeleteTableAttribute(attrname, true);
				}
				
			}finally {
				if (dtrdr != null) {
					dtrdr.Close();
					dtrdr.Dispose();
					dtrdr = null;
				}
			}
		}


		/// <summary>
		/// Applies the same set difference to (table, column, attribute) triples. The local triples
		/// come from the in-memory COLUMNATTRIBUTES rows rather than from the PnPTable.
		/// </summary>
		private void SynchronizeColumnAttributes(StringCollection tabs) {

			if (tabs == null || tabs.Count == 0)
				return;
			
			DataTable dttab = null;
			DbDataAdapter dtadpt = null;
			DbDataReader dtrdr = null;

			Dictionary<StringCollection, Int32> attrs = new Dictionary<StringCollection, Int32>(new StringCollectionEqualityComparer());
			try {
				
				dttab = GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
				dtadpt = DBEngine.FindAdapter(dttab);

				foreach (String tabname in tabs) {
					// Single quotes are doubled for the Select filter expression. For example, the
					// table name A'B becomes 'A''B'. Without this, a quote in a name would break
					// the filter.
					DataRow[] rows = dttab.Select(String.Format("{0}='{1}'", PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME, tabname.Replace("'", "''")));

					foreach (DataRow row in rows) {
						String colname = (String)row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME];
						String attrname = (String)row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME];
						
						StringCollection names = new StringCollection();
						names.Add(tabname);
						names.Add(colname);
						names.Add(attrname);
						
						attrs.Add(names, 0);
					}
				}

				dtrdr = dtadpt.SelectCommand.ExecuteReader();
				while (dtrdr.Read()) {
						
					String tabname = (String)dtrdr[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME];
					String colname = (String)dtrdr[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME];
					String attrname = (String)dtrdr[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME];
					
					StringCollection names = new StringCollection();
					names.Add(tabname);
					names.Add(colname);
					names.Add(attrname);
					
					// An engine triple that is unknown locally removes nothing.
					attrs.Remove(names);
				}
				dtrdr.Close();
				dtrdr.Dispose();
				dtrdr = null;

				// Now the dictionary contains attributes that have been deleted and need to be physically
				// removed from their local tables
				
				foreach (KeyValuePair<StringCollection, Int32> kvp in attrs) {
					String tabname = kvp.Key[0];
					String colname = kvp.Key[1];
					String attrname = kvp.Key[2];
					
					// Each leftover triple is a column attribute the engine no longer has, and it
					// is deleted locally.
					Tables[tabname].DeleteColumnAttribute(colname, attrname, true);
				}
				
			}finally {
				if (dtrdr != null) {
					dtrdr.Close();
					dtrdr.Dispose();
					dtrdr = null;
				}
			}
		}
    }
}
