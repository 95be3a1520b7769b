/*
 * Links rows of a local table to rows of a table in an external datasource: the foreign key
 * columns of the referencing table are matched against the primary key of the referenced table,
 * and a column map pairs local columns with external columns. Fill copies external values straight
 * into local rows. LoadReferencedRows and GetReferencedRow cache external rows in a lazily built
 * DataTable, with m_rid2row mapping local row ids to cached rows. SetColumnValue edits cached
 * rows, and AcceptReferencedRows or RejectReferencedRows then write or revert those edits.
 * Referenced keys are queried in chunks of 50, and the keys cannot be replaced once the cache
 * table exists.
 */
using System;
using System.Xml.Serialization;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using Autodesk.ProcessPower.Common;


namespace Autodesk.ProcessPower.DataObjects
{
	[Serializable]
	public class PnPXDbReference : PnPCollectionItem, ICloneable
	{
		//
		// Keys
		//
		private PnPXDbReferencingKey m_refing;
		/// <summary>
		/// Names the datasource, table and primary key columns; Validate requires its primary key
		/// count to equal the referencing foreign key count.
		/// </summary>
		private PnPXDbReferencedKey m_refed;
		
		//
		// Map between Local Columns in the owning tale and external columns
		//
		private PnPXDbColumnMapCollection m_colmap;
		
		//
		// This Xtab defines an extension for a local table
		//
		private bool m_bisExtension;


	
		//
		// XDB referenced table schema
		//
		private PnPXDbColumnDescriptorCollection m_xtabschema;

		//
		// Data from XDB stored as a local table
		//
		private DataTable m_dtab;

		//
		// Map from the Row Id in PnP to an appropriate direct reference
		// to a XDB table row loaded into a DataSet
		//
		private Dictionary<int, DataRow> m_rid2row;

		//
		// Map to find a Row ID from a primary key value
		//		
		private Dictionary<ArrayList, PnPRowIdArray> m_pkey2rids;		


		//
		// Constructors
		//

		public  PnPXDbReference() : base()
		{
			m_refing = new PnPXDbReferencingKey();
			m_refed = new PnPXDbReferencedKey();
			m_colmap = new PnPXDbColumnMapCollection();
			m_xtabschema = null;
			m_dtab = null;
			m_rid2row = new Dictionary<int, DataRow>();
			// The comparer is required because ArrayList compares by reference, and every lookup
			// builds a fresh key list from column values.
			m_pkey2rids = new Dictionary<ArrayList, PnPRowIdArray>(new ProperyValueArrayComparer());
		}

		public  PnPXDbReference(string name) : base(name)
		{
			m_refing = new PnPXDbReferencingKey();
			m_refed = new PnPXDbReferencedKey();
			m_colmap = new PnPXDbColumnMapCollection();
			m_xtabschema = null;
			m_dtab = null;
			m_rid2row = new Dictionary<int, DataRow>();
			m_pkey2rids = new Dictionary<ArrayList, PnPRowIdArray>(new ProperyValueArrayComparer());
		}

		/// <summary>
		/// Copies the keys, column map and extension flag but leaves the schema and the cache table
		/// unset, so the clone builds its own cache on first use.
		/// </summary>
		internal PnPXDbReference(PnPXDbReference other) : base(other.Name)
		{
			m_refing = (PnPXDbReferencingKey)other.Referencing.Clone();
			m_refed = (PnPXDbReferencedKey)other.Referenced.Clone();
			m_colmap = (PnPXDbColumnMapCollection)other.ColumnMap.Clone();
			m_bisExtension = other.IsExtension;
			
			m_rid2row = new Dictionary<int, DataRow>();
			m_pkey2rids = new Dictionary<ArrayList, PnPRowIdArray>(new ProperyValueArrayComparer());
		}

		
		
		
		
		
		
		//
		// Properties
		//
		public PnPXDbReferencingKey Referencing
		{
			get
			{
				return m_refing;
			}
			set
			{
				// The cache table's columns and its PK constraint were built from the current
				// keys, so replacing the keys is refused while the table exists.
				if (m_dtab != null)
				{
					throw PnPException.Create(PnPCompletionStatus.CannotModifyLiveXDbExtension);
				}
				m_refing = value;
			}
		}
		
