/*
 * Wraps an OLE DB data source used for external table references. A datasource builds its
 * connection string from name/value parameters or an explicit string, and opens an OleDbConnection
 * on first use. It caches one data adapter per reference name, and those adapters' commands follow
 * the datasource's current transaction. Schema reads and keyed row selects build SQL text whose
 * identifiers are quoted by a command builder created in Connect, so Connect must run before any
 * quoting. The collection classes tie datasources, project references and references to an owning
 * manager or database, and the key classes name the referencing foreign key and the referenced
 * primary key columns.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.OleDb;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.DataObjects {
    /// <summary>
    /// Database datasource class
    /// </summary>
    [Serializable]
    public class PnPXDbDatasource : PnPCollectionItem, IDisposable {

        #region Constructor
        // default constructor
        public PnPXDbDatasource()
            : base() {
            // Starts disconnected with no transaction and an empty adapter cache; the command
            // builder stays null until Connect creates it.
            m_parameters = new PnPXDbConnectionParameters();
            m_connection = null;
            // Ordinal comparison makes the cache case-sensitive, so reference names differing only
            // in case get separate adapters.
            m_adapters = new Dictionary<string, DbDataAdapter>(StringComparer.Ordinal);
            m_quotePrefix = string.Empty;
            m_quoteSuffix = string.Empty;
            m_commandBuilder = null;
        }

        /// <summary>
        /// Constructor with name
        /// </summary>
        /// <param name="name">The datasource name</param>
        public PnPXDbDatasource(string name)
            : base(name) {
            // Sets up the same initial state as the default constructor; keep the two in step when
            // adding fields.
            m_parameters = new PnPXDbConnectionParameters();

            m_connection = null;

            m_adapters = new Dictionary<string, DbDataAdapter>(StringComparer.Ordinal);
            m_quotePrefix = string.Empty;
            m_quoteSuffix = string.Empty;
            m_commandBuilder = null;
        }
        #endregion

        #region IDisposable interface implementation

        /// <summary>
        /// Any exception from closing the connection is caught and dropped, so Dispose does not
        /// throw from Disconnect.
        /// </summary>
        public void Dispose() {
            try {
                Disconnect();
            }
            catch {
                ;
            }
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public members

        // gets or sets the connection string
        // the connection string should not be
        // set if the parameters are set
        public string ConnectionString {
            // A non-empty explicit string wins; otherwise the string is rebuilt from Parameters on
            // every read without credentials, e.g. parameters Provider=P and Data Source=D give
            // "Provider=P;Data Source=D".
            get {
                if (string.IsNullOrEmpty(m_constr) == false)
                    return (m_constr);
                return (MakeConnectionString(string.Empty, string.Empty));
            }
            set {
                // Setting null or empty makes the getter fall back to the parameter-built string.
                m_constr = value;
            }
        }

        // gets the connection string parameters
        public PnPXDbConnectionParameters Parameters {
            get { return m_parameters; }
        }

        // connects to the data source
        public void Connect(string usrname, string password) {
            // Only the first call while disconnected does work; later calls return at once. The
            // connection string comes from ConnectionString, and if Open throws, no connection is
            // stored and IsConnected stays false.
            if (m_connection == null) {
                DbConnection conn = new OleDbConnection();
                conn.ConnectionString = this.ConnectionString;
                conn.Open();
                // The field is assigned only after Open succeeds, so a half-opened connection is
                // never cached.
                m_connection = conn;

                // create a command builder for command text building

                m_commandBuilder = new System.Data.OleDb.OleDbCommandBuilder();
                // Bracket quote characters let QuoteIdentifier work without querying the provider,
                // so ToIdentifier("Line Size") yields "[Line Size]".
                m_commandBuilder.QuotePrefix = "[";
                m_commandBuilder.QuoteSuffix = "]";
            }
        }

        // disconnect from the data source
        // any commited data is preserved
        private void Disconnect() {
            // Does nothing but clear the field when already disconnected; the command builder and
            // cached adapters are left as they are.
            if (m_connection != null) {
                m_connection.Close();
                m_connection.Dispose();
            }
            m_connection = null;
        }

        // returns true if the database is connected
        public bool IsConnected {
            get {
                // Reports only whether a connection object is held, not the provider's current
                // connection state.
                return (m_connection != null);
            }
        }

        #endregion

        #region Internal Members

        // create and start a transaction
        internal void StartTransaction() {
            // Needs an open connection from Connect. A second call while a transaction is active
            // reuses it instead of starting another.
            if (m_transaction == null) {
                m_transaction = m_connection.BeginTransaction();
                // Every cached adapter's commands are enlisted, because OLE DB commands on a
                // connection with a pending local transaction must carry that transaction.
                SetAdaptersTransaction(m_transaction);
            }
        }

        // commits any active transaction
        internal void CommitTransaction() {
            if (m_transaction != null) {
                // Commit, dispose, then detach the adapters so none keeps a reference to a
                // finished transaction.
                m_transaction.Commit();
                m_transaction.Dispose();
                SetAdaptersTransaction(null);
            }
            // Cleared in every case, so calling with no active transaction has no other effect.
            m_transaction = null;
        }

        // rollback any active transaction
        internal void RollbackTransaction() {
            if (m_transaction != null) {
                // Mirrors CommitTransaction: roll back, dispose, detach the adapters, then clear
                // the field.
                m_transaction.Rollback();
                m_transaction.Dispose();
                SetAdaptersTransaction(null);
            }
            m_transaction = null;
        }

        // gets the current transaction
        internal DbTransaction Transaction {
            get { return m_transaction; }
        }

        // sets the adapters transaction
        internal void SetAdaptersTransaction(DbTransaction transaction) {
            // Reaches only adapters already in the cache; an adapter from CreateXDbTableAdapter
            // that was never cached gets its transaction only when it is built.
            foreach (KeyValuePair<string, DbDataAdapter> pair in m_adapters) {
                SetTransaction(pair.Value, transaction);
            }
        }

        // sets the transaction for the specified adapter
        internal void SetTransaction(DbDataAdapter a, DbTransaction transaction) {
            // Each of the four commands is optional and missing ones are skipped; passing null
            // detaches the commands from any transaction.
            if (a.SelectCommand != null)
                a.SelectCommand.Transaction = transaction;
            if (a.InsertCommand != null)
                a.InsertCommand.Transaction = transaction;
            if (a.UpdateCommand != null)
                a.UpdateCommand.Transaction = transaction;
            if (a.DeleteCommand != null)
                a.DeleteCommand.Transaction = transaction;
        }

        // make the connection string
        internal string MakeConnectionString(string usrname, string password) {
            // Joins the parameters in enumeration order as Name=Value pairs separated by ';'. For
            // example, Provider=P and Data Source=D with usrname "u" give "Provider=P;Data
            // Source=D;Username=u".
            string cstr = string.Empty;
            foreach (PnPXDbConnectionParameter p in Parameters) {
                // A separator is added only once text exists, so there is no leading ';'.
                if (string.IsNullOrEmpty(cstr) == false)
                    cstr += ";";
                cstr += p.Name;
                cstr += "=";
                cstr += p.Value;
            }

            return (AttachUsernamePassword(cstr, usrname, password));
        }

        // attach the given username and password to the specified
        // connection string. If the username and the password are not
        // defined in the connection string as parameters, then they are
        // added. Otherwise, they are replaced with the given parameters
        internal string AttachUsernamePassword(string cstr, string usrname, string password) {
            // The code only appends to cstr and never searches or edits it. Each non-empty
            // argument adds one pair, e.g. "X=1" with "a" and "b" gives
            // "X=1;Username=a;Password=b", and an empty cstr with only "a" gives "Username=a".
            if (string.IsNullOrEmpty(usrname) == false) {
                if (string.IsNullOrEmpty(cstr) == false)
                    cstr += ";";
                cstr += "Username";
                cstr += "=";
                cstr += usrname;
            }
            if (string.IsNullOrEmpty(password) == false) {
                if (string.IsNullOrEmpty(cstr) == false)
                    cstr += ";";
                cstr += "Password";
                cstr += "=";
                cstr += password;
            }

            return (cstr);
        }

        // loads the literal info of the database
        internal void LoadLiteralInfo() {
            // Without a connection there is no schema to read, so the method returns quietly.
            if (m_connection == null)
                return;

            // Reads the provider's DbInfoLiterals schema rowset, one row per literal kind.
            DataTable dt = ((OleDbConnection)m_connection).GetOleDbSchemaTable(OleDbSchemaGuid.DbInfoLiterals, null);
            // Rows.Find needs a primary key. Keying on the Literal column lets the OleDbLiteral
            // enum values, cast to int, look rows up directly.
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Literal"] };

            string quotePref = string.Empty;
            string quoteSuff = string.Empty;

            DataRow row = null;
            row = dt.Rows.Find((int)OleDbLiteral.Quote_Prefix);
            // A provider that reports no quote prefix leaves the empty default.
            if (row != null)
                quotePref = (string)row["LiteralValue"];
            row = dt.Rows.Find((int)OleDbLiteral.Quote_Suffix);
            if (row != null)
                quoteSuff = (string)row["LiteralValue"];
        }

        // gets the specified table schema
        public PnPXDbColumnDescriptorCollection GetTableSchema(string tabname, string schema = null) {
            // Connects on demand, then runs a schema-only select so column metadata is read
            // without fetching rows. Each schema row becomes one descriptor named by its
            // ColumnName.
            IDataReader dr = null;
            IDbCommand cmd = null;

            Connect(string.Empty, string.Empty);
            if (m_connection == null)
                throw PnPException.Create(PnPCompletionStatus.DatabaseDisconnected);

            PnPXDbColumnDescriptorCollection tabcols = new PnPXDbColumnDescriptorCollection();

            try {
                // Without a schema, the name is split at its first '.': "dbo.Pipe" becomes
                // "dbo.[Pipe]". With schema "dbo" and name "Pipe", the result is also
                // "dbo.[Pipe]", with only the table part quoted.
                if (string.IsNullOrEmpty(schema)) {
                    tabname = ToIdentifier(tabname, true);
                }
                else {
                    tabname = ToIdentifier(tabname, false);
                    tabname = schema + "." + tabname;
                }
                string sql = "Select * from " + tabname;
                cmd = m_connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.Prepare();
                // SchemaOnly asks the provider for column information only, so large tables cost
                // no row transfer.
                dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);

                DataTable dtschema = dr.GetSchemaTable();
                foreach (DataRow row in dtschema.Rows) {
                    string colname = (string)row["ColumnName"];
                    tabcols.Add(new PnPXDbColumnDescriptor(colname, row));
                }
            }
            finally {
                // Runs even when Prepare or ExecuteReader throws; the reader is closed before the
                // command, and the connection stays open for later calls.
                if (dr != null) {
                    dr.Close();
                    dr.Dispose();
                }
                if (cmd != null) {
                    cmd.Dispose();
                }
            }

            return (tabcols);
        }


        // indirectly access providers GetSchema method
        public DataTable GetSchema(string collectionName) {
            // Connects on demand and passes the collection name straight to the provider's
            // GetSchema.
            Connect(string.Empty, string.Empty);
            if (m_connection == null)
                throw PnPException.Create(PnPCompletionStatus.DatabaseDisconnected);

            return m_connection.GetSchema(collectionName);
        }
        // indirectly access providers GetSchema method
        public DataTable GetSchema(string collectionName, string[] restrictions) {
            // The restriction values are positional and their meaning depends on the provider's
            // collection; null entries leave a position unrestricted.
            Connect(string.Empty, string.Empty);
            if (m_connection == null)
                throw PnPException.Create(PnPCompletionStatus.DatabaseDisconnected);

            return m_connection.GetSchema(collectionName, restrictions);
        }


        // selects referenced rows from an external table
        // collist is the collection of columns to load
        internal IDataReader SelectRows(PnPXDbReference xref, StringCollection collist, ArrayList distinct_keys, int lbound, int ubound) {
            // Returns null for an empty key range or an empty column list, so callers must handle
            // a null reader. The range is half-open, [lbound, ubound), over distinct_keys.
            if (lbound >= ubound || collist == null || collist.Count == 0)
                return null;

            IDataReader reader = null;
            IDbCommand cmd = null;

            try {
                // The referenced table's column descriptors supply each key column's type, which
                // decides how each key value is written as a literal.
                PnPXDbColumnDescriptorCollection pks = xref.GetReferencedTableSchema();
                string sql = "Select ";
                bool bnew = true;
                foreach (string colname in collist) {
                    if (bnew == false)
                        sql += ",";
                    // Quoting uses m_commandBuilder, so the datasource must already have been
                    // connected when the SQL is built.
                    sql += ToIdentifier(colname);
                    bnew = false;
                }
                sql += " from ";
                sql += ToIdentifier(xref.Referenced.TableName, true);
                sql += " where ";

                // With a single-column key, the values form an IN list. For example, columns A,B
                // on table T, key Id of type int, and keys [[1],[2]] with lbound 0 and ubound 2
                // give "Select [A],[B] from [T] where [Id] in (1,2)".
                if (xref.Referenced.PrimaryKey.Count == 1) {
                    string pk = xref.Referenced.PrimaryKey[0];
                    PnPXDbColumnDescriptor pkdesc = pks[pk];
                    sql += ToIdentifier(pk);
                    sql += " in (";

                    ArrayList key;
                    for (int i = lbound; i < ubound; i++) {
                        if (i > lbound)
                            sql += ",";
                        // Each distinct key is an ArrayList of values in PrimaryKey order, so
                        // element 0 is the single key's value.
                        key = (ArrayList)distinct_keys[i];
                        sql += ToSQLLiteral(key[0], pkdesc);
                    }
                    sql += ")";
                }
                else {
                    // With a compound key, each key becomes an AND group and the groups are joined
                    // with OR. For example, keys K1,K2 and [[1,"x"],[2,"y"]] give "K1=1 and K2='x'
                    // or K1=2 and K2='y'".
                    ArrayList key;
                    for (int i = lbound; i < ubound; i++) {
                        if (i > lbound)
                            sql += " or ";
                        key = (ArrayList)distinct_keys[i];
                        for (int j = 0; j < xref.Referenced.PrimaryKey.Count; j++) {
                            if (j > 0)
                                sql += " and ";
                            object item = key[j];
                            string pk = xref.Referenced.PrimaryKey[j];
                            PnPXDbColumnDescriptor pkdesc = pks[pk];
                            sql += pk + "=" + ToSQLLiteral(item, pkdesc);
                        }
                    }
                }

                Connect(string.Empty, string.Empty);
                cmd = m_connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.Prepare();
                // The reader is returned open and the caller must close it; only the command is
                // disposed below.
                reader = cmd.ExecuteReader();
            }
            finally {
                if (cmd != null)
                    cmd.Dispose();
            }

            return (reader);
        }


        // create a db data adapter for the specified table reference
        // but does not cache it
        internal DbDataAdapter CreateXDbTableAdapter(PnPXDbReference xref) {
            // Builds select, update, insert and delete commands on the open connection, each bound
            // to the current transaction, which may be null. The key columns come from the
            // reference's PrimaryKey and the other columns from the template DataTable.
            string extname = xref.Referenced.TableName;
            DataTable template = xref.GetDataTable();

            DbDataAdapter da = new OleDbDataAdapter();
            // With false, Update throws at the first row that fails instead of skipping it and
            // going on.
            da.ContinueUpdateOnError = false;

            string sql = string.Empty;

            // Selects every column of the referenced table named by the reference.
            OleDbCommand cmd = new OleDbCommand("select * from " + extname, (OleDbConnection)this.m_connection);
            cmd.Transaction = (OleDbTransaction)this.Transaction;

            da.SelectCommand = cmd;

            // bind the column names

            sql = "update " + extname + " set ";
            bool bchanged = false;
            // Non-key columns form the SET list. For columns Id (key), Name and Size the text is
            // "update T set [Name]=?,[Size]=? where [Id]=?".
            for (int i = 0; i < template.Columns.Count; i++) {
                DataColumn col = template.Columns[i];
                if (xref.Referenced.PrimaryKey.Contains(col.ColumnName) == false) {
                    if (bchanged)
                        sql += ",";
                    bchanged = true;
                    sql += ToIdentifier(col.ColumnName);
                    sql += "=?";
                }
            }
            sql += " where ";
            bchanged = false;
            // Every key column joins the WHERE clause with AND, so a compound key matches on all
            // its parts.
            foreach (string s in xref.Referenced.PrimaryKey) {
                if (bchanged)
                    sql += " and ";
                bchanged = true;
                sql += ToIdentifier(s);
                sql += "=?";
            }
            cmd = new System.Data.OleDb.OleDbCommand();
            cmd.Connection = (OleDbConnection)this.m_connection;
            cmd.Transaction = (OleDbTransaction)this.Transaction;
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            // the regular columns
            for (int i = 0; i < template.Columns.Count; i++) {
                DataColumn col = template.Columns[i];
                if (xref.Referenced.PrimaryKey.Contains(col.ColumnName) == false) {
                    // Size, precision and scale are left at 0, and SourceColumn ties each
                    // parameter to the DataRow column of the same name during Update.
                    cmd.Parameters.Add(new OleDbParameter(
                        col.ColumnName,
                        TypeToOleDbType(col),
                        0,
                        ParameterDirection.Input,
                        0, 0,
                        col.ColumnName,
                        DataRowVersion.Current,
                        false, null));
                }
            }
            // the primary keys
            foreach (string colname in xref.Referenced.PrimaryKey) {
                // Every primary key column must exist in the template; otherwise Columns[colname]
                // returns null and the next line throws.
                DataColumn col = template.Columns[colname];
                // Original row values locate the stored row even when the key was edited in
                // memory; the "Original" suffix keeps the parameter name distinct from the
                // current-value one.
                cmd.Parameters.Add(new OleDbParameter(
                    col.ColumnName + "Original",
                    TypeToOleDbType(col),
                    0,
                    ParameterDirection.Input,
                    0, 0,
                    col.ColumnName,
                    DataRowVersion.Original,
                    false, null));
            }
            da.UpdateCommand = cmd;

            // now the insert command

            sql = "insert into " + template.TableName + "(";
            for (int i = 0; i < template.Columns.Count; i++) {
                DataColumn col = template.Columns[i];
                if (i > 0)
                    sql += ",";
                sql += ToIdentifier(col.ColumnName);
            }
            sql += ") values (";
            for (int i = 0; i < template.Columns.Count; i++) {
                if (i > 0)
                    sql += ",";
                sql += "?";
            }
            sql += ")";
            cmd = new System.Data.OleDb.OleDbCommand();
            cmd.Connection = (OleDbConnection)this.m_connection;
            cmd.Transaction = (OleDbTransaction)this.Transaction;
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            // the regular columns
            for (int i = 0; i < template.Columns.Count; i++) {
                DataColumn col = template.Columns[i];
                cmd.Parameters.Add(new OleDbParameter(
                    col.ColumnName,
                    TypeToOleDbType(col),
                    0,
                    ParameterDirection.Input,
                    0, 0,
                    col.ColumnName,
                    DataRowVersion.Current,
                    false, null));
            }
            da.InsertCommand = cmd;

            // now the delete command

            sql = "delete from " + template.TableName;
            sql += " where ";
            bchanged = false;
            foreach (string colname in xref.Referenced.PrimaryKey) {
                DataColumn col = template.Columns[colname];
                if (bchanged)
                    sql += " and ";
                bchanged = true;
                sql += ToIdentifier(col.ColumnName);
                sql += "=?";
            }
            cmd = new System.Data.OleDb.OleDbCommand();
            cmd.Connection = (OleDbConnection)this.m_connection;
            cmd.Transaction = (OleDbTransaction)this.Transaction;
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            // the primary keys
            foreach (string colname in xref.Referenced.PrimaryKey) {
                DataColumn col = template.Columns[colname];
                cmd.Parameters.Add(new OleDbParameter(
                    col.ColumnName + "Original",
                    TypeToOleDbType(col),
                    0,
                    ParameterDirection.Input,
                    0, 0,
                    col.ColumnName,
                    DataRowVersion.Original,
                    false, null));
            }
            da.DeleteCommand = cmd;
            // The new adapter is not added to the cache here; FindAdapter does that.
            return (da);
        }

        // tries to find the specified table adapter in the datasource table adapters
        internal DbDataAdapter TryFindAdapter(string xrname) {
            // Throws whenever disconnected, even if an adapter for the name is cached; a connected
            // miss returns null.
            if (IsConnected == false)
                throw PnPException.Create(PnPCompletionStatus.DatabaseDisconnected);

            DbDataAdapter adapter = null;
            if (m_adapters.TryGetValue(xrname, out adapter) == false)
                adapter = null;
            return (adapter);
        }


        // finds the specified table adapter in the datasource or creates it if nonexistent
        internal DbDataAdapter FindAdapter(PnPXDbReference xref) {
            // The first request for a reference name builds and caches an adapter, and later
            // requests return that same instance.
            DbDataAdapter a = TryFindAdapter(xref.Name);
            if (a == null) {
                a = CreateXDbTableAdapter(xref);
                if (a != null) {
                    // Add would throw on a duplicate name, but this is reached only after
                    // TryFindAdapter found none.
                    m_adapters.Add(xref.Name, a);
                }
            }

            if (a == null)
                throw PnPException.Create(PnPCompletionStatus.UnregognizedTable);

            // The cached adapter may have been built under an earlier transaction or none, so its
            // update, delete and insert commands are rebound to the current one on each lookup.
            if (a.UpdateCommand != null) {
                a.UpdateCommand.Transaction = (OleDbTransaction)this.Transaction;
            }
            if (a.DeleteCommand != null) {
                a.DeleteCommand.Transaction = (OleDbTransaction)this.Transaction;
            }
            if (a.InsertCommand != null) {
                a.InsertCommand.Transaction = (OleDbTransaction)this.Transaction;
            }
            return (a);
        }

        // transforms the name into an identifier
        internal string ToIdentifier(string name, bool bNeedParse = false) {
            // In parse mode the name is split at its first '.' and only the rest is quoted:
            // "dbo.Pipe" gives "dbo.[Pipe]" and "a.b.c" gives "a.[b.c]". Otherwise the whole name
            // is quoted: "dbo.Pipe" gives "[dbo.Pipe]". Both modes need the command builder that
            // Connect creates.
            if (bNeedParse) {
                int nLeft = name.IndexOf('.');
                if (nLeft < 0) {
                    return (m_commandBuilder.QuoteIdentifier(name));
                }
                string schem = name.Substring(0, nLeft);
                string simpName = name.Remove(0, nLeft + 1);
                simpName = m_commandBuilder.QuoteIdentifier(simpName);
                simpName = schem + "." + simpName;
                return (simpName);
            }

            return (m_commandBuilder.QuoteIdentifier(name));
        }


        // returns the string sql literal representation of the specified value
        // uses field column info to make the decision
        internal string ToSQLLiteral(object value, PnPXDbColumnDescriptor col) {
            // The format is chosen by the column descriptor's declared type, not by the value's
            // runtime type. Both null and DBNull become the unquoted keyword NULL.
            if (value == null || value.GetType() == typeof(DBNull))
                return ("NULL");
            switch (Type.GetTypeCode(col.DataType)) {
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Numeric, boolean and char values are written unquoted through ToString; for
                    // example, the int 42 becomes 42 and a boolean true becomes True.
                    return (value.ToString());
                case TypeCode.String:
                    // Strings are wrapped in single quotes and embedded quotes are doubled: O'Neil
                    // becomes 'O''Neil'.
                    return ("'" + value.ToString().Replace("'", "''") + "'");
                default:
                    break;
            }
            // Types not listed above, such as DateTime, fall through to an unquoted ToString.
            return (value.ToString());
        }


        // returns the OleDbType from the specified column
        internal OleDbType TypeToOleDbType(DataColumn col) {
            // Maps the column's CLR type to the OLE DB parameter type; Char and UInt16 share
            // SmallInt, and UInt32 shares Integer with Int32.
            switch (Type.GetTypeCode(col.DataType)) {
                case TypeCode.Boolean:
                    return OleDbType.Boolean;
                case TypeCode.Byte:
                    return OleDbType.TinyInt;
                case TypeCode.Char:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return OleDbType.SmallInt;
                case TypeCode.Double:
                    return OleDbType.Double;
                case TypeCode.Decimal:
                    return OleDbType.Decimal;
                case TypeCode.Int64:
                    return OleDbType.BigInt;
                case TypeCode.DateTime:
                    return OleDbType.Date;
                case TypeCode.Single:
                    return OleDbType.Single;
                case TypeCode.String:
                    return OleDbType.VarWChar;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return OleDbType.Integer;
                default:
                    // Any other type, such as SByte, UInt64 or Object, throws UnsupportedDataType,
                    // which stops CreateXDbTableAdapter from building the adapter.
                    throw PnPException.Create(PnPCompletionStatus.UnsupportedDataType);
            }
        }
        #endregion


        #region Fields

        // connection string
        private string m_constr;
        // connection parameters
        PnPXDbConnectionParameters m_parameters;
        // the database connection
        private DbConnection m_connection;
        // current transaction
        private DbTransaction m_transaction;
        // the database command builder
        // used mainly to quote identifiers
        private DbCommandBuilder m_commandBuilder;


        // table adapters
        private Dictionary<string, DbDataAdapter> m_adapters;

        private string m_quotePrefix;
        private string m_quoteSuffix;

        #endregion
    }


    /// <summary>
    /// Database datasource collection class
    /// </summary>
    [Serializable]
    public class PnPXDbDatasourceCollection : PnPGenericNamedCollection<PnPXDbDatasource> {
        #region Constructor

        // default constructor
        internal PnPXDbDatasourceCollection() {
            // With no manager given, Manager returns null.
            m_manager = null;
        }

        // parent constructor
        internal PnPXDbDatasourceCollection(PnPXDbReferenceManager man) {
            m_manager = man;
        }
        #endregion

        #region Public members

        /// <summary>
        /// Gets the database reference manager that owns the collection
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public PnPXDbReferenceManager Manager {
            // The manager is left out of XML serialization through this property.
            get { return (m_manager); }
        }

        #endregion

        #region Private members

        // the manager
        public PnPXDbReferenceManager m_manager;

        #endregion
    }



    /// <summary>
    /// Database referenced project parts
    /// </summary>
    [Serializable]
    public class PnPXDbProjectReferenceCollection :
        PnPGenericNamedCollection<PnPXDbProjectReference>
    {

        #region Constructor
        // default constructor
        internal PnPXDbProjectReferenceCollection() {
        }
        // constructor
        internal PnPXDbProjectReferenceCollection(PnPXDbReferenceManager manager) {
            m_manager = manager;
        }

        // constructor
        internal PnPXDbProjectReferenceCollection(PnPXDbReferenceManager manager, PnPDatabase db) {
            m_manager = manager;
            m_db = db;
        }
        #endregion

        #region Public members

        // removes the specified external project reference
        public override bool Remove(PnPXDbProjectReference item) {
            // An item not in this collection gives false without calling the base removal.
            if (Contains(item) == false)
                return (false);

            return (base.Remove(item));
        }

        /// <summary>
        /// Resolves the name to the item and goes through Remove(item), so both overloads share one
        /// removal path.
        /// </summary>
        public override bool Remove(string name) {
            if (base.Contains(name) == false)
                return (false);

            PnPXDbProjectReference item = this[name];
            return Remove(item);
        }

        // gets the database reference manager
        [System.Xml.Serialization.XmlIgnore]
        public PnPXDbReferenceManager Manager {
            get { return (m_manager); }
        }

        /// <summary>
        /// The database link is left out of XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public PnPDatabase Database {
            get { return (m_db); }
            set { m_db = value; }
        }
        #endregion

        private PnPXDbReferenceManager m_manager;
        private PnPDatabase m_db;
    }


    [Serializable]
    public class PnPXDbProjectReference : PnPCollectionItem {
        #region Constructor

        // default constructor
        public PnPXDbProjectReference() {
            // The reference collection is bound to this object. It reads Database back through
            // this object, so a Database set later is still seen, even though m_db is still null
            // here.
            m_xrefs = new PnPXDbReferenceCollection(this, this.Database);
        }

        /// <summary>
        /// Constructor with project part name
        /// </summary>
        /// <param name="prjPartName">The project part name</param>
        public PnPXDbProjectReference(string prjPartName)
            : base(prjPartName) {
            m_xrefs = new PnPXDbReferenceCollection(this, this.Database);

            // ProjectPart returns the base Name, not this field.
            m_prjName = prjPartName;
        }
        #endregion

        #region Public members

        public PnPXDbReferenceCollection References {
            get { return (m_xrefs); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string ProjectPart {
            get { return (Name); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public PnPXDbReferenceManager Manager {
            get {
                // Found through the owning collection. The cast throws if Owner is some other
                // collection type, and an item in no collection has no manager.
                PnPXDbProjectReferenceCollection owner = (PnPXDbProjectReferenceCollection)this.Owner;
                if (owner != null)
                    return (owner.Manager);
                return (null);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public PnPDatabase Database {
            get { return (m_db); }
            set { m_db = value; }
        }

        #endregion

        #region Private members


        // the coordination projects
        private PnPXDbReferenceCollection m_xrefs;
        // the coordinated project part name
        private string m_prjName;

        private PnPDatabase m_db;
        #endregion
    }



    /// <summary>
    /// Properties as samples array comparer
    /// </summary>
    public class ProperyValueArrayComparer : IEqualityComparer<ArrayList> {
        #region Public members

        // returns the default value array comparer instance
        public static ProperyValueArrayComparer Default {
            // One shared stateless instance serves every caller.
            get { return (s_comparer); }
        }


        /// <summary>
        /// Arrays of different lengths are never equal. Each position is compared after converting
        /// arr2's element to arr1's element type: int 5 and string "5" compare equal, while int 5
        /// and "x" give false because the conversion throws.
        /// </summary>
        public virtual bool Equals(ArrayList arr1, ArrayList arr2) {
            if (arr1.Count != arr2.Count)
                return (false);
            for (int i = 0; i < arr1.Count; i++) {
                object o1 = arr1[i];
                object o2 = arr2[i];
                if (o1.GetType() != o2.GetType()) {
                    try {
                        o2 = Convert.ChangeType(o2, o1.GetType());
                        if (o2 == null) {
                            return (false);
                        }
                    }
                    catch
                    {
                        return (false);
                    }
                }
                // Uses the first array's element Equals after conversion, so the comparison is
                // done in arr1's types.
                if (o1.Equals(o2) == false) {
                    return (false);
                }
            }
            return (true);
        }

        /// <summary>
        /// Hashes only the first element's string form, so int 5 and string "5" get the same hash,
        /// which matches Equals treating them as equal. Empty arrays hash to 0.
        /// </summary>
        public virtual int GetHashCode(ArrayList arr) {
            if (arr.Count == 0)
                return (0);
            return (arr[0].ToString().GetHashCode());
        }
        #endregion

        #region Private members

        // value array comparer static instance
        private static ProperyValueArrayComparer s_comparer = new ProperyValueArrayComparer();
        #endregion
    }


    /// <summary>
    /// Database referenced collection
    /// </summary>
    [Serializable]
    public class PnPXDbReferenceCollection :
        PnPGenericNamedCollection<PnPXDbReference>
    {

        #region Constructor
        // default constructor
        internal PnPXDbReferenceCollection() {
        }

        // referencemanager constructor
        internal PnPXDbReferenceCollection(PnPXDbReferenceManager mgr) {
            // A collection built from the manager reads Manager and Database directly from it.
            m_manager = mgr;
        }

        // constructor
        internal PnPXDbReferenceCollection(PnPXDbProjectReference prjRef) {
            m_prjRef = prjRef;
        }

        // constructor
        internal PnPXDbReferenceCollection(PnPXDbProjectReference prjRef, PnPDatabase db) {
            // Only the project reference is stored; Database is always read through it.
            m_prjRef = prjRef;
        }
        #endregion

        #region Public members

        [System.Xml.Serialization.XmlIgnore]
        public PnPXDbReferenceManager Manager {
            get {
                // A project reference owner takes priority over a directly held manager; with
                // neither, the result is null.
                if (m_prjRef != null)
                    return (m_prjRef.Manager);
                else if (m_manager != null)
                    return (m_manager);
                return (null);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public PnPDatabase Database {
            get {
                // Same priority as Manager: the project reference's database first, then the
                // manager's.
                if (m_prjRef != null)
                    return (m_prjRef.Database);
                else if(m_manager != null && m_manager.Database != null)
                    return (m_manager.Database);
                return (null);
            }
        }


        // removes specified item
        public override bool Remove(PnPXDbReference item) {
            // An item not in this collection gives false with no side effects.
            if (Contains(item) == false)
                return (false);

            // remove the extension from the referencing
            // table extensions
            if (Database != null && Database.Tables.Contains(item.Referencing.TableName))
                Database.Tables[item.Referencing.TableName].RemoveRuntimeExtension(item.Name);

            return (base.Remove(item));
        }


        // removes specified item
        public override bool Remove(string name) {
            // Resolves the name and removes through Remove(item), so the table extension is
            // removed as well.
            if (base.Contains(name) == false)
                return (false);

            PnPXDbReference item = this[name];
            return Remove(item);
        }
        #endregion

        #region Private members

        private PnPXDbProjectReference m_prjRef;

        // the reference manager
        private PnPXDbReferenceManager m_manager;
        #endregion
    }


    /// <summary>
    /// Database referencing key
    /// </summary>
    [Serializable]
    public class PnPXDbReferencingKey : ICloneable {
        #region Constructor
        // copy constructor
        internal PnPXDbReferencingKey(PnPXDbReferencingKey other) {
            // The key columns are copied into a new collection, so the copy and the original do
            // not share a list.
            m_tabname = other.TableName;
            m_fkeys = new StringCollection();
            foreach (string s in other.ForeignKey)
                m_fkeys.Add(s);
        }

        // default constructor
        public PnPXDbReferencingKey() {
            m_tabname = string.Empty;
            m_fkeys = new StringCollection();
        }

        /// <summary>
        /// Constructor with table name and foreign key
        /// </summary>
        /// <param name="tname">Table name</param>
        /// <param name="fkeys">Foreign key</param>
        public PnPXDbReferencingKey(string tname, StringCollection fkeys) {
            // The given collection is stored as is, so later changes made by the caller show up in
            // this key.
            m_tabname = tname;
            m_fkeys = fkeys;
        }

        /// <summary>
        /// Constructor with table name and foreign key (simple key)
        /// </summary>
        /// <param name="tname">Table name</param>
        /// <param name="fkey">Foreign Key column</param>
        public PnPXDbReferencingKey(string tname, string fkey) {
            m_tabname = tname;
            m_fkeys = new StringCollection();
            m_fkeys.Add(fkey);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the table name that is the target of the reference
        /// </summary>
        public string TableName {
            get { return (m_tabname); }
            set { m_tabname = value; }
        }

        /// <summary>
        /// Gets or sets the foreign key (referencing key) which could be a compound key
        /// </summary>
        public StringCollection ForeignKey {
            get { return (m_fkeys); }
            set { m_fkeys = value; }
        }
        #endregion

        public virtual object Clone() {
            // Returns a copy whose foreign key list is independent of this one.
            return new PnPXDbReferencingKey(this);
        }

        #region Private members
        // the referencing table name
        private string m_tabname;
        // the referencing table foreign keys
        private StringCollection m_fkeys;
        #endregion
    }


    /// <summary>
    /// Database referened key
    /// </summary>
    [Serializable]
    public class PnPXDbReferencedKey : ICloneable {
        #region Constructor
        // copy constructor
        internal PnPXDbReferencedKey(PnPXDbReferencedKey other) {
            // Copies the datasource name, the table name and each primary key column into a fresh
            // collection.
            m_dsname = other.DatasourceName;
            m_tabname = other.TableName;
            m_pkeys = new StringCollection();
            foreach (string s in other.PrimaryKey)
                m_pkeys.Add(s);
        }

        // default constructor
        public PnPXDbReferencedKey() {
            m_dsname = string.Empty;
            m_tabname = string.Empty;
            m_pkeys = new StringCollection();
        }

        /// <summary>
        /// Constructor with table name and primary keys
        /// </summary>
        /// <param name="tname">The table name</param>
        /// <param name="pkeys">The primary keys</param>
        public PnPXDbReferencedKey(string dsname, string tname, StringCollection pkeys) {
            m_dsname = dsname;
            m_tabname = tname;
            // The given collection is stored as is and shared with the caller.
            m_pkeys = pkeys;
        }

        /// <summary>
        /// Constructor with table name and simple primary key
        /// </summary>
        /// <param name="tname">The table name</param>
        /// <param name="pkey">The primary key column</param>
        public PnPXDbReferencedKey(string dsname, string tname, string pkey) {
            m_dsname = dsname;
            m_tabname = tname;
            m_pkeys = new StringCollection();
            m_pkeys.Add(pkey);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The datasource that contains the referenced key
        /// </summary>
        public string DatasourceName {
            get { return (m_dsname); }
            set { m_dsname = value; }
        }

        /// <summary>
        /// Gets or sets the table name that is the target of the reference
        /// </summary>
        public string TableName {
            get { return (m_tabname); }
            set { m_tabname = value; }
        }

        /// <summary>
        /// Gets or sets the primary keys (referenced keys)
        /// </summary>
        public StringCollection PrimaryKey {
            get { return (m_pkeys); }
            set { m_pkeys = value; }
        }
        #endregion

        public virtual object Clone() {
            // Returns a copy whose primary key list is independent of this one.
            return new PnPXDbReferencedKey(this);
        }

        #region Private members
        // the referenced table name
        private string m_tabname;
        // the referenced table primary key(s)
        private StringCollection m_pkeys;
        // the datasource containing the referenced table
        private string m_dsname;
        #endregion
    }


    /// <summary>
    /// Database column map entry
    /// </summary>
    [Serializable]
    public class PnPXDbColumnMapEntry : PnPCollectionItem, ICloneable, IEquatable<PnPXDbColumnMapEntry> {
        #region Constructor
        // copy constructor
        internal PnPXDbColumnMapEntry(PnPXDbColumnMapEntry other)
            : base(other.Name) {
            // Copies the local name through the base constructor along with the external column
            // name.
            m_extcol = other.ExternalColumn;
        }
        // default constructor
        public PnPXDbColumnMapEntry()
            : base() {
            m_extcol = string.Empty;
        }


        /// <summary>
        /// constructor with name
        /// </summary>
        /// <param name="name">The local column name</param>
        /// <param name="extcol">The datasource column name</param>
        public PnPXDbColumnMapEntry(string name, string extcol)
            : base(name) {
            m_extcol = extcol;
        }
        #endregion

        #region Public members

        [System.Xml.Serialization.XmlIgnore]
        public string LocalColumn {
            // The local column is the item's Name, which is why it is left out of XML.
            get { return (Name); }
        }


        public string ExternalColumn {
            get { return (m_extcol); }
            set { m_extcol = value; }
        }

        #endregion

        public virtual object Clone() {
            return new PnPXDbColumnMapEntry(this);
        }

        public bool Equals(PnPXDbColumnMapEntry other) {
            // Both the local and the external names must compare equal under
            // PnPDatabase.CompareIdentifiers.
            if (PnPDatabase.CompareIdentifiers(LocalColumn, other.LocalColumn) != 0)
                return (false);
            if (PnPDatabase.CompareIdentifiers(ExternalColumn, other.ExternalColumn) != 0)
                return (false);
            return (true);
        }

        #region Private members
        private string m_extcol;
        #endregion
    }


    /// <summary>
    /// Database column map collection
    /// </summary>
    [Serializable]
    public class PnPXDbColumnMapCollection : PnPGenericNamedCollection<PnPXDbColumnMapEntry>, ICloneable {
        #region Constructor

        // copy constructor
        internal PnPXDbColumnMapCollection(PnPXDbColumnMapCollection other) {
            // Each entry is cloned, so changing an entry in the copy does not touch the source
            // collection.
            foreach (PnPXDbColumnMapEntry entry in other)
                this.Add((PnPXDbColumnMapEntry)entry.Clone());
        }

        // default constructor
        public PnPXDbColumnMapCollection()
            : base() {
        }
        #endregion

        public virtual object Clone() {
            return new PnPXDbColumnMapCollection(this);
        }
    }
}
