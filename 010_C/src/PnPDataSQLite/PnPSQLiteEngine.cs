/*
 * Implements PnPDbEngine over a SQLite database file. The engine connects by file path and builds
 * SQL text, with bracket-quoted identifiers, for reads, deletes and schema changes. For a
 * DataTable it builds adapters whose insert, update and delete commands come from the table's
 * columns and primary key. Statements run through ExecuteSQL, which maps SQLite errors with
 * HandleException and, when given a table name, invalidates cached adapters and row readers. A
 * class table can have a companion view named with a _PNP suffix that joins it to its base class
 * view on the primary key, and GetViewReader reads through that view.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    /// <summary>
    /// Database engine on a SQLite database file (System.Data.SQLite).
    /// </summary>
    public class PnPSQLiteEngine : PnPDbEngine
    {
        /// <summary>
        /// Used by GetReader to turn filter expressions into SQL; FilterFormatter hands out
        /// separate instances built with false instead.
        /// </summary>
        private PnPSQLFormatter m_sqlformatter;

        public PnPSQLiteEngine()
        {
            m_sqlformatter = new PnPSQLiteFormatter(this, true);
        } // PnPSQLiteEngine

        #region database control functions
        public override bool CreateDatabase(Dictionary<string, object> parameters)
        {
            // SQLiteConnection.CreateFile writes an empty database file at the Data Source path
            // and replaces any file already there; the engine stays unconnected.
            SQLiteConnection.CreateFile(DatabaseFileName(parameters));
            return false;
        }

        public override string DatabaseFileName(Dictionary<string, object> parameters)
        {
            object name;
            // A missing Data Source key gives an empty string, and so does a null value through
            // Convert.ToString.
            if (parameters.TryGetValue("Data Source", out name))
                return Convert.ToString(name);
            return string.Empty;
        }

        public override void DropDatabase()
        {
            // The file name is taken first, and the connection is closed before the delete because
            // SQLite holds the file open while connected.
            string fname = DbName;
            if (IsConnected)
                Disconnect();
            if (File.Exists(fname))
                File.Delete(fname);
        }

        private void Connect(string dbname, PnPConnectionMode mode)
        {
            if (IsConnected)
                throw PnPException.Create(PnPCompletionStatus.DatabaseAlreadyConnected);
            if (!File.Exists(dbname))
                throw PnPException.Create(PnPCompletionStatus.DatabaseDoesNotExist);

            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
            sb.DataSource = dbname;
            // FailIfMissing stops SQLite from creating a new empty file when the path is wrong.
            sb.FailIfMissing = true;
            SQLiteConnection conn = new SQLiteConnection(sb.ToString());
            try
            {
                conn.Open();
                if (mode == PnPConnectionMode.Exclusive)
                {
                    // In exclusive locking mode SQLite keeps its file locks once it acquires them,
                    // so other processes cannot use the file while this connection is open.
                    using (SQLiteCommand cmd = new SQLiteCommand("pragma locking_mode=exclusive", conn))
                        cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The half-opened connection is released; HandleException may throw a
                // PnPException, and otherwise the original exception is rethrown.
                conn.Dispose();
                HandleException(ex);
                throw;
            }
            // Engine state is set only after a successful open, so a failed Connect leaves the
            // engine unconnected.
            Mode = mode;
            Connection = conn;
            OwnConnection = true;
            DbName = dbname;
        }

        public override void Connect(Dictionary<string, object> dbparams)
        {
            // Plain Connect uses shared mode.
            Connect(dbparams, PnPConnectionMode.Shared);
        }

        public override void Connect(Dictionary<string, object> dbparams, PnPConnectionMode mode)
        {
            Connect(DatabaseFileName(dbparams), mode);
        }

        public override void Connect(IDbConnection conn, Dictionary<string, object> parameters,
            PnPConnectionMode mode, bool takeOwnership)
        {
            if (IsConnected)
                throw PnPException.Create(PnPCompletionStatus.DatabaseAlreadyConnected);
            // A connection that is already open is used as it is.
            if (conn.State != ConnectionState.Open)
                conn.Open();
            Mode = mode;
            Connection = conn;
            // With takeOwnership false, OwnConnection is false and the caller keeps the
            // connection.
            OwnConnection = takeOwnership;
            // The cast requires a SQLiteConnection; any other IDbConnection throws
            // InvalidCastException.
            DbName = ((SQLiteConnection)conn).FileName;
        }

        public override bool IsLocalDatabase
        {
            get { return !IsNetworkFile(DbName); }
        }

        public override void CompactDatabase(LinkedList<KeyValuePair<string, string>> counters)
        {
            // VACUUM rebuilds the file and returns its free pages; the empty table name means no
            // cache is invalidated.
            ExecuteSQL(string.Empty, "vacuum");
        }

        public override void BackupDatabase()
        {
            bool bConnected = IsConnected;
            // The connection is closed so that the copy is taken from the file at rest.
            if (bConnected)
                Disconnect();
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(DbName), Path.GetFileNameWithoutExtension(DbName));
                int i = 0;
                // Picks the first free number: for Proj.dcf the copy is Proj0.bkp, or Proj1.bkp if
                // Proj0.bkp exists.
                while (File.Exists(path + i + ".bkp"))
                    ++i;
                File.Copy(DbName, path + i + ".bkp");
            }
            finally
            {
                // The engine reconnects with the same mode even when the copy fails.
                if (bConnected)
                    Connect(DbName, Mode);
            }
        }
        #endregion

        #region adapter/table functions
        public override PnPDbSelectCommand CreateSelectCommand(string tabname, string condition,
            StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
        {
            return new PnPSQLiteSelectCommand(this, tabname, condition, sellist, bDistinct, orderBy);
        }

        public override IDataReader GetReader(string tabname, string pkname, LinkedList<int> rowids,
            PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
        {
            // An empty rowid list matches nothing and returns null, while a null list means no
            // rowid restriction.
            if (rowids != null && rowids.Count == 0)
                return null;
            CheckEngine();
            if (!TableExists(tabname))
                return null; // a class whose table is not created yet has no stored rows

            // The large starting capacity leaves room for long rowid lists.
            StringBuilder sql = new StringBuilder(16000);
            sql.Append(bDistinct ? "select distinct " : "select ");
            if (sellist != null && sellist.Count > 0)
            {
                for (int i = 0; i < sellist.Count; i++)
                {
                    if (i > 0)
                        sql.Append(",");
                    sql.Append(ToIdentifier(sellist[i]));
                }
            }
            else
                sql.Append("*");
            sql.Append(" from ");
            sql.Append(ToIdentifier(tabname));

            // Holds the keyword for the next condition: where for the first one and and for any
            // after it.
            string where = " where ";
            if (rowids != null && !string.IsNullOrEmpty(pkname))
            {
                sql.Append(where);
                // The rowid condition is added only when a key column name is given, for example
                // [PnPID] in (3,7).
                AppendPkCondition(sql, pkname, rowids);
                where = " and ";
            }
            if (filter != null && filter.Expression != null)
            {
                sql.Append(where);
                sql.Append(filter.Expression.ToSQLString(m_sqlformatter));
            }
            // For example, sort items Tag ascending and Size descending give order by [Tag],[Size]
            // desc.
            if (orderBy != null && orderBy.Count > 0)
            {
                sql.Append(" order by ");
                for (int i = 0; i < orderBy.Count; i++)
                {
                    if (i > 0)
                        sql.Append(",");
                    sql.Append(ToIdentifier(orderBy[i].SortColumn));
                    if (orderBy[i].SortDirection == ListSortDirection.Descending)
                        sql.Append(" desc");
                }
            }

            DbCommand cmd = CreateCommand(sql.ToString());
            try
            {
                // The command is handed to the reader along with the data; if ExecuteReader
                // throws, the command is disposed here instead.
                return new PnPDbDataReader(cmd, cmd.ExecuteReader());
            }
            catch (Exception ex)
            {
                cmd.Dispose();
                HandleException(ex);
                throw;
            }
        }

        public override IDataReader GetViewReader(string tabname, string pkname, LinkedList<int> rowids,
            PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
        {
            // The same query runs against the view, so Pipe is read as Pipe_PNP.
            return GetReader(MakeViewName(tabname), pkname, rowids, filter, sellist, bDistinct, orderBy);
        }

        public override bool TableHasRows(string tabname)
        {
            CheckEngine();
            // ExecuteScalar returns null when the query yields no row, so a single probe row is
            // enough.
            using (DbCommand cmd = CreateCommand("select 1 from " + ToIdentifier(tabname) + " limit 1"))
                return cmd.ExecuteScalar() != null;
        }

        public override void DeleteRows(string tabname, string pkname, LinkedList<int> rowids)
        {
            // An empty rowid list deletes nothing, while a null list or an empty key name deletes
            // every row of the table.
            if (rowids != null && rowids.Count == 0)
                return;
            StringBuilder sql = new StringBuilder(16000);
            sql.Append("delete from ");
            sql.Append(ToIdentifier(tabname));
            if (rowids != null && !string.IsNullOrEmpty(pkname))
            {
                sql.Append(" where ");
                AppendPkCondition(sql, pkname, rowids);
            }
            ExecuteSQL(string.Empty, sql.ToString());
        }

        protected override DbDataAdapter CreatePnPGenericAdapter(DataTable tab)
        {
            SQLiteConnection conn = (SQLiteConnection)Connection;
            SQLiteDataAdapter adapter = new SQLiteDataAdapter("select * from " + ToIdentifier(tab.TableName), conn);
            // Row update results are passed through RowUpdated, which forwards them and may let
            // the update continue.
            adapter.RowUpdated += new EventHandler<RowUpdatedEventArgs>(RowUpdated);

            SQLiteCommand insertCommand = new SQLiteCommand(conn);
            SQLiteCommand updateCommand = new SQLiteCommand(conn);
            SQLiteCommand deleteCommand = new SQLiteCommand(conn);
            StringBuilder names = new StringBuilder();
            StringBuilder values = new StringBuilder();
            StringBuilder sets = new StringBuilder();
            StringBuilder where = new StringBuilder();

            for (int i = 0; i < tab.Columns.Count; ++i)
            {
                DataColumn col = tab.Columns[i];
                // Parameters are named by column index, so columns PnPID and Tag become @p0 and
                // @p1.
                string pname = "@p" + i;
                DbType dbtype = SQLiteConvert.TypeToDbType(col.DataType);
                if (i > 0)
                {
                    names.Append(",");
                    values.Append(",");
                }
                names.Append(ToIdentifier(col.ColumnName));
                values.Append(pname);
                insertCommand.Parameters.Add(new SQLiteParameter(pname, dbtype, col.ColumnName, DataRowVersion.Current));
                // Key columns go into the where clause with an o-suffixed parameter, and the other
                // columns go into the set list.
                if (IsPrimaryKey(tab, col))
                {
                    if (where.Length > 0)
                        where.Append(" and ");
                    where.Append(ToIdentifier(col.ColumnName) + "=" + pname + "o");
                }
                else
                {
                    if (sets.Length > 0)
                        sets.Append(",");
                    sets.Append(ToIdentifier(col.ColumnName) + "=" + pname);
                    updateCommand.Parameters.Add(new SQLiteParameter(pname, dbtype, col.ColumnName, DataRowVersion.Current));
                }
            }
            // The key parameters bind the Original row version, so an update or delete finds the
            // stored row even if the key was changed in memory.
            foreach (DataColumn col in tab.PrimaryKey)
            {
                string pname = "@p" + tab.Columns.IndexOf(col) + "o";
                DbType dbtype = SQLiteConvert.TypeToDbType(col.DataType);
                updateCommand.Parameters.Add(new SQLiteParameter(pname, dbtype, col.ColumnName, DataRowVersion.Original));
                deleteCommand.Parameters.Add(new SQLiteParameter(pname, dbtype, col.ColumnName, DataRowVersion.Original));
            }
            string cond = where.Length > 0 ? " where " + where : string.Empty;

            // For key PnPID and column Tag: insert into [T] ([PnPID],[Tag]) values (@p0,@p1);
            // update [T] set [Tag]=@p1 where [PnPID]=@p0o; delete from [T] where [PnPID]=@p0o.
            insertCommand.CommandText = "insert into " + ToIdentifier(tab.TableName) + " (" + names + ") values (" + values + ")";
            updateCommand.CommandText = "update " + ToIdentifier(tab.TableName) + " set " + sets + cond;
            deleteCommand.CommandText = "delete from " + ToIdentifier(tab.TableName) + cond;
            adapter.InsertCommand = insertCommand;
            // A table with only key columns has an empty set list, which would be invalid SQL, so
            // it gets no update command.
            if (sets.Length > 0)
                adapter.UpdateCommand = updateCommand;
            adapter.DeleteCommand = deleteCommand;
            return adapter;
        }

        protected override PnPCounter CreatePnPCounter(string tabname, string colname)
        {
            return new PnPSQLiteCounter(this, tabname, colname);
        }

        public override void CreateTable(DataTable tab)
        {
            CreateTableInternal(tab);
        }

        public override void CreateTable(DataTable tab, DataTable basetable)
        {
            CreateTableInternal(tab);
            // The table is created before its view, because CreateViewDefinition returns early
            // when the table does not exist.
            CreateViewDefinition(tab, basetable);
        }

        public override void CreateViewDefinition(DataTable tab, DataTable basetab)
        {
            string basetabname = basetab != null ? MakeViewName(basetab.TableName) : null;
            // Returns without error when the table or the base view is not created yet, so the
            // view can be built later.
            if (!TableExists(tab.TableName) || (basetabname != null && !TableExists(basetabname)))
                return;

            // Only columns that already exist in the stored table are selected, which can be fewer
            // than the DataTable lists.
            HashSet<string> physcols = GetColumnNames(tab.TableName);
            StringBuilder sql = new StringBuilder("create view " + ToIdentifier(MakeViewName(tab.TableName)) + " as select ");
            bool bFirst = true;
            if (basetabname != null)
            {
                sql.Append(ToIdentifier(basetabname) + ".*");
                bFirst = false;
            }
            foreach (DataColumn col in tab.Columns)
            {
                // With a base, the key columns are skipped because the base view's star already
                // supplies columns of those names.
                if ((basetab != null && IsPrimaryKey(tab, col)) || !physcols.Contains(col.ColumnName))
                    continue;
                if (!bFirst)
                    sql.Append(",");
                sql.Append(ToIdentifier(tab.TableName) + "." + ToIdentifier(col.ColumnName));
                bFirst = false;
            }
            sql.Append(" from " + ToIdentifier(tab.TableName));
            if (basetabname != null)
            {
                // The join pairs the base view and the table on each of this table's key column
                // names; for Pipe over Piping with key PnPID: select [Piping_PNP].*,[Pipe].[Size]
                // from [Pipe],[Piping_PNP] where [Piping_PNP].[PnPID]=[Pipe].[PnPID].
                sql.Append("," + ToIdentifier(basetabname) + " where ");
                DataColumn[] basepk = tab.PrimaryKey;
                for (int i = 0; i < basepk.Length; ++i)
                {
                    if (i > 0)
                        sql.Append(" and ");
                    sql.Append(ToIdentifier(basetabname) + "." + ToIdentifier(basepk[i].ColumnName) + "=" +
                        ToIdentifier(tab.TableName) + "." + ToIdentifier(basepk[i].ColumnName));
                }
            }
            ExecuteSQL(string.Empty, sql.ToString());
        }

        public override void DropViewDefinition(DataTable tab, DataTable basetable)
        {
            // If exists makes dropping a missing view succeed.
            ExecuteSQL(string.Empty, "drop view if exists " + ToIdentifier(MakeViewName(tab.TableName)));
        }

        public override void DropTable(string tabname)
        {
            // The view is dropped first; only the table drop passes the table name, so cached
            // adapters and readers of that table are invalidated.
            ExecuteSQL(string.Empty, "drop view if exists " + ToIdentifier(MakeViewName(tabname)));
            ExecuteSQL(tabname, "drop table if exists " + ToIdentifier(tabname));
        }

        public override void AlterTable(string tabname, DataColumn col)
        {
            // The new column's SQL type comes from TypeToSQLString, for example varchar(40) for a
            // string of MaxLength 40.
            ExecuteSQL(tabname, "alter table " + ToIdentifier(tabname) + " add column " +
                ToIdentifier(col.ColumnName) + " " + TypeToSQLString(col));
        }

        public override void AlterTable(string tabname, string colname)
        {
            // the table's views still name the column; the callers recreate them after the drop
            ExecuteSQL(string.Empty, "pragma legacy_alter_table=on");
            try
            {
                ExecuteSQL(tabname, "alter table " + ToIdentifier(tabname) + " drop column " + ToIdentifier(colname));
            }
            finally
            {
                // The setting is turned back off even when the drop fails.
                ExecuteSQL(string.Empty, "pragma legacy_alter_table=off");
            }
        }

        public override void CreateIndex(string inxname, string tabname, StringCollection cols)
        {
            // For index IX on T over a and b this builds create index [IX] on [T] ([a],[b]); an
            // existing index of that name makes the statement fail.
            StringBuilder sql = new StringBuilder("create index " + ToIdentifier(inxname) + " on " + ToIdentifier(tabname) + " (");
            for (int i = 0; i < cols.Count; i++)
            {
                if (i > 0)
                    sql.Append(",");
                sql.Append(ToIdentifier(cols[i]));
            }
            sql.Append(")");
            ExecuteSQL(string.Empty, sql.ToString());
        }

        public override void DropIndex(string tabname, string idxname)
        {
            // SQLite index names are unique in the whole database, so the table name is not
            // needed.
            ExecuteSQL(string.Empty, "drop index if exists " + ToIdentifier(idxname));
        }

        public override bool TableExists(string tabname)
        {
            // Views count as tables here, so names such as Pipe_PNP pass too, and GetViewReader
            // depends on that.
            return SchemaObjectExists("type in ('table','view')", tabname);
        }

        public override bool IndexExists(string idxname, string tabname)
        {
            // The index is matched by name alone, regardless of table.
            return SchemaObjectExists("type='index'", idxname);
        }

        public override bool ColumnExists(string tabname, string colname)
        {
            // The column set ignores case, and a table that does not exist has no columns, so the
            // result is false.
            return GetColumnNames(tabname).Contains(colname);
        }
        #endregion

        #region SQL specific configuration options
        public override PnPSQLFormatter FilterFormatter
        {
            // Each read returns a new formatter.
            get { return new PnPSQLiteFormatter(this, false); }
        }

        public override DbCommand CreateCommand(string commandText)
        {
            SQLiteCommand cmd = new SQLiteCommand(commandText, (SQLiteConnection)Connection);
            // The command joins the engine's current transaction, if there is one.
            cmd.Transaction = (SQLiteTransaction)Transaction;
            return cmd;
        }

        public override string ToIdentifier(string colname)
        {
            // Identifiers are quoted in square brackets, so names with spaces such as Line Number
            // work in SQL.
            return "[" + colname + "]";
        }

        public override string MakeViewName(string tabName)
        {
            return tabName + "_PNP";
        }

        public override string MakeParameterName(string colname)
        {
            // Spaces become underscores, so Line Number becomes :Line_Number.
            return ":" + colname.Replace(' ', '_');
        }

        public override string TypeToSQLString(DataColumn col)
        {
            Type dt = col.DataType;
            switch (Type.GetTypeCode(dt))
            {
                case TypeCode.Boolean:
                    return "bit";
                case TypeCode.Byte:
                    return "tinyint";
                case TypeCode.Char:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return "smallint";
                case TypeCode.Int32:
                    return "int";
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    return "integer";
                case TypeCode.Single:
                case TypeCode.Double:
                    return "double";
                case TypeCode.Decimal:
                    return "decimal";
                case TypeCode.DateTime:
                    return "datetime";
                case TypeCode.String:
                    // A positive MaxLength gives varchar(n); the DataTable default of -1 gives
                    // text.
                    return col.MaxLength > 0 ? "varchar(" + col.MaxLength + ")" : "text";
            }
            if (dt == typeof(Guid))
                return "guid";
            if (dt == typeof(byte[]))
                return "blob";
            // Any other type, such as SByte, UInt64 or TimeSpan, is rejected.
            throw PnPException.Create(PnPCompletionStatus.UnsupportedDataType);
        }

        public override DbParameter MakeParameter(string name, Type type, int len)
        {
            SQLiteParameter param = new SQLiteParameter(MakeParameterName(name), SQLiteConvert.TypeToDbType(type));
            // A length of zero or less leaves the size unset.
            if (len > 0)
                param.Size = len;
            return param;
        }

        /// <summary>
        /// Turns the SQLite errors that have a data objects status into a PnPException.
        /// </summary>
        public override void HandleException(Exception ex)
        {
            SQLiteException sqlex = ex as SQLiteException;
            if (sqlex == null)
                return;
            // Busy and Locked both map to DatabaseIsBusy; other codes return, and the caller
            // rethrows the original exception.
            switch (sqlex.ResultCode)
            {
                case SQLiteErrorCode.Busy:
                case SQLiteErrorCode.Locked:
                    throw PnPException.Create(PnPCompletionStatus.DatabaseIsBusy, ex);
                case SQLiteErrorCode.ReadOnly:
                    throw PnPException.Create(PnPCompletionStatus.ReadOnlyDatabase, ex);
                case SQLiteErrorCode.Constraint:
                    throw PnPException.Create(PnPCompletionStatus.ConstraintViolation, ex);
            }
        }
        #endregion

        #region helpers
        internal void CreateTableInternal(DataTable tab)
        {
            StringBuilder sql = new StringBuilder("create table " + ToIdentifier(tab.TableName) + " (");
            for (int i = 0; i < tab.Columns.Count; ++i)
            {
                if (i > 0)
                    sql.Append(",");
                sql.Append(ToIdentifier(tab.Columns[i].ColumnName) + " " + TypeToSQLString(tab.Columns[i]));
            }
            if (tab.PrimaryKey.Length > 0)
                sql.Append(",primary key (" + ColumnList(tab.PrimaryKey) + ")");
            sql.Append(")");
            ExecuteSQL(string.Empty, sql.ToString());

            foreach (DataColumn col in tab.Columns)
            {
                // Counters are created for columns whose ISCOUNTER extended property is true, and
                // this happens even when constraint DDL is suppressed.
                if (PnPHelpers.GetBoolXProperty(col, PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER, false))
                    PnPSQLiteCounter.Create(this, tab.TableName, col.ColumnName);
            }
            if (SurpressDDLConstraints)
                return;
            foreach (Constraint cn in tab.Constraints)
            {
                UniqueConstraint uk = cn as UniqueConstraint;
                if (uk != null && !uk.IsPrimaryKey)
                {
                    // Each non-key unique constraint becomes a unique index named after the table
                    // and the constraint, for example T_UK_Tag.
                    ExecuteSQL(string.Empty, "create unique index " + ToIdentifier(tab.TableName + "_" + uk.ConstraintName) +
                        " on " + ToIdentifier(tab.TableName) + " (" + ColumnList(uk.Columns) + ")");
                }
            }
        }

        /// <summary>
        /// Executes a DDL or DML statement; when tabname is given the statement changed that table.
        /// </summary>
        internal void ExecuteSQL(string tabname, string sql)
        {
            CheckEngine();
            using (DbCommand cmd = CreateCommand(sql))
            {
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                    throw;
                }
            }
            // Caches are invalidated only after the statement succeeds, so that cached adapters
            // and readers for the old table shape are discarded.
            if (!string.IsNullOrEmpty(tabname))
            {
                InvalidateTableAdapter(tabname);
                InvalidateRowReaders();
            }
        }

        private bool SchemaObjectExists(string typecond, string name)
        {
            CheckEngine();
            // The name is passed as a parameter and matched ignoring case, and a count above zero
            // means the object exists.
            using (DbCommand cmd = CreateCommand("select count(*) from sqlite_master where " + typecond + " and name=:name collate nocase"))
            {
                cmd.Parameters.Add(new SQLiteParameter(":name", name));
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private HashSet<string> GetColumnNames(string tabname)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CheckEngine();
            using (DbCommand cmd = CreateCommand("pragma table_info(" + ToIdentifier(tabname) + ")"))
            using (IDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    names.Add(Convert.ToString(reader["name"]));
            }
            return names;
        }

        private string ColumnList(DataColumn[] cols)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < cols.Length; ++i)
            {
                if (i > 0)
                    sb.Append(",");
                sb.Append(ToIdentifier(cols[i].ColumnName));
            }
            return sb.ToString();
        }

        private void AppendPkCondition(StringBuilder sql, string pkname, LinkedList<int> rowids)
        {
            sql.Append(ToIdentifier(pkname));
            sql.Append(" in (");
            bool bFirst = true;
            foreach (int rowid in rowids)
            {
                if (!bFirst)
                    sql.Append(",");
                // Row ids are integers, so they are written into the SQL directly: 3 and 7 give
                // (3,7).
                sql.Append(rowid);
                bFirst = false;
            }
            sql.Append(")");
        }

        private void RowUpdated(object sender, RowUpdatedEventArgs e)
        {
            FireRowUpdated(e);
            // A concurrency error where fewer rows were affected than the batch held is set to
            // Continue, so the adapter goes on with the remaining rows instead of throwing.
            if (e.Status == UpdateStatus.ErrorsOccurred && e.Errors is DBConcurrencyException &&
                e.RecordsAffected < e.RowCount)
                e.Status = UpdateStatus.Continue;
        }
        #endregion
    }
}