		public PnPXDbReferencedKey Referenced
		{
			get
			{
				return m_refed;
			}
			set
			{
				if (m_dtab != null)
				{
					throw PnPException.Create(PnPCompletionStatus.CannotModifyLiveXDbExtension);
				}
				m_refed = value;
			}
		}
		
		public PnPXDbColumnMapCollection ColumnMap
		{
			get
			{
				return m_colmap;
			}
		}
		
		public bool IsExtension
		{
			get
			{
				return m_bisExtension;
			}
			set
			{
				m_bisExtension = value;
			}
		}
	

		public void ResetCache()
		{
			// Creates the table if it does not exist yet, so a reset leaves an empty but usable
			// cache; the cached schema is kept.
			InitializeMemoryStorage();
			if (m_dtab != null)
			{
				if (m_dtab.Rows?.Count > 0)
				{
					m_dtab.Rows.Clear();
				}
			}

			if (m_rid2row?.Count > 0)
			{
				m_rid2row.Clear();
			}
		}
		
		
		internal PnPXDbColumnDescriptorCollection GetReferencedTableSchema()
		{
			// The schema is fetched once and kept. Manager is dereferenced unchecked, so without
			// an owning collection this throws, and the callers other than Validate swallow the
			// exception.
			if (m_xtabschema == null)
			{
			    PnPXDbDatasource xds = Manager.Datasources[Referenced.DatasourceName];
			    m_xtabschema = xds.GetTableSchema(Referenced.TableName, (string)null);
			}
			return m_xtabschema;
		}
		
		
		

		internal PnPColumn[] MakePnPColumnCollection()
		{
			// Columns are named after the local columns; when no schema can be read every column
			// falls back to string, and map entries missing from a readable schema are skipped.
			PnPXDbColumnDescriptorCollection refTableSchema = null;
			try
			{
				refTableSchema = GetReferencedTableSchema();
			}
			catch
			{
			}
			
			List<PnPColumn> ret = new List<PnPColumn>();
			foreach (PnPXDbColumnMapEntry me in ColumnMap)
			{
				if (refTableSchema == null || refTableSchema.Contains(me.ExternalColumn))
				{
					PnPColumn col = null;
					if (refTableSchema != null)
					{
						col = new PnPColumn(me.LocalColumn, refTableSchema[me.ExternalColumn].DataType, 255);
					}
					else
					{
						col = new PnPColumn(me.LocalColumn, typeof(string), 255);
					}
					col.IsExtensionColumn = true;
					ret.Add(col);
				}
			}
			return ret.ToArray();
		}
		
		
		

		internal void InitializeMemoryStorage()
		{
			if (m_dtab != null)
			{
				return;
			}
			
			// Primary key columns are added before the mapped columns so CreatePrimaryKey finds
			// them, and a mapped column that is also a key column is not added twice.
			m_dtab = new DataTable();
			int pkCount = AddPrimaryKeyColumns();
			AddRegularColumns();
			if (pkCount != 0)
			{
				CreatePrimaryKey();
			}
		}
		
		internal void ReleaseMemoryStorage()
		{
			if (m_dtab != null)
			{
				m_dtab.Dispose();
			}
			m_rid2row.Clear();
		}
		
		internal int AddRegularColumns()
		{
			// Unlike MakePnPColumnCollection, columns here carry external names, so the cache
			// mirrors the external table; the returned count is the number of columns newly added.
			if (m_dtab == null)
			    return 0;
			
			PnPXDbColumnDescriptorCollection refTableSchema = null;
			try
			{
				refTableSchema = GetReferencedTableSchema();
			}
			catch
			{
			}

			int count = 0;
			foreach (PnPXDbColumnMapEntry me in ColumnMap)
			{
				if (refTableSchema == null || refTableSchema.Contains(me.ExternalColumn))
				{
					if (!m_dtab.Columns.Contains(me.ExternalColumn))
					{
						PnPColumn col = null;
						if (refTableSchema != null)
						{
							col = new PnPColumn(refTableSchema[me.ExternalColumn].Name, refTableSchema[me.ExternalColumn].DataType, 255);
						}
						else
						{
							col = new PnPColumn(me.ExternalColumn, typeof(string), 255);
						}
						DataColumn dc = col.AsDataColumn();
						m_dtab.Columns.Add(dc);
						count++;
					}
				}
			}
			return count;
		}
		
