/*
 * Implements the database engine for a Jet/OLE DB file database (.mdb), on top of the PnPDbEngine
 * base. Connection, Transaction, Mode and DbName come from the base and are shared by every method
 * here. Mode must be set before MakeConnectionString runs, because it picks the share mode from
 * it. Queries and DDL are built as SQL text with backtick-quoted identifiers, and schema checks
 * read the OLE DB schema rowsets. Each table may be paired with a "_PNP" view. Schema changes go
 * through AlterTableSQL, which also invalidates the cached adapters and row readers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Linq;

using ADOX;

using Autodesk.ProcessPower.DataObjects.Expression;


namespace Autodesk.ProcessPower.DataObjects.DbEngine {
	public class PnPJetDbEngine : PnPDbEngine {

		// ********************************** Nested Classes ********************************



		// ******************************** Class Interface *********************************


		// ************************************ Fields **************************************

		PnPSQLFormatter m_sqlformatter = null;


		// EXCEPTION SAFE
		// ********************************** Constructors ********************************

		public PnPJetDbEngine() {
			// If creating the formatter throws, bCompleted stays false and the finally block
			// disposes the base before the exception propagates. This keeps a half-built engine
			// from holding base resources.
			bool bCompleted = false;
			try {
				m_sqlformatter = new PnPJetSQLFormatter(this, true);
				bCompleted = true;
			}
			finally {
				if (!bCompleted) {
					base.Dispose(true);
				}
			}
		}


		// ********************************* Finalizers ********************************

		private void ReleaseManagedResources() {
		}


		// ********************************* Properties ********************************



		// ********************************* Internal properties ********************************


		// ************************************ Internal methods *****************************************

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool CreateDatabase(Dictionary<string, object> @params) {
			// Only the "Data Source" entry is read; a missing key leaves the name empty, and that
			// empty name goes to MakeConnectionString.
			string name = String.Empty;
			if (@params.ContainsKey("Data Source")) {
				name = Convert.ToString(@params["Data Source"]);
			}
			ADOX.Catalog cat = null;
			cat = new CatalogClass();

			// The connection string uses the current Mode and adds ".mdb" when the name has no
			// extension.
			string connstr = MakeConnectionString(name);
			cat.Create(connstr);

			// The ADOX catalog is disposed only when the object implements IDisposable; otherwise
			// nothing is released here.
			IDisposable dcat = cat as IDisposable;
			if (dcat != null) {
				dcat.Dispose();
			}
			return false;
		}

		public override string DatabaseFileName(Dictionary<string, object> @params) {
			string name = String.Empty;
			if (@params.ContainsKey("Data Source")) {
				name = Convert.ToString(@params["Data Source"]);
			}
			return name;
		}

		public override void DropDatabase() {
		}

		void Connect(string dbname, PnPConnectionMode mode) {
			// A second Connect without a Disconnect is rejected rather than replacing the open
			// connection.
			if (IsConnected) {
				throw PnPException.Create(PnPCompletionStatus.DatabaseAlreadyConnected);
			}

			try {
				// Mode is assigned before the connection string is built, because
				// MakeConnectionString reads it to choose the share mode.
				Mode = mode;

				IDbConnection conn = new OleDbConnection();
				conn.ConnectionString = MakeConnectionString(dbname);

				conn.Open();
				// Connection and DbName are set only after Open succeeds, so a failed open leaves
				// the engine disconnected.
				Connection = conn;
				DbName = dbname;
			}
			catch (OleDbException e) {
				OleDbErrorCollection coll = e.Errors;
				int native;
				int cod;
				int meta;
				int mul;
				foreach (OleDbError err in coll) {
					native = err.NativeError;

					cod = 0;
					meta = 0;

					mul = 1;
					if (native < 0) {
						mul = -1;
					}

					// Each native error is split into a low 16-bit code and a high 16-bit part,
					// and both carry the sign of the original. For example, native -32637951 has
					// an absolute value of 32637951: the low bits give 1023 and the high bits give
					// 498, so cod = -1023 and meta = -498, which maps to DatabaseDoesNotExist.
					cod = (Math.Abs(native) & 0xFFFF) * mul;
					meta = ((Math.Abs(native) >> 16) & 0xFFFF) * mul;

					// A known code with an unmatched high part skips to the next error in the
					// collection instead of testing the remaining codes.
					if (cod == -1024) {
						if (meta == -33265) {
							throw PnPException.Create(PnPCompletionStatus.DatabaseAlreadyOpenedInExclusiveMode, e);
						}
						continue;
					}
					if (cod == -1023) {
						if (meta == -498) {
							throw PnPException.Create(PnPCompletionStatus.DatabaseDoesNotExist, e);
						}
						continue;
					}
					if ((cod == -1032) && (meta == -33293)) {
						throw PnPException.Create(PnPCompletionStatus.DatabasePermissionDenied, e);
					}
				}
				// When no error in the collection matches a known pair, the original
				// OleDbException is rethrown.
				throw e;
			}
		}

		void Connect(string dbname) {
			Connect(dbname, PnPConnectionMode.Shared);
		}
		public override void Connect(Dictionary<string, object> connparamse, PnPConnectionMode mode) {
			string name = String.Empty;
			if (connparamse.ContainsKey("Data Source")) {
				name = Convert.ToString(connparamse["Data Source"]);
			}
			// The mode passed in is forwarded unchanged; the parameterless overload below always
			// uses Shared.
			Connect(name, mode);
		}

		public override void Connect(Dictionary<string, object> connparams) {
			Connect(connparams, PnPConnectionMode.Shared);
		}

		public override void Disconnect() {
			base.Disconnect();
		}

		public override bool IsLocalDatabase {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				// The database counts as local unless IsNetworkFile reports DbName as a network
				// path.
				return (IsNetworkFile(DbName)) ? false : true;
			}
		}

		public override bool IsServerDbms {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return false;
			}
		}
		public override PnPDbSelectCommand CreateSelectCommand(string tabname, string condition, StringCollection sellist, [MarshalAs(UnmanagedType.U1)] bool bDistinct, List<PnPSortItem> orderBy) {
			return new PnPJetSelectCommand(this, tabname, condition, sellist, bDistinct, orderBy);
		}
		public override IDataReader GetReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, 
			[MarshalAs(UnmanagedType.U1)] bool bDistinct, List<PnPSortItem> orderBy) {
			//----------- create command --------------

			IDataReader dr = null;

			StringBuilder s_sql = new StringBuilder(16000);
			try {
				// A non-null but empty id list returns null without running a query; a null list
				// means no id restriction.
				if (rowids != null && rowids.Count == 0) {
					return null;
				}

				// ------------ build sql text

				s_sql.Append("select ");
				if (bDistinct) {
					s_sql.Append("distinct ");
				}

				// With the column list {A, B}, table T and ids {3, 5} on primary key ID, the text
				// becomes: select `A`,`B` from `T` where `ID` in (3,5).
				if (sellist != null && sellist.Count > 0) {
					bool bFirst = false;
					foreach (string column in sellist) {
						if (bFirst) {
							s_sql.Append(",");
						}
						s_sql.Append(ToIdentifier(column));
						bFirst = true;
					}
				}
				else {
					s_sql.Append("*");
				}
				s_sql.Append(" from ");
				s_sql.Append(ToIdentifier(tabname));

				bool bHasWhere = false;
				// The id condition needs both a non-empty list and a primary-key name; without the
				// name, the ids are ignored.
				if (rowids != null && rowids.Count > 0 && !string.IsNullOrEmpty(pkname)) {
					s_sql.Append(" where ");
					AppendPkCondition(s_sql, pkname, rowids);
					bHasWhere = true;
				}

				// The filter is ANDed after the id condition, or opens the where clause when there
				// is none.
				if (filter != null && filter.Expression != null) {
					string sqlcond = null;
					sqlcond = filter.Expression.ToSQLString(m_sqlformatter);
					if (bHasWhere) {
						s_sql.Append(" and ");
						s_sql.Append(sqlcond);
					}
					else {
						s_sql.Append(" where ");
						s_sql.Append(sqlcond);
					}
				}

				if (orderBy != null && orderBy.Count > 0) {
					bool bFirst = false;
					s_sql.Append(" order by ");
					foreach (PnPSortItem sort in orderBy) {
						if (bFirst) {
							s_sql.Append(",");
						}
						else {
							bFirst = true;
						}
						s_sql.Append(ToIdentifier(sort.SortColumn));
						// Only Descending adds " desc"; any other direction uses the SQL default
						// ascending order.
						if (sort.SortDirection == ListSortDirection.Descending) {
							s_sql.Append(" desc");
						}
					}
				}

				// The reader command is not given the current Transaction, unlike the delete and
				// DDL commands.
				OleDbCommand cmd = new OleDbCommand(s_sql.ToString(), (OleDbConnection)Connection);
				cmd.Prepare();

				// ------------- execute --------------
				dr = cmd.ExecuteReader();
			}
			catch (OleDbException eOleDB) {
				int iError = eOleDB.ErrorCode;
				throw;
			}
			catch (Exception) {
				throw;
			}
			return dr;
		}

		public override IDataReader GetViewReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, 
			StringCollection sellist, [MarshalAs(UnmanagedType.U1)] bool bDistinct, List<PnPSortItem> orderBy) {
			// Reads the "_PNP" view paired with the table (for example, Pipe becomes Pipe_PNP),
			// with the same filtering rules as GetReader.
			string viewName = MakeViewName(tabname);
			return GetReader(viewName, pkname, rowids, filter, sellist, bDistinct, orderBy);
		}

		public override void DeleteRows(string tabname, string pkname, LinkedList<int> rowids) {

			OleDbCommand cmd = null;

			StringBuilder tmpb = new StringBuilder(16000);
			try {
				tmpb.Append("delete from ");
				tmpb.Append(ToIdentifier(tabname));

				bool bHasWhere = false;
				// When the id list is null or empty, or pkname is empty, no where clause is added,
				// so the statement deletes every row of the table.
				if (rowids != null && rowids.Count > 0 && !string.IsNullOrEmpty(pkname)) {
					tmpb.Append(" where ");
					AppendPkCondition(tmpb, pkname, rowids);
				}



				cmd = new OleDbCommand(tmpb.ToString(), (OleDbConnection)Connection);
				// The delete runs inside the engine's current transaction, if any.
				cmd.Transaction = (OleDbTransaction)Transaction;

				cmd.Prepare();

				// ------------- execute --------------
				int rowsaffected;
				rowsaffected = cmd.ExecuteNonQuery();

			}
			catch (OleDbException) {
				throw;
			}
			catch (Exception) {
				throw;
			}
			finally {
				// The command is disposed even when execution throws; the exception still
				// propagates.
				if (cmd != null) {
					((IDisposable)cmd).Dispose();
				}
			}
		}

		public override void CreateTable(DataTable tab) {
			// Creates the table with its foreign keys and no view.
			CreateTableInternal(tab, true);
		}
		public override void CreateTable(DataTable tab, DataTable basetable) {
			// Foreign keys are left out here; afterwards the "_PNP" view joins this table to the
			// base table's view. CreateTableInternal has already replaced tab.TableName with the
			// physical name, so the view is built on that name.
			CreateTableInternal(tab, false);
			CreateViewDefinition(tab, basetable);
		}
		public override void DropTable(string tabname) {
			if (TableExists(tabname)) {
				string sqlstr = "Drop table " + ToIdentifier(tabname);
				// AlterTableSQL checks existence again and invalidates cached adapters and readers
				// after each drop.
				AlterTableSQL(tabname, sqlstr);

				string temptable = MakeViewName(tabname);
				// The paired view is dropped with the same "drop table" statement; AlterTableSQL
				// skips it when TableExists does not find that name.
				string sqlstr2 = "drop table " + ToIdentifier(temptable);
				AlterTableSQL(temptable, sqlstr2);
			}
		}

		public override void DropIndex(string tabname, string idxname) {
			string sqlstr = String.Format("drop index {0} on {1}", ToIdentifier(idxname), ToIdentifier(tabname));
			// An empty table name makes AlterTableSQL skip its existence check and run the drop
			// directly.
			AlterTableSQL(String.Empty, sqlstr);
		}

		public override void CompactDatabase(LinkedList<KeyValuePair<string, string>> counters) {
			CompactDatabase(DbName, counters);
		}

		// Compacts the database file through JRO into a temporary file that then replaces it;
		// the counters re-read their sequence from the compacted file.
		private void CompactDatabase(string dbname, LinkedList<KeyValuePair<string, string>> counters) {
			// The connection state and mode are saved so the same connection can be reopened after
			// the file is replaced.
			bool bConnected = IsConnected;
			PnPConnectionMode mode = Mode;
			if (bConnected) {
				// The file is deleted and renamed below, so the engine's own connection is closed
				// first.
				Disconnect();
			}
			string tempname = dbname + ".compact";
			try {
				// A leftover ".compact" file from an earlier run is removed before compacting into
				// that name.
				if (File.Exists(tempname)) {
					File.Delete(tempname);
				}
				new JRO.JetEngine().CompactDatabase(MakeConnectionString(dbname), MakeConnectionString(tempname));
				File.Delete(dbname);
				File.Move(tempname, dbname);
			}
			finally {
				if (bConnected) {
					// The reconnect runs in finally, so the engine is reconnected with its old
					// mode even if compaction or the file swap fails.
					Connect(dbname, mode);
				}
			}
			// Each counter re-prepares against the compacted file, but only if the engine was
			// connected; counters are not touched when it was offline.
			if (bConnected && counters != null) {
				foreach (KeyValuePair<string, string> kv in counters) {
					GetCounter(kv.Key, kv.Value).Prepare();
				}
			}
		}

		public override void BackupDatabase() {
			bool bConnected = IsConnected;
			if (bConnected) {
				Disconnect();
			}

			try {

				string onlyname = Path.GetFileNameWithoutExtension(DbName);

				string path = Path.GetDirectoryName(DbName);
				// The backup name is built from the database's folder and base name; for
				// C:\p\plant.mdb this gives C:\p\plant, and then plant0.bkp, plant1.bkp and so on.
				path = path + @"\" + onlyname;


				int i = 0;
				string newname = path + i + ".bkp";

				// The first pass rebuilds the same name with i = 0 before incrementing. So if
				// plant0.bkp exists and plant1.bkp does not, the loop ends on plant1.bkp, the
				// first free number.
				while (File.Exists(newname)) {
					newname = path + i + ".bkp";
					++i;
				}
				File.Copy(DbName, newname);
			}
			finally {
				if (bConnected) {
					// The engine reconnects with the same DbName and the Mode property, even if
					// the copy throws.
					Connect(DbName, Mode);
				}
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool TableExists(string tabname) {
			// The restrictions are catalog, schema, table name and table type. Leaving the type
			// null matches any table type, so views are found as well.
			object[] restrict = { null, null, tabname, null };

			OleDbConnection oleConn = ((OleDbConnection)Connection);
			DataTable schematab = oleConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, restrict);

			return schematab.Rows.Count > 0 ? true : false;
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool IndexExists(string idxname, string tabname = null) {
			// Restricts the Indexes rowset by index name alone, so an index with that name on any
			// table counts as existing.
			object[] restrict = { null, null, idxname, null };

			OleDbConnection oleConn = ((OleDbConnection)Connection);
			DataTable schematab = oleConn.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, restrict);

			return schematab.Rows.Count != 0 ? true : false;
		}
		public override PnPSQLFormatter FilterFormatter {
			get {
				// A new formatter is built on every access, with false as its second argument,
				// unlike the field used by GetReader, which passes true.
				return new PnPJetSQLFormatter(this, false);
			}
		}
		public override DbCommand CreateCommand(string commandText) {
			// The command is bound to the connection only; the caller must set Transaction if one
			// is active.
			return new OleDbCommand(commandText, (OleDbConnection)Connection);
		}

		public override void CreateViewDefinition(DataTable tab, DataTable basetab) {
			string viewName = MakeViewName(tab.TableName);

			string basetabname = null;
			// The child table's primary key also names the join columns on the base view.
			DataColumn[] basepk = tab.PrimaryKey;

			if (basetab != null) {
				basetabname = MakeViewName(basetab.TableName);
			}


			// view on table inherited from a base having dynamic properties
			string sqlstr = "create view " + ToIdentifier(viewName) + " as select ";

			bool bFirst = false;
			if (basetab != null) {
				// With a base, the view starts with every column of the base view, so the child's
				// primary-key columns are skipped below to avoid duplicates.
				sqlstr += ToIdentifier(basetabname) + ".*";
				bFirst = true;
			}

			for (int i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				if (IsPrimaryKey(tab, col) && basetab != null) {
					continue;
				}
				// Only columns that already exist in the physical table are selected; columns of
				// the DataTable that are missing from the database are left out.
				if (ColumnExists(tab.TableName, col.ColumnName)) {
					if (bFirst) {
						sqlstr += ",";
					}
					sqlstr += ToIdentifier(tab.TableName) + "." + ToIdentifier(col.ColumnName);
					bFirst = true;
				}
			}

			// When nothing was selected (no base and no existing columns), no view is created.
			if (bFirst) {
				sqlstr += " from ";
				sqlstr += ToIdentifier(tab.TableName);

				if (basetab != null) {
					// For Valve with base Part and key ID, the result is: create view `Valve_PNP`
					// as select `Part_PNP`.*,`Valve`.`Size` from `Valve`,Part_PNP where
					// `Part_PNP`.`ID`=`Valve`.`ID`.
					sqlstr += "," + basetabname;

					sqlstr += " where ";

					for (int i = 0; i < basepk.Length; ++i) {
						if (i > 0) {
							sqlstr += " and ";
						}

						sqlstr += ToIdentifier(basetabname) + "." + ToIdentifier(basepk[i].ColumnName);
						sqlstr += "=";
						sqlstr += ToIdentifier(tab.TableName) + "." + ToIdentifier(basepk[i].ColumnName);
					}
				}

				// The view is created only when both sources exist. Without a base, basetabname is
				// null, and a null restriction leaves the Tables rowset unfiltered.
				if (TableExists(tab.TableName) && TableExists(basetabname)) {
					AlterTableSQL(String.Empty, sqlstr);
				}
			}
		}
		public override string ToIdentifier(string colname) {
			string delimiter = "`";
			// Wraps the name in backticks as given, for example Name becomes `Name`; a name with
			// spaces stays one identifier.
			return delimiter + colname + delimiter;
		}

		public override string MakeViewName(string tabName) {
			return tabName + "_PNP";
		}


		// restituisce un nome di variabile internamente alla query. 

		public override string MakeParameterName(string colname) {
			// Spaces become underscores and the result is bracketed, so "Line Number" becomes
			// [Line_Number].
			colname = colname.Replace(' ', '_');
			return String.Format("[{0}]", colname);
		}

		public override string TypeToSQLString(DataColumn col) {
			Type dt = col.DataType;

			TypeCode tc = Type.GetTypeCode(dt);
			// These mappings must stay in line with both TypeToOleDbType overloads, which use the
			// same TypeCode groups. Int64 and UInt32 share the integer type with Int32.
			switch (tc) {
				case TypeCode.Boolean:
					return "bit";
				case TypeCode.Char:
				case TypeCode.Int16:
				case TypeCode.UInt16:
					return "smallint";
				case TypeCode.Byte:
					return "tinyint";
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
					return "integer";
				case TypeCode.Single:
					return "float";
				case TypeCode.Double:
				case TypeCode.Decimal:
					return "double";
				case TypeCode.String:
					// A string with MaxLength from 1 to 255 keeps its length. A MaxLength of 0 or
					// less (DataColumn's default is -1) becomes VarChar (255), and 256 or more
					// becomes Memo. For example, 100 gives "VarChar (100)" and 300 gives "Memo".
					if (col.MaxLength < 256) {
						int maxlen;
						if ((col.MaxLength <= 255) && (0 < col.MaxLength)) {
							maxlen = col.MaxLength;
						}
						else {
							maxlen = 255;
						}
						return "VarChar (" + maxlen + ")";
					}
					return "Memo";
			}

			if (dt == typeof(Guid)) {
				return "GUID";
			}

			// Any type not listed, DateTime for example, ends here and throws UnsupportedDataType.
			throw PnPException.Create(PnPCompletionStatus.UnsupportedDataType);
		}
		public override DbParameter MakeParameter(string name, Type type, int len) {
			OleDbParameter param;
			// A length of zero or less creates the parameter without a size.
			if (len <= 0) {
				param = new OleDbParameter(MakeParameterName(name), TypeToOleDbType(type));
			}
			else {
				param = new OleDbParameter(MakeParameterName(name), TypeToOleDbType(type), len);
			}
			return param;
		}

		public override void AlterTable(string tabname, string colname) {
			string sqlstr = "Alter table " + ToIdentifier(tabname) + " drop column " + ToIdentifier(colname);
			AlterTableSQL(tabname, sqlstr);
		}
		public override void AlterTable(string tabname, DataColumn col) {
			string sqlstr = "Alter table " + ToIdentifier(tabname);

			sqlstr += " add column ";
			// The new column's SQL type comes from TypeToSQLString, so unsupported column types
			// throw before any SQL runs.
			sqlstr += ToIdentifier(col.ColumnName) + " " + TypeToSQLString(col);

			AlterTableSQL(tabname, sqlstr);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool ColumnExists(string tabname, string colname) {
			// The restrictions are catalog, schema, table name and column name, so a match
			// requires both names.
			object[] restrict = { null, null, tabname, colname };

			OleDbConnection oleConn = ((OleDbConnection)Connection);
			DataTable dtColumns = oleConn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, restrict);

			return dtColumns.Rows.Count > 0 ? true : false;
		}
		protected override DbDataAdapter CreatePnPGenericAdapter(DataTable tab) {
			OleDbDataAdapter adapter = new OleDbDataAdapter();

			// With this setting, a failing row gets an error recorded instead of stopping the
			// whole Update.
			adapter.ContinueUpdateOnError = true;

			adapter.RowUpdating += new OleDbRowUpdatingEventHandler(RowUpdating);
			adapter.RowUpdated += new OleDbRowUpdatedEventHandler(RowUpdated);

			string sqlstr = string.Empty;

			// select sqlstr
			OleDbCommand selectCommand = new OleDbCommand("select * from " + ToIdentifier(tab.TableName), (OleDbConnection)Connection);
			// All four commands are bound to the transaction that is current when the adapter is
			// built.
			selectCommand.Transaction = (OleDbTransaction)Transaction;

			adapter.SelectCommand = selectCommand;

			// update sqlstr
			sqlstr = "update " + ToIdentifier(tab.TableName) + " set ";

			bool bFirst = false;
			// For columns ID (key), Name and Size, this builds: update `T` set `Name`=? where ...
			// with `Size`=? added, ending in where `ID`=?. OLE DB placeholders are positional, so
			// the parameters added below must follow this same order.
			for (int i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				if (!IsPrimaryKey(tab, col)) {
					if (bFirst) {
						sqlstr += ",";
					}
					bFirst = true;
					sqlstr += ToIdentifier(col.ColumnName);
					sqlstr += "=?";
				}
			}

			DataColumn[] pk = tab.PrimaryKey;

			if (pk != null && pk.Length > 0) {
				sqlstr += " where ";
				for (int i = 0; i < pk.Length; ++i) {
					DataColumn col = pk[i];
					if (i > 0) {
						sqlstr += " and ";
					}
					sqlstr += ToIdentifier(col.ColumnName);
					sqlstr += "=?";
				}
			}

			OleDbCommand updateCommand = new OleDbCommand();
			updateCommand.Connection = (OleDbConnection)Connection;
			updateCommand.Transaction = (OleDbTransaction)Transaction;

			updateCommand.CommandText = sqlstr;
			updateCommand.CommandType = CommandType.Text;


			for (int i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				// The non-key parameters read the row's Current values, in column order, and match
				// the set list.
				if (!IsPrimaryKey(tab, col)) {
					updateCommand.Parameters.Add(new OleDbParameter(col.ColumnName, TypeToOleDbType(col), 0, ParameterDirection.Input,
												0, 0, col.ColumnName, DataRowVersion.Current, false, null));
				}
			}

			// The key parameters come last and read the Original values, so a row whose key was
			// edited is still found by its old key.
			for (int i = 0; i < pk.Length; ++i) {
				DataColumn col = pk[i];
				updateCommand.Parameters.Add(new OleDbParameter(col.ColumnName + "Original", TypeToOleDbType(col), 0, ParameterDirection.Input,
							0, 0, col.ColumnName, DataRowVersion.Original, false, null));
			}

			adapter.UpdateCommand = updateCommand;

			// insert sqlstr
			sqlstr = "insert into " + ToIdentifier(tab.TableName) + "(";

			// Insert lists every column, key included, and each one reads the Current value in
			// column order.
			for (int i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				if (i > 0) {
					sqlstr += ",";
				}
				sqlstr += ToIdentifier(col.ColumnName);
			}
			sqlstr += ") " + "values (";

			for (int i = 0; i < tab.Columns.Count; ++i) {
				if (i > 0) {
					sqlstr += ",";
				}
				sqlstr += "?";
			}
			sqlstr += ")";

			OleDbCommand insertCommand = new OleDbCommand();
			insertCommand.Connection = (OleDbConnection)Connection;
			insertCommand.Transaction = (OleDbTransaction)Transaction;

			insertCommand.CommandText = sqlstr;
			insertCommand.CommandType = CommandType.Text;

			for (int i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				insertCommand.Parameters.Add(new OleDbParameter(col.ColumnName, TypeToOleDbType(col), 0, ParameterDirection.Input,
							0, 0, col.ColumnName, DataRowVersion.Current, false, null));
			}

			adapter.InsertCommand = insertCommand;

			// delete sqlstr

			sqlstr = "delete from " + ToIdentifier(tab.TableName);
			sqlstr += " where ";

			DataColumn[] deletepk = tab.PrimaryKey;
			// Delete matches rows only by the Original key values.
			for (int i = 0; i < deletepk.Length; ++i) {
				DataColumn col = deletepk[i];
				if (i > 0) {
					sqlstr += " and ";
				}
				sqlstr += ToIdentifier(col.ColumnName);
				sqlstr += "=?";
			}

			OleDbCommand deleteCommand = new OleDbCommand();
			deleteCommand.Connection = (OleDbConnection)Connection;
			deleteCommand.Transaction = (OleDbTransaction)Transaction;

			deleteCommand.CommandText = sqlstr;
			deleteCommand.CommandType = CommandType.Text;

			for (int i = 0; i < deletepk.Length; ++i) {
				DataColumn col = deletepk[i];
				deleteCommand.Parameters.Add(new OleDbParameter(col.ColumnName + "Original", TypeToOleDbType(col), 0, ParameterDirection.Input,
									0, 0, col.ColumnName, DataRowVersion.Original, false, null));
			}

			adapter.DeleteCommand = deleteCommand;

			return adapter;
		}
		protected override PnPCounter CreatePnPCounter(string tabname, string colname) {
			return new PnPJetCounter(this, tabname, colname);
		}
		// *********************************** Internal Methods *********************************


		internal string MakeConnectionString(string dbname) {
			const string QUOTE = "\"";

			String locmode;

			FileInfo fi = new FileInfo(dbname);

			// A name with no extension gets ".mdb" added, so "C:\d\plant" opens C:\d\plant.mdb.
			if (string.IsNullOrEmpty(fi.Extension)) {
				dbname = dbname + ".mdb";
			}

			locmode = @"mode=";
			// Exclusive denies other readers and writers, and Shared denies nothing. Any other
			// mode leaves "mode=" with no value.
			if (Mode == PnPConnectionMode.Exclusive) {
				locmode += @"Share Deny Read|Share Deny Write";
			}
			else if (Mode == PnPConnectionMode.Shared) {
				locmode += @"Share Deny None";
			}

			// The path is put in double quotes so that characters such as semicolons in it do not
			// split the connection string.
			dbname = QUOTE + dbname + QUOTE;

			String constr = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbname
			+ ";Jet OLEDB:Engine Type=5;"
			+ locmode;
			return constr;
		}
		internal string MakePhysicalTableName(string publicName) {
			string physicalName;
			// Names longer than 56 characters are cut to 56 before uniqueness is checked.
			if (publicName.Length > 56) {
				physicalName = publicName.Substring(0, 56);
			}
			else {
				physicalName = publicName;
			}

			string newName = physicalName;
			int counter = 1;
			// On a clash, 1, 2, ... is appended until the name is free; if Pipe and Pipe1 exist,
			// the result is Pipe2. The suffix can take the name beyond 56 characters.
			if (TableExists(physicalName)) {
				do {
					newName = physicalName + counter;
					++counter;
				}
				while (TableExists(newName));
			}
			return newName;
		}
		internal string MakePhysicalIndexName(string publicName) {
			string physicalName;
			if (publicName.Length > 56) {
				physicalName = publicName.Substring(0, 56);
			}
			else {
				physicalName = publicName;
			}

			string newName = physicalName;
			int counter = 1;
			// Works like MakePhysicalTableName, but checks index names across the whole database.
			if (IndexExists(physicalName)) {
				do {
					newName = physicalName + counter;
					++counter;
				}
				while (IndexExists(newName));
			}
			return newName;
		}
		internal void CreateTableInternal(DataTable tab, [MarshalAs(UnmanagedType.U1)] bool bRefConstr) {
			Exception savedException = null;
			// The DataTable is renamed to its unique physical name, so callers see the name that
			// was actually created.
			tab.TableName = MakePhysicalTableName(tab.TableName);

			// COSTRUZIONE DEL SCRIPT DDL
			String sqlstr = "Create table " + ToIdentifier(tab.TableName) + "(";
			int i;
			for (i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				if (i > 0) {
					sqlstr += ",";
				}
				sqlstr += ToIdentifier(col.ColumnName) + " " + TypeToSQLString(col);
			}

			DataColumn[] pk = tab.PrimaryKey;
			// All primary-key columns go into a single composite "Primary key (...)" clause.
			if (pk.Length > 0) {
				sqlstr += ","; 
				sqlstr += "Primary key (";
				sqlstr += PkArrayToString(pk);
				sqlstr += ")";
			}
			foreach (Constraint cn in tab.Constraints) {
				// Foreign keys are added only when bRefConstr is true. The referenced table name
				// is inserted as the DataTable name, without quoting.
				if (bRefConstr && cn.GetType() == typeof(ForeignKeyConstraint)) {
					ForeignKeyConstraint fk = (ForeignKeyConstraint)cn;
					sqlstr += ",";
					sqlstr += "foreign key (";
					sqlstr += PkArrayToString(fk.Columns);
					sqlstr += ") ";
					sqlstr += "references ";
					sqlstr += fk.RelatedTable.TableName;
					sqlstr += " (";
					sqlstr += PkArrayToString(fk.RelatedColumns);
					sqlstr += ") ";
					if (fk.DeleteRule == Rule.Cascade) {
						sqlstr += "on delete cascade";
					}
				}
			}
			sqlstr += ")";

			OleDbCommand cmd = new OleDbCommand(sqlstr, (OleDbConnection)Connection);
			try {
				cmd.Transaction = (OleDbTransaction)Transaction;
				// The create statement runs in the current transaction, and the command is
				// disposed whether or not it succeeds.
				cmd.ExecuteNonQuery();
			}
			finally {
				if (cmd != null) {
					((IDisposable)cmd).Dispose();
				}
			}

			// Counters are created only after the table exists, for each column whose ISCOUNTER
			// extended property is true.
			for (i = 0; i < tab.Columns.Count; ++i) {
				DataColumn col = tab.Columns[i];
				if (PnPHelpers.GetBoolXProperty(col, PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER, false)) {
					string colname = col.ColumnName;
					string tabname = tab.TableName;
					CreateCounter(tabname, colname);
				}
			}

			foreach (Constraint cn in tab.Constraints) {
				if (cn.GetType() == typeof(UniqueConstraint)) {
					UniqueConstraint uk = (UniqueConstraint)cn;
					// The primary key is already declared in the table DDL, so its unique
					// constraint is skipped here.
					if (uk.IsPrimaryKey == true) {
						continue;
					}

					DataColumn[] ukcols = uk.Columns;
					// Each index name is made unique across the database before use.
					sqlstr = "create unique index " + ToIdentifier(MakePhysicalIndexName(uk.ConstraintName)) + "on " + ToIdentifier(tab.TableName) + " (";
					for (i = 0; i < ukcols.Length; ++i) {
						if (i > 0) {
							sqlstr += ",";
						}
						sqlstr += ToIdentifier(ukcols[i].ColumnName);
					}
					sqlstr += ")";
					OleDbCommand icmd = new OleDbCommand(sqlstr, (OleDbConnection)Connection);
					try {
						icmd.Transaction = (OleDbTransaction)Transaction;
						icmd.ExecuteNonQuery();
						continue;
						}
					catch (Exception excpt) {
						savedException = excpt;
						savedException = null;
					}			
					finally {
						if (icmd != null) {
							((IDisposable)icmd).Dispose();
						}			
					}					
				}
			}
		}

		internal void AlterTableSQL(string tabname, string sql) {
			// With a non-empty name, a missing table makes the call a silent no-op; an empty name
			// skips the check.
			if (!string.IsNullOrEmpty(tabname) && !TableExists(tabname)) {
				return;
			}

			OleDbCommand cmd = null;
			try {
				cmd = new OleDbCommand(sql, (OleDbConnection)Connection);
				cmd.Transaction = (OleDbTransaction)Transaction;
				cmd.ExecuteNonQuery();
			}
			finally {
				if (cmd != null) {
					((IDisposable)cmd).Dispose();
				}
			}

			// Cached adapters and row readers are invalidated only after the statement succeeds,
			// because a thrown exception skips these lines.
			InvalidateTableAdapter(tabname);
			InvalidateRowReaders();
		}
		internal void RowUpdated(object sender, OleDbRowUpdatedEventArgs e) {
			// Listeners are notified before the status is changed below, so they see the original
			// status.
			FireRowUpdated(e);

			if (e.Status == UpdateStatus.ErrorsOccurred
					&& e.Errors as DBConcurrencyException != null) {
				if (e.StatementType == StatementType.Insert || e.StatementType == StatementType.Delete ||
						e.StatementType == StatementType.Update) {
					// A concurrency error in which fewer records were affected than rows were sent
					// is turned into Continue, so the row is skipped rather than counted as an
					// error.
					if (e.RecordsAffected < e.RowCount) {
						e.Status = UpdateStatus.Continue;
					}
				}
			}
		}
		internal void RowUpdating(object sender, OleDbRowUpdatingEventArgs e) {
		}

		// ********************************** Private methods ***********************************


		private OleDbType TypeToOleDbType(DataColumn col) {
			Type type = col.DataType;

			TypeCode tc = Type.GetTypeCode(type);
			switch (tc) {
				case TypeCode.Boolean:
					return OleDbType.Boolean;
				case TypeCode.Char:
				case TypeCode.Int16:
				case TypeCode.UInt16:
					return OleDbType.SmallInt;
				case TypeCode.Byte:
					return OleDbType.TinyInt;
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
					return OleDbType.Integer;
				case TypeCode.Single:
					return OleDbType.Single;
				case TypeCode.Double:
				case TypeCode.Decimal:
					return OleDbType.Double;
				case TypeCode.String:
					// Strings map to VarWChar whatever their length, so Memo and VarChar columns
					// share this parameter type.
					return OleDbType.VarWChar;
			}

			if (type == typeof(Guid)) {
				return OleDbType.Guid;
			}

			throw PnPException.Create(PnPCompletionStatus.UnsupportedDataType);
		}
		/// <summary>
		/// Same mapping as the DataColumn overload, for callers that only have a Type, such as
		/// MakeParameter.
		/// </summary>
		internal OleDbType TypeToOleDbType(Type type) {
			TypeCode tc = Type.GetTypeCode(type);
			switch (tc) {
				case TypeCode.Boolean:
					return OleDbType.Boolean;
				case TypeCode.Char:
				case TypeCode.Int16:
				case TypeCode.UInt16:
					return OleDbType.SmallInt;
				case TypeCode.Byte:
					return OleDbType.TinyInt;
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
					return OleDbType.Integer;
				case TypeCode.Single:
					return OleDbType.Single;
				case TypeCode.Double:
				case TypeCode.Decimal:
					return OleDbType.Double;
				case TypeCode.String:
					return OleDbType.VarWChar;
			}

			if (type == typeof(Guid)) {
				return OleDbType.Guid;
			}

			throw PnPException.Create(PnPCompletionStatus.UnsupportedDataType);
		}

		private void CreateCounter(string tabname, string colname) {
			PnPJetCounter.Create(this, tabname, colname);
		}
		private string PkArrayToString(DataColumn[] pk) {
			string ss = string.Empty;
			for (int i = 0; i < pk.Length; ++i) {
				if (i > 0) {
					ss += ",";
				}
				ss += ToIdentifier(pk[i].ColumnName);
			}
			return ss;
		}
		private void AppendPkCondition(StringBuilder sqlstr, string pkname, LinkedList<int> rowids) {
			// For key ID and ids {3, 5, 9}, this appends `ID` in (3,5,9). The callers pass only
			// non-empty lists, so the parentheses are never empty.
			sqlstr.Append(ToIdentifier(pkname));
			sqlstr.Append(" in (");
			int i;
			bool bFirst = false;
			LinkedListNode<int> node;
			for (node = rowids.First; node != null; node = node.Next) {
				i = node.Value;
				if (bFirst) {
					sqlstr.Append(",");
				}
				sqlstr.Append(i);
				bFirst = true;
			}
			sqlstr.Append(")");
		}
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				// Managed resources are released first, and base.Dispose runs in finally even if
				// releasing them throws.
				try {
					ReleaseManagedResources();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				base.Dispose(false);
			}
		}
	}
}
