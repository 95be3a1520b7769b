/*
 * Provides the base database engine that concrete engines derive from, plus a reusable select
 * command that builds and runs SELECT statements against it. Most members here throw
 * NotImplementedException and are meant to be overridden; the base class itself manages one
 * connection, one nested transaction, and caches of data adapters, counters and per-table
 * row-reader commands. Create builds an engine by reflection from an assembly file and a type
 * name. Transactions nest through a level counter: only the outermost start, commit or rollback
 * touches the real transaction, which is pushed onto every cached adapter's commands. Disconnect
 * tears down in order: row readers, open transactions, adapters, then the connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	/// <summary>
	/// Holds at most one connection and one real transaction at a time; nested StartTransaction
	/// calls share that transaction, and the adapter and row-reader caches stay valid only while
	/// the connection is.
	/// </summary>
	public class PnPDbEngine : IDisposable
	{
		#region member variables
		/// <summary>
		/// Closed and disposed by Disconnect only when m_ownConnection is true; it may be an
		/// externally supplied connection.
		/// </summary>
		private IDbConnection m_connection;
		/// <summary>
		/// The single real transaction shared by all nesting levels; null whenever no transaction
		/// is open.
		/// </summary>
		private IDbTransaction m_transaction;
		// a database engine can be Shared or Private
		private PnPConnectionMode m_mode;
		private string m_dbname;
		/// <summary>
		/// When false, Disconnect leaves the connection open and undisposed but still drops the
		/// reference.
		/// </summary>
		private bool m_ownConnection;
		// this is a list of currently open adapters.
		// it is keyed on a PnP table name
		private Dictionary<string, DbDataAdapter> m_adapters;
		// this is a list of table name.column name that usesa a counter
		private Dictionary<string, PnPCounter> m_counters;
		// this is a cache of adapters that are used to get rows
		// for views;
		private Dictionary<string, PnPDbSelectCommand> m_rowgetters;
		/// <summary>
		/// Backing multicast delegate for the RowUpdated event; null while no handler is attached.
		/// </summary>
		private PnPRowUpdatedEventHandler m_rowUpdated;
		private bool m_bSurpressDDLConstraints;
		// transaction nest level
		protected int m_transLevel;
		#endregion

		// database specific enum we need
		public enum EngineType
		{
			SQLite,
			MsSQL,
			MySQL
		}
		#region constructors/destructors
		/// <summary>
		/// Adapters and counters are keyed case-sensitively, but row-reader commands ignore case,
		/// so "Pipe" and "pipe" share one cached row reader yet get separate adapters. A new engine
		/// has no connection, is in Shared mode and owns whatever connection it later gets.
		/// </summary>
		public PnPDbEngine()
		{
			m_connection = null;
			m_adapters = new Dictionary<string, DbDataAdapter>( StringComparer.Ordinal );
			m_counters = new Dictionary<string, PnPCounter>( StringComparer.Ordinal );
			m_mode = PnPConnectionMode.Shared;
			m_rowgetters = new Dictionary<string, PnPDbSelectCommand>( StringComparer.OrdinalIgnoreCase );
			m_rowUpdated = null;
			m_bSurpressDDLConstraints = false;
			m_transLevel = 0;
			m_ownConnection = true;
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		/// <summary>
		/// Errors from Disconnect are swallowed so disposing never throws, and the connection
		/// reference is cleared even if Disconnect failed part way. With disposing false nothing is
		/// released.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( disposing )
			{
				try
				{
					if ( m_connection != null )
						Disconnect();
				}
				catch ( Exception )
				{

				}
				m_connection = null;
			}
		}
		#endregion

		public virtual PnPDbEngine.EngineType GetEngineType()
		{
			throw new NotImplementedException( "GetEngineType" );
		}

		/// <summary>
		/// Returns null rather than throwing when the type cannot be found or has no public
		/// parameterless constructor; a found type that is not a PnPDbEngine makes the final cast
		/// throw InvalidCastException.
		/// </summary>
		public static PnPDbEngine Create( string assemblyFile, string EngineTypeName )
		{
			Type type = null;
			if ( !string.IsNullOrEmpty( assemblyFile ) )
			{
				// this is loaded dynamically
				assemblyFile = PnPHelpers.FindAssemblyFile( assemblyFile );

				// is it already loaded
				Assembly a = null;
				foreach ( Assembly ass in AppDomain.CurrentDomain.GetAssemblies() )
				{
					// Reuses an already loaded assembly whose manifest module file name matches
					// the resolved string, ignoring case, so the same assembly is not loaded
					// twice.
					if ( string.Compare( ass.ManifestModule.Name, assemblyFile, StringComparison.OrdinalIgnoreCase ) == 0 )
					{
						a = ass;
						break;
					}
				}
				if ( a == null )
					a = Assembly.LoadFrom( assemblyFile );
				type = a.GetType( EngineTypeName );
			}
			else
			{
				// using Type.GetType to look in the loaded assemblies
				type = Type.GetType( EngineTypeName );
			}
			if ( type == null )
				return null;
			// make sure there is a constructor
			// available with the right params
			ConstructorInfo info = type.GetConstructor( Type.EmptyTypes );
			if ( info == null )
				return null;

			return (PnPDbEngine)info.Invoke( null );
		}

		public virtual bool PingServer()
		{
			return true;
		}

		// runtime properties of database engine
		public virtual bool IsConnected
		{
			get
			{
				// Connecting, Open, Executing and Fetching states all count as connected; only
				// Closed, Broken or a null connection do not.
				return m_connection != null &&
					m_connection.State != ConnectionState.Closed &&
					m_connection.State != ConnectionState.Broken;
			}
		}
		/// <summary>
		/// The setter is protected so derived engines can install the connection inside their
		/// Connect overrides.
		/// </summary>
		public IDbConnection Connection
		{
			get { return m_connection; }
			protected set { m_connection = value; }
		}
		public bool OwnConnection
		{
			get
			{
				return m_ownConnection;
			}
			protected set
			{
				m_ownConnection = value;
			}
		}
		public IDbTransaction Transaction
		{
			get { return m_transaction; }
		}
		public PnPConnectionMode Mode
		{
			get { return m_mode; }
			protected set { m_mode = value; }
		}
		public string DbName
		{
			get { return m_dbname; }
			protected set { m_dbname = value; }
		}
		public virtual object ProviderPasswordCallback
		{
			get;
			set;
		}
		#region database control functions
		public virtual bool CreateDatabase( Dictionary<string, object> parameters )
		{
			throw new NotImplementedException( "CreateDatabase" );
		}
		public virtual string DatabaseFileName( Dictionary<string, object> parameters )
		{
			throw new NotImplementedException( "DatabaseFileName" );
		}
		public virtual void DropDatabase()
		{
			throw new NotImplementedException( "DropDatabase" );
		}
		public virtual void Connect( Dictionary<string, object> dbparams )
		{
			throw new NotImplementedException( "Connect" );
		}

		public virtual void Connect( Dictionary<string, object> paramseters, PnPConnectionMode mode )
		{
			throw new NotImplementedException( "Connect" );
		}

		public virtual void Connect( IDbConnection conn, Dictionary<string,object> parameters,
			PnPConnectionMode mode, bool takeOwnership )
		{
			throw new NotImplementedException( "Connect" );
		}
		/// <summary>
		/// Row readers go first because their commands use the connection; then every nesting level
		/// is rolled back, then the adapters and their commands are disposed, and only then is the
		/// connection closed.
		/// </summary>
		public virtual void Disconnect()
		{
			InvalidateRowReaders();
			// rollback any transactions
			try
			{
				// Each RollbackTransaction call only decrements the level until it reaches zero,
				// so at nesting level 3 this loop runs three times and rolls back once. Any
				// rollback error ends the loop silently.
				while ( Transaction != null )
				{
					RollbackTransaction();
				}
			}
			catch
			{
			}
			// close (dispose of) any adapters
			foreach ( DbDataAdapter da in m_adapters.Values )
			{
				// Each command is disposed explicitly as well as the adapter itself.
				if ( da.SelectCommand != null )
					da.SelectCommand.Dispose();
				if ( da.InsertCommand != null )
					da.InsertCommand.Dispose();
				if ( da.UpdateCommand != null )
					da.UpdateCommand.Dispose();
				if ( da.DeleteCommand != null )
					da.DeleteCommand.Dispose();
				da.Dispose();
			}
			m_adapters.Clear();
			// finally close the connection
			if ( m_ownConnection )
			{
                // Only an owned connection is closed and disposed; the reference is cleared either
                // way, so IsConnected is false afterwards.
                if ( m_connection.State == ConnectionState.Open )
				    m_connection.Close();
				m_connection.Dispose();
			}
             m_connection = null;
		}
		/// <summary>
		/// Dispose errors are ignored so the cache is always emptied, and the next GetRowReader
		/// call rebuilds its command.
		/// </summary>
		protected void InvalidateRowReaders()
		{
			// invalidate any row readers
			try
			{
				foreach ( KeyValuePair<string, PnPDbSelectCommand> kvp in m_rowgetters )
					if ( kvp.Value != null )
						kvp.Value.Dispose();
			}
			catch
			{
			}
			m_rowgetters.Clear();
		}
		/// <summary>
		/// The name lookup ignores case; an unknown name is a no-op. Use it after a table's shape
		/// changes so the next GetRowReader builds a fresh command.
		/// </summary>
		public void InvalidateRowReader( string tabname )
		{
			PnPDbSelectCommand cmd = null;
			if ( m_rowgetters.TryGetValue( tabname, out cmd ) )
			{
				cmd.Dispose();
				m_rowgetters.Remove( tabname );
			}
		}

		public virtual bool IsLocalDatabase
		{
			get
			{
				return false;
			}
		}
		public virtual bool IsServerDbms
		{
			get
			{
				return false;
			}
		}
		public virtual void StartTransaction()
		{
			StartTransaction( IsolationLevel.ReadCommitted );
		}

		/// <summary>
		/// Only the first call opens a real transaction; later calls just raise the level. Example:
		/// Start, Start, Commit, Commit moves the level 1, 2, 1, 0 and commits only on the last
		/// call. If BeginTransaction fails, the connection is closed, reopened and tried once more;
		/// if that also fails, the first exception goes to HandleException and is thrown.
		/// </summary>
		public virtual void StartTransaction( IsolationLevel isolationLevel )
		{
			if ( m_transaction == null )
			{
				try
				{
					m_transaction = m_connection.BeginTransaction( isolationLevel );
				}
				catch ( Exception ex )
				{
					// could have failed because an external program 
					// reset the database.  We can try and reopen
					// and try again, I suppose
					try
					{
						m_connection.Close();
						m_connection.Open();
						m_transaction = m_connection.BeginTransaction( isolationLevel );
					}
					catch
					{
						HandleException( ex );
						throw ex;
					}
				}
				// Already cached adapters get the transaction here; adapters created later pick it
				// up in FindAdapter.
				SetAdaptersTransaction( (DbTransaction)m_transaction );
			}
			m_transLevel++;
		}
		/// <summary>
		/// A commit at level 0 is ignored. An inner commit only decrements the level and commits
		/// nothing; the real commit happens at the outermost level, and the transaction is released
		/// and cleared from the adapters even when the commit throws.
		/// </summary>
		public virtual void CommitTransaction()
		{
            if ( m_transLevel == 0 )
                return;

			m_transLevel--;

			if ( m_transLevel == 0 )
			{
                try {
				if ( m_transaction != null )
				{
					m_transaction.Commit();
				}
                }
                catch ( Exception ex )
                {
                    HandleException( ex );
                    throw;
                }
                finally
				{
					// release it no matter what
					m_transaction.Dispose();
					SetAdaptersTransaction( null );
					m_transaction = null;
				}
            }
        }

		/// <summary>
		/// An inner rollback only decrements the level and undoes nothing, so an inner rollback
		/// followed by an outer commit commits all the work. The real rollback runs at level 0, and
		/// the transaction is released even if it fails.
		/// </summary>
		public virtual void RollbackTransaction()
		{
            if ( m_transLevel == 0 )
                return;

            m_transLevel--;

            if ( m_transLevel == 0 )
			{
                try {
				if ( m_transaction != null )
				{
					m_transaction.Rollback();
				}
                }
                catch ( Exception ex )
                {
                    HandleException( ex );
                    throw;
                }
                finally
                {
                    // release it no matter what
                    m_transaction.Dispose();
                    SetAdaptersTransaction( null );
                    m_transaction = null;
				}
			}
		}
		/// <summary>
		/// Passing null detaches every cached adapter's commands from the finished transaction.
		/// </summary>
		private void SetAdaptersTransaction( DbTransaction transaction )
		{
			foreach ( KeyValuePair<string, DbDataAdapter> kvp in m_adapters )
			{
				SetTransaction( kvp.Value, transaction );
			}
		}
		/// <summary>
		/// Each of the four adapter commands that exists gets the transaction.
		/// </summary>
		private void SetTransaction( DbDataAdapter a, DbTransaction transaction )
		{
			if ( a.SelectCommand != null )
				a.SelectCommand.Transaction = transaction;
			if ( a.InsertCommand != null )
				a.InsertCommand.Transaction = transaction;
			if ( a.UpdateCommand != null )
				a.UpdateCommand.Transaction = transaction;
			if ( a.DeleteCommand != null )
				a.DeleteCommand.Transaction = transaction;
		}
		public virtual void CompactDatabase( LinkedList<KeyValuePair<string, string> > counters )
		{
			throw new NotImplementedException( "CompactDatabase" );
		}
		public virtual void BackupDatabase()
		{
			throw new NotImplementedException( "BackupDatabase" );
		}

		#endregion
		#region adapter/table functions
		/// <summary>
		/// Throws DatabaseDisconnected when not connected; otherwise returns the cached adapter, or
		/// null on a cache miss.
		/// </summary>
		private DbDataAdapter TryFindAdapter( string tablename )
		{
			if ( !IsConnected )
				throw PnPException.Create( PnPCompletionStatus.DatabaseDisconnected );
			// if it is already in the table then we can jsut return the adapter
			DbDataAdapter adapter = null;
			if ( !m_adapters.TryGetValue( tablename, out adapter ) )
				adapter = null;
			return adapter;
		}
		/// <summary>
		/// Builds an adapter lazily through CreatePnPGenericAdapter and caches it under the table
		/// name, matched case-sensitively. Throws UnregognizedTable when the derived engine returns
		/// null.
		/// </summary>
		public virtual DbDataAdapter FindAdapter( DataTable tab )
		{
			DbDataAdapter adapter = TryFindAdapter( tab.TableName );
			if ( adapter == null )
			{
				adapter = CreatePnPGenericAdapter( tab );
				if ( adapter != null )
					m_adapters.Add( tab.TableName, adapter );
			}
			// set the transaction on the commands
			if ( adapter == null )
				throw PnPException.Create( PnPCompletionStatus.UnregognizedTable );

			// The current transaction is set on every call, so a cached adapter reused across
			// transactions always carries the active one, or null outside a transaction. Only the
			// update, delete and insert commands are set here.
			if ( adapter.UpdateCommand != null )
				adapter.UpdateCommand.Transaction = (DbTransaction)Transaction;
			if ( adapter.DeleteCommand != null )
				adapter.DeleteCommand.Transaction = (DbTransaction)Transaction;
			if ( adapter.InsertCommand != null )
				adapter.InsertCommand.Transaction = (DbTransaction)Transaction;
			return adapter;
		}

		/// <summary>
		/// Disposes and forgets the cached adapter so the next FindAdapter builds a new one.
		/// </summary>
		public virtual void InvalidateTableAdapter( DataTable tab )
		{
			InvalidateTableAdapter( tab.TableName );

		}

		public virtual PnPDbSelectCommand CreateSelectCommand( string tabname, string condition,
			System.Collections.Specialized.StringCollection sellist, bool bDistinct,
			List<PnPSortItem> orderBy )
		{
			throw new NotImplementedException( "CreateSelectCommand" );
		}

		public virtual IDataReader GetReader( string tabname, string pkname,
				LinkedList<Int32> rowids,
				PnPSelectFilter filter,
				System.Collections.Specialized.StringCollection sellist,
				bool bDistinct,
				List<PnPSortItem> orderBy )
		{
			throw new NotImplementedException( "GetReader" );
		}
		public virtual bool TableHasRows( string tabname )
		{
			throw new NotImplementedException( "TableHasRows" );
		}
		public virtual IDataReader GetViewReader( string tabname, string pkname,
			LinkedList<Int32> rowids,
			PnPSelectFilter filter,
			System.Collections.Specialized.StringCollection sellist,
			bool bDistinct,
			List<PnPSortItem> orderBy )
		{
			throw new NotImplementedException( "GetViewReader (4)" );
		}
		/// <summary>
		/// Caches one parameterized command per table, and reuses it, with the select list of the
		/// first call for that table. Example: pkname "PnPID", rowid 42 builds the filter
		/// "PnPID=:PnPID" and binds 42. Errors are handed to HandleException and null is returned
		/// instead of throwing.
		/// </summary>
		public virtual IDataReader GetRowReader( string tabname, string pkname,
			Int32 rowid, System.Collections.Specialized.StringCollection sellist )
		{
			PnPDbSelectCommand cmd = null;
			IDataReader reader = null;

			// check here to make sure the connection is healthy
			CheckEngine();
			try
			{
				// note that we can't use the same command even to get a
				// new reader because there may already be another open
				// reader on it

				if ( !m_rowgetters.TryGetValue( tabname, out cmd ) )
				{
					// we need to create a new one
					string filter = string.Format( "{0}=:{1}", pkname, pkname );
					cmd = CreateSelectCommand( tabname, filter, sellist, false, null );
					// Prepare must come before AddParameter, because AddParameter does nothing
					// while the command is not yet built.
					cmd.Prepare();
					cmd.AddParameter( pkname, typeof( Int64 ), -1 );
					m_rowgetters.Add( tabname, cmd );
				}
				// The Int32 row id is assigned to a parameter declared as Int64.
				cmd.SetParameterValue( pkname, rowid );
				reader = cmd.Execute();
			}
			catch ( Exception ex )
			{
				HandleException( ex );
			}
			return reader;
		}
		/// <summary>
		/// The view name becomes the cache key, so a table and its view keep separate cached row
		/// readers.
		/// </summary>
		public virtual IDataReader GetRowViewReader( string tabname, string pkname, Int32 rowid,
			System.Collections.Specialized.StringCollection sellist )
		{
			string viewName = MakeViewName( tabname );
			return GetRowReader( viewName, pkname, rowid, sellist );
		}
		public virtual void DeleteRows( string tabname, string pkname, LinkedList<Int32> rowids )
		{
			throw new NotImplementedException( "DeleteRows" );
		}

		/// <summary>
		/// A null or empty condition leaves out the where clause and deletes every row. Otherwise
		/// the condition is parsed and written back in the engine's SQL dialect through
		/// FilterFormatter. It runs in the current transaction, if any; errors go to
		/// HandleException and are rethrown, and the command is always disposed.
		/// </summary>
		public virtual void DeleteRows( string tablename, string condition )
		{
			// generate inline statement
			DbCommand cmd = null;

			CheckEngine();
			try
			{
				PnPQryNode node = null;
				if ( !string.IsNullOrEmpty( condition ) )
				{
					PnPQryParser parser = new PnPQryParser();
					node = parser.ParseCondition( condition );
				}
				string filter = null;
				if ( node != null )
					filter = node.ToSQLString( this.FilterFormatter );
				StringBuilder sb = new StringBuilder( 256 );
				// delete from table where condition
				sb.Append( string.Format( "delete from {0}", ToIdentifier( tablename ) ) );
				if ( node != null )
					sb.Append( string.Format( " where {0}", filter ) );

				cmd = CreateCommand( sb.ToString() );
				cmd.Transaction = (DbTransaction)Transaction;
				cmd.Prepare();
				cmd.ExecuteNonQuery();
			}
			catch ( Exception ex )
			{
				HandleException( ex );
				throw;
			}
			finally
			{
				if ( cmd != null )
					cmd.Dispose();
			}
		}

		/// <summary>
		/// Each value is made into a SQL literal, parsed as an expression and written back through
		/// FilterFormatter so the dialect's literal form is used; DBNull becomes NULL. Example:
		/// values A=1 and B=DBNull give "update T set A=&lt;literal&gt;,B=NULL". A null or empty
		/// condition updates every row.
		/// </summary>
		public virtual void UpdateRows( string tablename, List<KeyValuePair<string, object>> values, 
			string condition )
		{
			// generate inline statement
			DbCommand cmd = null;

			CheckEngine();
			try
			{
				PnPQryParser parser = new PnPQryParser();
				PnPQryNode node = null;
				if ( !string.IsNullOrEmpty( condition ) )
				{
					node = parser.ParseCondition( condition );
				}
				string filter = null;
				if ( node != null )
					filter = node.ToSQLString( this.FilterFormatter );
				StringBuilder sb = new StringBuilder( 256 );
				// update table set col0=val0, col1=val1 ... where condition
				sb.Append( string.Format( "update {0} set ", ToIdentifier( tablename ) ) );
				// Puts a comma before every assignment after the first.
				bool commanode = false;
				foreach ( KeyValuePair<string,object> kvp in values )
				{
					if ( commanode )
						sb.Append( "," );
					sb.Append( ToIdentifier( kvp.Key ) );
					sb.Append( "=" );
					string scopy = null;
					if ( kvp.Value == DBNull.Value )
						sb.Append( "NULL" );
					else
					{
						scopy = parser.ParseExpression( PnPDatabase.ToSQLLiteral( kvp.Value ) ).ToSQLString( this.FilterFormatter );
						sb.Append( scopy );
					}
					commanode = true;
				}
				if ( node != null )
					sb.Append( string.Format( " where {0}", filter ) );

				cmd = CreateCommand( sb.ToString() );
				cmd.Transaction = (DbTransaction)Transaction;
				cmd.Prepare();
				cmd.ExecuteNonQuery();
			}
			catch ( Exception ex )
			{
				HandleException( ex );
				throw;
			}
			finally
			{
				if ( cmd != null )
					cmd.Dispose();
			}
		}
		protected virtual DbDataAdapter CreatePnPGenericAdapter( DataTable tab )
		{
			throw new NotImplementedException( "CreatePnPGenericAdapter" );
		}
		protected virtual PnPCounter CreatePnPCounter( string tabname, string colname )
		{
			throw new NotImplementedException( "CreatePnPCounter" );
		}

		public virtual void CreateTable( DataTable tab, DataTable basetable )
		{
			throw new NotImplementedException( "CreateTable" );
		}

		public virtual void CreateTable( DataTable tab )
		{
			throw new NotImplementedException( "CreateTable" );
		}

		public virtual void CreateViewDefinition( DataTable tab, DataTable basetable )
		{
			throw new NotImplementedException( "CreateViewDefinition" );
		}

		public virtual void DropViewDefinition( DataTable tab, DataTable basetable )
		{
			throw new NotImplementedException( "DropViewDefinition" );
		}

		public virtual object GetCurrentConnectionId()
		{
			throw new NotImplementedException( "GetCurrentConnectionId" );
		}

		public virtual List<object> GetAllActiveConnectionIds()
		{
			throw new NotImplementedException( "GetAllActiveConnectionIds" );
		}

		public virtual void DropTable( string tabname )
		{
			throw new NotImplementedException( "DropTable" );
		}
		/// <summary>
		/// The view is dropped and rebuilt after the table is altered so it picks up the new
		/// column; the column definition is read from tab by name.
		/// </summary>
		public virtual void AlterTableAddColumn( DataTable tab, DataTable basetable, string colname )
		{
			DataColumn col = tab.Columns[colname];
			// first alter the table
			AlterTable( tab.TableName, col );

			// get rid of the old view and recreate it
			DropViewDefinition( tab, basetable );
			CreateViewDefinition( tab, basetable );

		}

		/// <summary>
		/// The column is passed by name because it need not still exist in tab; the view is rebuilt
		/// afterwards, as in AlterTableAddColumn.
		/// </summary>
		public virtual void AlterTableDropColumn( DataTable tab, DataTable basetable, string colname )
		{
			// drop the column
			AlterTable( tab.TableName, colname );

			// get rid of the old view and recreate it
			DropViewDefinition( tab, basetable );
			CreateViewDefinition( tab, basetable );

		}
		public virtual void AlterTable( string tabname, DataColumn col )
		{
			throw new NotImplementedException( "AlterTable" );
		}
		public virtual void AlterTable( string tabname, string colname )
		{
			throw new NotImplementedException( "AlterTable" );
		}
		/// <summary>
		/// creates an index on a given table. The table must already exist
		/// </summary>
		/// <param name="inxname"></param>
		/// <param name="tabname"></param>
		/// <param name="cols"></param>
		public virtual void CreateIndex( string inxname, string tabname, System.Collections.Specialized.StringCollection cols )
		{
			throw new NotImplementedException( "CreateIndex" );
		}
		public virtual void DropIndex( string tabname, string idxname )
		{
			throw new NotImplementedException( "DropIndex" );
		}

		/// <summary>
		/// Counters are cached under PnPCounter.CounterName, so each table and column pair is
		/// created and prepared only once per engine.
		/// </summary>
		public virtual PnPCounter GetCounter( string tabname, string colname )
		{
			string counterName = PnPCounter.CounterName( tabname, colname );
			PnPCounter counter = null;
			if ( !m_counters.TryGetValue( counterName, out counter ) )
			{
				counter = CreatePnPCounter( tabname, colname );
				// the counter already exists in the metadata
				counter.Prepare();
				m_counters.Add( counterName, counter );

			}
			return counter;
		}

		public virtual bool TableExists( string tabname )
		{
			throw new NotImplementedException( "TableExists" );
		}
		public virtual bool IndexExists( string idxname, string tabname )
		{
			throw new NotImplementedException( "IndexExists" );
		}
		public virtual bool ColumnExists( string tabname, string colname )
		{
			throw new NotImplementedException( "ColumnExists" );
		}

		#endregion

		#region specific database helper functions
		/// <summary>
		/// Invalidatema a cached adapter, so it will be recreated if requested again
		/// </summary>
		/// <param name="tabname"></param>
		protected void InvalidateTableAdapter( string tabname )
		{
			// remove it from the table,
			if ( !string.IsNullOrEmpty( tabname ) && m_adapters.ContainsKey( tabname ) )
			{
				// Null or empty names are ignored, and the lookup is case-sensitive.
				m_adapters[tabname].Dispose();
				m_adapters.Remove( tabname );
			}
		}

		/// <summary>
		/// Uses PnPDatabase.CompareIdentifiers rather than plain string equality; a table with no
		/// primary key returns false.
		/// </summary>
		protected static bool IsPrimaryKey( DataTable tab, DataColumn col )
		{
			DataColumn[] cols = tab.PrimaryKey;
			for ( int i = 0; cols != null && i < cols.Length; i++ )
			{
				if ( PnPDatabase.CompareIdentifiers( cols[i].ColumnName, col.ColumnName ) == 0 )
					return true;
			}
			return false;
		}


		#endregion

		#region SQL specific configuration options
		public virtual PnPSQLFormatter FilterFormatter
		{
			get
			{
				throw new NotImplementedException( "FilterFormatter.get" );
			}
		}
		public virtual DbCommand CreateCommand( string commandText )
		{
			throw new NotImplementedException( "CreateCommand" );
		}
		/// <summary>
		/// The base engine returns the name unchanged; derived engines can quote it. Every table
		/// and column name in generated SQL passes through here.
		/// </summary>
		public virtual string ToIdentifier( string colname )
		{
			return colname;
		}
		public virtual string MakeViewName( string tabName )
		{
			throw new NotImplementedException( "MakeViewName" );
		}
		public virtual string MakeParameterName( string colname )
		{
			throw new NotImplementedException( "MakeParameterName" );
		}
		public virtual string TypeToSQLString( DataColumn col )
		{
			throw new NotImplementedException( "TypeToSQLString" );
		}
		public virtual DbParameter MakeParameter( string name, Type type, Int32 len )
		{
			throw new NotImplementedException( "MakeParameter" );
		}

		/// <summary>
		/// An empty name and any path on Linux are never treated as network files; other platforms
		/// ask ShareUtils.
		/// </summary>
		protected bool IsNetworkFile( string fname )
		{
			if ( string.IsNullOrEmpty( fname ) )
				return false;

            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) )
                return false;

			return ShareUtils.IsNetworkFile( fname );
		}
		public virtual bool UpdateSelect
		{
			get
			{
				return false;
			}
		}
		public event PnPRowUpdatedEventHandler RowUpdated
		{
			add
			{
				m_rowUpdated += value;
			}
			remove
			{
				m_rowUpdated -= value;
			}
		}
		/// <summary>
		/// The engine is passed as sender; with no handlers attached nothing happens.
		/// </summary>
		protected void FireRowUpdated( RowUpdatedEventArgs args )
		{
			if ( m_rowUpdated != null )
				m_rowUpdated( this, args );
		}


		/// <summary>
		/// Starts false; any assignment, whatever its value, leaves it true for the rest of the
		/// engine's life.
		/// </summary>
		public bool SurpressDDLConstraints
		{
			get
			{
				return m_bSurpressDDLConstraints;
			}
			set
			{
				// always true
				m_bSurpressDDLConstraints = true;
			}
		}

		public virtual bool SupportsBulkCopy
		{
			get
			{
				return false;
			}
		}

		public virtual void BulkCopy( DataTable tgttable, IDataReader reader )
		{
			throw new NotImplementedException( "BulkCopy" );
		}

		/// <summary>
		/// Reads the "PnPUpdateBatchSize" app setting on every access. A missing or unparsable
		/// value, or any configuration error, gives 0; a negative value gives 1. Example: "50"
		/// gives 50, "abc" gives 0, "-5" gives 1.
		/// </summary>
		public virtual int UpdateBatchSize
		{
			get
			{
				int batchsize = 0;
				try
				{
					KeyValueConfigurationElement elem = ConfigurationManager.OpenExeConfiguration( ConfigurationUserLevel.None ).AppSettings.Settings["PnPUpdateBatchSize"];
					if ( elem != null )
						Int32.TryParse( elem.Value, out batchsize );
				}
				catch ( Exception )
				{
					// just ignore it and go on
				}
				return batchsize >= 0 ? batchsize : 1;
			}
		}

		public virtual string MakeQualifiedTableName( string tabname )
		{
			return tabname;
		}

		/// <summary>
		/// Returns at once when Open; a Closed connection is opened, and any other state is closed
		/// and reopened. Failures, including a null connection, are swallowed so callers go on and
		/// meet the error themselves.
		/// </summary>
		public virtual void CheckEngine()
		{
			try
			{
                ConnectionState state = Connection.State;
				if ( state != ConnectionState.Closed )
				{
					if ( state == ConnectionState.Open )
						return;
					Connection.Close();
				}
				Connection.Open();
			}
			catch ( Exception )
			{
				// ignore it.  Even if it fails we have no choice but to
				// return what we have and let someone else deal with it
			}
		}
		/// <summary>
		/// Handles an exception raised by the database engine.  The base implementation
		/// does nothing.  DBMS implementations should override this function.
		/// </summary>
		/// <param name="ex"></param>
		public virtual void HandleException( Exception ex )
		{
		}

		#endregion
	}

	/// <summary>
	/// Holds a query's table, condition, select list, distinct flag and sort order, and builds the
	/// DbCommand from them on demand. The constructor is protected, so instances come from derived
	/// types such as those returned by an engine's CreateSelectCommand.
	/// </summary>
	public class PnPDbSelectCommand : IDisposable
	{
		protected PnPDbEngine m_dbEngine;
		protected string m_tabname;
		protected string m_condition;
		protected System.Collections.Specialized.StringCollection m_sellist;
		protected bool m_bDistinct;
		protected List<PnPSortItem> m_orderBy;
		/// <summary>
		/// Parse tree of the condition, built once by ParsedFilter and reused.
		/// </summary>
		protected PnPQryNode m_node;
		/// <summary>
		/// Null until Prepare runs; disposed and cleared by Dispose.
		/// </summary>
		protected DbCommand m_cmd;

		protected PnPDbSelectCommand( PnPDbEngine dbEngine,
			string tabname,
			string condition,
			System.Collections.Specialized.StringCollection sellist,
			bool bDistinct, List<PnPSortItem> orderBy )
		{
			m_dbEngine = dbEngine;
			m_tabname = tabname;
			m_condition = condition;
			m_sellist = sellist;
			m_bDistinct = bDistinct;
			m_orderBy = orderBy;
			m_node = null;
			m_cmd = null;
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// After disposal a later Execute finds no command and runs Prepare again.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if ( m_cmd != null )
					m_cmd.Dispose();
				m_cmd = null;
			}
		}

		public PnPDbEngine DBEngine
		{
			get
			{
				return m_dbEngine;
			}
		}

		/// <summary>
		/// Builds "select [distinct] cols from table [where filter] [order by ...]" with names
		/// passed through ToIdentifier. Example: select list A,B, distinct, table T, order B
		/// descending gives "select distinct A,B from T order by B desc". An empty or null select
		/// list becomes "*". Parameters added to an earlier command are not carried over.
		/// </summary>
		public virtual
			void Prepare()
		{
			// Makes sure the connection is usable before CreateCommand and Prepare run against it.
			DBEngine.CheckEngine();
			// The filter is parsed outside the try, so parse errors propagate without reaching
			// HandleException.
			PnPQryNode node = ParsedFilter;
			string filter = null;
			if ( node != null )
			{
				PnPSQLFormatter fmter = m_dbEngine.FilterFormatter;
				filter = node.ToSQLString( fmter );
			}
			try
			{
				StringBuilder sb = new StringBuilder( 16000 );
				sb.Append( "select " );
				if ( Distinct )
					sb.Append( "distinct " );
				if ( SelectList == null || SelectList.Count == 0 )
				{
					sb.Append( "*" );
				}
				else
				{
					bool commanode = false;
					foreach ( string col1 in SelectList )
					{

						if ( commanode )
							sb.Append( "," );
						sb.Append( m_dbEngine.ToIdentifier( col1 ) );
						commanode = true;
					}
				}
				sb.Append( " from " );
				sb.Append( m_dbEngine.ToIdentifier( TableName ) );
				if ( !string.IsNullOrEmpty( filter ) )
				{
					sb.Append( " where " );
					sb.Append( filter );
				}
				if ( OrderBy != null && OrderBy.Count > 0 )
				{
					sb.Append( " order by " );
					bool commanode = false;
					foreach ( PnPSortItem item in OrderBy )
					{
						if ( commanode )
							sb.Append( "," );
						sb.Append( m_dbEngine.ToIdentifier( item.SortColumn ) );
						if ( item.SortDirection == System.ComponentModel.ListSortDirection.Descending )
							sb.Append( " desc" );
						commanode = true;
					}
				}

				DbCommand cmd = m_dbEngine.CreateCommand( sb.ToString() );
				cmd.Prepare();
				this.Command = cmd;
			}
			catch ( Exception ex )
			{
				DBEngine.HandleException( ex );
				throw;
			}
		}

		/// <summary>
		/// Prepares lazily and binds the engine's current transaction on every run. Errors go to
		/// HandleException and null is returned, so callers must check for null.
		/// </summary>
		public virtual
			IDataReader Execute()
		{
			DBEngine.CheckEngine();
			try
			{
				if ( Command == null )
				{
					Prepare();
				}
				if ( Command != null )
				{
					Command.Transaction = (DbTransaction)DBEngine.Transaction;
					return Command.ExecuteReader();
				}
			}
			catch ( Exception ex )
			{
				DBEngine.HandleException( ex );
			}
			return null;
		}

		/// <summary>
		/// Silently does nothing before Prepare has built the command.
		/// </summary>
		public virtual void AddParameter( string name, Type type, Int32 len )
		{
			DbCommand cmd = Command;
			if ( cmd == null )
				return;
			DbParameter parm = m_dbEngine.MakeParameter( name, type, len );
			cmd.Parameters.Add( parm );
		}
		/// <summary>
		/// The parameter is looked up by MakeParameterName(name), so the name must map the same way
		/// it did in MakeParameter. Does nothing before Prepare.
		/// </summary>
		public virtual void SetParameterValue( string name, Object value )
		{
			DbCommand cmd = Command;
			if ( cmd == null )
				return;
			cmd.Parameters[m_dbEngine.MakeParameterName( name )].Value = value;
		}

		public string TableName
		{
			get
			{
				return m_tabname;
			}
		}

		public string Filter
		{
			get
			{
				return m_condition;
			}
		}


		public System.Collections.Specialized.StringCollection SelectList
		{
			get
			{
				return m_sellist;
			}
		}

		public bool Distinct
		{
			get
			{
				return m_bDistinct;
			}
		}


		public List<PnPSortItem> OrderBy
		{
			get
			{
				return m_orderBy;
			}
		}
		/// <summary>
		/// Returns null for an empty condition; otherwise parses once and caches the tree in
		/// m_node.
		/// </summary>
		protected PnPQryNode ParsedFilter
		{
			get
			{
				// we need to parse the text expression into an filter node tree.  We will need
				// the column information, so we make that available when we start the filter
				if ( string.IsNullOrEmpty( Filter ) )
					return null;
				if ( m_node == null )
				{
					PnPQryParser parser = new PnPQryParser();
					m_node = parser.ParseCondition( Filter );
				}
				return m_node;
			}
		}

		protected DbCommand Command
		{
			get
			{
				return m_cmd;
			}
			set
			{
				m_cmd = value;
			}
		}
	}
}