		internal int RemoveNotUsedDataColumns()
		{
			if (m_dtab == null)
			    return 0;
			
			
			// Columns are collected first and removed afterwards, because removing from Columns
			// while enumerating it would break the enumeration.
			ArrayList nouse = new ArrayList();
			foreach (DataColumn dc in m_dtab.Columns)
			{
				bool bdef = false;
				foreach (PnPXDbColumnMapEntry me in ColumnMap)
				{
					if (string.Compare(me.ExternalColumn, dc.ColumnName, StringComparison.Ordinal) == 0)
					{
						bdef = true;
						break;
					}
				}
				
				if (!bdef)
				{
					// A column survives when it is either a mapped external column (ordinal match)
					// or a referenced primary key column.
					bdef = Referenced.PrimaryKey.Contains(dc.ColumnName);
				}
				
				if (!bdef)
				{
					nouse.Add(dc);
				}
			}
			
			foreach (DataColumn dc in nouse)
			{
				m_dtab.Columns.Remove(dc);
			}
			return nouse.Count;
		}
		
		internal int AddPrimaryKeyColumns()
		{
			if (m_dtab == null)
			    return 0;
			
			
			PnPXDbColumnDescriptorCollection refTableSchema = null;
			try
			{
				refTableSchema = GetReferencedTableSchema();
			}
			catch
			{
			}

			int count = 0;
			// The count covers only columns added in this call, so on an already populated table
			// it can be zero.
			for (int i = 0; i < Referenced.PrimaryKey.Count; i++)
			{
				string colname = Referenced.PrimaryKey[i];
				if (refTableSchema == null || refTableSchema.Contains(colname))
				{
					DataColumn dc = null;
					if (!m_dtab.Columns.Contains(colname))
					{
						PnPColumn col = null;
						if (refTableSchema != null)
						{
						    col = new PnPColumn(refTableSchema[colname].Name, refTableSchema[colname].DataType, 255);
						}
						else
						{
							col = new PnPColumn(colname, typeof(string), 255);
						}
						dc = col.AsDataColumn();
						m_dtab.Columns.Add(dc);
						count++;
					}
				}
			}
			
			return count;
		}
		
		
		
		internal void CreatePrimaryKey()
		{
			if (m_dtab == null)
			    return;
			
			
			DataColumn[] dcs = new DataColumn[Referenced.PrimaryKey.Count];
			for (int i = 0; i < Referenced.PrimaryKey.Count; i++)
			{
				string pkCol = Referenced.PrimaryKey[i];
				// Throws when a key column was skipped, for example because a readable schema
				// lacked it.
				if (!m_dtab.Columns.Contains(pkCol))
				{
					throw PnPException.Create(PnPCompletionStatus.Failed);
				}
				dcs[i] = m_dtab.Columns[pkCol];
			}
			if (m_dtab.Constraints.Contains("PK"))
			{
				m_dtab.Constraints.Remove("PK");
			}
			// The constraint is what lets Rows.Find work by key and makes LoadDataRow update an
			// existing row instead of appending a duplicate.
			m_dtab.Constraints.Add("PK", dcs, true);
		}
		
		
		


		//
		// PnPCollectionItem overrides
		//
		
		[XmlIgnore()]
		public new PnPXDbReferenceManager Manager
		{
			get
			{
				// Resolved through the owning collection; null when the reference is not in one.
				PnPXDbReferenceCollection xdbs = (PnPXDbReferenceCollection)base.Owner;
				if (xdbs != null)
				{
					return xdbs.Manager;
				}
				return null;
			}
		}
		
		
		[XmlIgnore()]
		public PnPDatabase Database
		{
			get
			{
				// Prefers the collection's database and falls back to the manager's.
				PnPXDbReferenceCollection xdbs = (PnPXDbReferenceCollection)base.Owner;
				PnPDatabase ret = null;
				if (xdbs != null)
				{
					ret = xdbs.Database;
				}
				if (ret == null && xdbs != null && xdbs.Manager != null)
				{
					ret = xdbs.Manager.Database;
				}
				return ret;
			}
		}

		//
		// ICloneable implementation
		//
		public virtual object Clone()
		{
			return new PnPXDbReference(this);
		}
		
		//
		// Validation logic
		//
		public PnPXDbValidationResult Validate()
		{
			PnPXDbReferenceManager xman = Manager;
			return Validate(xman);
		}
		
