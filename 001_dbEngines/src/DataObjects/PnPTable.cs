/*
 * Represents one table of a PnPDatabase class hierarchy on top of an ADO.NET DataTable, where a
 * derived table's row is paired with a row in each base table that shares the same PnPID.
 * Attribute names and values are read from the database's table-attribute and column-attribute
 * tables, inherited from the base chain, and cached until InvalidateAttributes clears this table
 * and its derived tables. Creating, adding and removing rows recurses through the base chain; only
 * the level whose name matches the row's class does the database bookkeeping, while row events
 * fire at every level. Selection goes through the database, either through the persistent local
 * cache or through an in-memory fill merged with already cached rows. A load from a reader needs
 * BeginLoadData and PrepareForLoad before LoadDataRow, and EndLoadData and DoneWithLoad after it;
 * RecoverRowsCollection can roll the load back in between.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects 
{
	/// <summary>
	/// Implements IListSource so that data binding gets a PnPDataView over this table from GetList.
	/// Dispose releases the cached rowset schema and drops the rows collection, and IsDisposed
	/// reports on that.
	/// </summary>
	public class PnPTable : IListSource, IDisposable
	{
		#region PnPTable Characteristics
		//==================================
		// PnPTable Characteristics
		//==================================

		// Initialization
		/* Internal */
		internal PnPTable(PnPDatabase db, DataTable table, DataRow row)
		{
			// Used when the table already lives in a database: the DataTable holds the data and
			// the row is this table's record in the tables schema table. All cached attribute and
			// load state starts empty, and InitializeFromDataSet reads the name, abstract flag and
			// base table from that row.
			m_bSyncTimestampChanged = false;

			m_db		 = db;
			m_bPhExists  = false;

			m_loadRowvalues = null;
			m_ordinals = null;
			m_rschema  = null;

			m_columnattributes = null;
			m_tableattrnames = null;
			m_tableattributes = null;

			// Must run last, because it sets m_row, reads from it, and builds the extension,
			// column and row collections.
			InitializeFromDataSet(table, row);
		}

		// Initialization
		/* Public */
		public PnPTable(string name)
		{
			// Builds a free-standing root table with no database and no schema row.
			// IncrementRevision, SchemaRevision and LastSyncDateTime do nothing useful until Adopt
			// attaches a schema row. Unlike the three-argument constructor, this one makes no name
			// length check.
			m_bSyncTimestampChanged = false;

			m_db   = null;
			m_row  = null;
			m_bAbstract = false;
			m_basetable = null;
			m_name = name;
			m_derivedTables = null;
			m_bDerivedSet = false;
			m_bPhExists  = false;

			m_loadRowvalues = null;
			m_ordinals = null;
			m_rschema  = null;

			m_columnattributes = null;
			m_tableattrnames = null;
			m_tableattributes = null;

			m_runtimeExtensions = new StringCollection();
			m_xcolumnscoll = new PnPExtensionColumns(this);
			m_allcolumnscoll = new PnPAllColumns(this);

			// The DataTable is created before the column and row collections, which are then
			// initialized over this table.
			m_table = CreateDataTable(m_name);
			InitializeColumnsCollection();
			InitializeRowsCollection();
		}

		// Initialization
		/* Public */
		public PnPTable(string name, PnPTable basetable, bool isAbstract)
		{
			// The length limit is checked before any field is set, so a name that is too long
			// leaves no partly built object. A null name throws here when Length is read.
			if (name.Length > PnPDatabase.MaxTableNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);

			m_bSyncTimestampChanged = false;

			m_db   = null;
			m_row  = null;
			m_bAbstract = isAbstract;
			m_name = name;
			// The base table is held by reference. ColumnIndexBase, FindColumn, NewRow, AddRow and
			// the attribute lookups all walk this chain upward until they reach a table with no
			// base.
			m_basetable = basetable;
			m_derivedTables = null;
			m_bDerivedSet = false;
			m_bPhExists  = false;

			m_loadRowvalues = null;
			m_ordinals = null;
			m_rschema  = null;

			m_runtimeExtensions = new StringCollection();
			m_xcolumnscoll = new PnPExtensionColumns(this);
			m_allcolumnscoll = new PnPAllColumns(this);

			m_table = CreateDataTable(m_name);
			m_runtimeExtensions = new StringCollection();
			m_selColNames = null;
			m_selColOrdinals = null;
			InitializeColumnsCollection();
			InitializeRowsCollection();
		}

		// Disposal
		public void Dispose()
		{
			// Dispose(true) disposes the rowset schema and sets the rows collection to null, which
			// IsDisposed then reports.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		// Dispose resources
		protected void Dispose(bool disposing) 
		{
			// Only the disposing path does any work; a call with false releases nothing.
			if (disposing)
			{
				if (m_rschema != null)
				{
					m_rschema.Dispose();
					m_rschema = null;
				}

				// A null rows collection is what marks the table as disposed. From then on Rows
				// returns null, so HasRows and the row operations can no longer be used.
				m_rowscoll = null;
			}
		}

		// Disposed state
		public bool IsDisposed
		{
			get { return m_rowscoll == null; }
		}

		// ................................................
		// IListSource Interface
		// ................................................
		public virtual IList GetList()
		{
			// Each call returns a new view object. The table is a single list, so
			// ContainsListCollection is false.
			return new PnPDataView(this);
		}

		public virtual bool ContainsListCollection	
		{
			get { return false; }
		}

		private PnPDatabase m_db;
		private DataRow m_row;
		public PnPDatabase Database
		{
			get	{ return m_db; }
		}

		private string m_name;
		public string Name
		{
			get	{ return m_name; }
		}

		public bool IsPrincipalBase
		{
			// A table with no base table is the root of its hierarchy. HiddenColumn hides none of
			// a root table's columns.
			get	{ return m_basetable == null; }
		}

		private PnPTable m_basetable;
		public string BaseTableName
		{
			// Returns an empty string rather than null when there is no base table.
			get	{ if (m_basetable != null) return m_basetable.Name; return String.Empty; }
		}
		public PnPTable BaseTable
		{
			get	{ return m_basetable; }
		}

		private bool m_bAbstract;
		private StringCollection m_derivedTables;
		private bool m_bDerivedSet;
		public StringCollection DerivedTables
		{
			get	
			{
				// The derived table names are fetched from the database on first use and cached
				// until ResetDerivedTables is called. A detached table gets a new empty collection
				// each time. Otherwise the cached collection itself is returned, so every caller
				// shares the same instance.
				StringCollection dlist = new StringCollection();
				if (Database == null) return dlist;
				if (m_bDerivedSet == false)
				{
					m_derivedTables = Database.GetDerivedTables(Name);
					m_bDerivedSet = true;
				}
				return m_derivedTables; 
			}
		}

		public bool HasDerivedTables
		{
			get
			{
				// Uses the same lazy fetch as DerivedTables. A null result from the database
				// counts as having no derived tables.
				if (Database == null) return false;
				if (m_bDerivedSet == false)
				{
					m_derivedTables = Database.GetDerivedTables(Name);
					m_bDerivedSet = true;
				}
				if (m_derivedTables == null)
					return false;
				return m_derivedTables.Count > 0;
			}
		}

		internal void ResetDerivedTables()
		{
			// Makes the next DerivedTables or HasDerivedTables call ask the database again.
			m_derivedTables = null;
			m_bDerivedSet = false;
		}
		
		public bool IsKindOf(string tabname)
		{
			// Walks up the base chain, so a table is a kind of itself and of every ancestor.
			// Example: for the chain C → B → A, C.IsKindOf("A") checks C, then B, then A and
			// returns true, while A.IsKindOf("C") returns false. Names are compared with
			// CompareIdentifiers.
			if (PnPDatabase.CompareIdentifiers(tabname, Name) == 0) return true;
			if (BaseTable == null) return false;
			return BaseTable.IsKindOf(tabname);
		}

		public bool IsAbstract
		{
			get
			{
				return m_bAbstract ;
			}
		}
		#endregion

		#region Attributes
		//==================================
		// Attributes
		//==================================
		private Dictionary<string,string> m_columnattributes;
		/// <summary>
		/// Lookup caches: the merged table attribute names, the table attribute values by name, and
		/// (above) the column attribute values keyed as column$attribute. InvalidateAttributes sets
		/// all three to null on this table and on its derived tables.
		/// </summary>
		private StringCollection m_tableattrnames;
		private Dictionary<string,string> m_tableattributes;
		/// <summary>
		/// The merged list is built once: the base table's names come first, gathered recursively,
		/// followed by the local names not already present. It stays cached until
		/// InvalidateAttributes runs, and callers get the cached instance itself.
		/// </summary>
		public StringCollection GetTableAttributeNames()
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			if (m_tableattrnames == null)
			{
				m_tableattrnames = new StringCollection();
				if (BaseTable != null)
					foreach (string nm in BaseTable.GetTableAttributeNames())
						m_tableattrnames.Add(nm);

				foreach (string nm in GetTableAttributeNamesLocal())
					if (!m_tableattrnames.Contains(nm))
						m_tableattrnames.Add(nm);
			}
			return m_tableattrnames;
		}

		public StringCollection GetTableAttributeNamesLocal()
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			StringCollection attrnames = new StringCollection();
			// Selects this table's attribute rows by table name. Rows with a null attribute name
			// are skipped, and repeated names are collapsed.
			DataRow[] rows = Database.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES).Select(PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME + "='" + Name + "'");
			foreach (DataRow row in rows)
			{
				if (row.IsNull(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME)) 
					continue;
				string nm = (string)row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME];
				if (!attrnames.Contains(nm))
					attrnames.Add(nm);
			}
			return attrnames;
		}

		/// <summary>
		/// Looks at this table's own attribute row first and falls back to the base table
		/// recursively, so a local row overrides an inherited one. Returns null if no table in the
		/// chain has the attribute.
		/// </summary>
		internal DataRow GetTableAttributeRow(string attrname)
		{
			// A null or empty name is rejected with NullReferenceException, the same convention
			// the other attribute methods here follow.
			if (string.IsNullOrEmpty(attrname)) 
				throw new System.NullReferenceException();

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			DataRow row = GetTableAttributeRowLocal(attrname);
			if (row == null)
			{
				if (BaseTable != null)
					return BaseTable.GetTableAttributeRow(attrname);		
				return null;
			}
			return row;
		}

		internal DataRow GetTableAttributeRowLocal(string attrname)
		{
			DataTable attrtable = Database.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
			object[] keyval = { Name, attrname };
			// Uses Find on the attribute table's primary key. That key must be (table name,
			// attribute name) in this order for the key array to match.
			return attrtable.Rows.Find(keyval);
		}

		/// <summary>
		/// Results, including empty ones, are cached per name with ordinal, case-sensitive keys, so
		/// names that differ only in case get separate cache entries. On a cache miss the inherited
		/// lookup runs, which throws for a detached table. When no value exists, the display name
		/// attribute falls back to Database.GetDisplayName with the table name as default; every
		/// other attribute falls back to empty.
		/// </summary>
		public string GetTableAttributeValue(string attrname)
		{
			if (m_tableattributes == null)
				m_tableattributes = new Dictionary<string,string>(StringComparer.Ordinal);
			
			string value = String.Empty;
			if (m_tableattributes.TryGetValue(attrname, out value))
				return value;
			value = String.Empty;
		
			DataRow row = GetTableAttributeRow(attrname);
			if (row == null || row.IsNull(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE))
			{
				if (String.Compare(attrname, PnPDatabase.DisplayNameAttribute, System.StringComparison.OrdinalIgnoreCase) == 0)
					value = Database.GetDisplayName(Name, Name);
			}
			else
				value = (string)row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE];

			// An empty result is cached too, so looking up a missing attribute again does not
			// query the attribute table until InvalidateAttributes runs.
			m_tableattributes[attrname] = value;
			return value;
		}

		/// <summary>
		/// Works like GetTableAttributeValue but without inheritance or caching: only this table's
		/// own row is read, on every call.
		/// </summary>
		public string GetTableAttributeValueLocal(string attrname)
		{
			DataRow row = GetTableAttributeRowLocal(attrname);
			if (row == null || row.IsNull(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE))
			{
				if (String.Compare(attrname, PnPDatabase.DisplayNameAttribute, System.StringComparison.OrdinalIgnoreCase) == 0)
					return Database.GetDisplayName(Name, Name);
				return String.Empty;
			}
			return (string)row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE];
		}

		/// <summary>
		/// The type comes from the nearest table in the chain that has a row for the attribute,
		/// even if that row's value is null. A null type reads as empty.
		/// </summary>
		public string GetTableAttributeType(string attrname)
		{
			DataRow row = GetTableAttributeRow(attrname);
			if (row == null || row.IsNull(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE))
				return String.Empty;
			return (string)row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE];
		}

		public string GetTableAttributeTypeLocal(string attrname)
		{
			DataRow row = GetTableAttributeRowLocal(attrname);
			if (row == null || row.IsNull(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE))
				return String.Empty;
			return (string)row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE];
		}

		/// <summary>
		/// Writes only to this table's own attribute row; inherited rows are never changed here.
		/// Null or empty names, names that are too long, values that are too long and detached
		/// tables are all rejected before anything is written.
		/// </summary>
		public void SetTableAttribute(string attrname, string attrvalue, string attrtype)
		{
			if (string.IsNullOrEmpty(attrname)) 
				throw new System.NullReferenceException();

			if (attrname.Length > PnPDatabase.MaxAttributeNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);

			if (!string.IsNullOrEmpty(attrvalue) && attrvalue.Length > PnPDatabase.MaxAttributeValueLength)
				throw PnPException.Create(PnPCompletionStatus.StringValueIsTooLong);

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			DataRow row = GetTableAttributeRowLocal(attrname);
			if (row == null) 
			{
				// no row for this attribute yet
				DataTable attrtable = Database.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
				// A null value with no existing row does nothing. An empty string value, by
				// contrast, still adds a row that holds the empty value.
				if (attrvalue != null)
				{
					// add new row and set properties
					row = attrtable.NewRow();
					row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME] = Name;
					row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME] = attrname;
					row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE] = attrvalue; 
					row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE] = attrtype; 
					attrtable.Rows.Add(row);
					// Marks the schema record as changed; IncrementRevision decides whether the
					// revision actually moves.
					IncrementRevision();
				}
			}
			else
			{
				// there's already a row for this attribute name

				if (string.IsNullOrEmpty(attrvalue)) 
				{
					// delete row if it's not an internal base table row
					if (BaseTable != null)
					{
						// Clearing a value that the base table also defines deletes the local
						// override, so the inherited value shows through again. Otherwise the row
						// is kept, and its value becomes an empty string.
						StringCollection attrnames = BaseTable.GetTableAttributeNames();
						if (attrnames != null && attrnames.Contains(attrname))
						{
							row.Delete();
							IncrementRevision();
							// This path returns early and so skips the InvalidateAttributes call
							// at the end of the method, which is why it runs here.
							InvalidateAttributes();
							return;
						}
					}
					// no base table, or base table can't have the attribute
					attrvalue = "";
				}
		
				// set new values
				row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE] = attrvalue; 
				row[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE] = attrtype; 
				IncrementRevision();
			}
			// Drops the cached names and values here and in the derived tables, so inherited
			// lookups see the change.
			InvalidateAttributes();
		}

		public void DeleteTableAttribute(string attrname)
		{
			// The public path deletes without accepting the change, so the deletion stays pending
			// in the attribute table, and then bumps the revision.
			DeleteTableAttribute(attrname,false);
			IncrementRevision();
		}

		internal void DeleteTableAttribute(string attrname, bool bSynching)
		{
			if (string.IsNullOrEmpty(attrname)) 
				throw new System.NullReferenceException();

			if (attrname.Length > PnPDatabase.MaxAttributeNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			DataRow row = GetTableAttributeRowLocal(attrname);
			if (row != null) 
			{
				// delete the row
				row.Delete();
				// While synchronizing, AcceptChanges on a deleted DataRow removes it from its
				// DataTable at once instead of leaving a pending delete.
				if (bSynching)
					row.AcceptChanges();
			}
			InvalidateAttributes();
		}

		/// <summary>
		/// Unlike the table attribute names, this list is rebuilt on every call: the base table's
		/// names are gathered recursively first, then the local names not already present are
		/// appended. Example: the base has DISPLAYNAME and the local table has DISPLAYNAME and
		/// UNITS, giving DISPLAYNAME, UNITS.
		/// </summary>
		public StringCollection GetColumnAttributeNames(string colname)
		{
			if (string.IsNullOrEmpty(colname)) 
				throw new System.NullReferenceException();

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			StringCollection attrnames = null;
			if (BaseTable != null)
				attrnames = BaseTable.GetColumnAttributeNames(colname);
			else
				attrnames = new StringCollection();

			foreach (string nm in GetColumnAttributeNamesLocal(colname))
				if (!attrnames.Contains(nm))
					attrnames.Add(nm);

			return attrnames;
		}

		public StringCollection GetColumnAttributeNamesLocal(string colname)
		{
			if (string.IsNullOrEmpty(colname)) 
				throw new System.NullReferenceException();

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			StringCollection attrnames = new StringCollection();
			// Matches rows on both the table name and the column name.
			DataRow[] rows = Database.GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES).Select(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME + "='" + Name + "' AND " + PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME + "='" + colname + "'");
			foreach (DataRow row in rows)
			{
				if (row.IsNull(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME)) 
					continue;
				string nm = (string)row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME];
				if (!attrnames.Contains(nm))
					attrnames.Add(nm);
			}
			return attrnames;
		}

		/// <summary>
		/// The column must exist in AllColumns, and that is checked before the database check. An
		/// empty value for the display name attribute falls back to the database display name keyed
		/// as table_column, with the column name as default. For example, table Pipe with column
		/// Size looks up "Pipe_Size" and defaults to "Size".
		/// </summary>
		public string GetColumnAttribute(string colname, string attrname)
		{
			if (string.IsNullOrEmpty(attrname) || string.IsNullOrEmpty(colname)) 
				throw new System.NullReferenceException();

			if (!AllColumns.Contains(colname)) 
				throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Name, colname);

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase, Name, null);
		
			string attrvalue = GetColumnAttributeInternal(colname, attrname);
			if (string.IsNullOrEmpty(attrvalue) && String.Compare(attrname, PnPDatabase.DisplayNameAttribute, System.StringComparison.OrdinalIgnoreCase) == 0)
				return Database.GetDisplayName(Name + "_" + colname, colname);
			return attrvalue;
		}

		internal string GetColumnAttributeInternal(string colname, string attrname)
		{
			if (m_columnattributes == null)
				m_columnattributes = new Dictionary<string,string>(StringComparer.Ordinal);

			// The cache key joins the column and attribute names with $, for example Size$Units.
			// The attribute is uppercased for the table lookup but not in this key, so "Units" and
			// "UNITS" get separate cache entries that hold the same value.
			string keyname = string.Format("{0}${1}", colname, attrname);
			string value = null;
			if (m_columnattributes.TryGetValue(keyname, out value))
				return value;
					
			value = string.Empty;
			DataTable attrtable = Database.GetColumnAttributesTable();
			// The key order must match the primary key of the column attributes table: table,
			// column, then the uppercased attribute name. SetColumnAttribute stores names
			// uppercased, so lookups ignore the case of the attribute name.
			object[] keyval = { Name, colname, attrname.ToUpper(System.Globalization.CultureInfo.InvariantCulture) };
			DataRow row = attrtable.Rows.Find(keyval);
			// A missing row or a null local value defers to the base table through the base
			// table's own cache. For a root table it stays empty.
			if (row == null || row.IsNull(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE))
			{
				if (BaseTable != null)
					value = BaseTable.GetColumnAttributeInternal(colname, attrname);		
			}
			else
				value = (string)row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE];

			m_columnattributes[keyname] = value;
			return value;
		}
		internal DataRow GetColumnAttributeRowLocal(string colname, string attrname)
		{
			DataTable attrtable = Database.GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
			// Reads only this table's own row, with no inheritance. The attribute name is
			// uppercased to match how SetColumnAttribute stores it.
			object[] keyval = { Name, colname, attrname.ToUpper() };
			return attrtable.Rows.Find(keyval);
		}

		/// <summary>
		/// Unlike SetTableAttribute, an empty value with no existing row adds nothing, attribute
		/// names are stored uppercased, and no attribute type is kept.
		/// </summary>
		public void SetColumnAttribute(string colname, string attrname, string attrvalue)
		{
			if (string.IsNullOrEmpty(attrname) || string.IsNullOrEmpty(colname)) 
				throw new System.NullReferenceException();

			if (attrname.Length > PnPDatabase.MaxAttributeNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);

			if (!string.IsNullOrEmpty(attrvalue) && attrvalue.Length > PnPDatabase.MaxAttributeValueLength)
				throw PnPException.Create(PnPCompletionStatus.StringValueIsTooLong);

			if (!AllColumns.Contains(colname)) 
				throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Name, colname);

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			DataRow row = GetColumnAttributeRowLocal(colname, attrname);
			if (row == null) 
			{
				// no row for this attribute yet
				DataTable attrtable = Database.GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
				if (!string.IsNullOrEmpty(attrvalue))
				{
					// add new row and set properties
					row = attrtable.NewRow();
					row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME] = Name;
					row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME] = colname;
					row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME] = attrname.ToUpper(); 
					row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE] = attrvalue; 
					attrtable.Rows.Add(row);
					IncrementRevision();
				}
			}
			else
			{
				// there's already a row for this attribute name

				if (string.IsNullOrEmpty(attrvalue)) 
				{
					// delete row if it's not an internal base table row
					if (BaseTable != null)
					{
						StringCollection attrnames = BaseTable.GetColumnAttributeNames(colname);
						// Compares against the base table's names in uppercase, which is how they
						// are stored. A match means the local row is only an override and can be
						// deleted.
						if (attrnames != null && attrnames.Contains(attrname.ToUpper()))
						{
							row.Delete();
							IncrementRevision();
							InvalidateAttributes();
							return;
						}
					}
					// no base table, or base table can't have the attribute
					attrvalue = "";
				}
		
				// set new values
				row[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE] = attrvalue; 
				IncrementRevision();
			}
			InvalidateAttributes();
		}

		public void DeleteColumnAttribute(string colname, string attrname)
		{
			// The public path leaves the deletion pending in the column attributes table and then
			// bumps the revision.
			DeleteColumnAttribute(colname,attrname,false);
			IncrementRevision();
		}

		internal void DeleteColumnAttribute(string colname, string attrname, bool bSynching)
		{
			if (string.IsNullOrEmpty(attrname) || string.IsNullOrEmpty(colname)) 
				throw new System.NullReferenceException();

			if (attrname.Length > PnPDatabase.MaxAttributeNameLength)
				throw PnPException.Create(PnPCompletionStatus.NameIsTooLong);

			// The column must exist even when only its attributes are being deleted. RemoveColumn
			// calls this while the column is still in Columns.
			if (!AllColumns.Contains(colname)) 
				throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Name, colname);

			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			DataRow row = GetColumnAttributeRowLocal(colname, attrname);
			if (row != null) 
			{
				// delete the row
				row.Delete();
				if (bSynching)
					row.AcceptChanges();
			}
			InvalidateAttributes();
		}

		public void InvalidateAttributes()
		{
			// Recurses through every derived table first, because their caches can hold values
			// inherited from this one. A detached table reports no derived tables, so only its own
			// caches are cleared.
			foreach (string derived in DerivedTables)
			{
				PnPTable child = Database.Tables[derived];
				child.InvalidateAttributes();
			}
			m_columnattributes = null;
			m_tableattrnames = null;
			m_tableattributes = null;
		}
		#endregion

		#region PnPTable Columns
		//=================================
		// Table Columns
		//=================================

		internal StringCollection ColumnNames
		{
			get 
			{
				// Builds a new collection of this table's own columns only, leaving out inherited
				// and extension columns.
				StringCollection ret = new StringCollection();
				foreach (PnPColumn col in Columns)
					ret.Add(col.Name);
				return ret; 
			}
		}

		private PnPColumns m_columnscoll;
		public PnPColumns Columns
		{
			get { return m_columnscoll; }
		}

		private PnPExtensionColumns m_xcolumnscoll;
		public PnPColumns ExtensionColumns
		{
			get { return m_xcolumnscoll; }
		}

		private PnPAllColumns m_allcolumnscoll;
		public PnPColumns AllColumns
		{
			// The existence checks in the column attribute methods and in SelectDistinct use this
			// collection.
			get { return m_allcolumnscoll; }
		}
		#endregion

		#region Rows
		//===================================
		// Table Rows
		//===================================

		private PnPRows m_rowscoll;
		public PnPRows Rows
		{
			get	{ return m_rowscoll; }
		}
		public bool HasRows
		{
			get
			{
				// Cached rows are checked first. The database is asked only when none are cached,
				// and a detached table with no cached rows reports false.
				if (Rows.Count > 0)
					return true;

				if (Database == null) 
					return false;

				return Database.TableHasRows(this);
			}
		}

		public PnPRow NewRow()
		{
			return NewRow(Name);
		}

		/// <summary>
		/// Builds the row chain from the root down: the base table's row is created first with the
		/// same class name, and this level's row then copies the base row's PnPID, so every level
		/// shares one id. Own columns get -1 for PnPID, the next counter value for counter columns,
		/// or the column default; expression columns are skipped. The row is not added to any table
		/// here; AddRow does that.
		/// </summary>
		internal PnPRow NewRow(string name)
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			PnPTableRow baserow = null;
			if (BaseTable != null)
				baserow = (PnPTableRow)BaseTable.NewRow(name);

			DataRow row = m_table.NewRow();
			foreach (PnPColumn col in Columns)
			{
				if (PnPDatabase.CompareIdentifiers(col.Name, PnPDatabase.PnPID)==0)
					row[PnPDatabase.PnPID] = -1;
				else if ( ! col.IsExpression )
					if (col.IsCounter)
					{
						// Counter columns are filled when the row is created, before the row is
						// added.
						int counter = Database.GetNextCounterValue(m_table.TableName, col.Name);
						row[col.Name] = counter;
					}
					else
					{
						object value = col.DefaultValue;
						if (value != null)
							row[col.Name] = value;
					}
			}
			if (baserow != null)
				row[PnPDatabase.PnPID] = baserow[PnPDatabase.PnPID];

			PnPTableRow drow = MakeTableRow(row, baserow);

			// Only the root of the chain fills the bookkeeping columns: the class name of the most
			// derived table, status and revision 0, a new GUID and the current UTC time in ticks.
			// Each write has its own try block, so a table that lacks one of these columns still
			// gets the others.
			if (baserow == null)
			{
				try { row[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME] = name; } catch { ; }
				try { row[PnPInformationSchema.PNPBASE_TABLE.STATUS] = 0; } catch { ; }
				try { row[PnPInformationSchema.PNPBASE_TABLE.REVISION] = 0; } catch { ; }
				try { row[PnPInformationSchema.PNPBASE_TABLE.PNPGUID] = Guid.NewGuid(); } catch { ; }
				try { row[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP] = DateTime.UtcNow.Ticks; } catch { ; }
			}

			return drow;
		}

		/// <summary>
		/// Builds an empty row chain for an existing id. Every level gets the given id, and no
		/// defaults, counter values or bookkeeping values are set.
		/// </summary>
		internal PnPRow NewRow(int rowId)
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			PnPTableRow baserow = null;
			if (BaseTable != null)
				baserow = (PnPTableRow)BaseTable.NewRow(rowId);

			DataRow row = m_table.NewRow();
			row[PnPDatabase.PnPID] = rowId;
			PnPTableRow drow = MakeTableRow(row, baserow);

			return drow;
		}

		internal PnPTableRow MakeTableRow(DataRow drow, PnPTableRow baserow)
		{
			PnPTableRow r = null;
			// A root table wraps its DataRow as a base-table row; other tables wrap theirs as a
			// derived-table row linked to the row from the base table.
			if (BaseTable == null)
				r = new PnPBaseTableRow(this, drow);
			else
				r = new PnPDerivedTableRow(this, drow, baserow);
			return r;
		}

		internal PnPRow UneraseRow(int rowId)
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			// Restoring a deleted row by id is left entirely to the database.
			return Database.UndeleteRow(rowId);
		}

		public PnPRow[] Select()
		{
			return Select(null, null);	
		}
		public PnPRow[] Select(string filter)
		{
			return Select(filter, null);	
		}
		public PnPRow[] Select(string filter, PnPRowIdArray rowids)
		{
			return Select(filter, rowids, true);	
		}
		public PnPRow[] Select(string filter, PnPRowIdArray rowids, bool bCache)
		{
			return Select(filter, rowids, bCache, true);	
		}
		public PnPRow[] Select(string filter, PnPRowIdArray rowids, bool bCache, bool bLoadRelations)
		{
			return Select(filter, rowids, bCache, bLoadRelations, true);
		}
		/// <summary>
		/// The shorter overloads default to no select list, caching on, relationship loading on and
		/// cache synchronization on.
		/// </summary>
		public PnPRow[] Select(string filter, PnPRowIdArray rowids, bool bCache, bool bLoadRelations, bool bSynchCache)
		{
			return Select(filter, null, rowids, bCache, bLoadRelations, bSynchCache);
		}
		public PnPRow[] Select(string filter, StringCollection sellist, PnPRowIdArray rowids, bool bCache, bool bLoadRelations, bool bSynchCache)
		{
			PnPSelectFilter prepFilter = null;
			try
			{
				// The prepared filter is disposed in the finally block even when selection throws.
				prepFilter = PrepareFilter(filter, sellist, null);
				Exception delayed_exception = null;
				return SelectInternal(prepFilter, rowids, true, null, ref delayed_exception, bCache, bLoadRelations, bSynchCache);
			}
			finally
			{
				if (prepFilter != null) prepFilter.Dispose();
			}
		}
		
		/// <summary>
		/// Without a persistent local cache, the ids come from a full in-memory select with no
		/// refresh, no caching and no relationship loading. Otherwise the database selects the ids
		/// directly against the prepared filter. A null or empty filter string selects all rows.
		/// </summary>
		public PnPRowIdArray SelectIds(string filter, PnPRowIdArray rowids)
		{
			PnPRowIdArray ids = null;
			PnPSelectFilter prepFilter = null;
			try
			{
				ids = new PnPRowIdArray();
				prepFilter = PrepareFilter(filter);
				if (!Database.UsingPersistentLocalCache)
				{
					Exception delayed_exception = null;
					PnPRow[] rows = SelectInternalMemoryCaching(prepFilter, rowids, false, null, ref delayed_exception, false, false);
					if (rows != null)
						foreach (PnPRow row in rows)
							ids.AddLast(row.RowId);
					return ids;
				}
				ids = Database.SelectRowIds(this, prepFilter, rowids);
				return ids;
			}
			finally
			{
				if (prepFilter != null) prepFilter.Dispose();
			}
		}

		internal PnPRow SelectRow(int rowid)
		{
			// Ids of zero or less mean there is no row. Root tables and derived tables load
			// through different database calls.
			if (rowid <= 0) return null;
			if (BaseTable == null)
				return Database.LoadBaseDataRow(this, rowid);
			return Database.LoadDerivedDataRow(this, rowid);
		}

		public PnPRow[] SelectRefreshed(PnPRowIdArray rowids)
		{
			Exception delayed_exception = null;
			// Runs with no filter, refreshing cached rows, with caching, relationship loading and
			// cache synchronization turned on.
			return SelectInternal(null, rowids, true, null, ref delayed_exception, true, true, true);
		}

		public PnPRowIdArray SelectCachedIds()
		{
			PnPRowIdArray ids = new PnPRowIdArray();
			foreach (PnPRow row in Rows)
				ids.AddLast(row.RowId);
			return ids;
		}

		public void RefreshCachedRows()
		{
			// Takes a snapshot of the ids of all cached rows and hands them to
			// Database.ReleaseRows.
			PnPRowIdArray ids = SelectCachedIds();
			Database.ReleaseRows(ids);
		}

		public DataTable SelectDistinct(StringCollection cols, string strFilter, PnPRowIdArray rowids)
		{
			// Every requested column is checked before any filter is prepared. A null filter
			// string means no filter here, whereas Select always calls PrepareFilter.
			foreach (string col in cols)
				if (!AllColumns.Contains(col))
					throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist, Name, col);

			PnPSelectFilter filter = null;
			try
			{
				if (strFilter != null)
					filter = PrepareFilter(strFilter);

				return Database.SelectDistinct(this, filter, rowids, cols);
			}
			finally
			{
				if (filter != null) filter.Dispose();
			}
		}

		// find a column in the table (recursively) by name
		internal bool ContainsColumn(string colname)
		{
			// Searches the own columns, then the extension columns, then recurses up the base
			// chain. Returns false at the root if the name was not found.
			if (Columns.Contains(colname))
				return true;
			if (ExtensionColumns.Contains(colname))
				return true;
			PnPTable basetab = BaseTable;
			if (basetab == null)
				return false;
			return basetab.ContainsColumn(colname);
		}

		// find a column in the table (recursively) by name
		internal PnPColumn FindColumn(string colname)
		{
			return FindColumnInternal(colname,Name);
		}

		// find a column in the table (recursively) by name
		internal PnPColumn FindColumnInternal(string colname, string tabname)
		{
			// tabname carries the name of the table the caller asked about down the recursion, so
			// the not-found error names that table rather than the root.
			if (Columns.Contains(colname))
				return Columns[colname];
			if (ExtensionColumns.Contains(colname))
				return ExtensionColumns[colname];
			PnPTable basetab = BaseTable;
			if (basetab == null)
				throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist,tabname,colname);
			return basetab.FindColumnInternal(colname,tabname);
		}

		/// <summary>
		/// Column indexes run across the whole chain: the root's own columns, then its extension
		/// columns, then each derived level in turn. Example: a root with 5 own columns and 1
		/// extension column, and a child with 3 own columns. The child's base index is 6, so child
		/// index 7 is the child's Columns[1], index 5 is the root's ExtensionColumns[0], and index
		/// 4 is the root's Columns[4].
		/// </summary>
		internal PnPColumn FindColumn(int colidx)
		{
			int localbase = ColumnIndexBase();
			if (colidx >= localbase)
			{
				int idx = colidx - localbase;
				if (idx < Columns.Count)
					return Columns[idx];
				return ExtensionColumns[idx - Columns.Count];
			}
			PnPTable basetab = BaseTable;
			if (basetab == null) 
				throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
			return basetab.FindColumn(colidx);
		}

		internal int ColumnsCount()
		{
			// Counts the columns from the root down to and including this level. For the child in
			// the example above this is 6 + 3 + 0 = 9.
			return ColumnIndexBase() + Columns.Count + ExtensionColumns.Count;
		}

		internal int ColumnIndexBase()
		{
			PnPTable basetab = BaseTable;
			if (basetab == null)
				return 0;
			// Sums the own and extension column counts of every ancestor; a root table returns 0.
			return basetab.ColumnIndexBase() + basetab.Columns.Count + basetab.ExtensionColumns.Count;
		}

		// Initialize from a row in the _PnPTABLES table
		internal void InitalizeFromRow(DataRow row)
		{
			// Reads from m_row rather than from the row parameter, so m_row must already be set,
			// as InitializeFromDataSet does. The abstract flag is true only for the string TRUE in
			// any case; any other value means concrete.
			m_name = (string)m_row[PnPInformationSchema.TABLES_TABLE.TABLENAME];
			string aval = (string)m_row[PnPInformationSchema.TABLES_TABLE.ABSTRACT];
			m_bAbstract = (String.Compare(aval,"TRUE",System.StringComparison.OrdinalIgnoreCase)==0);

			if (m_row.IsNull(PnPInformationSchema.TABLES_TABLE.BASETABLE))
			{
				m_basetable = null;
				return;
			}
			// The base table is resolved by name through the database's table collection. A null
			// or empty base name leaves the table as a root.
			string basename = (string)m_row[PnPInformationSchema.TABLES_TABLE.BASETABLE];
			if (!string.IsNullOrEmpty(basename))
			{
				m_basetable = m_db.Tables[basename];
			}	
		}
		/// <summary>
		/// Resets the hierarchy and extension state, then reads the schema row, then builds the
		/// columns and rows. InitalizeFromRow runs before the collections are built, so they see
		/// the name, abstract flag and base table taken from the row.
		/// </summary>
		internal void InitializeFromDataSet(DataTable table, DataRow row)
		{
			m_row = row;
			m_table = table;

			m_bAbstract = false;
			m_basetable = null;
			m_derivedTables = null;
			m_bDerivedSet = false;

			m_runtimeExtensions = new StringCollection();
			m_xcolumnscoll = new PnPExtensionColumns(this);
			m_allcolumnscoll = new PnPAllColumns(this);
			
			InitalizeFromRow(row);
			InitializeColumnsCollection();
			InitializeRowsCollection();
		}

		/// <summary>
		/// Bumps the schema revision only while the table's schema row is Unchanged. Once the row
		/// is modified, further changes before it is accepted keep that single increment. Example:
		/// revision 4 on an unchanged row becomes 5; a second change before acceptance leaves it at
		/// 5. Tables with no schema row are skipped.
		/// </summary>
		internal void IncrementRevision()
		{
			if (m_row == null) return;
			if (m_row.RowState == DataRowState.Unchanged)
				m_row[PnPInformationSchema.TABLES_TABLE.REVISION] = SchemaRevision + 1;
		}
		internal int SchemaRevision
		{
			get	
			{ 
				// A missing row or a null value reads as revision 0. The setter ignores write
				// failures and does nothing without a schema row.
				if (m_row == null || m_row.IsNull(PnPInformationSchema.TABLES_TABLE.REVISION))
					return 0;
				return (int)m_row[PnPInformationSchema.TABLES_TABLE.REVISION]; 
			}
			set	
			{ 
				if (m_row == null) return;
				try 
				{ 
					m_row[PnPInformationSchema.TABLES_TABLE.REVISION] = value; 
				} 
				catch  
				{ 
				} 
			}
		}

		internal void AddColumn(PnPColumn column)
		{
			// Validation runs before anything is changed. Then the DataColumn is added (except for
			// expression columns), the column record is written, the column is added to Columns
			// and adopted, and the table and schema events fire. If any step throws, the
			// DataColumn is removed again and the error is wrapped as FailedToAddColumn.
			this.CheckColumnAdd(column);
			DataColumn col = column.AsDataColumn();
			try
			{
				if (!column.IsExpression)
				{
					m_table.Columns.Add(col);
					if (column.IsUnique && !column.IsAutogenerated)
						PnPDatabase.AddUniqueConstraint(m_table,col);
				}

				DataRow row = null;
				if (this.Database != null)
				{
					row = Database.WriteColumnRecord(this, column);
					IncrementRevision();
				}
				this.Columns.AddItem(column);
				column.Adopt(this, col, row);				
				OnTableDefinitionChanged(new PnPTableDefinitionChangeEventArgs(column, PnPTableAction.ColumnAdded));
				if (Database != null)
					Database.OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.TableAltered, PnPTableAction.ColumnAdded, this, column));		
			}
			catch (Exception exc)
			{
				if (m_table.Columns.Contains(col.ColumnName))
					m_table.Columns.Remove(col.ColumnName);
				throw PnPException.Create(PnPCompletionStatus.FailedToAddColumn, exc, Name, column.Name);
			}
		}

		public void CheckColumnAdd(PnPColumn column)
		{
			// Fails if this table already has the name, then asks each derived table to check,
			// recursing down the hierarchy. A failure there is rethrown as
			// ColumnAlreadyExistsInDerivedClass, naming the table reported by the inner exception,
			// or an empty name if it reported none.
			if (Columns.Contains(column.Name))
				throw PnPException.Create(PnPCompletionStatus.ColumnAlreadyExists, Name, column.Name);

			PnPDatabase db = Database;
			if (db != null)
			{
				db.CheckVersion();

				// let derived table(s) check first
				try
				{
					foreach (string dtab in DerivedTables)
						db.Tables[dtab].CheckColumnAdd(column);
				}
				catch (PnPException exc)
				{
					string dertab = string.Empty;
					if (exc.Parameters.ContainsKey(PnPException.PARAM_TABLENAME))
						dertab = exc.Parameters[PnPException.PARAM_TABLENAME]; 
					throw PnPException.Create(PnPCompletionStatus.ColumnAlreadyExistsInDerivedClass, dertab, column.Name);
				}
			}
		}

		/// <summary>
		/// Handles the database side first: the column record and all of the column's local
		/// attributes are deleted, and the deletions are accepted while synchronizing. The revision
		/// is bumped only when not synchronizing. Then the DataColumn is removed for stored
		/// columns, the column leaves Columns unless it is an extension column, and the select list
		/// cache is cleared because it holds column names.
		/// </summary>
		internal void RemoveColumn(string colname, bool bSynching)
		{ 
			if (Database != null)
				Database.CheckVersion();

			try
			{
				if (Database != null)
				{
					Database.DeleteColumnRecord(this, colname, bSynching);
					foreach (string attrname in GetColumnAttributeNamesLocal(colname))
						DeleteColumnAttribute(colname, attrname, bSynching);
					if (!bSynching)
						IncrementRevision();
				}

				// The PnPColumn is read after its database records are gone; it is still needed
				// for the events fired below.
				PnPColumn col = Columns[colname];
				if (!col.IsExpression && !col.IsExtensionColumn)
					m_table.Columns.Remove(colname);
				if (!col.IsExtensionColumn)
				{
					Columns.RemoveItem(col);
				}
				m_selColNames = null;
				m_selColOrdinals = null;
				OnTableDefinitionChanged(new PnPTableDefinitionChangeEventArgs(col, PnPTableAction.ColumnDropped));
				if (Database != null)
					Database.OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.TableAltered, PnPTableAction.ColumnDropped, this, col));
			}
			catch (Exception exc)
			{
				throw PnPException.Create(PnPCompletionStatus.FailedToRemoveColumn, exc, Name, colname);
			}
		}

		internal bool HasRow(object pk)
		{
			// Checks the DataTable's primary key, either with a single value or with a composite
			// key array.
			return m_table.Rows.Contains(pk);
		}

		internal bool HasRow(object[] pk)
		{
			return m_table.Rows.Contains(pk);
		}

		/// <summary>
		/// Assigns ids from the root down: the base row gets its id first. A root row with an id of
		/// 0 or less takes the next PnPID counter value of the base table, and a derived row copies
		/// its base row's id. Rows that already have a positive RowId are left alone.
		/// </summary>
		internal void AcquireRowId(PnPTableRow row)
		{
			if (row.RowId > 0) return;

			if (BaseTable != null)
				BaseTable.AcquireRowId(row.GetBaseRow());
			DataRow drow = row.GetDataRowNoCheck();
			long id = Convert.ToInt64(drow[PnPDatabase.PnPID]);
			if (id <= 0)
			{
				if (BaseTable == null)
				{
					int nextrowid = Database.GetNextCounterValue(PnPDatabase.PnPBase, PnPDatabase.PnPID);
					drow[PnPDatabase.PnPID] = nextrowid;
					row.RowId = nextrowid;
				}
				else
				{
					drow[PnPDatabase.PnPID] = row.GetBaseRow()[PnPDatabase.PnPID];
				}
			}
		}

		/// <summary>
		/// Adds the row chain root first: after the ids are acquired, the base row is added
		/// recursively, and then this level's DataRow. If adding this DataRow fails, the base
		/// levels already added are undone and the error is rethrown. When unerasing, ids and
		/// DataRows are left as they are and only the row collections and events are updated.
		/// </summary>
		internal void AddRow(PnPTableRow row, bool bUnerasing)
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			if (!bUnerasing)
				AcquireRowId(row);

			if (BaseTable != null)
				BaseTable.AddRow(row.GetBaseRow(), bUnerasing);

			try 
			{
				if (!bUnerasing)
				{
					DataRow drow = row.GetDataRowNoCheck();
					m_table.Rows.Add(drow);
				}
			}
			catch
			{
				// undo base row add
				if (BaseTable != null)
					BaseTable.UndoAddRow(row.GetBaseRow());
				throw;
			}
			
			Rows.AddItem(row);
			// Only the level whose name equals the row's class, which is the most derived level,
			// clears the id from the deleted-row list and reports the new-row operation. That way
			// both happen once per row rather than once per level.
			if (PnPDatabase.CompareIdentifiers(row.ClassName, Name) == 0)
			{
				Database.RemoveDeletedRow(row.RowId);
				Database.OnRowOperationOccurred(PnPOperationCode.NewRow, row);
			}
			// TableNewRow fires at every level. Base levels fire first, because the recursion
			// added them earlier.
			OnTableNewRow(new PnPTableNewRowEventArgs(row));
		}

		internal void FireRowDeleting(PnPTableRow row)
		{
			// Fires RowDeleting at this level and then up through the base tables, most derived
			// first.
			OnRowDeleting(new PnPRowChangeEventArgs(PnPRowAction.Delete, row, row.ClassName, row.RowId));
			if (BaseTable != null)
				BaseTable.FireRowDeleting(row.GetBaseRow());
		}

		// returns true if row deleted
		internal bool RemoveConcreteRow(PnPTableRow row)
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);


			// A row reached through a base table is deleted through its most derived table: the
			// row is found there by id and its own Delete is called. If that table does not hold
			// the row, CannotDeleteRow is thrown.
			string rowclass = row.ClassName;
			if (PnPDatabase.CompareIdentifiers(rowclass, this.Name) != 0)
			{
				PnPRow derrow = Database.Tables[rowclass].Rows.Find(row.RowId);
				if (derrow != null)
					derrow.Delete();
				else
					throw PnPException.Create(PnPCompletionStatus.CannotDeleteRow);
				return true;
			}

			// Constraint handlers on the database can cancel the delete. The exception is then
			// thrown before any event fires or any data changes.
			PnPRowConstraintsCheckEventArgs args = new PnPRowConstraintsCheckEventArgs(row,PnPRowAction.Delete);
			Database.OnRowConstraintsCheck(args);
			if (args.Cancel) 
				throw PnPException.Create(PnPCompletionStatus.ConstraintViolation);

			FireRowDeleting(row);

			// The id is captured before removal. Only a removal that reports success is recorded
			// as a deleted row with the database under that id.
			int rid = row.RowId;
			if (RemoveRow(row))
			{
				Database.AddDeletedRow(rid, row);
				return true;
			}
			return false;
		}

		// recursively remove a row through all the tables
		// returns true if all rows deleted
		internal bool RemoveRow(PnPTableRow row)
		{
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			// Works from the row's own level down to the root. Relationships are deleted and the
			// delete operation is reported only at the row's class level. The row then leaves this
			// level's collection, the runtime extension rows for its id are removed, the DataRow
			// is deleted, and the base level is processed. Base levels fire RowDeleted first,
			// because the recursion runs before this level's event.
			bool ret = true;
			int rowid = row.RowId;
			string rowclass = row.ClassName;
			if (PnPDatabase.CompareIdentifiers(rowclass, this.Name) == 0)
				foreach (PnPRelationshipType rtype in Database.RelationshipTypes)
					rtype.DeleteRowRelationships(rowid);
			Rows.RemoveItem(row, rowid);
			if (PnPDatabase.CompareIdentifiers(rowclass, this.Name) == 0)
				Database.OnRowOperationOccurred(PnPOperationCode.RowDeleted, row);

			// Extension columns
			PnPRowIdArray delrowids = null;
			// The id array is built once, on the first extension, and reused for every extension
			// after that. The references come from the project reference while the reference
			// manager reports a new XDb, and from the manager itself otherwise.
			foreach (string extensionName in RuntimeExtensions)
			{
				if (delrowids == null)
				{
					delrowids = new PnPRowIdArray();
					delrowids.AddLast(rowid);
				}
				PnPXDbReferenceCollection xrefs = Database.XDbReferenceManager.ProjectReference.References;
				if (!Database.XDbReferenceManager.IsNewXDb)
					xrefs = Database.XDbReferenceManager.References;
				if (xrefs.Contains(extensionName))
				{
					PnPXDbReference xref = xrefs[extensionName];
					xref.RemoveReferencedRows(delrowids);
				}
			}

			row.DeleteDataRow();
			if (BaseTable != null)
				ret = BaseTable.RemoveRow(row.GetBaseRow());
			if (!ret)
				return ret;
			OnRowDeleted(new PnPRowChangeEventArgs(PnPRowAction.Delete, row, rowclass, rowid));
			return ret;
		}

		// recursively undo row addition to all the tables
		// returns true if all rows deleted
		internal bool UndoAddRow(PnPTableRow row)
		{
			// Reverses AddRow level by level without touching relationships, extension rows or the
			// database's deleted-row list, but it still fires RowDeleted, with base levels first.
			if (Database == null) 
				throw PnPException.Create(PnPCompletionStatus.TableIsNotPartOfDatabase);

			bool ret = true;
			int rowid = row.RowId;
			Rows.RemoveItem(row, rowid);
			string rowclass = row.ClassName;
			row.DeleteDataRow();
			if (BaseTable != null)
				ret = BaseTable.UndoAddRow(row.GetBaseRow());
			if (!ret)
				return ret;
			OnRowDeleted(new PnPRowChangeEventArgs(PnPRowAction.Delete, row, rowclass, rowid));
			return ret;
		}

		public PnPRowIdArray SelectDeletedRowIds()
		{
			PnPRowIdArray ids = new PnPRowIdArray();
			if (m_table != null)
			{
				// Reads the rows in Deleted state from the DataTable. Their current values can no
				// longer be read, so the id is taken from the Original version.
				DataRow[] deletedRows = m_table.Select(null, null, DataViewRowState.Deleted);
				foreach (DataRow row in deletedRows)
				{
					int pnpid = Convert.ToInt32(row[PnPDatabase.PnPID, DataRowVersion.Original]);
					ids.AddLast(pnpid);
				}
			}
			return ids;
		}

		#endregion

		#region Data Access
		//===================================
		// Data Access
		//===================================
		private DataTable m_table;

		// Internal to data objects
		public object GetInternals()
		{
			return m_table;
		}
		// Internal to data objects
		internal DataTable AsDataTable()
		{
			return m_table;
		}

		// Internal to data objects
		internal void Adopt(PnPDatabase db, DataTable tab, DataRow row)
		{
			// Attaches a table to a database by replacing its DataTable and schema row. Only the
			// rows collection is rebuilt; the columns collection is kept as it was.
			m_db = db;
			m_table = tab;
			m_row = row;
			InitializeRowsCollection();
		}
		internal void InitializeColumnsCollection()
		{
			m_columnscoll = new PnPColumns(this);
			m_columnscoll.Initialize(false);
		}

		internal void InitializeRowsCollection()
		{
			m_rowscoll = new PnPRows(this);
			m_rowscoll.Initialize();
		}

		internal static DataTable CreateDataTable(string name)
		{
			DataTable table = new DataTable(name);
			return table;
		}

		internal bool HiddenColumn(string colname)
		{
			// A root table hides nothing. In derived tables, primary key columns and row-version
			// columns are hidden.
			if (IsPrincipalBase) return false;
			if (IsPrimaryKey(colname)) return true;
			if (m_table.Columns[colname].DataType == typeof(DataTypes.RowVersion)) return true;
			return false;
		}

		internal bool IsPrimaryKey(string colname)
		{
			foreach (DataColumn col in m_table.PrimaryKey)
			{
				if (PnPDatabase.CompareIdentifiers(col.ColumnName, colname) == 0) return true;
			}
			return false;
		}

		#endregion

		#region PnPTable Filtering and Ranging
		//===================================
		// PnPTable Filtering and Ranging
		//===================================
		public PnPSelectFilter PrepareFilter(string filter)
		{
			return PrepareFilter(filter, null, null);
		}
		public PnPSelectFilter PrepareFilter(string filter, List<PnPSortItem> order)
		{
			return PrepareFilter(filter, null, order);
		}
		public PnPSelectFilter PrepareFilter(string filter, StringCollection sellist, List<PnPSortItem> order)
		{
			// A null or empty filter string leaves the filter unset, so every row matches. Prepare
			// runs before the filter is returned. The caller owns the result and disposes it, as
			// Select and SelectIds do.
			PnPSelectFilter prepFilter = new PnPSelectFilter();
			prepFilter.Table = this;
			if (!string.IsNullOrEmpty(filter))
				prepFilter.Filter = filter;
			prepFilter.SelectList = sellist;
			prepFilter.OrderBy = order;
			prepFilter.Prepare();
			return prepFilter;
		}
		internal PnPRow[] SelectInternal(PnPSelectFilter filter, PnPRowIdArray rowIds, bool bRefreshCached, List<PnPPreparedSortItem> orderBy, ref Exception delayed_exception, bool bCache, bool bLoadRelationship, bool bSynchCache)
		{
			// With a persistent local cache, rows come straight from the database and are sorted
			// if an order is given; a null result becomes an empty array. Otherwise the work goes
			// to the in-memory path, which does not take bSynchCache.
			if (!Database.UsingPersistentLocalCache)
				return SelectInternalMemoryCaching(filter, rowIds, bRefreshCached, orderBy, ref delayed_exception, bCache, bLoadRelationship);

			ArrayList reslist = Database.SelectDataRows(this, filter, rowIds, bSynchCache, false);
			if (reslist == null) return new PnPRow[0];
			if (orderBy != null)
				reslist = PnPOrderer.OrderPnPRowsArray(reslist, orderBy);
			return (PnPRow[])reslist.ToArray(typeof(PnPRow));
		}
		
		/// <summary>
		/// Merges three sources without duplicates: the rows returned by FillPnPTable that pass the
		/// filter, then either the requested ids that are cached or, when no ids were given, every
		/// cached row. The HashSet tracks ids already taken. Example: Fill returns ids 3 and 5,
		/// rowIds are 5 and 7, and 7 is cached and matches, giving 3, 5, 7.
		/// </summary>
		internal PnPRow[] SelectInternalMemoryCaching(PnPSelectFilter filter, PnPRowIdArray rowIds, bool bRefreshCached, List<PnPPreparedSortItem> orderBy, ref Exception delayed_exception, bool bCache, bool bLoadRelationship)
		{
			// A database set to always cache overrides the caller's choice.
			if (Database.CacheAlways)
				bCache = true;

			HashSet<int> ids = new HashSet<int>();
			ArrayList reslist = new ArrayList();

			PnPRow[] rows = Database.FillPnPTable(this, filter, rowIds, bRefreshCached, ref delayed_exception, bCache, bLoadRelationship);
			if (rows != null)
			{
				foreach (PnPRow row in rows)
				{
					if (filter == null || filter.ExecuteExpression(row))
					{
						reslist.Add(row);
						ids.Add(row.RowId);
					}
				}
			}

			if (rowIds != null)
			{
				foreach (int id in rowIds)
				{
					if (ids.Contains(id))
						continue;
					// Recording the id here also drops duplicates inside rowIds itself.
					ids.Add(id);
					PnPRow row = Rows.FindCached(id);
					if (row != null) 
						if (filter == null || filter.ExecuteExpression(row))
							reslist.Add(row);
				}
			}
			else
			{
				foreach (PnPRow row in Rows)
				{
					if (ids.Contains(row.RowId))
						continue;
					if (filter == null || filter.ExecuteExpression(row))
						reslist.Add(row);
				}
			}

			if (orderBy != null)
				reslist = PnPOrderer.OrderPnPRowsArray(reslist, orderBy);

			// convert to array
			return (PnPRow[])reslist.ToArray(typeof(PnPRow));
		}

		internal PnPRow[] SelectCached(PnPSelectFilter filter)
		{
			// Uses only cached rows and never reads from the database.
			List<PnPRow> rows = new List<PnPRow>();
			foreach (PnPRow row in Rows)
			{
				if (filter == null || filter.ExecuteExpression(row) )
					rows.Add(row);
			}
			return rows.ToArray();
		}
		internal PnPRow[] SelectCached(PnPRowIdArray rowids)
		{
			List<PnPRow> rows = new List<PnPRow>();
			foreach (int id in rowids)
			{
				// Ids that are not in the cache are skipped without error.
				PnPRow row = Rows.FindCached(id);
				if (row != null)
					rows.Add(row);
			}
			return rows.ToArray();
		}

		public void EnsureCached(PnPRowIdArray rowids)
		{
            EnsureCached(rowids, true);
        }

        public void EnsureCached(PnPRowIdArray rowids, bool bCacheRelationships)
        {
            Exception delayed_exception = null;
			// Loads the given rows into memory with no filter and without refreshing rows that are
			// already cached.
			Database.FillPnPTable(this, null, rowids, false, ref delayed_exception, true, bCacheRelationships);
		}

		public void SynchronizeRows(PnPRowIdArray rowids, PnPSelectFilter filter)
		{
			// A detached table does nothing. With a persistent cache the database's cache
			// synchronizes the rows; otherwise the rows are filled into memory with caching and
			// relationships on, without refreshing rows already cached.
			if (Database == null) return;
			if (Database.UsingPersistentLocalCache)
			{
				Database.PersistentCache.SynchronizePersistentCache(this, rowids, filter);
				return;
			}
			Exception delayed_exception = null;
			Database.FillPnPTable(this, filter, rowids, false, ref delayed_exception, true, true);
		}

		#endregion

		#region Extension columns
		//===================================
		// Extension columns
		//===================================
		private StringCollection m_runtimeExtensions;
		public StringCollection RuntimeExtensions
		{
			get
			{
				// Returns a copy, so callers cannot change the list through it.
				StringCollection ext = new StringCollection();
				foreach (string name in m_runtimeExtensions)
					ext.Add(name);
				return ext;
			}
		}
		public void AddRuntimeExtension(string name)
		{
			// Adding a name twice does nothing. The extension's columns are added before the name
			// is recorded, and removal mirrors this order.
			if (m_runtimeExtensions.Contains(name)) return;
			m_xcolumnscoll.AddExtension(name);
			m_runtimeExtensions.Add(name);
		}

		public void RemoveRuntimeExtension(string name)
		{
			if (!m_runtimeExtensions.Contains(name)) return;
			m_xcolumnscoll.RemoveExtension(name);
			m_runtimeExtensions.Remove(name);
		}

		internal void UpdateExtensionColumns(string name)
		{
			if (!m_runtimeExtensions.Contains(name)) return;
			// Only extensions already registered on this table are updated.
			m_xcolumnscoll.UpdateExtension(name);
		}

		internal void AcceptExtensionTableChanges(PnPRowIdArray rids)
		{
			// For each runtime extension found in the active reference set, accepts the changes
			// for the given ids. A null id list means every cached row, and that list is built
			// once, on the first matching extension.
			PnPXDbReferenceCollection xrefs = Database.XDbReferenceManager.ProjectReference.References;
			if (!Database.XDbReferenceManager.IsNewXDb)
				xrefs = Database.XDbReferenceManager.References;
			PnPRowIdArray procids = rids;
			foreach (string exname in RuntimeExtensions)
			{
				if (xrefs.Contains(exname))
				{
					PnPXDbReference xref = xrefs[exname];
					if (procids == null)
					{
						procids = new PnPRowIdArray();
						foreach (PnPRow row in Rows)
							procids.AddLast(row.RowId);
					}
					xref.AcceptReferencedRows(procids);
				}
			}
		}

		internal void RejectExtensionTableChanges(PnPRowIdArray rids)
		{
			// Mirrors AcceptExtensionTableChanges but rejects the changes, and returns early when
			// there is no reference collection.
			PnPXDbReferenceCollection xrefs = Database.XDbReferenceManager.ProjectReference.References;
			if (!Database.XDbReferenceManager.IsNewXDb)
				xrefs = Database.XDbReferenceManager.References;
			if (xrefs == null) return;
			PnPRowIdArray procids = rids;
			foreach (string exname in RuntimeExtensions)
			{
				if (xrefs.Contains(exname))
				{
					PnPXDbReference xref = xrefs[exname];
					if (procids == null)
					{
						procids = new PnPRowIdArray();
						foreach (PnPRow row in Rows)
							procids.AddLast(row.RowId);
					}
					xref.RejectReferencedRows(procids);
				}
			}
		}

		#endregion

		#region Low Level
		//===================================
		// Low Level 
		//===================================
		private bool m_bPhExists;
		public bool PhysicalTableExists
		{
			get	{ return m_bPhExists; }
			set	{ m_bPhExists = value; }
		}

		public string PhysicalName
		{
			get	
			{ 
				// The physical name is the underlying DataTable's name.
				return m_table.TableName;
			}
		}

		private DataTable m_rschema; // rowset schema used in cached load
		internal DataTable RowsetSchema
		{
			get { return m_rschema; }
			set { m_rschema = value; }
		}
		internal void CleanRowsetSchema()
		{
			// Drops the cached rowset schema here and in every derived table found in the
			// database, and clears the select list cache so it is rebuilt on next use.
			if (m_rschema != null)
				m_rschema.Dispose();
			m_rschema = null;

			if (Database != null)
			{
				foreach (string d in DerivedTables)
				{
					if (Database.Tables.Contains(d))
						Database.Tables[d].CleanRowsetSchema();
				}
			}
			m_selColNames = null;
			m_selColOrdinals = null;
		}

		private object[] m_loadRowvalues;
		private int[] m_ordinals;   // column ordinal in rowset per column 
		internal int[] Ordinals
		{
			get { return m_ordinals; }
		}
		private StringCollection m_selColNames;
		private PnPCIStringDictionary<int> m_selColOrdinals;

		// StringCollection of the real base table columns to select for query
		internal StringCollection SelectListColumns
		{
			get
			{
				// Built lazily, once: every column in AllColumns that is not an extension, not an
				// expression, not new and not a row version, with its position stored
				// case-insensitively. Example: PnPID, Tag, Calc (an expression) and Size give
				// PnPID 0, Tag 1, Size 2. RemoveColumn and CleanRowsetSchema clear it.
				if (m_selColNames == null)
				{
					m_selColNames = new StringCollection();
					m_selColOrdinals = new PnPCIStringDictionary<int>();
					foreach (PnPColumn col in AllColumns)
					{
						if (!col.IsExtensionColumn &&
							!col.IsExpression &&
							!col.IsNew &&
							col.AsDataColumn().DataType != typeof(DataTypes.RowVersion))
						{
							m_selColOrdinals.Add(col.Name,m_selColNames.Count);
							m_selColNames.Add(col.Name);
						}
					}
				}
				return m_selColNames;
			}
		}

		internal int GetSelectColumnOrdinal(string colname)
		{
			// Reading SelectListColumns builds both caches when they are missing; the value itself
			// is not needed. Unknown names give -1.
			if (m_selColNames == null) { StringCollection sc = SelectListColumns; ; }
			int ret = -1;

			if (m_selColOrdinals.TryGetValue(colname, out ret))
				return ret;

			return -1;
		}

		/// <summary>
		/// Maps each DataTable column to its ordinal in the reader's schema, for the base tables
		/// first. Schema names are compared by the Body of a PnPIdent built from them, ignoring
		/// case. Columns missing from the rowset get -1 and load as DBNull.
		/// </summary>
		internal void BeginLoadData(DataTable rowsetschema)
		{
			if (BaseTable != null)
				BaseTable.BeginLoadData(rowsetschema);
		
			m_loadRowvalues = new Object[m_table.Columns.Count];
			m_ordinals = new int[m_table.Columns.Count];

			foreach (DataColumn col in m_table.Columns)
			{
				int index = col.Ordinal;
				bool bFound = false;
				foreach (DataRow srow in rowsetschema.Rows)
				{
					string srccolname = (string)srow["ColumnName"];
					int ordinal = (int)srow["ColumnOrdinal"]; 
					PnPIdent id = new PnPIdent(srccolname);
					if (string.Compare(id.Body,col.ColumnName,System.StringComparison.OrdinalIgnoreCase) == 0)
					{
						m_ordinals[index] = ordinal;
						bFound = true;
						break;
					}
				}
				if (!bFound)
					m_ordinals[index] = -1;
			}
		}

		internal void EndLoadData()
		{
			if (BaseTable != null)
				BaseTable.EndLoadData();

			// After this, LoadDataRow throws NotLoading until BeginLoadData is called again.
			m_loadRowvalues = null;
			m_ordinals = null;
		}
		internal void PrepareForLoad()
		{
			if (BaseTable != null)
				BaseTable.PrepareForLoad();

			// Starts recording the earlier values per row id across the whole chain, so
			// RecoverRowsCollection can restore them. DoneWithLoad clears the record without a
			// null check, so it must follow this call.
			m_oldvals = new Dictionary<int,object[]>();
		}
		internal void DoneWithLoad()
		{
			m_oldvals.Clear();
			m_oldvals = null;

			if (BaseTable != null)
				BaseTable.DoneWithLoad();
		}

		private Dictionary<int,object[]> m_oldvals;
		internal int LoadDataRow(IDataReader reader, bool bRefreshCached, bool bBaseOnly)
		{
			// BeginLoadData must have run first. The id and revision are read through the
			// select-list ordinals.
			if (m_loadRowvalues == null) 
				throw PnPException.Create(PnPCompletionStatus.NotLoading);

			int rid = Convert.ToInt32(reader[GetSelectColumnOrdinal(PnPDatabase.PnPID)]);
			short revnum = Convert.ToInt16(reader[GetSelectColumnOrdinal(PnPInformationSchema.PNPBASE_TABLE.REVISION)]);

			// A base-only load becomes a full load when the root's cached row has pending
			// modifications.
			if (bBaseOnly)
			{
				PnPRow rr = Database.PrincipalBaseTable.Rows.FindCached(rid);
				if (rr != null && rr.RowState == DataRowState.Modified) 
					bBaseOnly = false;
			}

			if (BaseTable != null)
			{
				// A base level is reloaded only when its row is not cached or the cached revision
				// is older than the reader's. Example: cached revision 3 and reader revision 4
				// reload it; equal revisions keep it.
				PnPRow found = BaseTable.Rows.FindCached(rid);
				if (found == null || found.RevisionNumber < revnum)
					BaseTable.LoadDataRow(reader, bRefreshCached, bBaseOnly);
			}
			// In base-only mode, derived levels stop here once their bases are loaded; only the
			// root goes on to load its own values.
			if (bBaseOnly && BaseTable != null)
				return rid;
			// Rows that are already loaded are left alone unless a refresh was asked for.
			if (!bRefreshCached && Rows.IsLoaded(rid))
				return rid;

			// preserve old values for recovery
			DataRow datarow = m_table.Rows.Find(rid);
			object[] oldvalues = null;
			if (datarow != null)
			{
				oldvalues = new Object[m_table.Columns.Count];
				for (int i = 0; i < m_table.Columns.Count; i++)
					oldvalues[i] = datarow[i];
			}

			// load the row
			for (int i = 0; i < m_table.Columns.Count; i++)
			{
				m_loadRowvalues[i] = DBNull.Value;
				try
				{
					if (m_ordinals[i] != -1)
						m_loadRowvalues[i] = reader[m_ordinals[i]];
				}
				catch
				{
					// ignore errors getting data
				}
			}

			// With PreserveChanges, the loaded values go to the original version of a row that
			// already exists, and its current values stay as they are.
			m_table.LoadDataRow(m_loadRowvalues, LoadOption.PreserveChanges);
			if (m_oldvals != null)
				m_oldvals.Add(rid, oldvalues);
			return rid;
		}

		internal void LoadDataRow(PnPDirectTableRow reader, bool bRefreshCached)
		{
			// Applies the same revision rule to the base levels. A root row not yet loaded goes to
			// Database.LoadBaseDataRow; otherwise the values are copied column by column by name.
			int rid = reader.RowId;
			short revnum = reader.RevisionNumber;

			if (BaseTable != null)
			{
				PnPRow found = BaseTable.Rows.FindCached(rid);
				if (found == null || found.RevisionNumber < revnum)
					BaseTable.LoadDataRow(reader, bRefreshCached);
			}
			if (!bRefreshCached && Rows.IsLoaded(rid))
				return;

			if (BaseTable == null && !Rows.IsLoaded(rid))
			{
				Database.LoadBaseDataRow(this, reader);
				return;
			}

			LoadDataRowValues(reader);
			
		}

		internal void LoadDataRowValues(PnPDirectTableRow reader)
		{
			// allocate place for values
			object[] loadRowvalues = new object[m_table.Columns.Count];

			// load values
			for (int i = 0; i < m_table.Columns.Count; i++)
			{
				loadRowvalues[i] = DBNull.Value;
				try
				{
					// Columns the reader cannot supply stay DBNull; errors are swallowed for each
					// column separately.
					loadRowvalues[i] = reader[m_table.Columns[i].ColumnName];
				}
				catch
				{
					// ignore errors getting data
				}
			}

			m_table.LoadDataRow(loadRowvalues, LoadOption.PreserveChanges);
		}

		internal PnPTableRow CacheDirectRow(PnPDirectTableRow reader, bool bRefreshCached)
		{
			bool bAlreadyDone = false;
			// If the row belongs to a more derived class and that table holds it as a direct row,
			// the work is handed there without a refresh. Otherwise this table loads the row and
			// initializes the row collections up the chain for its id. Either way, the cached row
			// is then looked up here.
			if (PnPDatabase.CompareIdentifiers(reader.ClassName, Name) != 0)
			{
				PnPTable tab = Database.Tables[reader.ClassName];
				PnPDirectTableRow derivedRow = tab.Rows.Find(reader.RowId) as PnPDirectTableRow;
				if (derivedRow != null)
				{
					tab.CacheDirectRow(derivedRow, false);
					bAlreadyDone = true;
				}
			}
			if (!bAlreadyDone)
			{
				// perform the row load
				PnPRowIdArray rowids = new PnPRowIdArray();
				rowids.AddLast(reader.RowId);
				LoadDataRow(reader, bRefreshCached);
				InitializeRowsCollection(rowids);
			}
			// now the row must be in the cache
			return (PnPTableRow)Rows.FindCached(reader.RowId);
		}

		// normal load version
		internal void InitializeRowsCollection(PnPRowIdArray rowids)
		{
			// Base levels are initialized before this one.
			if (BaseTable != null)
				BaseTable.InitializeRowsCollection(rowids);

			// initialize rows in this table
			Rows.Initialize(rowids);
		}

		// streaming load version
		internal void InitializeRowsCollection(PnPRowIdArray rowids, PnPTableRow[] rows)
		{
			// initialize rows sequentially up the chain of tables
			if (BaseTable != null)
			{
				// create the base rows
				PnPTableRow[] brows = new PnPTableRow[rows.Length];
				// Each derived row supplies its base row, so the base array matches the rows and
				// ids index for index.
				for (int i = 0; i < rows.Length; i++)
					brows[i] = rows[i].GetBaseRow();
				BaseTable.InitializeRowsCollection(rowids, brows);
			}

			// now do this one
			Rows.Initialize(rowids,rows);
		}
	
		internal void RecoverRowsCollection(PnPRowIdArray rowids)
		{
			// Undoes a load for the given ids using the values saved since PrepareForLoad: a row
			// that did not exist before is removed, and an existing one is reloaded with its old
			// values. Ids that were not recorded are skipped. This level runs first, then the base
			// chain. It must run before DoneWithLoad clears the saved values.
			foreach (int rid in rowids)
			{
				if (m_oldvals.ContainsKey(rid))
				{
					// there is an old version of the row in our table
					object[] oldvalues = m_oldvals[rid];
					if (oldvalues == null)
					{
						// remove the data row we added
						DataRow datarow = m_table.Rows.Find(rid);
						if (datarow != null)
							m_table.Rows.Remove(datarow);
					}
					else
					{
						m_table.LoadDataRow(oldvalues, LoadOption.PreserveChanges);
					}
				}
			}
			if (BaseTable != null)
				BaseTable.RecoverRowsCollection(rowids);
		}

		#endregion

		#region Expressions
		//==================================
		// Expression support
		//==================================
		internal bool HasExpressionColumns()
		{
			foreach (PnPColumn col in AllColumns)
			{
				if (col.IsExpression)
					return true;
			}
			return false;
		}
		#endregion

		#region Internal Support
		//==================================
		// Internal Support - subclasses only
		//==================================
		internal void Disconnecting()
		{
			;
		}

		internal bool HasUniqueIndex()
		{
			// The check uses the exact type, so subclasses of UniqueConstraint do not count, and
			// the primary key's own unique constraint is excluded.
			foreach (System.Data.Constraint c in m_table.Constraints)
			{
				if (c.GetType() == typeof(UniqueConstraint))
				{
					if (!((UniqueConstraint)c).IsPrimaryKey)
						return true;
				}
			}
			return false;
		}

		#endregion

		#region Event/Delegate Implementation
		internal DateTime LastSyncDateTime
		{
			get
			{
				// Stored as ticks in the schema row. A missing row or a null value reads as the
				// default DateTime, which is tick 0.
				DateTime dt = new DateTime();
				object ts = (m_row != null) ? m_row[PnPInformationSchema.TABLES_TABLE.SYNCTIMESTAMP] : null;
				if (ts != null && !Convert.IsDBNull(ts))
					dt = new DateTime(Convert.ToInt64(ts));
				return dt;
			}

			set
			{
				// A detached table ignores the set. Otherwise the change is flagged through
				// WasLastSyncDateTimeChanged.
				if (m_row == null) return;

				m_bSyncTimestampChanged = true;
				m_row[PnPInformationSchema.TABLES_TABLE.SYNCTIMESTAMP] = value.Ticks;
			}
		}

		private bool m_bSyncTimestampChanged;
		internal bool WasLastSyncDateTimeChanged
		{
			get
			{
				return m_bSyncTimestampChanged;
			}
			set
			{
				m_bSyncTimestampChanged = value;
			}
		}
		#endregion

	
		#region Event PnPSchemaChanged
		// PnPTableChanged event
		/* Internal - from database object */
		protected PnPTableDefinitionChangeEventHandler m_OnTableDefinitionChanged;
		/// <summary>
		/// Each event is backed by a protected delegate field, and its On... method raises it with
		/// this table as the sender when there are subscribers.
		/// </summary>
		public event PnPTableDefinitionChangeEventHandler TableChanged
		{
			add	{ m_OnTableDefinitionChanged += value; }
			remove { m_OnTableDefinitionChanged -= value; }
		}

		internal void OnTableDefinitionChanged(PnPTableDefinitionChangeEventArgs args)
		{
			if (m_OnTableDefinitionChanged != null)
				m_OnTableDefinitionChanged(this,args);
		}

		// PnPColumnChanged event
		protected PnPColumnChangeEventHandler m_OnColumnChanged;
		public event PnPColumnChangeEventHandler ColumnChanged
		{
			add	{ m_OnColumnChanged += value; }
			remove { m_OnColumnChanged -= value; }
		}

		internal void OnColumnChanged(PnPColumnChangeEventArgs args)
		{
			if (m_OnColumnChanged != null)
				m_OnColumnChanged(this,args);
		}

		// PnPColumnChanging event
		protected PnPColumnChangeEventHandler m_OnColumnChanging;
		public event PnPColumnChangeEventHandler ColumnChanging
		{
			add	{ m_OnColumnChanging += value; }
			remove { m_OnColumnChanging -= value; }
		}

		internal void OnColumnChanging(PnPColumnChangeEventArgs args)
		{
			if (m_OnColumnChanging != null)
				m_OnColumnChanging(this,args);
		}
		/// <summary>
		/// Raises ColumnChanged starting at the row's most derived table and walking up the base
		/// chain to the table that owns the column, which is raised once at the end. Example: a row
		/// of class C, the chain C → B → A, and a column of B: C fires, the walk steps to B, the
		/// loop stops, and B fires; A never fires. If the column's table is not in the chain, the
		/// walk reaches the root and nothing more fires.
		/// </summary>
		internal void FireColumnChanged(PnPColumnChangeEventArgs args)
		{
			PnPTable tab = args.Column.Table;
			PnPTable rowtab = Database.Tables[args.Row.ClassName];

			// fire for derived and base class tables in decreasing order until coltable, plus coltable
			while (true)
			{
				rowtab.OnColumnChanged(args);
				rowtab = rowtab.BaseTable;
				if (rowtab == null || rowtab == tab) break;
			}
			if (rowtab != null)
				rowtab.OnColumnChanged(args);
		}

		/// <summary>
		/// Uses the same walk as FireColumnChanged, this time raising ColumnChanging.
		/// </summary>
		internal void FireColumnChanging(PnPColumnChangeEventArgs args)
		{
			PnPTable tab = args.Column.Table;
			PnPTable rowtab = Database.Tables[args.Row.ClassName];

			// fire for derived and base class tables in decreasing order until coltable, plus coltable
			while (true)
			{
				rowtab.OnColumnChanging(args);
				rowtab = rowtab.BaseTable;
				if (rowtab == null || rowtab == tab) break;
			}
			if (rowtab != null)
				rowtab.OnColumnChanging(args);
		}

		// PnPRowChanged event
		protected PnPRowChangeEventHandler m_OnRowChanged;
		public event PnPRowChangeEventHandler RowChanged
		{
			add	{ m_OnRowChanged += value; }
			remove { m_OnRowChanged -= value; }
		}
		internal void OnRowChanged(PnPRowChangeEventArgs args)
		{
			if (m_OnRowChanged != null)
				m_OnRowChanged(this,args);
		}

		// PnPRowChanging event
		protected PnPRowChangeEventHandler m_OnRowChanging;
		public event PnPRowChangeEventHandler RowChanging
		{
			add	{ m_OnRowChanging += value; }
			remove { m_OnRowChanging -= value; }
		}
		internal void OnRowChanging(PnPRowChangeEventArgs args)
		{
			if (m_OnRowChanging != null)
				m_OnRowChanging(this,args);
		}

		// PnPRowDeleted event
		protected PnPRowChangeEventHandler m_OnRowDeleted;
		public event PnPRowChangeEventHandler RowDeleted
		{
			add	{ m_OnRowDeleted += value; }
			remove { m_OnRowDeleted -= value; }
		}
		internal void OnRowDeleted(PnPRowChangeEventArgs args)
		{
			if (m_OnRowDeleted != null)
				m_OnRowDeleted(this,args);
		}

		// PnPRowDeleting event
		protected PnPRowChangeEventHandler m_OnRowDeleting;
		public event PnPRowChangeEventHandler RowDeleting
		{
			add	{ m_OnRowDeleting += value; }
			remove { m_OnRowDeleting -= value; }
		}
		internal void OnRowDeleting(PnPRowChangeEventArgs args)
		{
			if (m_OnRowDeleting != null)
				m_OnRowDeleting(this,args);
		}

		// PnPTableNewRow event
		protected PnPTableNewRowEventHandler m_OnTableNewRow;
		public event PnPTableNewRowEventHandler TableNewRow
		{
			add	{ m_OnTableNewRow += value; }
			remove { m_OnTableNewRow -= value; }
		}
		internal void OnTableNewRow(PnPTableNewRowEventArgs args)
		{
			if (m_OnTableNewRow != null)
				m_OnTableNewRow(this,args);
		}

		// PnPRowCacheStatusChanged event
		protected PnPRowCacheStatusChangedEventHandler m_OnRowCacheStatusChanged;
		public event PnPRowCacheStatusChangedEventHandler RowCacheStatusChanged
		{
			add	{ m_OnRowCacheStatusChanged += value; }
			remove { m_OnRowCacheStatusChanged -= value; }
		}
		internal void OnRowCacheStatusChanged(PnPRowCacheStatusChangedEventArgs args)
		{
			if (m_OnRowCacheStatusChanged != null)
				m_OnRowCacheStatusChanged(this,args);
		}

		internal void FireRowCacheStatusChanged(PnPRowIdArray rowids, PnPRowAction action)
		{
			// Does nothing when there are no subscribers. Ids that are not cached produce no
			// event.
			if (m_OnRowCacheStatusChanged != null)
			{
				foreach (int id in rowids)
				{
					PnPRow row = Rows.FindCached(id);
					if (row != null)
						OnRowCacheStatusChanged(new PnPRowCacheStatusChangedEventArgs(id, row, action));
				}
			}
		}

		// PnPExpressionColumn event - value required
		protected PnPExpressionColumnEventHandler m_OnExpressionColumnValueRequired;
		public event PnPExpressionColumnEventHandler ExpressionColumnValueRequired
		{
			add	{ m_OnExpressionColumnValueRequired += value; }
			remove { m_OnExpressionColumnValueRequired -= value; }
		}
		internal void OnExpressionColumnValueRequired(PnPExpressionColumnEventArgs args)
		{
			if (m_OnExpressionColumnValueRequired != null)
				m_OnExpressionColumnValueRequired(this,args);
		}

		/// <summary>
		/// PnPExpressionColumn event - expression column has changed
		/// </summary>
		protected PnPExpressionColumnEventHandler m_OnExpressionColumnValueChanged;

		/// <summary>
		/// The event PnPTable.ExpressionColumnValueChanged is marshaled
		/// by the delegate PnPExpressionColumnEventHandler.
		/// </summary>
		public event PnPExpressionColumnEventHandler ExpressionColumnValueChanged
		{
			add	{ m_OnExpressionColumnValueChanged += value; }
			remove { m_OnExpressionColumnValueChanged -= value; }
		}

		/// <summary>
		/// Used internally by the PnPDataObjects framework (not for users' use).	Fires
		/// the associated user method that might have subscribed to the event.
		/// </summary>
		/// <param name="args"> The event arguments</param>
		internal void OnExpressionColumnValueChanged(PnPExpressionColumnEventArgs args)
		{
			if (m_OnExpressionColumnValueChanged != null)
				m_OnExpressionColumnValueChanged(this,args);
		}
		#endregion

	}
}