		public PnPXDbValidationResult Validate(PnPXDbReferenceManager xman)
		{
			// Checks run in order, and the first failure is returned.
			if (!xman.Datasources.Contains(Referenced.DatasourceName))
			{
				return PnPXDbValidationResult.DatasourceNotFound;
			}
		
			if (!Database.Tables.Contains(Referencing.TableName))
			{
				return PnPXDbValidationResult.ReferencingTableDoesNotExist;
			}
		
			PnPTable t = Database.Tables[Referencing.TableName];
			if (Referencing.ForeignKey.Count == 0)
			{
				return PnPXDbValidationResult.InvalidForeignKey;
			}
		
			foreach (string s in Referencing.ForeignKey)
			{
				if (!t.AllColumns.Contains(s))
				{
					return PnPXDbValidationResult.InvalidForeignKey;
				}
			}
		
			if (Referencing.ForeignKey.Count != Referenced.PrimaryKey.Count)
			{
				return PnPXDbValidationResult.ForeignPrimaryKeyCardinalityViolation;
			}
		
			PnPXDbDatasource xds = xman.Datasources[Referenced.DatasourceName];
			
			
			try
			{
				// Connecting here has the side effect of leaving the datasource connected for
				// later loads.
				xds.Connect(string.Empty, string.Empty);
			}
			catch (Exception)
			{
				return PnPXDbValidationResult.CannotConnect;
			}
		
			PnPXDbColumnDescriptorCollection cols = null;
			try
			{
				// With an owner the schema goes through the cache; otherwise it is read directly
				// without being kept.
				if (Manager != null)
				{
					cols = GetReferencedTableSchema();
				}
				else
				{
					cols = xds.GetTableSchema(Referenced.TableName, (string)null);
				}
			}
			catch (Exception)
			{
				return PnPXDbValidationResult.ReferencedTableDoesNotExist;
			}
		
			if (Referenced.PrimaryKey.Count == 0)
			{
				return PnPXDbValidationResult.InvalidPrimaryKey;
			}
			foreach (string s in Referenced.PrimaryKey)
			{
				if (!cols.Contains(s))
				{
					return PnPXDbValidationResult.InvalidPrimaryKey;
				}
			}
		
			if (ColumnMap.Count == 0)
			{
				return PnPXDbValidationResult.ColumnMapIsEmpty;
			}
			foreach (PnPXDbColumnMapEntry me in ColumnMap)
			{
				// Extension references add their local columns as extension columns, so those
				// columns need not exist in the local table yet.
				if (!IsExtension)
				{
					if (!t.AllColumns.Contains(me.LocalColumn))
					{
						return PnPXDbValidationResult.InvalidLocalColumn;
					}
				}
				if (!cols.Contains(me.ExternalColumn))
				{
					return PnPXDbValidationResult.InvalidExternalColumn;
				}
			}
			
			return PnPXDbValidationResult.Success;
		}
		
		
		// This will preload records from the external tables as found by the
		// column mappings in the reference
		public void Fill()
		{
			PnPXDbValidationResult validationResult = Validate();
			switch (validationResult)
			{
			    case PnPXDbValidationResult.Success:
			    // CannotConnect is tolerated: RetrieveReferencedXDbRows retries the connection and
			    // returns without loading if it fails again.
			    case PnPXDbValidationResult.CannotConnect:
				    break;

			    default:
				    throw new Exception(validationResult.ToString());
			}
			
			PnPTable tbl = Database.Tables[Referencing.TableName];
			// For foreign key columns A and B the filter becomes "A" is not null and "B" is not
			// null, so only rows that can reference something are loaded.
			string query = string.Empty;
			foreach (string s in Referencing.ForeignKey)
			{
				if (!string.IsNullOrEmpty(query))
				{
					query += " and ";
				}
				query += "\"" + s + "\" is not null";
			}
			PnPRow[] rows = tbl.Select(query);
			// true makes the loaded values be written into the local rows through FillPnPTableRow,
			// bypassing the DataTable cache.
			RetrieveReferencedXDbRows(rows, true);
		}
		
		
		public void LoadReferencedRows(PnPRowIdArray rowids)
		{
			PnPTable tbl = Database.Tables[Referencing.TableName];
			PnPRow[] rows = tbl.SelectCached(rowids);
			LoadReferencedRows(rows);
		}
		
		public void LoadReferencedRows(PnPRow[] rows)
		{
			FillDataTable(rows);
		}
		
		
		public void RemoveReferencedRows(PnPRowIdArray rowids)
		{
			// Find the reference table rows corresponding to
			// the row ids
			foreach (int rid in rowids)
			{
				// Only the id mapping is dropped; the cached DataRow stays in the table and can
				// still be found by key.
				if (m_rid2row.ContainsKey(rid))
				{
					m_rid2row.Remove(rid);
				}
			}
		}
		
		public void AcceptReferencedRows(PnPRowIdArray rowids)
		{
			if (m_dtab == null)
			    return;
			
			// Groups the given local row ids by their foreign key values so each modified cached
			// row can be tested against them.
			Dictionary<ArrayList, PnPRowIdArray> fkidx = new Dictionary<ArrayList, PnPRowIdArray>(ProperyValueArrayComparer.Default);
			PreprocessRowIdBeforeSave(rowids, fkidx);
		
			ArrayList pkeys = new ArrayList();
			DataTable chnaged = m_dtab.GetChanges(DataRowState.Modified);
			if (chnaged == null)
			{
				return;
			}
			foreach (DataRow dr in chnaged.Rows)
			{
				ArrayList pkey = new ArrayList();
				foreach (string col in Referenced.PrimaryKey)
				{
					pkey.Add(dr[col]);
				}
				if (!fkidx.ContainsKey(pkey))
				{
					// This reverts only the row in the changes copy, so Update does not send it;
					// the same row in m_dtab keeps its pending edit.
					dr.RejectChanges();
				}
				else
				{
					pkeys.Add(pkey);
				}
			}
		
			PnPXDbDatasource xds = Manager.Datasources[Referenced.DatasourceName];
			// If the datasource is not connected nothing is written, yet the listed rows are still
			// accepted in the cache below.
			if (xds.IsConnected)
			{
				try
				{
					xds.StartTransaction();
					DbDataAdapter dba = xds.FindAdapter(this);
					if (dba != null)
					{
						dba.Update(chnaged);
					}
					xds.CommitTransaction();
				}
				catch
				{
					// Rolls back the transaction and rethrows, so the cached rows are not
					// accepted.
					xds.RollbackTransaction();
					throw;
				}
			}
			chnaged.Dispose();
			
			foreach (ArrayList pkey in pkeys)
			{
				// The changes table is a copy, so acceptance must be applied to the matching rows
				// in m_dtab, found by primary key.
				DataRow dr = m_dtab.Rows.Find(pkey.ToArray());
				if (dr != null)
				{
					dr.AcceptChanges();
				}
			}
		}
		
		public void RejectReferencedRows(PnPRowIdArray rowids)
		{
			if (m_dtab == null)
			    return;
			
			Dictionary<ArrayList, PnPRowIdArray> fkidx = new Dictionary<ArrayList, PnPRowIdArray>(ProperyValueArrayComparer.Default);
			PreprocessRowIdBeforeSave(rowids, fkidx);
			
			DataTable changed = m_dtab.GetChanges(DataRowState.Modified);
			if (changed == null)
			{
				return;
			}
			foreach (DataRow dr in changed.Rows)
			{
				ArrayList pkey = new ArrayList();
				foreach (string col in Referenced.PrimaryKey)
				{
					pkey.Add(dr[col]);
				}
				if (fkidx.ContainsKey(pkey))
				{
					// Looks the row up in m_dtab because changed is only a copy; modified rows
					// that belong to other local rows keep their edits.
					DataRow cached = m_dtab.Rows.Find(pkey.ToArray());
					if (cached != null)
					{
						cached.RejectChanges();
					}
				}
			}
			changed.Dispose();
		}

		//
		// internal logic
		//
		internal void FillDataTable(PnPRow[] rows)
		{
			// Every row id afterwards has an entry; ids that no loaded record linked get a null
			// placeholder, which GetReferencedRow resolves later.
			RetrieveReferencedXDbRows(rows, false);
		
			// Fill in the index row table using
			// referencing PnPRows
			foreach (PnPRow row in rows)
			{
				if(!m_rid2row.ContainsKey(row.RowId))
			   {
			   	m_rid2row.Add(row.RowId, null );
			   }
			}
		}
		

		public object GetColumnValue(PnPXDbColumnMapEntry me, PnPRow row)
		{
			// Returns DBNull.Value when the foreign key is invalid or no external row matches.
			DataRow dr = GetReferencedRow(row);
			if (dr == null)
			{
				return DBNull.Value;
			}
			return dr[me.ExternalColumn];
		}
		
		// Returns the value of the requested row version when the
		// referenced row holds that version, otherwise the default value
		public object GetColumnValue(PnPXDbColumnMapEntry me, PnPRow row, DataRowVersion ver)
		{
			DataRow dr = GetReferencedRow(row);
			if (dr == null)
			{
				return DBNull.Value;
			} else if (dr.HasVersion(ver))
			{
				return dr[me.ExternalColumn, ver];
			}
			
			return dr[me.ExternalColumn];
		}
		
		// returns a reference to the underlying DataTable
		internal DataTable GetDataTable()
		{
			return m_dtab;
		}
		
		internal DataRow GetReferencedRow(PnPRow row)
		{
			// Locate the XDB row this row references using
			// the memory resident data table in this clone
			DataRow dr=null;
			ArrayList pkey = new ArrayList();
			foreach (String col in Referencing.ForeignKey) {
	                    pkey.Add(row[col]);
			}
		
			
			// A cached mapping is reused only while the local foreign key still equals the row's
			// key. For example, row 7 cached to key [10] whose foreign key is now [12] loses its
			// entry and is looked up again.
			if (m_rid2row.TryGetValue( row.RowId,  out dr) && dr != null)
			{
				ArrayList refKey = new ArrayList();
				foreach (String pkcol in Referenced.PrimaryKey) {
				    refKey.Add(dr[pkcol]);
				}

				if (!ProperyValueArrayComparer.Default.Equals(pkey, refKey))
				{
				    dr = null;
				    m_rid2row.Remove(row.RowId);
				}
			}
			
			if (dr == null)
			{
			    if (IsValidKey(pkey))
			    {
			       if (m_dtab != null)
			       {
			       	  dr = m_dtab.Rows.Find(pkey.ToArray());
			       }
				   // The row is not cached yet, so only this one row is fetched from the
				   // datasource; FillDataTable records its mapping.
				   if (dr == null)
				   {
				       PnPRow[] onerows = new PnPRow[] { row };
				       FillDataTable(onerows);
				       m_rid2row.TryGetValue( row.RowId, out dr);
				   }
			    }
				
				// The result is stored even when it is null, so SetColumnValue can tell mapped
				// rows from unmapped ones.
				if (m_rid2row.ContainsKey(row.RowId))
				{
					m_rid2row[row.RowId] = dr;
				}
				else
				{
					m_rid2row.Add(row.RowId, dr);
				}
			}
			return dr;
		}
			
		// Writes the value into the referenced XDB row when the row's
		// foreign key still matches the referenced primary key
		public void SetColumnValue(PnPXDbColumnMapEntry me, PnPTableRow row, object value)
		{
			DataRow dr = null;
			
			// Nothing is fetched here; rows never resolved by GetReferencedRow or a load are
			// silently ignored.
			if (!m_rid2row.TryGetValue( row.RowId, out dr))
			{
				return;
			}
		
			if (dr == null)
			{
				return;
			}
			
			ArrayList pkey = new ArrayList();
			foreach (String col in Referencing.ForeignKey) {
	                    pkey.Add(row[col]);
			}
			
			ArrayList refKey = new ArrayList();
			foreach (String pkcol in Referenced.PrimaryKey) {
			    refKey.Add(dr[pkcol]);
			}

			if (ProperyValueArrayComparer.Default.Equals(pkey, refKey))
			{
				// The write marks the cached row Modified, which AcceptReferencedRows or
				// RejectReferencedRows later picks up.
				dr[me.ExternalColumn] = value;
			}
		}
		
		
		internal void RetrieveReferencedXDbRows(PnPRow[] rows, bool bFillPnPRows)
		{
			PnPXDbDatasource xds = Manager.Datasources[Referenced.DatasourceName];
			// A failed connection ends the load silently, leaving the rows unloaded.
			if (!xds.IsConnected)
			{
				try
				{
				    xds.Connect(string.Empty, string.Empty);
				}
				catch
				{
				    return;
				}
			}
			
			Dictionary<ArrayList, PnPRowIdArray> fkidx = new Dictionary<ArrayList, PnPRowIdArray>(new ProperyValueArrayComparer());
			ArrayList distinct_keys = new ArrayList();
			PreprocessPnPRows(rows, fkidx, distinct_keys);
			
			// Break array into 50-element chunks
			int chunksize = 50;
			// The loop always runs Count/50 + 1 times. With 120 keys the ranges are [0,50),
			// [50,100) and [100,120); with 100 keys the third pass has start and end both 100.
			for (int i = 0; i < distinct_keys.Count/chunksize + 1; i++)
			{
				int start = i * chunksize;
				int end = 0;
				if (start + chunksize >= distinct_keys.Count)
				{
					end = distinct_keys.Count;
				}
				else
				{
					end = start + chunksize;
				}
				
				StringCollection escols = new StringCollection();
				if (bFillPnPRows)
				{
					foreach (String pkcol in Referenced.PrimaryKey)
					{
						escols.Add(pkcol);
					}
			
					foreach (PnPXDbColumnMapEntry cme in ColumnMap)
					{
						escols.Add(cme.ExternalColumn);
					}
				}
				else
				{
					if (m_dtab == null)
					   InitializeMemoryStorage();
					
					// The reader's columns are requested in the cache table's column order because
					// AddDataTableRow loads its values by position.
					foreach (DataColumn col in m_dtab.Columns)
					{
						escols.Add(col.ColumnName);
					}
				}
				
				IDataReader reader = xds.SelectRows(this, escols, distinct_keys, start, end);
				// o carries a value buffer reused across the records of one chunk; it is reset to
				// null for each chunk.
				object o = null;
				while (reader != null && reader.Read())
				{
					if (bFillPnPRows)
					   FillPnPTableRow(reader, ref o, fkidx);
					else
					   AddDataTableRow(reader, ref o, fkidx);
				}
				if (reader != null)
				{
					reader.Close();
					reader.Dispose();
				}
			}
		}
		
		internal void PreprocessPnPRows(PnPRow[] rows, Dictionary<ArrayList, PnPRowIdArray> fkidx, ArrayList distinct_keys)
		{
			// Rows 1 and 2 with key [5] and row 3 with key [8] give fkidx {[5]:[1,2], [8]:[3]} and
			// distinct_keys [[5],[8]] in first-seen order; rows with invalid keys are skipped.
			foreach (PnPRow row in rows)
			{
				ArrayList fkey = new ArrayList();
				foreach (String col in Referencing.ForeignKey) {
                    fkey.Add(row[col]);
				}
				
				if (IsValidKey(fkey))
				{
					if (!fkidx.ContainsKey(fkey))
					{
						fkidx.Add(fkey, new PnPRowIdArray());
						distinct_keys.Add(fkey);
					}
					fkidx[fkey].AddLast(row.RowId);
				}
			}
		}
		
		
		
		internal void PreprocessRowIdBeforeSave(PnPRowIdArray rowids, Dictionary<ArrayList, PnPRowIdArray> fkidx)
		{
			PnPTable tbl = Database.Tables[Referencing.TableName];
			foreach (int rid in rowids)
			{
				// Only rows already in the local cache are considered; ids that are not cached are
				// skipped.
				PnPRow row = tbl.Rows.FindCached(rid);
				if (row != null)
				{
					ArrayList fkey = new ArrayList();
					foreach (String col in Referencing.ForeignKey) {
	                    fkey.Add(row[col]);
					}
				
					if (IsValidKey(fkey))
					{
						if (!fkidx.ContainsKey(fkey))
						{
							fkidx.Add(fkey, new PnPRowIdArray());
						}
						fkidx[fkey].AddLast(row.RowId);
					}
				}
			}
		}
		
		// Handles the DataTable population phase of the RetrieveReferencedXDbRows method;
		// i.e., the bFillPnPRows == false case		
		internal void AddDataTableRow(IDataReader reader, ref object o, Dictionary<ArrayList, PnPRowIdArray> fkidx)
		{
		    // With a single distinct key every record is assigned to it without reading its key
		    // columns; otherwise the record's primary key values select the row ids, and records
		    // with unknown keys are ignored.
		    PnPRowIdArray rowidlist = null;
		    
		    // optimize here for one key case
		    if (fkidx.Count == 1)
		    {
		    	   Dictionary<ArrayList, PnPRowIdArray>.ValueCollection.Enumerator rider = fkidx.Values.GetEnumerator();
		    	   if (rider.MoveNext())
		    	      rowidlist = rider.Current;
		    	   else
		    	   	  return;
		    } 
		    else
		    {
				   ArrayList key = new ArrayList();
				   foreach (String kCol in Referenced.PrimaryKey) {
				       key.Add(reader[kCol]);
				   }
				   
				   if (!fkidx.ContainsKey(key))
				   {
					   return;
				   }
				   rowidlist = fkidx[key];
			}
			object[] vals = null;
			if (o == null)
			{
				vals = new object[reader.FieldCount];
				o = vals;
			}
			else
			{
				vals = (object[])o;
			}
			reader.GetValues(vals);
			// LoadDataRow with true accepts the loaded values, so freshly loaded rows do not show
			// up as Modified.
			DataRow dr = m_dtab.LoadDataRow(vals, true);
			foreach (int rid in rowidlist)
			{
			if(m_rid2row.ContainsKey(rid)){
				// An id already mapped to a row keeps that mapping; only null placeholders and
				// missing ids are filled.
				if (m_rid2row[rid] == null)
				{
				m_rid2row[rid] = dr;
			       }     
			}
			else{
			   m_rid2row.Add(rid, dr);
			}
		 }
		}
		
		internal void FillPnPTableRow(IDataReader reader, ref object o, Dictionary<ArrayList, PnPRowIdArray> fkidx)
		{
		    // Uses the same key matching as AddDataTableRow, but writes each mapped external value
		    // into the local column of every row id that matched.
		    PnPRowIdArray rowidlist = null;
		    
		    // optimize here for one key case
		    if (fkidx.Count == 1)
		    {
		    	   Dictionary<ArrayList, PnPRowIdArray>.ValueCollection.Enumerator rider = fkidx.Values.GetEnumerator();
		    	   if (rider.MoveNext())
		    	      rowidlist = rider.Current;
		    	   else
		    	   	  return;
		    } 
		    else
		    {
				   ArrayList key = new ArrayList();
				   foreach (String kCol in Referenced.PrimaryKey) {
				       key.Add(reader[kCol]);
				   }
				   
				   if (!fkidx.ContainsKey(key))
				   {
					   return;
				   }
				   rowidlist = fkidx[key];
			}
		
			PnPTable localtab = Database.Tables[Referencing.TableName];
			foreach (int rid in rowidlist)
			{
				PnPRow row = localtab.Rows.Find(rid);
				if (row != null)
				{
					row.BeginEdit();
					try
					{
						foreach (PnPXDbColumnMapEntry me in ColumnMap)
						{
							object rval = reader[me.ExternalColumn];
							row[me.LocalColumn] = rval;
						}
					}
					catch
					{
						// Any failing column cancels the whole edit for that row before the
						// exception propagates.
						row.CancelEdit();
						throw;
					}
					row.EndEdit();
				}
			}
		}
		
	
		public void SyncDefinition()
		{
			// Acts only on a valid definition with an existing cache table and an owner, then adds
			// newly mapped columns, drops unused ones and has the local table refresh its
			// extension columns for this reference.
			if (Validate() != PnPXDbValidationResult.Success)
			{
				return;
			}
			
			if (m_dtab == null)
			    return;
			
			if (Manager == null)
			    return;
			
			PnPTable t = Database.Tables[Referencing.TableName];
			
			this.AddRegularColumns();
			this.RemoveNotUsedDataColumns();
			
			t.UpdateExtensionColumns(this.Name);
		}
		
		
		internal static bool IsValidKey(ArrayList key)
		{
			// A key is invalid when it is null, empty, or holds null, DBNull or an empty string;
			// for example [5, ""] is invalid, while [0] is valid.
			if (key == null || key.Count == 0)
			{
				return false;
			}
			
			foreach (object o in key)
			{
				if (o == null)
				{
					return false;
				}
				if (o == DBNull.Value)
				{
					return false;
				}
				if (o.GetType() == typeof(string) && string.IsNullOrEmpty((string)o))
				{
					return false;
				}
			}
			
			return true;
		}
	}
}
