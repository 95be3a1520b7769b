/*
 * Keeps a local file-backed copy of a master database and lets callers use both through one engine
 * interface. Schema and transaction calls go to the master engine and are mirrored on the cache
 * engine when one is open. Row reads go to the cache if there is one, else to the master. Open
 * decides whether a cache is used, then opens and validates an existing file or builds a new one.
 * Synchronization merge-scans id-sorted rows from both sides and sorts the differences into
 * per-class add, delete and modify lists. It applies them, with their row-relation and
 * relationship rows, in one cache transaction, and lookup commands are prepared lazily and
 * released on Disconnect or Dispose.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using DbEng = Autodesk.ProcessPower.DataObjects.DbEngine;
using System.Text;
using Autodesk.ProcessPower.Common;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Derives from PnPDbEngine so it can stand in for the master engine; m_dbEngine is the master
	/// and m_cacheEngine, when not null, is the local copy that reads prefer.
	/// </summary>
	internal class PnPPersistentCache : DbEng.PnPDbEngine
	{
		/// <summary>
		/// Set only by the constructor; when false, Open(bool) returns true without opening or
		/// creating a cache file.
		/// </summary>
		protected bool						m_bUsingLocalPersistentCache;
		/// <summary>
		/// Lets Open(bool) keep a cache even when the master engine reports a local database.
		/// </summary>
		protected bool						m_bForceUsingLocalCache;
		/// <summary>
		/// Forces Open(bool) to delete an existing cache file whatever its own argument says.
		/// </summary>
		protected bool						m_bForceDropExistingCache;
		/// <summary>
		/// When true, Create also copies row relations, data tables and relationship tables,
		/// instead of only metadata and the PnPBase table.
		/// </summary>
		protected bool						m_bFullBuildOnCreate;
		/// <summary>
		/// Backs PostponedCommit; while true, EndCacheTransaction returns without committing or
		/// rolling back, leaving the open cache transaction to a later caller.
		/// </summary>
		protected bool						m_bPostponeCacheCommit;
		/// <summary>
		/// Source of the in-memory schema (tables, relationship types, metadata DataTables) and of
		/// the DbId that a cache file must match.
		/// </summary>
		protected PnPDatabase				m_db;
		protected DbEng.PnPDbEngine			m_dbEngine;
		/// <summary>
		/// Null until Open(string) or Create succeeds, and reset to null when either fails; every
		/// mirrored call checks it, and reads fall back to the master engine while it is null.
		/// </summary>
		protected DbEng.PnPDbEngine			m_cacheEngine;
		/// <summary>
		/// Prepared lookup commands; each is built on first use by its property and disposed and
		/// cleared by ReleasePreparedCommands.
		/// </summary>
		protected DbEng.PnPDbSelectCommand	m_rowrelchecker;
		protected DbEng.PnPDbSelectCommand	m_rowrelationgetter;
		protected DbEng.PnPDbSelectCommand	m_rowchecker;
		protected DbEng.PnPDbSelectCommand	m_rowclasschecker;
		protected DbEng.PnPDbSelectCommand	m_cacherowsynchchecker;
		protected DbEng.PnPDbSelectCommand	m_dbrowsynchchecker;
		/// <summary>
		/// Prepared relationship select commands keyed by relationship type name, compared
		/// case-insensitively, and filled by GetRelationshipReaderCommand.
		/// </summary>
		protected Dictionary<string, DbEng.PnPDbSelectCommand> m_relreaders;

		/// <summary>
		/// Only stores settings and creates the empty command dictionary; no engine is connected
		/// and no file is touched until Connect and Open run.
		/// </summary>
		public PnPPersistentCache (PnPDatabase db, DbEng.PnPDbEngine dbeng, bool bUsingLocalCache, bool bForceUsingLocalCache , bool bDropExistingCache, bool bFullBuildOnCreate)
		{
			m_db = db;
			m_dbEngine = dbeng;
			m_bUsingLocalPersistentCache = bUsingLocalCache;
			m_bForceUsingLocalCache		 = bForceUsingLocalCache;
			m_bForceDropExistingCache	 = bDropExistingCache;
			m_bFullBuildOnCreate		 = bFullBuildOnCreate;
			m_bPostponeCacheCommit		 = false;
			m_rowrelchecker				 = null;
			m_rowrelationgetter			 = null;
			m_rowchecker				 = null;
			m_rowclasschecker			 = null;
			m_cacherowsynchchecker		 = null;
			m_dbrowsynchchecker			 = null;
			m_relreaders				 = new Dictionary<string, DbEng.PnPDbSelectCommand>(StringComparer.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Prepared commands are released before the cache engine is disconnected and disposed,
		/// since they may have been built on it; the master engine is not disposed here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_cacheEngine!=null)
				{
					ReleasePreparedCommands();
					m_cacheEngine.Disconnect();
					m_cacheEngine.Dispose();
				}

				m_cacheEngine = null;
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// True while a master engine is held; DropDatabase sets m_dbEngine to null, after which
		/// this is false.
		/// </summary>
		public bool HasEngine
		{
			get { return m_dbEngine!=null; }
		}

		#region Database/Transaction Management
		/// <summary>
		/// The Connect overloads connect only the master engine; the cache engine gets its own
		/// connection in Open(string) or Create.
		/// </summary>
		public override void Connect(Dictionary<string, object> connparams)
		{
			if (DBEngine!=null)
				DBEngine.Connect(connparams);
		}

		public override void Connect(Dictionary<string,object> connparams, DbEng.PnPConnectionMode mode)
		{
			if (DBEngine != null)
				DBEngine.Connect(connparams, mode);
		}

		public override void Connect(IDbConnection conn, Dictionary<string,object> connparams, DbEng.PnPConnectionMode mode, bool takeOwnership)
		{
			if (DBEngine != null)
				DBEngine.Connect(conn, connparams, mode, takeOwnership);
		}

		/// <summary>
		/// Prepared commands are dropped first because they may have been built on the master
		/// engine, which is about to disconnect; the cache engine stays connected until Dispose.
		/// </summary>
		public override void Disconnect()
		{
			ReleasePreparedCommands ();

			if (DBEngine!=null)
				DBEngine.Disconnect();
		}

		/// <summary>
		/// The master transaction starts first so that, if starting the cache transaction throws,
		/// the master one can be rolled back before the exception is rethrown, leaving neither
		/// open.
		/// </summary>
		public override void StartTransaction()
		{
			if (DBEngine!=null)
				DBEngine.StartTransaction();

			try
			{
				if (m_cacheEngine!=null)
					m_cacheEngine.StartTransaction();
			}
			catch (Exception)
			{
				if (DBEngine!=null)
					DBEngine.RollbackTransaction();

				throw;
			}
		}

		/// <summary>
		/// The master commits first; if either the master or the cache commit throws, the cache
		/// transaction is rolled back and the exception rethrown, so a master commit failure also
		/// discards the cache's pending changes.
		/// </summary>
		public override void CommitTransaction()
		{
			try
			{
				if (DBEngine!=null)
					DBEngine.CommitTransaction();

				if (m_cacheEngine!=null)
					m_cacheEngine.CommitTransaction();
			}
			catch (Exception)
			{
				if (m_cacheEngine!=null)
					m_cacheEngine.RollbackTransaction();

				throw;
			}
		}

		/// <summary>
		/// Both rollbacks are attempted even if the first fails: a master error is held and
		/// rethrown after the cache rollback, while cache errors are swallowed.
		/// </summary>
		public override void RollbackTransaction()
		{
			Exception dbexc = null;

			try
			{
				if (DBEngine!=null)
					DBEngine.RollbackTransaction();
			}
			catch (Exception exc)
			{
				dbexc = exc;
			}

			try
			{
				if (m_cacheEngine!=null)
					m_cacheEngine.RollbackTransaction();
			}
			catch (Exception)
			{
				// ignore errors from rolling back a cache transaction
			}

			if (dbexc!=null)
				throw dbexc;
		}
		#endregion Database/Transaction Management

		/// <summary>
		/// Either adapter can be null when the matching engine is absent or FindAdapter returns
		/// none; the wrapper is built with both exactly as found.
		/// </summary>
		public PnPPersistentCacheDataAdapter GetAdapter(DataTable tab)
		{
			DbDataAdapter dbda = null;
			DbDataAdapter cacheda = null;

			if (DBEngine!=null)
				dbda = DBEngine.FindAdapter(tab);

			if (m_cacheEngine!=null)
				cacheda = m_cacheEngine.FindAdapter(tab);

			return new PnPPersistentCacheDataAdapter(this, dbda, cacheda);
		}

		#region DataEngine methods
		/// <summary>
		/// Both engines' adapters for the table are invalidated, the cache's first.
		/// </summary>
		public override void InvalidateTableAdapter(DataTable tab)
		{
			if (m_cacheEngine!=null)
				m_cacheEngine.InvalidateTableAdapter(tab);

			if (DBEngine!=null)
				DBEngine.InvalidateTableAdapter(tab);
		}

		/// <summary>
		/// CacheDbEngineForExecute picks the cache engine when one is open and the master
		/// otherwise, so with no cache these reader overloads query the master directly.
		/// </summary>
		public override IDataReader GetReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
		{
			// route reader requests for cached tables to the cache database
			return CacheDbEngineForExecute.GetReader(tabname, pkname, rowids, filter, sellist, bDistinct, orderBy);
		}

		public override IDataReader GetViewReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
		{
			// route reader requests for cached tables to the cache database
			return CacheDbEngineForExecute.GetViewReader(tabname, pkname, rowids, filter, sellist, bDistinct, orderBy);
		}

		public override IDataReader GetRowReader(string tabname, string pkname, int rowid, StringCollection sellist)
		{
			// route reader requests for cached tables to the cache database
			return CacheDbEngineForExecute.GetRowReader(tabname, pkname, rowid, sellist);
		}
		public override IDataReader GetRowViewReader(string tabname, string pkname, int rowid,StringCollection sellist)
		{
			// route reader requests for cached tables to the cache database
			return CacheDbEngineForExecute.GetRowViewReader(tabname, pkname, rowid,sellist);
		}
		/// <summary>
		/// The master table is created only if missing, but the cache table is always dropped
		/// (errors ignored, e.g. when it does not exist yet) and rebuilt from the current
		/// DataTable. DDL constraints are suppressed for the cache copy, and the previous flag is
		/// restored in finally even when creation throws.
		/// </summary>
		public override void CreateTable(DataTable tab, DataTable basetable)
		{
			if (DBEngine!=null && !DBEngine.TableExists(tab.TableName))
				DBEngine.CreateTable(tab, basetable);

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.DropTable(tab.TableName);
				}
				catch {}

				bool bSurpress = m_cacheEngine.SurpressDDLConstraints;

				m_cacheEngine.SurpressDDLConstraints = true;

				try
				{
					m_cacheEngine.CreateTable(tab, basetable);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					m_cacheEngine.SurpressDDLConstraints = bSurpress;
				}
			}
		}

		/// <summary>
		/// Same steps as the overload above without a base table: master created only if missing,
		/// cache table dropped (errors ignored) and recreated with constraints suppressed, flag
		/// restored in finally.
		/// </summary>
		public override void CreateTable(DataTable tab)
		{
			if (DBEngine!=null && !DBEngine.TableExists(tab.TableName))
				DBEngine.CreateTable(tab);

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.DropTable(tab.TableName);
				}
				catch {}

				bool bSurpress = m_cacheEngine.SurpressDDLConstraints;

				m_cacheEngine.SurpressDDLConstraints = true;

				try
				{
					m_cacheEngine.CreateTable(tab);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					m_cacheEngine.SurpressDDLConstraints = bSurpress;
				}
			}
		}

		/// <summary>
		/// Master drop errors propagate; a cache drop failure, such as for a table never created in
		/// the cache, is ignored.
		/// </summary>
		public override void DropTable(string tabname)
		{
			if (DBEngine!=null)
				DBEngine.DropTable(tabname);

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.DropTable(tabname);
				}
				catch {}
			}
		}

		/// <summary>
		/// The master index is created only when missing; the cache index is dropped (errors
		/// ignored) and recreated, and a failure of that final CreateIndex propagates.
		/// </summary>
		public override void CreateIndex(string inxname, string tabname, StringCollection cols)
		{
			if (DBEngine!=null && !DBEngine.IndexExists(inxname, tabname))
				DBEngine.CreateIndex(inxname, tabname, cols);

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.DropIndex(tabname, inxname);
				}
				catch {}

				m_cacheEngine.CreateIndex(inxname, tabname, cols);
			}
		}

		/// <summary>
		/// Unlike DropTable, failures from either engine propagate, including one for a cache index
		/// that does not exist.
		/// </summary>
		public override void DropIndex(string tabname, string inxname)
		{
			if (DBEngine!=null)
				DBEngine.DropIndex(tabname, inxname);

			if (m_cacheEngine!=null)
				m_cacheEngine.DropIndex(tabname, inxname);
		}

		/// <summary>
		/// Returns true only when each engine present has the table, and true when neither engine
		/// exists. Example: master has it and cache lacks it gives false; if the master lacks it,
		/// false is returned without asking the cache.
		/// </summary>
		public override bool TableExists(string tabname)
		{
			bool bExists = true;

			if (DBEngine!=null)
				bExists = DBEngine.TableExists(tabname);

			if (!bExists)
				return bExists;

			if (m_cacheEngine!=null)
				bExists = m_cacheEngine.TableExists(tabname);
						
			return bExists;
		}
		/// <summary>
		/// Same rule as TableExists: false as soon as the master lacks the index, otherwise the
		/// cache's answer if a cache exists.
		/// </summary>
		public override bool IndexExists(string idxname, string tabname)
		{
			bool bExists = true;

			if (DBEngine!=null)
				bExists = DBEngine.IndexExists(idxname, tabname);

			if (!bExists)
				return bExists;

			if (m_cacheEngine!=null)
				bExists = m_cacheEngine.IndexExists(idxname, tabname);
						
			return bExists;
		}

		/// <summary>
		/// Same rule as TableExists, applied to one column of a table.
		/// </summary>
		public override bool ColumnExists(string tabname, string colname)
		{
			bool bExists = true;

			if (DBEngine!=null)
				bExists = DBEngine.ColumnExists(tabname, colname);

			if (!bExists)
				return bExists;

			if (m_cacheEngine!=null)
				bExists = m_cacheEngine.ColumnExists(tabname, colname);
						
			return bExists;
		}

		/// <summary>
		/// View definitions are sent to both engines without existence checks; a failure on either
		/// propagates.
		/// </summary>
		public override void CreateViewDefinition(DataTable tab, DataTable basetab)
		{
			if (DBEngine!=null)
				DBEngine.CreateViewDefinition(tab, basetab);

			if (m_cacheEngine!=null)
				m_cacheEngine.CreateViewDefinition(tab, basetab);
		}

		/// <summary>
		/// Mirrors CreateViewDefinition in the same master-then-cache order.
		/// </summary>
		public override void DropViewDefinition(DataTable tab, DataTable basetable)
		{
			if (DBEngine!=null)
				DBEngine.DropViewDefinition(tab, basetable);

			if (m_cacheEngine!=null)
				m_cacheEngine.DropViewDefinition(tab, basetable);
		}

		/// <summary>
		/// Each engine is altered only if it already has the table, so a table not yet created in
		/// the cache is skipped without error.
		/// </summary>
		public override void AlterTable(string tabname, DataColumn col)
		{
			if (DBEngine!=null && DBEngine.TableExists(tabname))
				DBEngine.AlterTable(tabname, col);

			if (m_cacheEngine!=null && m_cacheEngine.TableExists(tabname))
				m_cacheEngine.AlterTable(tabname, col);
		}

		/// <summary>
		/// Same per-engine existence check as the DataColumn overload, here given a column name.
		/// </summary>
		public override void AlterTable(string tabname, string colname)
		{
			if (DBEngine!=null && DBEngine.TableExists(tabname))
				DBEngine.AlterTable(tabname, colname);

			if (m_cacheEngine!=null && m_cacheEngine.TableExists(tabname))
				m_cacheEngine.AlterTable(tabname, colname);
		}

		/// <summary>
		/// The master column is added only where the table exists; the cache call runs regardless,
		/// and any cache failure, including a missing cache table, is swallowed.
		/// </summary>
		public override void AlterTableAddColumn(DataTable tab, DataTable basetable, string colname)
		{
			if (DBEngine!=null && DBEngine.TableExists(tab.TableName))
				DBEngine.AlterTableAddColumn(tab, basetable, colname);

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.AlterTableAddColumn(tab, basetable, colname);
				}
				catch {}
			}
		}

		/// <summary>
		/// Same pattern as AlterTableAddColumn: the master side is guarded by TableExists and cache
		/// failures are swallowed.
		/// </summary>
		public override void AlterTableDropColumn(DataTable tab, DataTable basetable, string colname)
		{
			if (DBEngine!=null && DBEngine.TableExists(tab.TableName))
				DBEngine.AlterTableDropColumn(tab, basetable, colname);

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.AlterTableDropColumn(tab, basetable, colname);
				}
				catch {}
			}
		}
		#endregion DataEngine methods

		#region Properties
		public PnPDatabase Database
		{
			get { return m_db; }
		}
		/// <summary>
		/// Null when no cache is open; unlike CacheDbEngineForExecute it does not fall back to the
		/// master.
		/// </summary>
		public DbEng.PnPDbEngine CacheDbEngine
		{
			get { return m_cacheEngine; }			
		}
		public DbEng.PnPDbEngine DBEngine
		{
			get { return m_dbEngine;  }
		}

		/// <summary>
		/// Resolves to the cache engine if open, else the master engine, and to null only when both
		/// are null. Lazily prepared commands capture whichever engine this returns at their first
		/// use.
		/// </summary>
		public DbEng.PnPDbEngine CacheDbEngineForExecute
		{
			get { return  m_cacheEngine!=null ? m_cacheEngine : DBEngine; }
		}
		#endregion Properties

		#region Database Management
		/// <summary>
		/// Returns true when no cache is wanted (local cache disabled, or a local master database
		/// without the force flag); reads then go to the master alone. Otherwise it creates a new
		/// file, opens the existing one, or deletes and rebuilds a file that cannot be opened. Any
		/// exception in those steps yields false, and the inner methods leave m_cacheEngine null on
		/// failure.
		/// </summary>
		public bool Open (bool bDropExistingCache)
		{
			string				cachefolder = null;
			string				cachefname  = null;

			// Computes the cache folder and file path from the database id and the master engine
			// name; both are needed before the drop check below.
			GetCacheFolderFileName (out cachefolder, out cachefname);

			// blow away the cache if specified
			if (bDropExistingCache || m_bForceDropExistingCache)
			{
				// The file is deleted before the local-cache checks, so a drop request removes a
				// stale file even when no cache will be used.
				if (File.Exists(cachefname))
					File.Delete(cachefname);
			}

			// Returning true here leaves m_cacheEngine null, so all reads and writes go to the
			// master engine.
			if (!m_bUsingLocalPersistentCache)
				return true;		// no local cache requested

			// Don't even bother with a cache on localhost
			if (!m_bForceUsingLocalCache && DBEngine.IsLocalDatabase)
				return true;

			// if an existing cache file cannot be opened, generate a new file
			bool bOpen = false;

			// Every exception in the folder and file steps, including directory creation or
			// File.Delete failures, is swallowed and leaves bOpen false.
			try
			{
				if (!Directory.Exists(cachefolder))
					Directory.CreateDirectory(cachefolder);

				if (!File.Exists(cachefname))
				{
					bOpen = Create(cachefname);
				}
				else
				{
					// False covers both an unreadable file and a cache whose stored database id
					// differs from m_db.DbId; either way the file is deleted and rebuilt.
					bOpen = Open(cachefname);

					if (!bOpen)
					{
						File.Delete(cachefname);
						bOpen = Create (cachefname);
					}
				}
			}
			catch (Exception)
			{
			}
			
			return bOpen;
		}

		/// <summary>
		/// Connects a new cache engine to fname and accepts the file only if the DBID stored in its
		/// DATABASE table equals m_db.DbId; a DATABASE table with no rows leaves the result true.
		/// After the id check SynchronizeMetadata runs, and on a mismatch or any exception the
		/// engine is disconnected and m_cacheEngine reset to null.
		/// </summary>
		internal bool Open(string fname)
		{
			Dictionary<string,object> connparams = MakeConnectionParameters (fname);
			bool				bResult = true;

			try
			{
				m_cacheEngine = CreateCacheDbEngine ();

				m_cacheEngine.Connect(connparams);

				// check the database id of the cache against the master database
				StringCollection	sellist = new StringCollection();

				// Only the DBID column is selected, and only the first row returned is compared.
				sellist.Add(PnPInformationSchema.DATABASE_TABLE.DBID);

				using (DbEng.PnPDbSelectCommand selcmd = m_cacheEngine.CreateSelectCommand(PnPInformationSchema.DATABASE, null, sellist, false, null))
				{
					using (IDataReader reader = selcmd.Execute())
					{
						if (reader != null)
						{
							if (reader.Read())
							{
								Guid id = PnPHelpers.GetGuid(reader[0]);

								// A different id means the file was built for another database.
								if (!m_db.DbId.Equals(id))
									bResult = false;
							}

							reader.Close();
						}
					}
				}

				// Brings cache metadata up to the master's metadata revision; an exception here
				// also makes the open fail.
				SynchronizeMetadata ();
			}
			catch (Exception)
			{
				bResult = false;
			}

			// On failure m_cacheEngine is cleared so later calls fall back to the master engine.
			if (!bResult)
			{
				if (m_cacheEngine!=null)
				{
					m_cacheEngine.Disconnect();
					m_cacheEngine = null;
				}
			}

			return bResult;
		}

		/// <summary>
		/// Creates a new cache file and, inside one cache transaction, builds the metadata tables,
		/// copies metadata rows, creates the PnPBase table and, when m_bFullBuildOnCreate is set,
		/// copies row relations, data tables and relationship tables. The transaction is committed
		/// before returning. On any exception it is rolled back, m_cacheEngine is set to null and
		/// false is returned; the file on disk is not removed here.
		/// </summary>
		internal bool Create(string fname)
		{
			Dictionary<string,object>	connparams = MakeConnectionParameters (fname);
			bool						bResult = false;
			
			try
			{
				m_cacheEngine = CreateCacheDbEngine ();

				// CreateDatabase makes the file before Connect opens it; Open(bool) calls this
				// only after the file is absent or has been deleted.
				m_cacheEngine.CreateDatabase(connparams);
				m_cacheEngine.Connect(connparams);

				m_cacheEngine.StartTransaction();

				// bResult is reused to hold the engine's original SurpressDDLConstraints value,
				// which finally restores; the method's result comes from the literal returns.
				bResult = m_cacheEngine.SurpressDDLConstraints;

				// Creates the structure of the metadata tables in the cache from the in-memory
				// DataSet before any metadata rows are copied into them.
				PnPDatabase.CreateMetadataTablesInStorage (m_cacheEngine, m_db.GetDataSet());

				// create the row in the database table
				DataTable tdb = m_db.GetDataTable(PnPInformationSchema.DATABASE);
				if (tdb.Rows.Count>0)
				{
					// DataRow.SetAdded changes the first DATABASE row's state to Added; ADO.NET
					// throws if the row is not Unchanged, which would abort the build through the
					// catch below.
					tdb.Rows[0].SetAdded();
				}

				// Each call copies one metadata table from DBEngine into the cache through
				// PnPDatabase.CopyTable, using the in-memory DataTable as the shared definition.
				CopyMetadataTable (PnPInformationSchema.TABLES);
				CopyMetadataTable (PnPInformationSchema.PROPERTIES);
				CopyMetadataTable (PnPInformationSchema.TABLEATTRIBUTES);
				CopyMetadataTable (PnPInformationSchema.COLUMNATTRIBUTES);
				CopyMetadataTable (PnPInformationSchema.RELATIONSHIPTYPES);
				CopyMetadataTable (PnPInformationSchema.ROLETYPES);
				CopyMetadataTable (PnPInformationSchema.RELATIONSHIPPROPERTIES);
				CopyMetadataTable (PnPInformationSchema.INDEXES);
				CopyMetadataTable (PnPInformationSchema.INDEXCOLUMNS);

				// Only PnPBase is created up front; other class tables are created on demand by
				// CreateTableInPersistentCache unless a full build runs.
				if (m_db.Tables.Contains(PnPDatabase.PnPBase))
					CreateTableInPersistentCache (m_db.Tables[PnPDatabase.PnPBase]);

				// A full build copies all row relations, every class table reachable from PnPBase
				// and every relationship table now, with DDL constraints suppressed; otherwise
				// these are filled later by synchronization as rows are requested.
				if (m_bFullBuildOnCreate)
				{
					// just surpress the constraints while we're copying "complete" databases
					m_cacheEngine.SurpressDDLConstraints = true;

					// populate the row relations table
					CopyMetadataTable(PnPInformationSchema.ROWRELATIONS);

					// copy all the data rows
					CopyDataTable ("PnPBase");

					// copy all the relationship tables
					PnPRelationshipTypes	rtcoll = m_db.RelationshipTypes;

					// One cache table per relationship type; types without relationships are
					// skipped inside CopyRelationshipTable.
					foreach (PnPRelationshipType rt in rtcoll)
					{
						CopyRelationshipTable (rt.Name);
					}
				}

				// add the DatabaseDescriptor to the Global store
				PnPDatabase.WriteDatabaseDescriptor (m_cacheEngine, m_db.GetDataSet());

				// finish the cache transaction here so that later readers don't run inside it
				EndCacheTransaction(true);

			}
			catch (Exception)
			{
				// just blow the cache away if there's an error
				EndCacheTransaction (false);
				// Cleared after EndCacheTransaction(false), which still needs the engine to roll
				// back; the finally block then skips restoring the constraint flag.
				m_cacheEngine = null;

				return false;
			}
			finally
			{
				if (m_cacheEngine!=null)
					m_cacheEngine.SurpressDDLConstraints = bResult;		// just better to be safe
			}

			return true;
		}

		/// <summary>
		/// Drops the master first and lets its errors propagate, so the cache is left in place if
		/// that fails. Cache drop errors are ignored, and in that case m_cacheEngine stays set.
		/// </summary>
		public override void DropDatabase()
		{
			if (m_dbEngine!=null)
			{
				m_dbEngine.DropDatabase();
				m_dbEngine = null;
			}

			if (m_cacheEngine!=null)
			{
				try
				{
					m_cacheEngine.DropDatabase();
					m_cacheEngine = null;
				}
				catch {}
			}
		}
		#endregion Database Management

		#region Caching
		internal void CopyMetadataTable(string tabname)
		{
			// The same in-memory DataTable serves as source and target definition for CopyTable,
			// which reads from DBEngine and writes to the cache.
			DataTable tab = m_db.GetDataTable(tabname);

			// copy the table schema
			PnPDatabase.CopyTable (DBEngine, m_cacheEngine, tab, tab);
		}

		/// <summary>
		/// Walks the class hierarchy downward from pnptabname. Each class with rows gets its cache
		/// table (given its base table unless it is the principal base) and its metadata copied,
		/// then its derived classes are processed; a class without rows ends the walk for its whole
		/// branch.
		/// </summary>
		internal void CopyDataTable(string pnptabname)
		{
			PnPTable		pnptab		= m_db.Tables[pnptabname];

			if (pnptab.HasRows)
			{
				DataTable			tab		= pnptab.AsDataTable();
				DataTable			basetab	= pnptab.IsPrincipalBase
											? null : pnptab.BaseTable.AsDataTable();

				m_cacheEngine.CreateTable(tab, basetab);

				// copy the extended properties
				CopyMetadataTable (tab.TableName);

				// process the derived tables
				foreach (string tname in pnptab.DerivedTables)
				{
					CopyDataTable (tname);
				}
			}
		}

		// copy all the relationships
		internal void CopyRelationshipTable(string rtname)
		{
			// Creates a relationship type's cache table and copies its metadata when the type has
			// relationships, then adds one index per role named '<type>_<n>'. Example: type 'Link'
			// with roles A and B gets 'Link_0' on A and 'Link_1' on B.
			PnPRelationshipType			rtype = m_db.RelationshipTypes[rtname];

			if (rtype.HasRelationships)
			{
				DataTable				tab	  = rtype.AsDataTable();

				// create an empty relationship table
				m_cacheEngine.CreateTable(tab, null);

				// copy the extended properties
				CopyMetadataTable (tab.TableName);

				// generate role indices
				uint				jdx = 0;

				foreach (PnPRoleType rolet in rtype.RoleTypes)
				{
					string			inxname = string.Format("{0}_{1}", rtype.Name, jdx++);
					StringCollection collist= new StringCollection();

					// The loop stops at the first index name that already exists and creates none
					// after it.
					if (m_cacheEngine.IndexExists(inxname, tab.TableName))
						break;	// they can't all be missing

					collist.Add(rolet.Name);

					m_cacheEngine.CreateIndex(inxname, rtype.AsDataTable().TableName, collist);
				}
			}
		}
		#endregion Caching

		#region Private Properties
		// PostponedCommit is used to keep the cache transaction open when doing cache synch
		// operations.
		internal bool PostponedCommit
		{
			get { return m_bPostponeCacheCommit; }
			set { m_bPostponeCacheCommit = value; }
		}

		/// <summary>
		/// Called after each cache-only transaction in this class; does nothing without a cache
		/// engine or while PostponedCommit is set, so an outer caller can group several
		/// synchronizations into one commit.
		/// </summary>
		internal void EndCacheTransaction (bool bCommit)
		{
			if (m_cacheEngine == null)
				return;

			if (PostponedCommit)
				return;			// ignore these requests, because we're doing the commit later

			if (bCommit)
			{
				m_cacheEngine.CommitTransaction();
			}
			else
			{
				m_cacheEngine.RollbackTransaction();
			}
		}
		#endregion Private Properties
		#region Row Access
		// GetRowClassName - if the row is not in the cache, this will check the master database
		// and add the row into the cache
		public string GetRowClassName (int rowid)
		{
			// Returns null when no lookup command can be built, the class name when found, and an
			// empty string when the row exists in neither store. With a cache open, a first miss
			// triggers a single-row synchronization from the master and one retry.
			string sclass = string.Empty;

			DbEng.PnPDbSelectCommand cmd		= RowClassChecker;
			IDataReader				 ireader	= null;

			if (cmd==null)
				return null;

			// The prepared command and its p1 parameter are shared by all users of
			// RowClassChecker, so each call sets p1 before executing.
			cmd.SetParameterValue("p1", rowid);

			ireader = cmd.Execute ();

			try
			{
				if (ireader!=null && ireader.Read ())
				{
					sclass = ireader.GetString(0);
				}
				else if (m_cacheEngine!=null)
				{
					// if we didn't find the row, check the master database
					// for the row and add it to the cache
					if (ireader!=null)
					{
						// The first reader is closed and nulled before synchronizing and
						// re-executing the same command, so the finally block closes only the
						// second reader.
						ireader.Close ();
						ireader.Dispose ();
						ireader = null;
					}

					SynchronizePersistentCacheRow (rowid);
					ireader = cmd.Execute ();

					if (ireader!=null && ireader.Read ())
					{
						sclass = ireader.GetString (0);
					}
				}
			}
			finally
			{
				if (ireader!=null)
				{
					ireader.Close ();
					ireader.Dispose();
					ireader = null;
				}
			}

			return sclass;
		}

		/// <summary>
		/// Same lookup, synchronize and retry pattern as GetRowClassName, using the PnPID-only
		/// RowChecker; returns false when the command is unavailable or the row is in neither
		/// store.
		/// </summary>
		public bool RowExists(int rowId)
		{
			DbEng.PnPDbSelectCommand cmd		= RowChecker;
			IDataReader				 ireader	= null;

			if (cmd==null)
				return false;

			cmd.SetParameterValue("p1", rowId);

			ireader = cmd.Execute ();

			try
			{
				if (ireader!=null && ireader.Read ())
				{
					return true;
				}

				// if we didn't find the row, check the master database
				// for the row and add it to the cache
				if (m_cacheEngine!=null)
				{
					if (ireader!=null)
					{
						ireader.Close ();
						ireader.Dispose ();
						ireader = null;
					}

					SynchronizePersistentCacheRow (rowId);
					ireader = cmd.Execute ();

					if (ireader!=null && ireader.Read ())
					{
						return true;
					}
				}
			}
			finally
			{
				if (ireader!=null)
				{
					ireader.Close ();
					ireader.Dispose ();
				}
			}

			return false;
		}

		/// <summary>
		/// Reads one row through the table's view, selecting tab.SelectListColumns; column
		/// positions in the reader follow that list, which GetDataRow's mask relies on.
		/// </summary>
		public IDataReader GetDataRowReader (PnPTable tab, int rowid, bool bCheckDatabase)
		{
			// We really want to use the full view of the table, but we need to select only those columns
			// that are in the cache
			StringCollection	selcols = tab.SelectListColumns;

			return CacheDbEngineForExecute.GetRowViewReader(tab.AsDataTable().TableName, PnPDatabase.PnPID, rowid, selcols);

		}

		/// <summary>
		/// Brings the listed rows of every class up to date, then returns PnPID and REVISION for
		/// each id from the cache, or from the master when no cache is open.
		/// </summary>
		public IDataReader SelectRevisions(PnPRowIdArray rowids)
		{
			// A null table makes synchronization scan PnPBase for these ids, covering rows of all
			// classes.
			SynchronizePersistentCache (null, rowids, null);

			StringCollection	selcols = new StringCollection();
			
			selcols.Add(PnPDatabase.PnPID);
			selcols.Add(PnPInformationSchema.PNPBASE_TABLE.REVISION);

			return CacheDbEngineForExecute.GetReader(PnPDatabase.PnPBase, PnPDatabase.PnPID, rowids, null, selcols, false, null);
		}

		// GetDataRow doesn't need to be separate from GetDataRows, but essentially
		// equivalent to passing a row collection containing one element
		private PnPDirectTableRow GetDataRow(int rowid, bool bCheckDatabase)
		{
			// A null select list means every existing non-new column is loaded.
			return GetDataRow (rowid, null, bCheckDatabase);
		}

		/// <summary>
		/// With bCheckDatabase the row is synchronized first; the class name found then picks the
		/// table, and the row is read with bCheckDatabase false since it was just synchronized.
		/// Returns null when no class name is found.
		/// </summary>
		public PnPDirectTableRow GetDataRow(int rowid, StringCollection sellist, bool bCheckDatabase)
		{
			if (bCheckDatabase)
				SynchronizePersistentCacheRow (rowid);

			string				clsname = GetRowClassName (rowid);

			if (!string.IsNullOrEmpty (clsname))
			{
				PnPTable tab = this.Database.Tables[clsname];

				return GetDataRow (tab, rowid, sellist, false);
			}

			return null;
		}
		
		public PnPDirectTableRow GetDataRow(PnPTable tab, int rowid, bool bCheckDatabase)
		{
			return GetDataRow (tab, rowid, null, bCheckDatabase);
		}

		/// <summary>
		/// Builds a mask over tab.SelectListColumns: with a select list, only requested existing
		/// non-new columns plus PnPID; without one, every existing non-new column. Masked-out
		/// positions stay null in the row. Example: columns [PnPID, A, B] with sellist {B} marks
		/// positions 0 and 2.
		/// </summary>
		public PnPDirectTableRow GetDataRow(PnPTable tab, int rowid, StringCollection sellist, bool bCheckDatabase)
		{
			IDataReader		reader = GetDataRowReader(tab, rowid, bCheckDatabase);

			PnPDirectTableRow row = null;

			StringCollection allcols = tab.SelectListColumns;

			bool[]			selused	= new bool[allcols.Count];			// columns used in the select

			try
			{
				// mark only the requested columns that exist in the table and are not new
				if (sellist!=null)
				{
					for (int i=0;i<selused.Length;i++)
					{
						selused[i] = false;
					}

					foreach (string s in sellist)
					{
						if (tab.AllColumns.Contains(s) && !tab.AllColumns[s].IsNew)
						{
							int ordinal = tab.GetSelectColumnOrdinal (s);

							// A negative ordinal means the column is not in the select list, so
							// there is no position to mark.
							if (ordinal>=0)
								selused[ordinal] = true;
						}
					}

					// make sure that PnPID is always selected in reader
					int ordpnpid = tab.GetSelectColumnOrdinal (PnPInformationSchema.PNPBASE_TABLE.PNPID);

					// PnPID is marked even when the caller did not ask for it.
					if (ordpnpid>=0)
						selused[ordpnpid] = true;
				}
				else
				{
					for (int i=0;i<selused.Length;i++)
					{
						string s = allcols[i];

						if (tab.AllColumns.Contains(s) && !tab.AllColumns[s].IsNew)
						{
							selused[i] = true;
						}	
					}
				}

				// DirectTableRowFromReader returns null when the reader is null or has no row,
				// which is what triggers the retry below.
				row = DirectTableRowFromReader (tab, rowid, true, selused, reader);

				// this bit of code checks whether the row needs to be synchronized
				if (row==null & bCheckDatabase && m_cacheEngine!=null)
				{
					if (reader!=null)
					{
						reader.Close();
						reader.Dispose();
						reader = null;
					}

					// After the empty reader is closed, the row is pulled from the master into the
					// cache and read once more, without further checking.
					SynchronizePersistentCacheRow (rowid);
					reader = GetDataRowReader (tab, rowid, false);

					row = DirectTableRowFromReader (tab, rowid, true, selused, reader);
				}
			}
			finally
			{
				if (reader!=null)
				{
					reader.Close();
					reader.Dispose();
				}
			}

			return row;
		}

		/// <summary>
		/// Checks only the store RowChecker was built on (cache if open at first use, else master)
		/// and never synchronizes, unlike RowExists.
		/// </summary>
		public bool LoadDataRow (int rowId)
		{
			DbEng.PnPDbSelectCommand cmd		= RowChecker;
			IDataReader				 ireader	= null;

			if (cmd==null)
				return false;

			cmd.SetParameterValue("p1", rowId);

			ireader = cmd.Execute ();

			try
			{
				return ireader.Read();
			}
			finally
			{
				if (ireader!=null)
				{
					ireader.Close();
					ireader.Dispose();
				}
			}
		}
		#endregion Row Access

		#region Relationship Access
		/// <summary>
		/// Looks up one relationship by id with a prepared per-type command; returns null when
		/// there is no command or no matching row. It never synchronizes.
		/// </summary>
		public PnPDirectRelationship GetRelationship(PnPRelationshipType rtype, int relid, bool bCheckDatabase)
		{
			DbEng.PnPDbSelectCommand	scmd	= GetRelationshipReaderCommand (rtype);

			if (scmd==null)
				return null;

			scmd.SetParameterValue("p1", relid);

			DbEng.PnPDbEngine engForExecute = CacheDbEngineForExecute;

			IDataReader					ireader	= scmd.Execute ();
			// The wrapper is closed and disposed in finally on both the found and the not-found
			// path.
			PnPPersistentCacheRelationshipReader reader = new PnPPersistentCacheRelationshipReader (engForExecute, rtype, ireader);

			try
			{
				if (reader.Next())
				{
					return reader.ToDirectRelationship();
				}
			}
			finally
			{
				reader.Close();
				reader.Dispose();
			}

			return null;
		}
		#endregion Relationship Access

		#region Reader Access
		/// <summary>
		/// Without a cache the reader runs on the master with the same arguments; with one, the
		/// requested rows may first be synchronized so the cache reader sees current data.
		/// </summary>
		public PnPPersistentCacheReader SelectDataRows(PnPTable tab, PnPSelectFilter filter, PnPRowIdArray rowids , bool bSynchCache)
		{
			if (m_cacheEngine==null)
				return new PnPPersistentCacheReader (DBEngine, tab, filter, rowids);

			if (bSynchCache)
				SynchronizePersistentCache (tab, rowids, filter);

			return new PnPPersistentCacheReader (m_cacheEngine, tab, filter, rowids);
		}

		/// <summary>
		/// Relationship counterpart of SelectDataRows; its synchronization adds and removes
		/// relationship rows by id but does not compare revisions.
		/// </summary>
		public PnPPersistentCacheRelationshipReader SelectRelationshipRows(PnPRelationshipType rtype, PnPRowIdArray relIds, bool bSynchCache)
		{
			if (m_cacheEngine==null)
				return new PnPPersistentCacheRelationshipReader (DBEngine, rtype, relIds);

			if (bSynchCache)
				SynchronizePersistentCache (rtype, relIds);
			
			return new PnPPersistentCacheRelationshipReader (m_cacheEngine, rtype, relIds);
		}

		/// <summary>
		/// With bUseView the engine's view name for tabname is queried; otherwise tabname is used
		/// as given.
		/// </summary>
		public DbEng.PnPDbSelectCommand CreateSelectCommandLocalCache(string tabname, bool bUseView, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
		{
			DbEng.PnPDbEngine cacheEngine = CacheDbEngineForExecute;

			return cacheEngine.CreateSelectCommand(bUseView?cacheEngine.MakeViewName(tabname):tabname , condition, sellist, bDistinct, orderBy);
		}
		#endregion Reader Access

		#region Synchronization
		/// <summary>
		/// Synchronizes one row: both prepared checkers read PnPID, REVISION and CLASSNAME for
		/// rowId, and the shared merge routine decides whether to add, delete or refresh it.
		/// Returns without work when there is no cache or a checker cannot be built.
		/// </summary>
		public void SynchronizePersistentCacheRow(int rowId)
		{
			if (m_cacheEngine == null)
				return;

			DbEng.PnPDbSelectCommand ccmd = CacheRowSynchChecker;
			if (ccmd==null)
				return;

			ccmd.SetParameterValue("p1", rowId);

			DbEng.PnPDbSelectCommand	dbcmd = DbRowSynchChecker;
			if (dbcmd==null)
				return;

			dbcmd.SetParameterValue("p1", rowId);

			PnPDataReaderIterator	creader = new PnPDataReaderIterator (m_cacheEngine, ccmd.Execute());
			PnPDataReaderIterator	dreader = null;

			try
			{
				// Errors from the master query go to the master engine's HandleException and are
				// then rethrown unchanged.
				dreader = new PnPDataReaderIterator (m_dbEngine, dbcmd.Execute());
			}
			catch (Exception exc)
			{
				m_dbEngine.HandleException(exc);
				throw;
			}

			// bFiltered is false because the query is by id, so a row found on only one side is
			// added or deleted directly.
			SynchronizePersistentCache (creader, dreader, false);
		}

		// SynchronizePersistentCache - tab == null when we want to synchronize a retricted range of rows, but all row types
		public void SynchronizePersistentCache(PnPTable tab, PnPRowIdArray rowids, PnPSelectFilter ifilter)
		{
			// Chooses what to scan, builds two PnPID-sorted iterators (cache and master) over it,
			// and hands them to the merge routine, which closes both.
			if (m_cacheEngine == null)
				return;

			// we cannot use a filter if we know some row Ids
			PnPSelectFilter	filter = (rowids==null && ifilter!=null) ? ifilter : null;
			// A filter is used only without row ids, and PnPBase is scanned when no table is given
			// or ids are given. Example: tab=T, rowids {5,7}, filter F gives no filter and PnPBase
			// for ids 5 and 7; tab=T, rowids null, filter F scans T with F.
			string			tabname = (tab==null || (filter==null && rowids!=null)) ? PnPDatabase.PnPBase : tab.Name;

			// create iterators to pull sorted rows from the cache and master databases
			PnPSynchIterator creader = CreateCacheSyncIterator (tabname, rowids, filter);
			PnPSynchIterator dreader = CreateDbSyncIterator (tabname, rowids, filter);

			// A non-empty filter text switches the merge into filtered mode, where rows found on
			// only one side are rechecked by id.
			bool bFiltered = filter!=null && !string.IsNullOrEmpty (filter.Filter);

			// run single scan across cache leaf tables to synchronize it with master db
			SynchronizePersistentCache (creader, dreader, bFiltered);
		}

		/// <summary>
		/// Returns an iterator over PnPID, REVISION and CLASSNAME from the table's view in the
		/// cache, sorted ascending by PnPID as the merge routine requires.
		/// </summary>
		internal PnPSynchIterator CreateCacheSyncIterator(string tabname, PnPRowIdArray rowids, PnPSelectFilter filter)
		{
			StringCollection selcols = new StringCollection();

			selcols.Add (PnPInformationSchema.PNPBASE_TABLE.PNPID);
			selcols.Add (PnPInformationSchema.PNPBASE_TABLE.REVISION);
			selcols.Add (PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);

			// rows come back in ascending PNPID order
			List<PnPSortItem>	sortlist = null;

			sortlist = new List<PnPSortItem>();
			sortlist.Add (new PnPSortItem (PnPInformationSchema.PNPBASE_TABLE.PNPID, ListSortDirection.Ascending));

			// the cache holds a table once it is read or written
			if (m_db.Tables.Contains(tabname))
				CreateTableInPersistentCache (m_db.Tables[tabname]);

			// CreateTableInPersistentCache has just made sure the table and its base chain exist
			// in the cache when m_db knows it, so even a class never cached before can be read
			// here.
			IDataReader reader = m_cacheEngine.GetViewReader (tabname, PnPDatabase.PnPID, rowids, filter, selcols, false, sortlist);

			return new PnPDataReaderIterator (m_cacheEngine, reader);
		}

		/// <summary>
		/// Returns the master-side iterator over PnPID, REVISION and CLASSNAME. For local or server
		/// DBMS engines the view query is sorted by PnPID and its reader handed straight to the
		/// iterator. Otherwise no sort is requested and all rows are read into CacheSynchRow
		/// entries for a PnPArrayIterator.
		/// </summary>
		internal PnPSynchIterator CreateDbSyncIterator(string tabname, PnPRowIdArray rowids, PnPSelectFilter filter)
		{
			// make sure we always provide selection lists that include PNPID, CLASSNAME, REVISION
			StringCollection	selcols = new StringCollection();

			selcols.Add (PnPInformationSchema.PNPBASE_TABLE.PNPID);
			selcols.Add (PnPInformationSchema.PNPBASE_TABLE.REVISION);
			selcols.Add (PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);

			List<PnPSortItem>			sortlist = null;
			bool						bUseView = false;

			if (DBEngine.IsLocalDatabase || DBEngine.IsServerDbms)		// Everything done locally is server DBMS conceptually
			{
				bUseView = true;
			}

			if (bUseView)
			{
				sortlist = new List<PnPSortItem>();
				sortlist.Add (new PnPSortItem	 (PnPInformationSchema.PNPBASE_TABLE.PNPID, ListSortDirection.Ascending));
			}

			IDataReader	newreader = null;

			try
			{
				newreader = DBEngine.GetViewReader (tabname, PnPDatabase.PnPID, rowids, filter, selcols, false, sortlist);

				if (bUseView)
				{
					// the iterator takes over the reader
					IDataReader sortedreader = newreader;

					// Clearing newreader before returning keeps the finally block from closing the
					// reader the iterator now owns.
					newreader = null;

					return new PnPDataReaderIterator (DBEngine, sortedreader);
				}

				ArrayList		al = new ArrayList();

				if (newreader!=null)
				{
					while (newreader.Read())
					{
						CacheSynchRow	row = new CacheSynchRow ();

						// Columns are read by position in the order PNPID, REVISION, CLASSNAME was
						// added to selcols; PnPID is read as Int64 and REVISION as Int16.
						row.rowid = newreader.GetInt64 (0);
						row.revision = newreader.GetInt16 (1);
						row.classname = newreader.GetString (2);

						al.Add (row);
					}
					newreader.Close();
					newreader.Dispose();
					newreader = null;
				}

				return new PnPArrayIterator (al);
			}
			catch (Exception exc)
			{
				// Errors go to the master engine's HandleException and are rethrown; finally still
				// closes a reader that was not handed over.
				DBEngine.HandleException(exc);
				throw;
			}
			finally
			{
				if (newreader!=null)
				{
					newreader.Close ();
					newreader.Dispose ();
				}
			}
		}

		/// <summary>
		/// Merge-scans two iterators that both yield rows in ascending PnPID order. Ids on both
		/// sides with different revisions are modified, master-only ids are added and cache-only
		/// ids deleted, each grouped by class name. Example: cache 1,3 and master 1,2,3 compare 1,
		/// add 2 while only the master advances, then compare 3. Changes are applied in one cache
		/// transaction; in filtered mode one-sided rows are rechecked afterwards.
		/// </summary>
		internal void SynchronizePersistentCache(PnPSynchIterator creader, PnPSynchIterator dreader, bool bFiltered)
		{
			if (m_cacheEngine == null)
				return;

			// Per-class id lists keyed by class name with ordinal comparison, so names differing
			// only in case are kept apart.
			Dictionary<string,PnPRowIdArray>				 delrows	= new Dictionary<string, PnPRowIdArray>(StringComparer.Ordinal);
			Dictionary<string,PnPRowIdArray>				 addrows	= new Dictionary<string, PnPRowIdArray>(StringComparer.Ordinal);
			Dictionary<string,PnPRowIdArray>				 modrows	= new Dictionary<string, PnPRowIdArray>(StringComparer.Ordinal);

			// these arrays are only used in filtered mode
			ArrayList										 filteredAdds = null;
			ArrayList										 filteredDels = null;

			try
			{
				// -1 means no current row, so a real row id of -1 would be read as the end of a
				// stream.
				long cacherid = -1;		// meaningless rowid, but they'll get overwritten after
				long dbrid	  = -1;

				// don't go inside the while if we have no data to process
				bool bMoreCacheRows = (creader!=null);
				bool bMoreDbRows	= (dreader!=null);

				// if we're filtered, keep track of added and deleted rows that are only filtered
				// we have to refetch them over the filtered or the unfiltered databases
				if (bFiltered)
				{
					filteredAdds = new ArrayList();
					filteredDels = new ArrayList();
				}

				// The non-short-circuit | evaluates both flags, and the loop runs while either
				// side may still have rows. A side whose flag is false keeps its current row for
				// the next comparison instead of reading past it.
				while (bMoreCacheRows | bMoreDbRows)
				{
					if (bMoreCacheRows)
					{
						if (creader!=null && creader.Next())
						{		
							cacherid = creader.RowId;
						}
						else
							cacherid = -1;
					}
	
					if (bMoreDbRows)
					{
						if (dreader!=null && dreader.Next())
						{
							dbrid = dreader.RowId;
						}
						else
							dbrid = -1;
					}

					// Both streams are exhausted.
					if (cacherid==-1 && dbrid==-1)
					{
						bMoreCacheRows = false;
						bMoreDbRows    = false;
					}
					else if (cacherid==dbrid)
					{
						// the row is in both databases, check whether it changed
						short	crev = creader.Revision;

						// Only revisions are compared, not column values, and the master's class
						// name decides which table is refreshed.
						if (dreader.Revision!=crev)
						{
							string	chgclass = dreader.ClassName;

							AddToOutOfSyncDictionary (modrows, dbrid, chgclass);
						}

						bMoreCacheRows=true;
						bMoreDbRows   =true;
					}
					else if (cacherid==-1 || (dbrid!=-1 && cacherid > dbrid))
					{
						// the row is only in the master database
						if (!bFiltered)
						{
							string	addclass = dreader.ClassName;

							AddToOutOfSyncDictionary (addrows, dbrid, addclass);
						}
						else
						{
							// The master row's id, revision and class are queued so the recheck
							// below can compare it against the cache by id without a filter.
							CacheSynchRow	row = new CacheSynchRow ();

							row.rowid = dreader.RowId;
							row.revision = dreader.Revision;
							row.classname = dreader.ClassName;

							filteredAdds.Add (row);
						}

						bMoreCacheRows=false;
						bMoreDbRows=true;
					}
					else if (dbrid==-1 || (cacherid!=-1 && cacherid < dbrid))
					{
						// the row is only in the cache
						if (!bFiltered)
						{
							string	remclass = creader.ClassName;

							AddToOutOfSyncDictionary (delrows, cacherid, remclass);
						}
						else
						{
							// The cache row's id, revision and class are queued so the recheck
							// below can compare it against the master by id without a filter.
							CacheSynchRow	row = new CacheSynchRow ();

							row.rowid = creader.RowId;
							row.revision = creader.Revision;
							row.classname = creader.ClassName;

							filteredDels.Add (row);
						}

						bMoreCacheRows=true;
						bMoreDbRows=false;
					}
				}
			}
			finally
			{
				// Both iterators are closed and disposed here even on exceptions, so callers must
				// not reuse them after this call.
				if (creader!=null)
				{
					creader.Close();
					creader.Dispose();
				}

				if (dreader!=null)
				{
					dreader.Close();
					dreader.Dispose();
				}
			}

			// A transaction opens only when there are changes; deletes run before modifies and
			// adds, each together with its row-relation and relationship rows.
			if (delrows.Count>0 || modrows.Count>0 || addrows.Count>0)
			{
				m_cacheEngine.StartTransaction();

				try
				{
					RemoveRecords (delrows);
					ModifyRecords (modrows);
					AddRecords	  (addrows);

					EndCacheTransaction (true);
				}
				catch
				{
					// On failure the cache transaction is rolled back unless PostponedCommit is
					// set, in which case EndCacheTransaction leaves it to the outer caller.
					EndCacheTransaction (false);
					throw;
				}
			}

			// process the filtered adds and deletes here to add the and remove these from the cache
			if (bFiltered)
			{
				// Filtered adds are rechecked in groups of BatchSize: the cache side is read by id
				// over PnPBase without a filter and the master side replays the queued rows, so a
				// second, unfiltered merge adds missing rows or compares revisions. Example with
				// BatchSize 1000: 2500 queued rows give merges of 1000, 1000 and 500.
				if (filteredAdds.Count>0)
				{
					PnPRowIdArray			reqrows = new PnPRowIdArray ();
					ArrayList				props	= new ArrayList();
					uint					nrows	= 0;

					foreach (CacheSynchRow	row in filteredAdds)
					{
						props.Add (row);
						// Convert.ToInt32 throws OverflowException for ids beyond the Int32 range.
						reqrows.AddLast(Convert.ToInt32(row.rowid));

						++nrows;

						if (nrows==BatchSize)
						{
							creader = CreateCacheSyncIterator (PnPDatabase.PnPBase, reqrows, null);
							dreader = new PnPArrayIterator (props);

							SynchronizePersistentCache (creader, dreader, false);

							nrows=0;
							reqrows.Clear();
							props.Clear();
						}
					}

					if (props.Count>0)
					{
						creader = CreateCacheSyncIterator (PnPDatabase.PnPBase, reqrows, null);
						dreader = new PnPArrayIterator (props);

						SynchronizePersistentCache (creader, dreader, false);
					}
				}

				// Filtered deletes mirror the adds with sides swapped: queued cache rows are
				// replayed against the master read by id, so rows still in the master are compared
				// and rows really gone are deleted.
				if (filteredDels.Count>0)
				{
					PnPRowIdArray			reqrows = new PnPRowIdArray ();
					ArrayList				props	= new ArrayList();
					uint					nrows	= 0;

					foreach (CacheSynchRow	row in filteredDels)
					{
						props.Add (row);
						reqrows.AddLast(Convert.ToInt32(row.rowid));

						++nrows;

						if (nrows==BatchSize)
						{
							creader = new PnPArrayIterator (props);
							dreader = CreateDbSyncIterator (PnPDatabase.PnPBase, reqrows, null);

							SynchronizePersistentCache (creader, dreader, false);

							nrows=0;
							reqrows.Clear();
							props.Clear();
						}
					}

					if (props.Count>0)
					{
						creader = new PnPArrayIterator (props);
						dreader = CreateDbSyncIterator (PnPDatabase.PnPBase, reqrows, null);

						SynchronizePersistentCache (creader, dreader, false);
					}
				}
			}
		}

		/// <summary>
		/// Synchronizes a relationship table by id only: master-only ids are inserted with their
		/// row-relation rows, cache-only ids are deleted, and ids on both sides are left untouched.
		/// It reads from m_cacheEngine directly, so an open cache is required.
		/// </summary>
		public void SynchronizePersistentCache (PnPRelationshipType rtype, PnPRowIdArray rowids)
		{
		    string			tabname = rtype.PhysicalName;

		    // make sure we always provide selection lists that include PNPID
		    StringCollection			alwayscols = new StringCollection ();

		    alwayscols.Add (PnPInformationSchema.PNPBASE_TABLE.PNPID);

		    // rows come back in ascending PNPID order
		    List<PnPSortItem>			sortlist = new List<PnPSortItem>();

		    sortlist.Add (new PnPSortItem (PnPInformationSchema.PNPBASE_TABLE.PNPID, ListSortDirection.Ascending));

		    IDataReader creader = null;
		    IDataReader dreader = null;

		    Dictionary<string, Dictionary<int, bool>>	 modrowids = new Dictionary<string, Dictionary<int,bool>>(StringComparer.Ordinal);
		    Dictionary<string,PnPRowIdArray>			 addrows = new Dictionary<string, PnPRowIdArray>(StringComparer.Ordinal);

		    try
		    {
			// Both readers select only PnPID sorted ascending, which the merge loop below depends
			// on.
			creader = m_cacheEngine.GetViewReader (tabname, PnPDatabase.PnPID, rowids, null, alwayscols, false, sortlist);

			// We need to use a View here to join with the Base table to select the row revision from the base table, as well
			dreader = DBEngine.GetViewReader (tabname, PnPDatabase.PnPID, rowids, null, alwayscols, false, sortlist);

			long cacheid = -1;		// meaningless rowid, but they'll get overwritten after
			long dbid	 = -1;

			// don't go inside the while if we have no data to process
			bool bMoreCacheRows = (creader!=null);
			bool bMoreDbRows	= (dreader!=null);

			// Same merge as the row routine: -1 marks an exhausted reader and only the side with
			// the smaller id advances.
			while (bMoreCacheRows | bMoreDbRows)
			{
				if (bMoreCacheRows)
				{
					if (creader!=null && creader.Read())
					{		
						cacheid = creader.GetInt64(0);
					}
					else
						cacheid = -1;
				}
	
				if (bMoreDbRows)
				{
					if (dreader!=null && dreader.Read())
					{
						dbid = dreader.GetInt64(0);
					}
					else
						dbid = -1;
				}

				if (cacheid==-1 && dbid==-1)
				{
					bMoreCacheRows = false;
					bMoreDbRows    = false;
				}
				else if (cacheid==dbid)
				{
				    bMoreCacheRows=true;
				    bMoreDbRows   =true;
				}
				else if (cacheid==-1 || (dbid!=-1 && cacheid > dbid))
				{
				    // add this to the list of things to add
				    AddToOutOfSyncDictionary (addrows, dbid, rtype.Name);

				    bMoreCacheRows=false;
				    bMoreDbRows=true;
				}
				else if (dbid==-1 || (cacheid!=-1 && cacheid < dbid))
				{
				    // process the delete
				    AddToOutOfSyncRelDictionary (modrowids, cacheid, rtype.Name);
				    bMoreCacheRows=true;
				    bMoreDbRows=false;
				}
			}
		    }
		    finally
		    {
			if (creader!=null)
			{
				creader.Close();
				creader.Dispose();
			}

			if (dreader!=null)
			{
				dreader.Close();
				dreader.Dispose();
			}
		    }

		    if (modrowids.Count>0 || addrows.Count>0)
		    {
			m_cacheEngine.StartTransaction();

			try
			{
				// Deletes the cache-only relationship rows and every ROWRELATIONS row with those
				// relation ids before new ones are inserted.
				DeleteRelationships(modrowids);

				if (addrows.Count>0) {
					// All added ids share rtype.Name as key, so this is the only entry; true also
					// copies the ROWRELATIONS rows of each relationship actually inserted.
					InsertRelationships(rtype.Name, addrows[rtype.Name], true);
				}
								
				EndCacheTransaction (true);
			}
			catch
			{
				EndCacheTransaction (false);
				throw;
			}
		    }
		}

		/// <summary>
		/// Inserts each class's rows first, then the ROWRELATIONS rows for all those row ids and
		/// the relationship rows they refer to.
		/// </summary>
		internal void AddRecords(Dictionary<string,PnPRowIdArray> dict)
		{
			foreach (KeyValuePair<string,PnPRowIdArray> kvp in dict)
			{
				InsertRecords (kvp.Key, kvp.Value);
			}

			InsertRecordRelations (dict);
		}

		/// <summary>
		/// Ensures the class table and its base tables exist in the cache, then inserts rows in
		/// batches. nrows grows only on steps without a flush, so the first flush occurs when the
		/// batch holds BatchSize+1 ids (1001 with the default); the final call handles the
		/// remainder.
		/// </summary>
		internal void InsertRecords(string cls, PnPRowIdArray rids)
		{
			PnPTable		tab = Database.Tables[cls];

			// make sure the table exists in the cache
			CreateTableInPersistentCache (tab);

			PnPRowIdArray	batch	= new PnPRowIdArray ();
			uint			nrows	= 0;

			foreach (int rid in rids)
			{
				batch.AddLast (rid);

				if (nrows==BatchSize)
				{
					InsertRecordsBatch (cls, batch);
					nrows=0;
					batch.Clear();
				}
				else
					++nrows;
			}

			InsertRecordsBatch (cls, batch);
		}

		/// <summary>
		/// Reads the batch's rows from the master through the class view with tab.SelectListColumns
		/// and inserts each into the cache table and its base tables. The rowset schema comes from
		/// the first reader and is stored on the table for later batches; EndLoadData runs only if
		/// BeginLoadData was reached.
		/// </summary>
		internal void InsertRecordsBatch(string cls, PnPRowIdArray rids)
		{
			PnPTable			tab		= Database.Tables[cls];
			StringCollection	sellist	= tab.SelectListColumns;
			IDataReader			reader	= null;
			bool				bStarted= false;

			try
			{
				reader = DBEngine.GetViewReader (tab.PhysicalName, PnPDatabase.PnPID, rids, null, sellist, false, null);

				if (reader == null)
				{
					return;
				}

				DataTable			schema	= tab.RowsetSchema;

				// Make sure that we retrieve the schema for the PnP objects
				if (schema==null)
				{
					schema = reader.GetSchemaTable ();
					tab.RowsetSchema = schema;
				}

				tab.BeginLoadData (schema);
				bStarted = true;

				while (reader.Read ())
				{
					InsertRecord (tab, reader);
				}
			}
			finally
			{
				if (reader!=null)
				{
					reader.Close();
					reader.Dispose();
				}

				if (bStarted)
					tab.EndLoadData();
			}
		}

		/// <summary>
		/// Recursion inserts the base-class row before the derived one, both from the same reader
		/// row. tab.Ordinals maps each cache column position to a reader ordinal, -1 meaning
		/// absent. Parameters are bound by cache column position, and per-column and execute errors
		/// are swallowed, so a failed insert leaves that row out of the cache.
		/// </summary>
		internal void InsertRecord(PnPTable tab, IDataReader reader)
		{
			// call recursively until the Nil row 
			PnPTable				basetab = tab.BaseTable;

			if (basetab!=null)
				InsertRecord (basetab, reader);

			DbCommand				cmd		= m_cacheEngine.FindAdapter(tab.AsDataTable()).InsertCommand;
			DataTable				cachedef= tab.AsDataTable();
			int[]					selidx	= tab.Ordinals;
			// for each cache column
			for (int i=0;i<cachedef.Columns.Count;i++)
			{
				try
				{
					int ord = selidx[i];

					if (ord!=-1)
					{
						DbParameter		parm = cmd.Parameters[i];
						object			objval = reader[ord];

						parm.Value = objval;
					}
				}
				catch {}
			}

			// add row to cmd
			try
			{
				cmd.ExecuteNonQuery();
			}
			catch {}
		}


		/// <summary>
		/// Deletes class rows first, then gathers their ROWRELATIONS entries from the cache and
		/// deletes those relations and relationship rows.
		/// </summary>
		internal void RemoveRecords(Dictionary<string,PnPRowIdArray> dict)
		{
			foreach (KeyValuePair<string,PnPRowIdArray> kvp in dict)
			{
				DeleteRecords (kvp.Key, kvp.Value);
			}

			DeleteRecordRelations (dict);
		}

		/// <summary>
		/// Classes unknown to m_db are ignored. Batching follows InsertRecords: a flush at
		/// BatchSize+1 ids, then the remainder.
		/// </summary>
		internal void DeleteRecords(string cls, PnPRowIdArray rids)
		{
			if (Database.Tables.Contains(cls))
			{
				// remove the row from the table
				PnPTable		tab = Database.Tables[cls];

				PnPRowIdArray	batch	= new PnPRowIdArray ();
				uint			nrows	= 0;

				foreach (int rid in rids)
				{
					batch.AddLast(rid);

					if (nrows==BatchSize)
					{
						DeleteRecordsBatch (tab, batch);
						// clean out values for next iteration
						nrows=0;
						batch.Clear();
					}
					else
						++nrows;
				}

				DeleteRecordsBatch (tab, batch);
			}
		}

		/// <summary>
		/// Deletes from the derived table first and walks up BaseTable until it is null, so derived
		/// rows go before the base rows they extend.
		/// </summary>
		internal void DeleteRecordsBatch(PnPTable tab, PnPRowIdArray rids)
		{
			if (tab==null)
				return;

			m_cacheEngine.DeleteRows (tab.AsDataTable().TableName, PnPDatabase.PnPID, rids);

			tab = tab.BaseTable;

			DeleteRecordsBatch (tab, rids);
		}


		/// <summary>
		/// Refreshes changed rows, then reconciles their ROWRELATIONS entries with the master.
		/// </summary>
		internal void ModifyRecords(Dictionary<string,PnPRowIdArray> dict)
		{
			foreach (KeyValuePair<string,PnPRowIdArray> kvp in dict)
			{
				UpdateRecords (kvp.Key, kvp.Value);
			}

			UpdateRecordRelations (dict);
		}

		/// <summary>
		/// Same batching as InsertRecords; the cache table is not created here since these rows
		/// were found in it.
		/// </summary>
		internal void UpdateRecords(string cls, PnPRowIdArray rids)
		{
			PnPTable		tab = Database.Tables[cls];

			PnPRowIdArray	batch	= new PnPRowIdArray ();
			uint			nrows	= 0;

			foreach (int rid in rids)
			{
				batch.AddLast(rid);

				if (nrows==BatchSize)
				{
					UpdateRecordsBatch (tab, batch);
					nrows=0;
					batch.Clear();
				}
				else
					++nrows;
			}

			UpdateRecordsBatch (tab, batch);
		}

		/// <summary>
		/// Mirrors InsertRecordsBatch but applies each master row as an update to the cache tables.
		/// </summary>
		internal void UpdateRecordsBatch(PnPTable tab, PnPRowIdArray rids)
		{
			StringCollection	sellist	= tab.SelectListColumns;
			IDataReader			reader	= null;
			bool				bStarted= false;

			try
			{
				reader = DBEngine.GetViewReader (tab.PhysicalName, PnPDatabase.PnPID, rids, null, sellist, false, null);

				if (reader == null)
				{
					return;
				}

				DataTable			schema	= tab.RowsetSchema;

				// Make sure that we retrieve the schema for the PnP objects
				if (schema==null)
				{
					schema = reader.GetSchemaTable ();
					tab.RowsetSchema = schema;
				}

				tab.BeginLoadData (schema);
				bStarted = true;

				while (reader.Read ())
				{
					UpdateRecord (tab, reader);
				}
			}
			finally
			{
				if (reader!=null)
				{
					reader.Close();
					reader.Dispose();
				}

				if (bStarted)
					tab.EndLoadData();
			}
		}

		/// <summary>
		/// Updates the base-class row before the derived one. Parameters hold the non-PnPID values
		/// in column order followed by the PnPID for the where clause. Example: cache columns
		/// PnPID, A, B with all ordinals present give [A, B, PnPID], so ncols is 2 and
		/// Parameters[2] gets rid. Columns with ordinal -1 use no parameter slot.
		/// </summary>
		internal void UpdateRecord(PnPTable tab, IDataReader reader)
		{
			// call recursively until the Nil row 
			PnPTable				basetab = tab.BaseTable;

			if (basetab!=null)
				UpdateRecord (basetab, reader);

			DbCommand				cmd		= m_cacheEngine.FindAdapter(tab.AsDataTable()).UpdateCommand;

			int						ncols	= 0;
			DataTable				cachedef= tab.AsDataTable();
			int[]					selidx	= tab.Ordinals;

			int						rid	= -1;

			// for each cache column
			for (int i=0;i<cachedef.Columns.Count;i++)
			{
				DataColumn				cachecol = cachedef.Columns[i];

				if (string.Compare (PnPDatabase.PnPID, cachecol.ColumnName, StringComparison.OrdinalIgnoreCase)==0)
				{
					int ord =  selidx[i];

					// The PnPID value is read outside the try, so an error reading it propagates
					// instead of being ignored.
					rid = Convert.ToInt32 (reader[ord]);
				}
				else
				{
					try
					{
						int ord	= selidx[i];

						if (ord!=-1)
						{
							object objval = reader[ord];

							DbParameter		parm = cmd.Parameters[ncols];
							parm.Value = objval;

							ncols++;
						}
					}
					catch {}
				}
			}

			// update table if we actually have any data to modify
			if (ncols>0)
			{
				// Runs only when at least one value was bound, so a table whose only column is
				// PnPID gets no update.
				cmd.Parameters[ncols].Value = rid;

				// add row to cmd
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Copies master ROWRELATIONS rows for the given row ids (skipping exempt classes) in
		/// batches of BatchSize and collects relation ids per relationship type; those relationship
		/// rows are then inserted without a further row-relation pass.
		/// </summary>
		internal void InsertRecordRelations(Dictionary<string,PnPRowIdArray> dict)
		{
			Dictionary<string, PnPRowIdArray>	relids = new Dictionary<string,PnPRowIdArray>(StringComparer.Ordinal);
			PnPRowIdArray						batch  = new PnPRowIdArray ();
			uint								nrows  = 0;

			foreach (KeyValuePair<string,PnPRowIdArray> kvp in dict)
			{
				// ignore objects that specifically exempt themselves from being recorded in the ROWRELATIONS table
				if (Database.IsTableExempt(kvp.Key))
					continue;

				foreach (int rid in kvp.Value)
				{
				    batch.AddLast(rid);
				    ++nrows;

				    if (nrows==BatchSize)
				    {
					InsertRecordRelationsBatch (batch, relids, true);
					nrows = 0;
					batch.Clear();
				    }
				}
			}

			if (batch.Count>0)
			{
				InsertRecordRelationsBatch (batch, relids, true);
			}

			foreach (KeyValuePair<string,PnPRowIdArray> kvp in relids)
			{
				InsertRelationships (kvp.Key, kvp.Value, false);
			}
		}

		/// <summary>
		/// Variant keyed by relation id: every relation id in dict is matched against
		/// ROWRELATIONS.RELATIONID, and the collected relationship rows are inserted without
		/// reporting which were added.
		/// </summary>
		internal void InsertRecordRelationsByRelationId(Dictionary<string,Dictionary<int,bool>> dict)
		{
		    Dictionary<string, PnPRowIdArray>	relids = new Dictionary<string,PnPRowIdArray>(StringComparer.Ordinal);
		    PnPRowIdArray						batch  = new PnPRowIdArray ();
		    int									nrows  = 0;

		    foreach (KeyValuePair<string,Dictionary<int,bool>> kvp in dict)
		    {
			foreach (KeyValuePair<int,bool> kvp2 in kvp.Value)
			{
			    int rid = kvp2.Key;

			    batch.AddLast(rid);
			    ++nrows;

			    if (nrows==BatchSize)
			    {
				InsertRecordRelationsBatch (batch, relids, false);
				nrows = 0;
				batch.Clear();
			    }
			}
		    }

		    if (batch.Count>0)
		    {
			InsertRecordRelationsBatch (batch, relids, false);
		    }

		    foreach (KeyValuePair<string,PnPRowIdArray> kvp in relids)
		    {
			InsertRelationshipsBatch (kvp.Key, kvp.Value, null);
		    }
		}

		/// <summary>
		/// Reads master ROWRELATIONS rows whose ROWID, or RELATIONID when bRowId is false, is in
		/// rids, and inserts those not already cached. Positions 0, 1 and 2 are read as row id,
		/// relation id and type name, so the table must list its columns in that order. Each
		/// inserted relation id is appended to rels under its type name.
		/// </summary>
		internal void InsertRecordRelationsBatch(PnPRowIdArray rids, Dictionary<string,PnPRowIdArray> rels, bool bRowId)
		{
			DataTable			tab		= Database.GetDataTable(PnPInformationSchema.ROWRELATIONS);
			StringCollection	sellist = new StringCollection();
			
			foreach (DataColumn col in tab.Columns)
			{
				sellist.Add (col.ColumnName);
			}

			// we can sort by rowid or relid (this is critical to the proper operation of the even-dispatch algorithm)
			string				orderby = bRowId 
										? PnPInformationSchema.ROWRELATIONS_TABLE.ROWID
										: PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID;
			IDataReader			reader	= DBEngine.GetReader (PnPInformationSchema.ROWRELATIONS, orderby, rids, null, sellist, false, null);

			if (reader==null)
			{
				return;
			}

			DbCommand			cmd		= m_cacheEngine.FindAdapter(tab).InsertCommand;

			try
			{
				while (reader.Read ())
				{
					long rowid  = reader.GetInt64(0);
					long relid	= reader.GetInt64(1);
					
					// ignore rows we've previously added
					if (RowRelationAdded (rowid, relid))
						continue;

					string relname= reader.GetString(2);

					cmd.Parameters[0].Value = rowid;
					cmd.Parameters[1].Value = relid;
					cmd.Parameters[2].Value = relname;

					cmd.ExecuteNonQuery();

					// associate rows added with relationships added
					PnPRowIdArray relrowids			= null;

					if (!rels.TryGetValue (relname, out relrowids))
					{
						relrowids = new PnPRowIdArray();
						rels.Add (relname, relrowids);
					}

					// The same relation id can be appended more than once here;
					// InsertRelationshipsBatch later drops ids already in the cache.
					relrowids.AddLast (Convert.ToInt32 (relid));
				}

				return;
			}
			catch (Exception exc)
			{
				DBEngine.HandleException(exc);
				throw;
			}
			finally
			{
				if (reader!=null)
				{
					reader.Close();
					reader.Dispose();
				}
			}
		}

		/// <summary>
		/// Lists of at most BatchSize ids are passed whole; larger ones go in groups of BatchSize
		/// plus a remainder.
		/// </summary>
		internal void InsertRecordRelations(string reltype, PnPRowIdArray relids)
		{
			PnPRowIdArray		batch = null;

			if (relids.Count > BatchSize)
			{
				batch = new PnPRowIdArray ();

				uint			nrows  = 0;

				foreach (int rid in relids)
				{
				    batch.AddLast(rid);
				    ++nrows;

				    if (nrows==BatchSize)
				    {
					InsertRecordRelationsBatch (reltype, batch);
					nrows = 0;
					batch.Clear();
				    }
				}
			}
			else
				batch = relids;

			if (batch.Count>0)
			{
				InsertRecordRelationsBatch (reltype, batch);
			}
		}

		/// <summary>
		/// Copies the ROWRELATIONS rows for given relation ids from the master into the cache,
		/// tagging each with reltype rather than reading the type name column; pairs already cached
		/// are skipped.
		/// </summary>
		internal void InsertRecordRelationsBatch(string reltype, PnPRowIdArray relids)
		{
			DataTable			rrtab	= Database.GetDataTable(PnPInformationSchema.ROWRELATIONS);
			StringCollection	sellist = new StringCollection();
			
			sellist.Add	(PnPInformationSchema.ROWRELATIONS_TABLE.ROWID);
			sellist.Add (PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID);
			IDataReader			reader	= DBEngine.GetReader (PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, relids, null, sellist, false, null);

			if (reader==null)
			{
				return;
			}

			DbCommand			cmd		= m_cacheEngine.FindAdapter(rrtab).InsertCommand;

			try
			{
				while (reader.Read ())
				{
					long rowid  = reader.GetInt64(0);
					long relid	= reader.GetInt64(1);

					if (RowRelationAdded (rowid, relid))
						continue;

					cmd.Parameters[0].Value = rowid;
					cmd.Parameters[1].Value = relid;
					cmd.Parameters[2].Value = reltype;

					cmd.ExecuteNonQuery();
				}

				return;
			}
			catch (Exception exc)
			{
				DBEngine.HandleException(exc);
				throw;
			}
			finally
			{
				if (reader!=null)
				{
					reader.Close();
					reader.Dispose();
				}
			}
		}

		// we want to return only those relationship ids where the relationship is new
		internal void InsertRelationshipsBatch(string relname, PnPRowIdArray relids, PnPRowIdArray reladded)
		{
			// Ensures the relationship table exists in the cache, drops ids already cached, then
			// copies the remaining rows from the master by position. When reladded is given, each
			// id whose insert succeeded is appended to it; insert failures are swallowed per row.
			if (relids == null || relids.Count == 0)
				return;

			PnPRelationshipType			rtype	= Database.RelationshipTypes[relname];

			CreateRelationshipTypeInPersistentCache (rtype);

			DataTable					tabdb	= rtype.AsDataTable();
			
			StringCollection			sellist	= new StringCollection();

			// Position of PnPID among the relationship columns, used to read each new row's id for
			// reladded.
			int							ordidx	= -1;
			int							i=0;
						
			foreach (DataColumn col in tabdb.Columns)
			{
				sellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPDatabase.PnPID, StringComparison.OrdinalIgnoreCase)==0)
				{
					ordidx = i;
				}

				++i;
			}

			// we're going to want to filter rows from the Relationship table already in the cache before we select new ones
			// create  a dictionary of row ids
			Dictionary<int,bool>		filter	= new Dictionary<int, bool>();

			// The dictionary doubles as a set: ids start in it and those found in the cache are
			// removed. relids is rebuilt from it only when at least one id was found.
			foreach (int rid in relids)
			{
				filter[rid] = false;
			}

			// remove the relationship ids that are already in the cache
			StringCollection		relselcols = new StringCollection();

			relselcols.Add (PnPDatabase.PnPID);

			IDataReader relrowidreader = m_cacheEngine.GetReader (tabdb.TableName, PnPDatabase.PnPID, relids, null, relselcols, false, null);

			if (relrowidreader != null)
			{
				bool	bFiltered = false;

				try
				{
					while (relrowidreader.Read ())
					{
						int	rid = Convert.ToInt32 (relrowidreader[0]);

						filter.Remove (rid);
						bFiltered = true;
					}
				}
				finally
				{
					relrowidreader.Close();
					relrowidreader.Dispose();
				}

				if (bFiltered)
				{
					relids = new PnPRowIdArray();
					foreach (KeyValuePair<int,bool> kvp in filter)
					{
						relids.AddLast (kvp.Key);
					}
				}
			}

			if (relids.Count==0)
				return;

			// make sure we retrieve only results NOT already in the cache
			IDataReader					newreader = DBEngine.GetReader (tabdb.TableName, PnPDatabase.PnPID, relids, null, sellist, false, null);
		
			if (newreader == null)
			{
				return;
			}

			try
			{
				DbCommand				cmd		= m_cacheEngine.FindAdapter(tabdb).InsertCommand;

				while (newreader.Read ())
				{
					// Map logical database row to physical cache row
					for (int i1=0; i1<tabdb.Columns.Count; i1++)
					{
						// Parameters are bound by position from the reader, so the insert
						// command's parameters must follow tabdb's column order.
						cmd.Parameters[i1].Value = newreader[i1];
					}

					try
					{
						cmd.ExecuteNonQuery();

						if (reladded!=null)
						{
							// Grab the relationship Id from the newreader and add it to the reladded list
							int relid = Convert.ToInt32 (newreader[ordidx]);

							reladded.AddLast (relid);
						}

					}
					catch {}
				}
			}
			catch (Exception exc)
			{
				DBEngine.HandleException(exc);
				throw;
			}
			finally
			{
				if (newreader!=null)
				{
					newreader.Close();
					newreader.Dispose();
				}
			}
		}

		/// <summary>
		/// Inserts relationships in batches and collects the ids actually inserted; with
		/// bAddRowRelations their ROWRELATIONS rows are copied afterwards by relation id. Example:
		/// 2500 ids give batches of 1000, 1000 and 500, while 800 ids are passed as one list.
		/// </summary>
		internal void InsertRelationships(string relname, PnPRowIdArray relids, bool bAddRowRelations)
		{
			PnPRowIdArray		batch = new PnPRowIdArray ();
			uint				nrows  = 0;
			PnPRowIdArray		added = new PnPRowIdArray ();

			if (relids.Count > BatchSize)
			{
				foreach (int rid in relids)
				{
					batch.AddLast(rid);
					++nrows;

					if (nrows==BatchSize)
					{
						InsertRelationshipsBatch (relname, batch, added);
						nrows = 0;
						batch.Clear();
					}
				}
			}
			else
				batch = relids;

			if (batch.Count>0)
			{
				InsertRelationshipsBatch (relname, batch, added);
			}

			if (bAddRowRelations && added.Count>0)
			{
				InsertRecordRelations (relname, added);
			}
		}

		/// <summary>
		/// Collects from the cache the relation ids linked to the deleted rows (skipping exempt
		/// classes), in batches of BatchSize row ids. It then deletes those relationships and all
		/// their ROWRELATIONS rows.
		/// </summary>
		internal void DeleteRecordRelations(Dictionary<string,PnPRowIdArray> dict)
		{
			Dictionary<string, Dictionary<int, bool>>		 relids = new Dictionary<string, Dictionary<int,bool>>(StringComparer.Ordinal);
			PnPRowIdArray						batch  = new PnPRowIdArray ();
			uint								nrows  = 0;

			foreach (KeyValuePair<string,PnPRowIdArray> kvp in dict)
			{
				// ignore objects that specifically exempt themselves from being recorded in the ROWRELATIONS table
				if (Database.IsTableExempt(kvp.Key))
					continue;

				foreach (int rid in kvp.Value)
				{
				    batch.AddLast(rid);
				    ++nrows;

				    if (nrows==BatchSize)
				    {
					CollectDeletedRecordRelationsBatch (batch, relids);
					nrows = 0;
					batch.Clear();
				    }
				}
			}

			if (batch.Count>0)
			{
				CollectDeletedRecordRelationsBatch (batch, relids);
			}

			DeleteRelationships (relids);
		}

		/// <summary>
		/// Reads cached ROWRELATIONS rows whose ROWID is in rids and records each relation id under
		/// its type name; the per-type dictionary removes duplicate ids.
		/// </summary>
		internal void CollectDeletedRecordRelationsBatch (PnPRowIdArray rids, Dictionary<string, Dictionary<int,bool>> rels)
		{
		    StringCollection	sellist = new StringCollection();
		    string				relidcol = PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID;
		    string				roleidcol= PnPInformationSchema.ROWRELATIONS_TABLE.ROWID;
		    string				relnamecol = PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME;
			
		    sellist.Add(roleidcol);
		    sellist.Add (relidcol);
		    sellist.Add (relnamecol);

		    DataTable			tabrr	  = Database.GetDataTable(PnPInformationSchema.ROWRELATIONS);

		    using (IDataReader relreader = m_cacheEngine.GetReader(PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, rids,null, sellist, false, null))
		    {

			if (relreader==null)
				return;

			while (relreader.Read())
			{
			    long	relid   = relreader.GetInt64(1);
			    string	relname = relreader.GetString(2);

			    // rows due to be deleted
			    AddToOutOfSyncRelDictionary (rels, relid, relname);
			}

			relreader.Close();
		    }
		}

		// this is only okay when doing RELID deletes/adds, not selective ROWID
		internal void DeleteRowRelations(PnPRowIdArray rids)
		{
		    // Deletes by RELATIONID, so every row-relation of the relationship goes, whichever
		    // rows it links.
		    m_cacheEngine.DeleteRows (PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, rids);
		}

		/// <summary>
		/// Deletes relationship rows by PnPID from the cache table of type rtname.
		/// </summary>
		internal void DeleteRelationshipRows(string rtname, PnPRowIdArray rids)
		{
		    DataTable			tab		= Database.RelationshipTypes[rtname].AsDataTable();

		    m_cacheEngine.DeleteRows (tab.TableName, PnPDatabase.PnPID, rids);
		}

		/// <summary>
		/// For changed rows, compares cached and master ROWRELATIONS pairs in batches; relations no
		/// longer linked are deleted, and newly linked ones are copied in by relation id.
		/// </summary>
		internal void UpdateRecordRelations(Dictionary<string,PnPRowIdArray> dict)
		{
			Dictionary<string,Dictionary<int,bool>> deletable  =	new Dictionary<string, Dictionary<int,bool>>(StringComparer.Ordinal);
			Dictionary<string,Dictionary<int,bool>> insertable =	new Dictionary<string, Dictionary<int,bool>>(StringComparer.Ordinal);

			PnPRowIdArray							batch	   = new PnPRowIdArray();
			uint									nrows	   = 0;

			foreach (KeyValuePair<string,PnPRowIdArray> kvp in dict)
			{
				// ignore objects that specifically exempt themselves from being recorded in the ROWRELATIONS table
				if (Database.IsTableExempt(kvp.Key))
					continue;

				foreach (int rid in kvp.Value)
				{
				    batch.AddLast(rid);
				    ++nrows;
					    
				    if (nrows==BatchSize)
				    {
					CollectUpdatedRowRelationsBatch (batch, deletable, insertable);
					nrows = 0;
					batch.Clear();
				    }
				}
			}

			if (batch.Count>0)
			{
			    CollectUpdatedRowRelationsBatch (batch, deletable, insertable);
			}

			DeleteRelationships (deletable);
			InsertRecordRelationsByRelationId (insertable);
		}	


		/// <summary>
		/// Merge-scans (ROWID, RELATIONID) pairs sorted ascending on both sides. A pair only in the
		/// master puts its relation id in added, and a pair only in the cache puts it in deleted.
		/// Example: cache (5,10),(5,12) and master (5,10),(5,11) give 11 added, then 12 deleted.
		/// </summary>
		internal void CollectUpdatedRowRelationsBatch(PnPRowIdArray rowids, Dictionary<string, Dictionary<int, bool>> deleted, Dictionary<string, Dictionary<int, bool>> added)
		{
		    StringCollection	sellist		= new StringCollection();
		    string				relidcol	= PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID;
		    string				roleidcol	= PnPInformationSchema.ROWRELATIONS_TABLE.ROWID;
		    string				relnamecol	= PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME;
			
		    sellist.Add(roleidcol);
		    sellist.Add (relidcol);
		    sellist.Add (relnamecol);

		    // rows come back sorted by row id and relation id
		    List<PnPSortItem>			sortlist = new List<PnPSortItem>();

		    sortlist.Add (new PnPSortItem (roleidcol, ListSortDirection.Ascending));
		    sortlist.Add (new PnPSortItem (relidcol, ListSortDirection.Ascending));

		    IDataReader creader = null;
		    IDataReader dreader = null;

		    try
		    {
			// The problem with the RowRelations cache is that it's not actually related to
			// any table, since the relationship may or may not be defined in any of the
			// tables
			creader = m_cacheEngine.GetReader(PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID,rowids, null, sellist, false, sortlist);

			dreader = DBEngine.GetReader(PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, rowids, null, sellist, false, sortlist);

			// run single scan across cache leaf tables to synchronize it with master db
			long	cacherid = -1;
			long	cacherel = -1;
			long	dbrid = -1;
			long	dbrel = -1;

			// don't go inside the while if we have no data to process
			bool bMoreCacheRows = (creader!=null);
			bool bMoreDbRows	= (dreader!=null);

			while (bMoreCacheRows | bMoreDbRows)
			{
			    if (bMoreCacheRows)
			    {
				if (creader!=null && creader.Read())
				{		
				    cacherid = creader.GetInt64(0);
				    cacherel = creader.GetInt64(1);
				}
				else
				    cacherid = cacherel = -1;
			    }
	
			    if (bMoreDbRows)
			    {
				if (dreader!=null && dreader.Read())
				{
				    dbrid = dreader.GetInt64(0);
				    dbrel = dreader.GetInt64(1);
				}
				else
				    dbrid = dbrel = -1;
			    }

			    if (cacherid==-1 && dbrid==-1)
			    {
				bMoreCacheRows = false;
				bMoreDbRows    = false;
			    }
			    else if (cacherid==dbrid && cacherel==dbrel)
			    {
				bMoreCacheRows=true;
				bMoreDbRows   =true;
			    }
			    else if (cacherid==-1 || (dbrid!=-1 && (cacherid > dbrid || (cacherid==dbrid && cacherel > dbrel))))
			    {
				// add one into the table
				string	addclass = dreader.GetString(2);

				AddToOutOfSyncRelDictionary (added, dbrel, addclass);

				bMoreCacheRows=false;
				bMoreDbRows=true;
			    }
			    else if (dbrid==-1 || (cacherid!=-1 && (cacherid < dbrid || (cacherid==dbrid && cacherel<dbrel))))
			    {
				// delete one from the table
				string	remclass = creader.GetString(2);

				AddToOutOfSyncRelDictionary (deleted, cacherel, remclass);

				bMoreCacheRows=true;
				bMoreDbRows=false;
			    }
			}
		    }
		    catch (Exception exc)
		    {
			DBEngine.HandleException(exc);
			throw;
		    }
		    finally
		    {
			if (creader!=null)
			{
				creader.Close();
				creader.Dispose();
			}

			if (dreader!=null)
			{
				dreader.Close();
				dreader.Dispose();
			}
		    }		    
		}

		// parent dictionary is relationship name, child dictionary is relationship id's for the relationship name
		internal void DeleteRelationships(Dictionary<string, Dictionary<int,bool>> rels)
		{
		    // For each type, deletes the relationship rows by id in batches. All ids across types
		    // are also gathered into one batch that removes their ROWRELATIONS rows by RELATIONID.
		    // Both flush at BatchSize ids, and leftovers are handled after each type and at the
		    // end.
		    PnPRowIdArray	rowidbatch = new PnPRowIdArray ();
		    uint			rowidcnt   = 0;

		    foreach (KeyValuePair<string,Dictionary<int,bool>> kvp in rels)
		    {
			// run through each table name, collecting the relationship rows to delete
			PnPRowIdArray rowids		= new PnPRowIdArray ();
			uint		  nrows			= 0;

			string relname = kvp.Key;

			foreach (KeyValuePair<int,bool> kvp2 in kvp.Value)
			{
			    int rowid = kvp2.Key;

			    rowids.AddLast (rowid);
			    ++nrows;

			    if (nrows==BatchSize)
			    {
				DeleteRelationshipRows (relname, rowids);
				nrows=0;
				rowids.Clear();
			    }

			    // add to the rowrelations delete rows
			    rowidbatch.AddLast (rowid);
			    ++rowidcnt;

			    if (rowidcnt==BatchSize)
			    {
				DeleteRowRelations (rowidbatch);
				rowidcnt=0;
				rowidbatch.Clear();
			    }
			}

			DeleteRelationshipRows (relname, rowids);
			nrows=0;
			rowids.Clear();
		    }

		    if (rowidbatch.Count>0)
		    {
			DeleteRowRelations (rowidbatch);
		    }
		}

		/// <summary>
		/// Creates the base chain first (recursion ends at a null base), then the table itself with
		/// its indexes, skipping tables already present; constraint suppression is restored in
		/// finally.
		/// </summary>
		internal void CreateTableInPersistentCache(PnPTable tab)
		{
			if (tab==null)
				return;

			CreateTableInPersistentCache (tab.BaseTable);

			if (m_cacheEngine.TableExists(tab.AsDataTable().TableName))
				return;

			// NOTE: Currently, the SynchReader will build queries when a new table is added that
			// do not have the table constraints, so we forbid new constraints from being added to
			// the cache

			bool						bSurpress = m_cacheEngine.SurpressDDLConstraints;

			m_cacheEngine.SurpressDDLConstraints = true;

			try
			{
				// Principal base tables are created alone; others are given their base table's
				// DataTable.
				m_cacheEngine.CreateTable (tab.AsDataTable(), tab.IsPrincipalBase? null : tab.BaseTable.AsDataTable());

				foreach (string inxname in Database.IndexNames(tab.Name))
				{
					PnPTableIndex	inx = Database.GetIndex (inxname);

					m_cacheEngine.CreateIndex (inx.Name, tab.AsDataTable().TableName, inx.Columns);
				}
			}
			finally
			{
				// restore surpress constraints flag to its original value
				m_cacheEngine.SurpressDDLConstraints = bSurpress;
			}
		}

		/// <summary>
		/// Creates the relationship table and its role indexes only when the table is missing;
		/// index naming and the stop rule match CopyRelationshipTable.
		/// </summary>
		internal void CreateRelationshipTypeInPersistentCache(PnPRelationshipType rtype)
		{
			DataTable			tab = rtype.AsDataTable();
							
			if (!m_cacheEngine.TableExists(tab.TableName))
			{
				m_cacheEngine.CreateTable (tab, null);

				// generate role indices
				uint			jdx = 0;

				foreach (PnPRoleType rolet in rtype.RoleTypes)
				{
				    string			inxname = string.Format("{0}_{1}", rtype.Name, jdx++);

				    if (m_cacheEngine.IndexExists(inxname, tab.TableName))
					break;	// they can't all be missing

				    StringCollection collist= new StringCollection();

				    collist.Add(rolet.Name);

				    m_cacheEngine.CreateIndex(inxname, rtype.AsDataTable().TableName, collist);

				}
			}
		}

		// CopyRows can only handle cache tables whose columns are a subset of the master database
		// assumes compliance to master database
		internal void CopyRows(string tabname, string filter)
		{
			// Copies master rows matching filter into the cache with the cache insert command,
			// binding reader values to parameters by position; the select list comes from the
			// in-memory table's columns, so both follow the same order.
			DataTable				tab	= Database.GetDataTable(tabname);
			StringCollection		cols= new StringCollection();

			foreach (DataColumn col in tab.Columns)
			{
				cols.Add(col.ColumnName);
			}

			// vagaries of combining commands from both cache and master database engine
			DbCommand				cw	 = m_cacheEngine.FindAdapter(tab).InsertCommand;

			using (DbEng.PnPDbSelectCommand cmd = m_dbEngine.CreateSelectCommand (tabname, filter, cols, false, null))
			{
				using (IDataReader reader = cmd.Execute())
				{
					while (reader!=null && reader.Read())
					{
						for (int i = 0;i<cols.Count;i++)
						{
							cw.Parameters[i].Value = reader[i];
						}

						cw.ExecuteNonQuery();
					}

					if (reader!=null)
						reader.Close();
				}
			}
		}
		#endregion Synchronization

		#region Drop Table
		/// <summary>
		/// Deletes all rows of a class from both engines inside the combined transaction; any
		/// failure rolls both back and rethrows.
		/// </summary>
		internal void DeleteAllTableRows(PnPTable tab)
		{
			StartTransaction();

			try
			{
				if (m_dbEngine!=null)
					DeleteAllTableRows (m_dbEngine, tab.PhysicalName);

				if (m_cacheEngine!=null)
					DeleteAllTableRows (m_cacheEngine, tab.PhysicalName);

				CommitTransaction();
			}
			catch
			{
				RollbackTransaction();
				throw;
			}
		}

		/// <summary>
		/// Collects every PnPID in the table's view, then gathers the relation ids touching those
		/// rows. It deletes the rows through the base-table chain, the row relations by row and by
		/// relation id, then the relationship rows. Elapsed times of the four deletes go to the
		/// listener.
		/// </summary>
		internal void DeleteAllTableRows(DbEng.PnPDbEngine engine, string tabname)
		{
		    PnPRowIdArray	rowids	= new PnPRowIdArray();

		    StringCollection selcols = new StringCollection();
		    selcols.Add (PnPInformationSchema.PNPBASE_TABLE.PNPID);

		    using (IDataReader reader = engine.GetViewReader (tabname, PnPDatabase.PnPID, null, null, selcols, false, null))
		    {
			while (reader!=null && reader.Read())
			{
			    rowids.AddLast (Convert.ToInt32(reader[0]));
			}
		    }

		    Dictionary<int,int>								relrowset	= new Dictionary<int, int>();
		    Dictionary<string, PnPRowIdArray>				relrows		= new Dictionary<string, PnPRowIdArray>(StringComparer.OrdinalIgnoreCase);

		    uint		vcnt = 0;
		    PnPRowIdArray	victims	= new PnPRowIdArray();

		    foreach (int rowid in rowids)
		    {
			victims.AddLast(rowid);

			// Flushes when the batch holds BatchSize+1 ids, since vcnt grows only on steps without
			// a flush; afterwards vcnt is above 0 exactly when ids remain.
			if (vcnt==BatchSize)
			{
			    // collect rows from RowRelations and the relationship tables
			    CollectRelationsIdsForTableDrop (engine, victims, relrowset, relrows);
			    victims.Clear();
			    vcnt = 0;
			}
			else
			    ++vcnt;
		    }

		    if (vcnt>0)
		    {
			CollectRelationsIdsForTableDrop (engine, victims, relrowset, relrows);
		    }

		    int tick1 = Environment.TickCount;
		    DeleteRowsTableDrop (engine, tabname, rowids);
		    int tick2 = Environment.TickCount;
		    DeleteRowRelationsTableDrop (engine, rowids);
		    int tick3 = Environment.TickCount;
		    DeleteRowRelationsTableDrop (engine, relrowset);
		    int tick4 = Environment.TickCount;
		    DeleteRelationshipsTableDrop (engine, relrows);
		    int tick5 = Environment.TickCount;

		    PnPDatabase.WriteToListener (string.Format ("DeleteRows = {0} ms, DeleteRowRelationsByRow = {1}, DeleteRowRelations = {2} ms, DeleteRelations = {3} ms", tick2-tick1, tick3-tick2, tick4-tick3, tick5-tick4));
		}

		/// <summary>
		/// Records each relation id under its type name (duplicates kept) and as a key of relidset,
		/// which serves as a distinct set.
		/// </summary>
		internal void CollectRelationsIdsForTableDrop(DbEng.PnPDbEngine engine, PnPRowIdArray rids, Dictionary<int,int> relidset, Dictionary<string, PnPRowIdArray> relids)
		{
			StringCollection			sellist	 = new StringCollection();

			sellist.Add (PnPInformationSchema.ROWRELATIONS_TABLE.ROWID);
			sellist.Add (PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID);
			sellist.Add (PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME);

		    using (IDataReader reader = engine.GetReader (
			PnPInformationSchema.ROWRELATIONS,
			PnPInformationSchema.ROWRELATIONS_TABLE.ROWID,
			rids, null, sellist, false, null))
		    {
			while (reader!=null && reader.Read())
			{
			    int						relid  = Convert.ToInt32 (reader[1]);
			    string					relname= Convert.ToString (reader[2]);

			    PnPRowIdArray relrowids			= null;

			    if (!relids.TryGetValue (relname, out relrowids))
			    {
				relrowids = new PnPRowIdArray();
				relids[relname] = relrowids;
			    }

			    relrowids.AddLast (relid);

			    relidset[relid] = 0;
			}
		    }
		}

		internal void DeleteRowsTableDrop(DbEng.PnPDbEngine engine, string tabname, PnPRowIdArray rids)
		{
			PnPRowIdArray	victims	= new PnPRowIdArray();
			uint			cnt		= 0;

			foreach (int rid in rids)
			{
				victims.AddLast (rid);

				if (cnt==BatchSize)
				{
					// delete from tables
					DeleteRowsTableDropBatch (engine, tabname, victims);

					cnt=0;
					victims.Clear();

				}
				else
					++cnt;
			}

			if (cnt>0)
			{
				// delete from tables
				DeleteRowsTableDropBatch (engine, tabname, victims);
			}
		}

		/// <summary>
		/// Looks up tabname in TABLES to delete from its physical table, then recurses with the
		/// BASETABLE value; recursion ends when that lookup gives null or an empty name.
		/// </summary>
		internal void DeleteRowsTableDropBatch(DbEng.PnPDbEngine engine, string tabname, PnPRowIdArray rids)
		{
			if (string.IsNullOrEmpty (tabname))
				return;

			string physname = this.GetPhysicalTableName (engine, tabname);

			engine.DeleteRows (physname, PnPDatabase.PnPID, rids);

			tabname = this.GetBaseTableName (engine, tabname);

			DeleteRowsTableDropBatch (engine, tabname, rids);
		}

		internal void DeleteRowRelationsTableDrop(DbEng.PnPDbEngine engine, PnPRowIdArray rowids)
		{
			PnPRowIdArray	victims	= new PnPRowIdArray();
			uint			cnt			= 0;

			foreach (int rowid in rowids)
			{
				victims.AddLast (rowid);

				if (cnt==BatchSize)
				{
					// delete from tables
				    engine.DeleteRows (PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, victims);

					cnt=0;
					victims.Clear();

				}
				else
					++cnt;
			}

			if (cnt>0)
			{
				// delete from tables
				engine.DeleteRows (PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, victims);
			}
		}

		internal void DeleteRowRelationsTableDrop(DbEng.PnPDbEngine engine, Dictionary<int,int> relidset)
		{
			PnPRowIdArray	victims	= new PnPRowIdArray();
			uint			cnt			= 0;

			foreach (int relid in relidset.Keys)
			{
				victims.AddLast (relid);

				// This loop flushes at a fixed 10000 rather than BatchSize, so each delete covers
				// 10001 relation ids.
				if (cnt==10000)
				{
					// delete from tables
				    engine.DeleteRows (PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, victims);

					cnt=0;
					victims.Clear();

				}
				else
					++cnt;
			}

			if (cnt>0)
			{
				// delete from tables
				engine.DeleteRows (PnPInformationSchema.ROWRELATIONS, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, victims);
			}
		}

		internal void DeleteRelationshipsTableDrop(DbEng.PnPDbEngine engine, Dictionary<string, PnPRowIdArray> relids)
		{
			foreach (KeyValuePair<string,PnPRowIdArray> kvp in relids)
			{
				DeleteRelationshipsTableDrop (engine, kvp.Key, kvp.Value);
			}
		}

		/// <summary>
		/// The relationship type name from ROWRELATIONS is used directly as the table to delete
		/// from.
		/// </summary>
		internal void DeleteRelationshipsTableDrop(DbEng.PnPDbEngine engine, string relname, PnPRowIdArray relids)
		{
			PnPRowIdArray	victims	= new PnPRowIdArray();
			uint			cnt			= 0;

			foreach (int relid in relids)
			{
				victims.AddLast (relid);

				if (cnt==BatchSize)
				{
					// delete from tables
					engine.DeleteRows (relname, PnPDatabase.PnPID, victims);

					cnt=0;
					victims.Clear();

				}
				else
					++cnt;
			}

			if (cnt>0)
			{
				// delete from tables
				engine.DeleteRows (relname, PnPDatabase.PnPID, victims);
			}
		}

		/// <summary>
		/// Copies the current row's values in reader ordinal order; callers index the result by
		/// DataTable column ordinals, which match because their select lists were built from those
		/// columns in order.
		/// </summary>
		internal object[] PropsFromReader (IDataReader reader)
		{
			object[] cols = new object[reader.FieldCount];

			for (int i=0;i<cols.Length;i++)
			{
				cols[i] = reader[i];
			}

			return cols;
		}
		#endregion Drop Tables

		#region Private Methods
		/// <summary>
		/// Compares key arrays element by element and stops at the first difference. Two strings
		/// compare ordinally ignoring case; other values use IComparable.CompareTo on the cache
		/// value, which therefore must not be null.
		/// </summary>
		internal int CompareKeys(IComparable[] keyCache, IComparable[] keyDb)
		{
			int cmp = 0;

			for (int i=0;cmp==0 && i<keyCache.Length;i++)
			{
				string s1 = keyCache[i] as string;
				string s2 = keyDb[i] as string;

				// special case to synchronize cache with the DB 'cause Oracle treats "" as null
				if (s1 != null && s2!=null)
				{
					cmp = String.Compare (s1, s2, StringComparison.OrdinalIgnoreCase);
				}
				else
				{
					cmp = keyCache[i].CompareTo (keyDb[i]);
				}
			}

			return cmp;
		}

		/// <summary>
		/// Resolves and creates the engine type registered for PnPDatabase.SQLiteEngineClass; each
		/// call returns a new, unconnected engine.
		/// </summary>
		internal DbEng.PnPDbEngine CreateCacheDbEngine()
		{
			string CacheEngineType		= PnPDatabase.ResolveEngineType (PnPDatabase.SQLiteEngineClass);

			return DbEng.PnPDbEngine.Create (CacheEngineType, PnPDatabase.SQLiteEngineClass);

		}

		/// <summary>
		/// The only connection setting is the data source path, and the link is named after the
		/// file.
		/// </summary>
		internal Dictionary<string,object> MakeConnectionParameters(string fname)
		{
			PnPDatabaseLink		dblink	= new PnPDatabaseLink ();

			dblink.Add ("Data Source", fname);

			dblink.Name = fname;

			return dblink.ToDictionary();
		}

		/// <summary>
		/// Builds and prepares a select on the cache if open, else the master; the caller owns the
		/// command and must dispose it.
		/// </summary>
		internal DbEng.PnPDbSelectCommand CreateCacheSelectCommand(string tabname, string filter, StringCollection sellist)
		{
			DbEng.PnPDbSelectCommand cmd = CacheDbEngineForExecute.CreateSelectCommand (tabname, filter, sellist, false, null);

			cmd.Prepare();

			return cmd;
		}
		#endregion Private Methods

		#region Private Members
		/// <summary>
		/// Static, so one value applies to every instance; the batch loops compare their counters
		/// to it with ==.
		/// </summary>
		internal	static int				BatchSize = 1000;		// size of rowset to sync, copy, add relations
		#endregion Private Members

		#region Reader Access
		/// <summary>
		/// True when the store RowRelationChecker was built on already holds this ROWRELATIONS
		/// pair; used to keep inserts from duplicating pairs.
		/// </summary>
		internal bool RowRelationAdded(long rowid, long relid)
		{
			DbEng.PnPDbSelectCommand	rposcmd	= RowRelationChecker;

			if (rposcmd==null)
				return false;

			rposcmd.SetParameterValue ("rid" , rowid);
			rposcmd.SetParameterValue ("relid", relid);

			bool						bResult = false;

			using (IDataReader			reader	= rposcmd.Execute())
			{
				if (reader!=null && reader.Read())
				{
					bResult = true;
				}

				if (reader!=null)
					reader.Close();
			}

			return bResult;
		}

		/// <summary>
		/// Built once on the engine CacheDbEngineForExecute returns at that moment and reused until
		/// ReleasePreparedCommands; the named parameters rid and relid are added after Prepare with
		/// -1 placeholders.
		/// </summary>
		internal DbEng.PnPDbSelectCommand RowRelationChecker
		{
			get 
			{				
				if (m_rowrelchecker==null)
				{
					DbEng.PnPDbEngine				cacheEngine = CacheDbEngineForExecute;
					StringCollection		sellist = new StringCollection ();
					sellist.Add(PnPInformationSchema.ROWRELATIONS_TABLE.ROWID);
					
					DbEng.PnPDbSelectCommand		cmd		= cacheEngine.CreateSelectCommand (
						PnPInformationSchema.ROWRELATIONS, string.Format("{0}=:rid and {1}=:relid", PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID),
						sellist, false, null);

					cmd.Prepare();

					cmd.AddParameter ("rid" , typeof (long), -1);
					cmd.AddParameter ("relid" , typeof (long), -1);

					m_rowrelchecker = cmd;
				}

				return m_rowrelchecker;
			}
		}

		/// <summary>
		/// Prepared lookup of relation id and type name by ROWID, built and cached like the other
		/// checkers.
		/// </summary>
		internal DbEng.PnPDbSelectCommand RowRelationsGetter
		{
			get
			{
				if (m_rowrelationgetter==null)
				{
					DbEng.PnPDbEngine				cacheEngine = CacheDbEngineForExecute;
					StringCollection		sellist = new StringCollection ();

					sellist.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID);
					sellist.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME);

					DbEng.PnPDbSelectCommand		cmd		= cacheEngine.CreateSelectCommand (
						PnPInformationSchema.ROWRELATIONS, string.Format ("{0}=:p1", PnPInformationSchema.ROWRELATIONS_TABLE.ROWID),
						sellist, false, null);

					cmd.Prepare();

					cmd.AddParameter ("p1" , typeof (long), -1);

					m_rowrelationgetter = cmd;
				}

				return m_rowrelationgetter;
			}
		}

		/// <summary>
		/// PnPID-only probe of PNPBASE by id, used by RowExists and LoadDataRow.
		/// </summary>
		internal DbEng.PnPDbSelectCommand RowChecker
		{
			get
			{
				if (m_rowchecker==null)
				{
					DbEng.PnPDbEngine				cacheEngine = CacheDbEngineForExecute;
					StringCollection		sellist = new StringCollection ();

					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.PNPID);

					DbEng.PnPDbSelectCommand		cmd		= cacheEngine.CreateSelectCommand (
						PnPInformationSchema.PNPBASE, string.Format ("{0}=:p1", PnPInformationSchema.PNPBASE_TABLE.PNPID),
						sellist, false, null);

					cmd.Prepare();

					cmd.AddParameter ("p1" , typeof (long), -1);

					m_rowchecker = cmd;
				}

				return m_rowchecker;
			}
		}

		/// <summary>
		/// Returns null while no cache is open without storing anything, so the command is built
		/// once a cache exists and then stays bound to it.
		/// </summary>
		internal DbEng.PnPDbSelectCommand CacheRowSynchChecker
		{
			get
			{
				if (CacheDbEngine==null)
					return null;

				if (m_cacherowsynchchecker==null)
				{
					DbEng.PnPDbEngine					cacheEngine = CacheDbEngine;
					StringCollection			sellist = new StringCollection ();

					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.PNPID);
					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.REVISION);
					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);

					DbEng.PnPDbSelectCommand		cmd		= cacheEngine.CreateSelectCommand (
												PnPInformationSchema.PNPBASE, string.Format ("{0}=:p1", PnPInformationSchema.PNPBASE_TABLE.PNPID),
												sellist, false, null);

					cmd.Prepare();

					cmd.AddParameter ("p1" , typeof (long), -1);

					m_cacherowsynchchecker = cmd;
				}

				return m_cacherowsynchchecker;
			}
		}


		/// <summary>
		/// Always targets the master engine, even when a cache is open, so row synchronization
		/// compares against the master's data.
		/// </summary>
		internal DbEng.PnPDbSelectCommand DbRowSynchChecker
		{
			get
			{
				if (DBEngine==null)
					return null;

				if (m_dbrowsynchchecker==null)
				{
					DbEng.PnPDbEngine					cacheEngine = DBEngine;
					StringCollection			sellist = new StringCollection ();

					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.PNPID);
					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.REVISION);
					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);

					DbEng.PnPDbSelectCommand		cmd		= cacheEngine.CreateSelectCommand (
						PnPInformationSchema.PNPBASE, string.Format ("{0}=:p1", PnPInformationSchema.PNPBASE_TABLE.PNPID),
						sellist, false, null);

					cmd.Prepare();

					cmd.AddParameter ("p1" , typeof (long), -1);

					m_dbrowsynchchecker = cmd;
				}

				return m_dbrowsynchchecker;
			}
		}

		/// <summary>
		/// CLASSNAME probe of PNPBASE by id, used by GetRowClassName.
		/// </summary>
		internal DbEng.PnPDbSelectCommand RowClassChecker
		{
			get
			{
				if (m_rowclasschecker==null)
				{
					DbEng.PnPDbEngine				cacheEngine = CacheDbEngineForExecute;
					StringCollection		sellist = new StringCollection ();

					sellist.Add(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);

					DbEng.PnPDbSelectCommand		cmd		= cacheEngine.CreateSelectCommand (
						PnPInformationSchema.PNPBASE, string.Format ("{0}=:p1", PnPInformationSchema.PNPBASE_TABLE.PNPID),
						sellist, false, null);

					cmd.Prepare();

					cmd.AddParameter ("p1" , typeof (long), -1);

					m_rowclasschecker = cmd;
				}

				return m_rowclasschecker;
			}
		}

		/// <summary>
		/// One prepared command per relationship type name, created on first request and kept in
		/// m_relreaders until ReleasePreparedCommands.
		/// </summary>
		internal DbEng.PnPDbSelectCommand GetRelationshipReaderCommand(PnPRelationshipType rtype)
		{
			DbEng.PnPDbSelectCommand	cmd  = null;

			if (!m_relreaders.TryGetValue (rtype.Name, out cmd))
			{
				DbEng.PnPDbEngine			cacheEngine = CacheDbEngineForExecute;
				StringCollection	sellist			= rtype.SelectListColumns;

				cmd = cacheEngine.CreateSelectCommand (rtype.AsDataTable().TableName, string.Format ("{0}=:p1", PnPDatabase.PnPID), sellist, false, null);
				cmd.Prepare();

				cmd.AddParameter ("p1", typeof(long), -1);

				m_relreaders[rtype.Name] = cmd;
			}

			return cmd;
		}
		#endregion Reader Access

		#region Cleanup
		/// <summary>
		/// Disposes every prepared command and nulls the fields, so each property rebuilds its
		/// command on next access against the engine current then.
		/// </summary>
		internal void ReleasePreparedCommands()
		{
			if (m_rowrelchecker!=null)
				m_rowrelchecker.Dispose();

			m_rowrelchecker = null;

			if (m_rowrelationgetter!=null)
				m_rowrelationgetter.Dispose();

			m_rowrelationgetter = null;

			if (m_rowchecker!=null)
				m_rowchecker.Dispose();

			m_rowchecker = null;

			if (m_rowclasschecker!=null)
				m_rowclasschecker.Dispose();

			m_rowclasschecker = null;

			if (m_cacherowsynchchecker!=null)
				m_cacherowsynchchecker.Dispose();

			m_cacherowsynchchecker = null;

			if (m_dbrowsynchchecker!=null)
				m_dbrowsynchchecker.Dispose();

			m_dbrowsynchchecker = null;

			foreach (KeyValuePair<string, DbEng.PnPDbSelectCommand> kvp in m_relreaders)
			{
				kvp.Value.Dispose();
			}

			m_relreaders.Clear ();
		}
		#endregion Cleanup

		#region Metadata
		/// <summary>
		/// Returns the BASETABLE recorded in the engine's TABLES metadata for tabname, or null when
		/// there is no row or the value is DBNull.
		/// </summary>
		internal string GetBaseTableName(DbEng.PnPDbEngine engine, string tabname)
		{
			string						 bstab		   = null;
			StringCollection			 baseselcols   = new StringCollection ();

			baseselcols.Add (PnPInformationSchema.TABLES_TABLE.BASETABLE);

			using (IDataReader tabreader = GetTableMetadataReader(engine, tabname, baseselcols))
			{
				if (tabreader!=null && tabreader.Read())
				{
					object objBaseTab = tabreader.GetValue(0);

					if (!Convert.IsDBNull(objBaseTab))
						bstab = Convert.ToString(objBaseTab);
				}

				if (tabreader!=null)
					tabreader.Close();
			}

			return bstab;
		}

		/// <summary>
		/// Same lookup as GetBaseTableName for the PHYSICALNAME column.
		/// </summary>
		internal string GetPhysicalTableName(DbEng.PnPDbEngine engine, string tabname)
		{
			string						 bstab		   = null;
			StringCollection			 baseselcols   = new StringCollection ();

			baseselcols.Add (PnPInformationSchema.TABLES_TABLE.PHYSICALNAME);

			using (IDataReader tabreader = GetTableMetadataReader(engine, tabname, baseselcols))
			{
				if (tabreader!=null && tabreader.Read())
				{
					object objBaseTab = tabreader.GetValue(0);

					if (!Convert.IsDBNull(objBaseTab))
						bstab = Convert.ToString(objBaseTab);
				}

				if (tabreader!=null)
					tabreader.Close();
			}

			return bstab;
		}

		/// <summary>
		/// Filters TABLES on TABLENAME with a SQL literal built from tabname; the select command is
		/// disposed on return, and the caller closes the reader.
		/// </summary>
		internal IDataReader GetTableMetadataReader(DbEng.PnPDbEngine engine, string tabname, StringCollection sellist)
		{
			using (DbEng.PnPDbSelectCommand cmd = engine.CreateSelectCommand (
					PnPInformationSchema.TABLES,
					string.Format ("{0}={1}", PnPInformationSchema.TABLES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname)),
					sellist, false, null))
			{
				return cmd.Execute ();
			}
		}
		#endregion Metadata

		#region Row Derivation
		/// <summary>
		/// With bCopyValues, reads one row and copies only the masked positions, leaving others
		/// null; returns null when the reader is null or empty. Without it, builds a row from the
		/// id alone.
		/// </summary>
		internal PnPDirectTableRow DirectTableRowFromReader(PnPTable tab, int rowid, bool bCopyValues, bool[] selidx, IDataReader reader)
		{
			if (bCopyValues)
			{
				if (reader!=null && reader.Read())
				{
					object[] values = new object[selidx.Length];

					for (int i=0;i<values.Length;i++)
					{
						if (selidx[i])
						{
							values[i] = reader[i];
						}
					}

					return new PnPDirectTableRow (tab, values);
				}
			}
			else
			{
				return new PnPDirectTableRow (tab, rowid);
			}

			return null;
		}
		#endregion Row Derivation

		#region Synchronization Support
		/// <summary>
		/// Appends the id to the class's list, creating the list on first use; duplicates are kept,
		/// and Convert.ToInt32 throws OverflowException for ids outside the Int32 range.
		/// </summary>
		internal void AddToOutOfSyncDictionary(Dictionary<string,PnPRowIdArray> dict, long rid, string cls)
		{
			PnPRowIdArray adds = null;

			if (!dict.TryGetValue (cls, out adds))
			{
				adds = new PnPRowIdArray();
				dict.Add (cls, adds);
			}

			adds.AddLast (Convert.ToInt32(rid));
		}

		/// <summary>
		/// Records the relation id as a key of the per-type dictionary, so repeated ids collapse
		/// into one entry.
		/// </summary>
		internal void AddToOutOfSyncRelDictionary(Dictionary<string,Dictionary<int,bool>> dict, long relid, string relname)
		{
		    Dictionary<int, bool> adds = null;

		    if (!dict.TryGetValue (relname, out adds))
		    {
			adds = new Dictionary<int,bool>();
			dict.Add (relname, adds);
		    }

		    adds[Convert.ToInt32(relid)] = false;
		}
		#endregion Synchronization Support

		#region Private Properties
		/// <summary>
		/// Builds '&lt;dbid&gt;_&lt;hash&gt;_&lt;name&gt;' in a fixed folder under the user's
		/// application data. The hash is of the upper-cased master database name, and the name has
		/// ':', the platform path separator and '.' replaced by '_'. The base name is cut to 100
		/// characters before '.plc' is appended. Example: 'srv:db.x' becomes 'SRV_DB_X'.
		/// </summary>
		internal void GetCacheFolderFileName (out string cachefolder, out string cachefname)
		{
		    bool			IsOnLinux	= RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

		    Guid			dbid		= m_db.DbId;
			string			userfolder	= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

			cachefolder					= Path.Combine ( userfolder, "Autodesk", "PnPPersistentCache");
			string			enginename	= m_dbEngine.DbName.ToUpper();					

			// The hash is taken before the replacements, so names that differ only in ':',
			// separators or '.' still get different hashes.
			string			hashedname	= Encryption.ComputeHashString (enginename);
			enginename = enginename.Replace (':', '_');
			enginename = IsOnLinux ? enginename.Replace('/', '_') : enginename.Replace('\\','_');
			enginename = enginename.Replace ('.', '_');
	
			string			fname		= string.Format ("{0}_{1}_{2}", dbid, hashedname, enginename);

			// At most 100 characters are kept, so the id and hash at the front still separate long
			// names.
			fname						= fname.Substring(0, Math.Min(100, fname.Length));
	
			cachefname					= string.Format ("{0}.{1}", Path.Combine (cachefolder, fname), "plc");
		}

		/// <summary>
		/// Does nothing when the cache's and master's METADATAREVISION match. Otherwise it syncs
		/// tables, relationship types and indexes in one cache transaction and stores the master
		/// revision in the cache. Any failure rolls back and rethrows, which makes Open(string)
		/// reject the file.
		/// </summary>
		internal void SynchronizeMetadata()
		{
			if (m_cacheEngine == null || m_dbEngine == null)
				return;

			int					imetacache = GetMetadataRevision (true);
			int					imetadb		= GetMetadataRevision (false);

			if (imetacache==imetadb)
				return;
			
			m_cacheEngine.StartTransaction();

			try
			{
				// issue metadata modifications against cache to synch it with the master database
				SynchronizeTables ();
				SynchronizeRelationshipTypes ();
				SynchronizeIndexes	();

				// update the cache revision marker so we don't update next time
				List<KeyValuePair<string, object>> rows = new List<KeyValuePair<string, object>>();
				rows.Add (new KeyValuePair<string, object>(PnPInformationSchema.DATABASE_TABLE.METADATAREVISION, imetadb));

				m_cacheEngine.UpdateRows (PnPInformationSchema.DATABASE, rows, null);

				m_cacheEngine.CommitTransaction ();
			}
			catch (Exception)
			{
				m_cacheEngine.RollbackTransaction ();
				throw;
			}
		}

		/// <summary>
		/// Diffs TABLES by TABLENAME in ascending order, treating matched rows as changed only when
		/// REVISION differs; deleted tables are dropped first, then changed ones altered, then new
		/// ones registered.
		/// </summary>
		internal void SynchronizeTables ()
		{
			DataTable			dbtab			= Database.GetDataTable(PnPInformationSchema.TABLES);
			StringCollection	dbtabsellist	= new StringCollection ();

			// extract the schema for this table
			int					dbrevordinal	= -1;
			// The key ordinal stays 0 if no TABLENAME column is found.
			int[]				dbkeyordinals	= new int[1];

			foreach (DataColumn col in dbtab.Columns)
			{
				dbtabsellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPInformationSchema.TABLES_TABLE.REVISION,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbrevordinal = col.Ordinal;
				}
				else if (string.Compare (col.ColumnName, PnPInformationSchema.TABLES_TABLE.TABLENAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbkeyordinals[0] = col.Ordinal;
				}
			}

			List<PnPSortItem>		dborder  = new List<PnPSortItem>();

			dborder.Add (new PnPSortItem (PnPInformationSchema.TABLES_TABLE.TABLENAME, ListSortDirection.Ascending));

			ArrayList				addtabs	= null;
			ArrayList				deltabs = null;
			ArrayList				updtabs = null;

			FindMetadataTableDiffs (PnPInformationSchema.TABLES, dbtabsellist, null, dborder, dbkeyordinals, dbrevordinal, out addtabs, out deltabs, out updtabs);

			// alter tables for changed tables, drop tables for deleted tables
			SyncDropTables(deltabs);
			SyncAlterTables (updtabs);
			SyncCreateTables(addtabs);
		}

		internal void SyncCreateTables(ArrayList newtabs)
		{
			foreach (object[] props in newtabs)
			{
				SyncCreateTable (props);
			}
		}

		internal void SyncAlterTables(ArrayList newtabs)
		{
			foreach (object[] props in newtabs)
			{
				SyncAlterTable (props);
			}
		}

		// drop derived tables before their base tables
		internal void SyncDropTables(ArrayList deltabs)
		{
			// Drops tables in rounds: a table that still has a derived table registered in the
			// cache's TABLES is held back to a later round. Example: A is the base of B and both
			// are deleted; round one drops B and keeps A, round two drops A.
			StringCollection		selcols = new StringCollection();
			selcols.Add (PnPInformationSchema.TABLES_TABLE.TABLENAME);

			using (DbEng.PnPDbSelectCommand testforbase = m_cacheEngine.CreateSelectCommand (PnPInformationSchema.TABLES, string.Format ("{0}=:p1", PnPInformationSchema.TABLES_TABLE.BASETABLE), selcols, false, null))
			{
				testforbase.Prepare();
				testforbase.AddParameter ("p1", typeof(string), 255);

				while (deltabs.Count>0)
				{
					ArrayList				newdeltabs = new ArrayList();

					foreach (object[] props in deltabs)
					{
						// we need the logical table name here
						int				ordinal = Database.GetDataTable(PnPInformationSchema.TABLES).Columns[PnPInformationSchema.TABLES_TABLE.TABLENAME].Ordinal;
						string			tabname = (string) props[ordinal];

						// check for derived tables
						testforbase.SetParameterValue ("p1", tabname);

						IDataReader reader = testforbase.Execute();
						bool bHasDerived = false;

						try
						{
							if (reader!=null && reader.Read())
							{
								// drop the table in the next round
								bHasDerived = true;
							}
						}
						finally
						{
							if (reader!=null)
							{
								reader.Close ();
								reader.Dispose();
							}
						}

						if (bHasDerived)
						{
							newdeltabs.Add (props);
						}
						else
							SyncDropTable (props);
					}

					deltabs = newdeltabs;
				}
			}
		}

		/// <summary>
		/// Registers a new table in cache metadata: inserts its TABLES row by position, copies its
		/// properties, table attributes and column attributes, and creates its indexes from the
		/// master's index list. The physical cache table itself is created later by
		/// CreateTableInPersistentCache.
		/// </summary>
		internal void SyncCreateTable(object[] props)
		{
			DataTable			tab	= Database.GetDataTable(PnPInformationSchema.TABLES);
			// fetch the logical tableName
			int					ordinal = tab.Columns[PnPInformationSchema.TABLES_TABLE.TABLENAME].Ordinal;
			string				tabname = (string) props[ordinal];
			
			// create the new table row in the cache
			DbCommand			addtabrow = m_cacheEngine.FindAdapter(tab).InsertCommand;
			int					iProp = 0;
			for (int i=0;i<props.Length;i++)
			{
				addtabrow.Parameters[iProp].Value = props[i];

				++iProp;
			}

			addtabrow.ExecuteNonQuery();

			// create new properties
			string				propfilter = string.Format ("{0}={1}", PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));

			CopyRows (PnPInformationSchema.PROPERTIES, propfilter);

			// create new table attributes
			string				tabattfilter = string.Format ("{0}={1}", PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));

			CopyRows (PnPInformationSchema.TABLEATTRIBUTES, tabattfilter);

			// create new column attributes for table
			string				colattfilter = string.Format ("{0}={1}", PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));

			CopyRows (PnPInformationSchema.COLUMNATTRIBUTES, colattfilter);

			// grab indices from the store
			StringCollection	inames = SelectTableIndexes (tabname, false);

			foreach (string inx in inames)
			{
				SyncCreateIndex (inx, tabname);
			}
		}

		/// <summary>
		/// Reconciles properties, table attributes and column attributes, then updates the TABLES
		/// row. Update parameters are all non-key values in column order followed by TABLENAME for
		/// the where clause; example: columns [TABLENAME, A, B] give [A, B, TABLENAME].
		/// </summary>
		internal void SyncAlterTable(object[] props)
		{
			// acquire DataTable for operation
			DataTable			tab	= Database.GetDataTable(PnPInformationSchema.TABLES);
			int					ordinal = tab.Columns[PnPInformationSchema.TABLES_TABLE.TABLENAME].Ordinal;
			string				tabname = (string) props[ordinal];

			// update new table row in cache
			SyncTableProperties (tabname);

			SyncTableAttributes (tabname);
			SyncTableColumnAttributes (tabname);

			DbCommand			alttabrow = m_cacheEngine.FindAdapter(tab).UpdateCommand;
			// next is set to 0 to number the the commands for the write operation
			int					next = 0;

			for (int i=0;i<props.Length;i++)
			{
				if (i != ordinal)
				{
					alttabrow.Parameters[next].Value = props[i];
					++next;
				}
			}

			// now assign 'where' parameters
			alttabrow.Parameters[next].Value = props[ordinal];

			alttabrow.ExecuteNonQuery();
		}

		/// <summary>
		/// Diffs PROPERTIES for one table, keyed by PROPERTYNAME; removed properties lose their
		/// cache column and added ones gain it.
		/// </summary>
		internal void SyncTableProperties(string tabname)
		{
			DataTable			dbtab			= Database.GetDataTable(PnPInformationSchema.PROPERTIES);
			StringCollection	dbtabsellist	= new StringCollection ();

			// extract the schema for this table
			int[]				dbkeyordinals	= new int[1];

			foreach (DataColumn col in dbtab.Columns)
			{
				dbtabsellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbkeyordinals[0] = col.Ordinal;
				}
			}

			string					tabfilter = string.Format ("{0}={1}", PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));

			List<PnPSortItem>		dborder  = new List<PnPSortItem>();

			dborder.Add (new PnPSortItem (PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME, ListSortDirection.Ascending));

			ArrayList				addprops	= null;
			ArrayList				delprops	= null;
			ArrayList				updprops	= null;

			FindMetadataTableDiffs (PnPInformationSchema.PROPERTIES, dbtabsellist, tabfilter, dborder, dbkeyordinals, -1, out addprops, out delprops, out updprops);

			// drop deleted properties, add new properties
			SyncDropProps(delprops);
			SyncAddProps (addprops);
		}

		internal void SyncAddProps(ArrayList delprops)
		{
			foreach (object[] props in delprops)
			{
				SyncAddProp (props);
			}
		}

		/// <summary>
		/// Inserts the PROPERTIES row by position, adds the column to the class's cache table, and
		/// recreates its view so the new column appears there.
		/// </summary>
		internal void SyncAddProp(object[] props)
		{
			DataTable		tab  	= Database.GetDataTable(PnPInformationSchema.PROPERTIES);
			DbCommand		addprop = m_cacheEngine.FindAdapter(tab).InsertCommand;

			int				i;
			for (i=0;i<props.Length;i++)
			{
				addprop.Parameters[i].Value = props[i];
			}

			addprop.ExecuteNonQuery();

			DataTable		tabref = Database.GetDataTable(PnPInformationSchema.PROPERTIES);
			// alter the cache table to add the column
			int				tabordinal = tabref.Columns[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME].Ordinal;
			int				ordinal = tabref.Columns[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME].Ordinal;
			// need to convert the logical table name to the physical table name in the cache
			PnPTable		pntab = Database.Tables[(string)props[tabordinal]];
			string			colname = (string)props[ordinal];

			// fetch the logical tableName
			DataTable		tdef	 = pntab.AsDataTable();
			DataColumn		colref   = tdef.Columns[colname];
			DataTable		basetable = pntab.IsPrincipalBase ? null : pntab.BaseTable.AsDataTable();

			m_cacheEngine.AlterTable (tdef.TableName, colref);

			// alter the view to use the new column			
			m_cacheEngine.DropViewDefinition(tdef, basetable);
			m_cacheEngine.CreateViewDefinition(tdef, basetable);
		}

		// delete rows from properties, alter table, recreate view
		internal void SyncDropProps(ArrayList delprops)
		{
			DataTable		tab  	= Database.GetDataTable(PnPInformationSchema.PROPERTIES);
			int				tabordinal = tab.Columns[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME].Ordinal;
			int				ordinal = tab.Columns[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME].Ordinal;

			foreach (object[] props in delprops)
			{
				string		tabname = (string) props[tabordinal];
				string		colname = (string) props[ordinal];

				SyncDropProp (tabname, colname);
			}
		}

		/// <summary>
		/// Removes the property row, drops the column from the cache table, and rebuilds the view
		/// without it.
		/// </summary>
		internal void SyncDropProp(string tabname, string propname)
		{
			string			filter  = string.Format ("{0}={1} and {2}={3}", PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname), PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME, PnPDatabase.ToSQLLiteral(propname));

			// drop the row
			m_cacheEngine.DeleteRows (PnPInformationSchema.PROPERTIES, filter);

			// drop the column
			DataTable		tabref = Database.GetDataTable(PnPInformationSchema.PROPERTIES);
			PnPTable		pntab  = Database.Tables[tabname];
			DataTable		tdef   = pntab.AsDataTable();
			DataTable		basetable = pntab.IsPrincipalBase ? null : pntab.BaseTable.AsDataTable();

			m_cacheEngine.AlterTable (tdef.TableName, propname);

			// recreate the view without the column			
			m_cacheEngine.DropViewDefinition(tdef, basetable);
			m_cacheEngine.CreateViewDefinition(tdef, basetable);
		}

		/// <summary>
		/// Diffs TABLEATTRIBUTES for one table, keyed by ATTRIBUTENAME, and applies deletes,
		/// updates and inserts with the cache adapter's commands. Delete binds [TABLENAME,
		/// ATTRIBUTENAME]; update binds the other values in order, then TABLENAME, then
		/// ATTRIBUTENAME; insert binds every value by position.
		/// </summary>
		internal void SyncTableAttributes(string tabname)
		{
			DataTable			dbtab			= Database.GetDataTable(PnPInformationSchema.TABLEATTRIBUTES);
			StringCollection	dbtabsellist	= new StringCollection ();

			// extract the schema for this table
			int					dbattidx		= -1;
			int					dbtabidx		= -1;
			int[]				dbkeyordinals	= new int[1];

			foreach (DataColumn col in dbtab.Columns)
			{
				dbtabsellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbattidx = col.Ordinal;
					dbkeyordinals[0] = dbattidx;
				}

				if (string.Compare (col.ColumnName, PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbtabidx = col.Ordinal;
				}
			}

			string					tabfilter = string.Format ("{0}={1}", PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));

			List<PnPSortItem>			dborder =  new List<PnPSortItem>();

			dborder.Add (new PnPSortItem (PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME, ListSortDirection.Ascending));

			ArrayList				addatts	= null;
			ArrayList				deldatts = null;
			ArrayList				upddatts = null;

			FindMetadataTableDiffs (PnPInformationSchema.TABLEATTRIBUTES, dbtabsellist, tabfilter, dborder, dbkeyordinals, -1, out addatts, out deldatts, out upddatts);

			DbDataAdapter			tabdbda = m_cacheEngine.FindAdapter(dbtab);
			// delete removed table attributes
			{
				DbCommand			cache = tabdbda.DeleteCommand;

				foreach (object[] dr in deldatts)
				{
					cache.Parameters[0].Value = dr [dbtabidx];
					cache.Parameters[1].Value = dr [dbattidx];

					cache.ExecuteNonQuery();
				}
			}

			// update the table attribute rows
			{
				DbCommand				cache = tabdbda.UpdateCommand;
				
				foreach (object[] dr in upddatts)
				{
					int				j  = 0;

					for (int i=0;i<dr.Length;i++)
					{
						if (i != dbattidx && i != dbtabidx)
						{
							cache.Parameters[j].Value = dr [i];
							++j;
						}
					}

					cache.Parameters[j].Value = dr [dbtabidx];
					++j;

					cache.Parameters[j].Value = dr [dbattidx];

					cache.ExecuteNonQuery();
				}
			}

			// add new table attributes
			{
				DbCommand				cache = tabdbda.InsertCommand;
				
				foreach (object[] dr in addatts)
				{
					for (int i=0;i<dr.Length;i++)
					{
						cache.Parameters[i].Value = dr [i];
					}

					cache.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Column-attribute counterpart keyed by COLUMNNAME then ATTRIBUTENAME, matching the sort
		/// order; delete binds table, column and attribute, and update binds the other values
		/// first, then table, column and attribute.
		/// </summary>
		internal void SyncTableColumnAttributes(string tabname)
		{
			DataTable			dbtab			= Database.GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
			StringCollection	dbtabsellist	= new StringCollection ();

			// extract the schema for this table
			int					dbattidx		= -1;
			int					dbtabidx		= -1;
			int					dbcolidx		= -1;
			int[]				dbkeyordinals	= new int[2];

			foreach (DataColumn col in dbtab.Columns)
			{
				dbtabsellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbattidx = col.Ordinal;
					dbkeyordinals[1] = dbattidx;
				}

				if (string.Compare (col.ColumnName, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbtabidx = col.Ordinal;
				}

				if (string.Compare (col.ColumnName, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbcolidx = col.Ordinal;
					dbkeyordinals[0] = dbcolidx;
				}
			}

			string					tabfilter = string.Format ("{0}={1}", PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));
			List<PnPSortItem>			dborder	  = new List<PnPSortItem>();

			dborder.Add (new PnPSortItem (PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME, ListSortDirection.Ascending));
			dborder.Add (new PnPSortItem (PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME, ListSortDirection.Ascending));

			ArrayList				addatts	= null;
			ArrayList				deldatts = null;
			ArrayList				upddatts = null;

			FindMetadataTableDiffs (PnPInformationSchema.COLUMNATTRIBUTES, dbtabsellist, tabfilter, dborder, dbkeyordinals, -1, out addatts, out deldatts, out upddatts);

			DbDataAdapter			tabdbda = m_cacheEngine.FindAdapter(dbtab);
			// delete removed column attributes
			{
				DbCommand			cache = tabdbda.DeleteCommand;

				foreach (object[] dr in deldatts)
				{
					cache.Parameters[0].Value = dr [dbtabidx];
					cache.Parameters[1].Value = dr [dbcolidx];
					cache.Parameters[2].Value = dr [dbattidx];

					cache.ExecuteNonQuery();
				}
			}

			// update the column attribute rows
			{
				DbCommand				cache = tabdbda.UpdateCommand;
				
				foreach (object[] dr in upddatts)
				{
					int					j  = 0;

					for (int i=0;i<dr.Length;i++)
					{
						if (i != dbattidx && i != dbtabidx && i != dbcolidx)
						{
							cache.Parameters[j].Value = dr [i];
							++j;
						}
					}

					cache.Parameters[j].Value = dr [dbtabidx];
					++j;

					cache.Parameters[j].Value = dr [dbcolidx];
					++j;

					cache.Parameters[j].Value = dr [dbattidx];

					cache.ExecuteNonQuery();
				}
			}

			// add new column attributes
			{
				DbCommand				cache = tabdbda.InsertCommand;
				
				foreach (object[] dr in addatts)
				{
					for (int i=0;i<dr.Length;i++)
					{
						cache.Parameters[i].Value = dr [i];
					}

					cache.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Removes a table from the cache: its rows and relations, its TABLES, TABLEATTRIBUTES,
		/// PROPERTIES and COLUMNATTRIBUTES rows, its index descriptions, and finally the physical
		/// table.
		/// </summary>
		internal void SyncDropTable (object[] props)
		{
			// drop the logical table itself in the cache, using the physical table name
			DataTable			tabprops	= Database.GetDataTable(PnPInformationSchema.TABLES);

			// get the logical table name
			int					ordinal		= tabprops.Columns[PnPInformationSchema.TABLES_TABLE.TABLENAME].Ordinal;
			string				tabname		= (string) props[ordinal];

			// get the physical table name
			ordinal							= tabprops.Columns[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME].Ordinal;
			string				physname	= (string) props[ordinal];

			// blow away existing rows
			DeleteAllTableRows (m_cacheEngine, physname);

			// delete the table description rows
			string				filter		= string.Format ("{0}={1}", PnPInformationSchema.TABLES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));
			m_cacheEngine.DeleteRows (PnPInformationSchema.TABLES, filter);

			string				tattfilter	= string.Format ("{0}={1}", PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));
			m_cacheEngine.DeleteRows (PnPInformationSchema.TABLEATTRIBUTES, tattfilter);

			string				propfilter	= string.Format ("{0}={1}", PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));
			m_cacheEngine.DeleteRows (PnPInformationSchema.PROPERTIES, propfilter);

			string				cattfilter	= string.Format ("{0}={1}", PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));
			m_cacheEngine.DeleteRows (PnPInformationSchema.COLUMNATTRIBUTES, cattfilter);

			// drop the index descriptions kept in the cache
			StringCollection	inames = SelectTableIndexes (tabname, true);

			// Builds one IN filter over the table's index names. Example: names i1 and i2 give
			// '<IDXNAME> in (<i1>,<i2>)'; with no names no delete runs.
			StringBuilder		sb	 =  new StringBuilder(256);
			int					i	 = 0;
			for (i = 0;i<inames.Count;i++)
			{
				if (i==0)
				{
					sb.Append (string.Format ("{0} in ({1}", PnPDatabase.ToSQLIdentifier(PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME), PnPDatabase.ToSQLLiteral(inames[i])));
				}
				else
				{
					sb.Append (string.Format(",{0}", PnPDatabase.ToSQLLiteral(inames[i])));
				}
			}

			if (i>0)
			{
				sb.Append(")");

				m_cacheEngine.DeleteRows (PnPInformationSchema.INDEXCOLUMNS, sb.ToString());
			}

			string				tiitfilter = string.Format ("{0}={1}", PnPInformationSchema.INDEXES_TABLE.TABLENAME, PnPDatabase.ToSQLLiteral(tabname));

			m_cacheEngine.DeleteRows (PnPInformationSchema.INDEXES, tiitfilter);

			// drop the real logical table from the caching engine
			m_cacheEngine.DropTable(physname);
		}

		/// <summary>
		/// Diffs RELATIONSHIPTYPES by type name with no revision ordinal; removed types are dropped
		/// and new ones registered.
		/// </summary>
		internal void SynchronizeRelationshipTypes ()
		{
			DataTable			dbtab			= Database.GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
			StringCollection	dbtabsellist	= new StringCollection ();

			// extract the schema for this table
			int					dbrevordinal	= -1;
			int[]				dbkeyordinals	= new int[1];

			foreach (DataColumn col in dbtab.Columns)
			{
				dbtabsellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbkeyordinals[0] = col.Ordinal;
				}
			}

			List<PnPSortItem>		dborder  = new List<PnPSortItem>();

			dborder.Add (new PnPSortItem (PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME, ListSortDirection.Ascending));

			ArrayList				addreltypes	= null;
			ArrayList				delreltypes = null;
			ArrayList				updreltypes = null;

			FindMetadataTableDiffs (PnPInformationSchema.RELATIONSHIPTYPES, dbtabsellist, null, dborder, dbkeyordinals, dbrevordinal, out addreltypes, out delreltypes, out updreltypes);

			// drop deleted relationship types, create new ones
			SyncDropRelationshipTypes (delreltypes);
			SyncCreateRelationshipTypes (addreltypes);
		}

		internal void SyncCreateRelationshipTypes(ArrayList news)
		{
			foreach (object[] props in news)
			{
				SyncCreateRelationshipType (props);
			}
		}
		
		/// <summary>
		/// Inserts the relationship type row by position and copies its role types and relationship
		/// properties; the relationship table is created when InsertRelationshipsBatch first needs
		/// it.
		/// </summary>
		internal void SyncCreateRelationshipType(object[] props)
		{
			DataTable			tab			 = Database.GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
			// fetch the relationship type name
			int					ordinal		 = tab.Columns[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME].Ordinal;
			string				relationship = (string) props[ordinal];
			
			// create the new table row in the cache
			DbCommand			addreltyperow = m_cacheEngine.FindAdapter(tab).InsertCommand;

			for (int i=0;i<props.Length;i++)
			{
				addreltyperow.Parameters[i].Value = props[i];
			}

			addreltyperow.ExecuteNonQuery();

			// create new role types
			string				roletypefilter = string.Format ("{0}={1}", PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME, PnPDatabase.ToSQLLiteral(relationship));

			CopyRows (PnPInformationSchema.ROLETYPES, roletypefilter);

			// create new properties
			string				relpropfilter = string.Format ("{0}={1}", PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME, PnPDatabase.ToSQLLiteral(relationship));

			CopyRows (PnPInformationSchema.RELATIONSHIPPROPERTIES, relpropfilter);
		}

		internal void SyncDropRelationshipTypes(ArrayList dels)
		{
			foreach (object[] props in dels)
			{
				SyncDropRelationshipType (props);
			}
		}

		/// <summary>
		/// Deletes the type's metadata rows, then drops its physical relationship table from the
		/// cache.
		/// </summary>
		internal void SyncDropRelationshipType(object[] props)
		{
			// drop the relationship table itself in the cache, using the physical table name
			DataTable						reltabprops	= Database.GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);

			// get the relationship type name
			int					ordinal				 = reltabprops.Columns[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME].Ordinal;
			string				reltypename			 = (string) props[ordinal];

			// get the physical table name
			ordinal									 = reltabprops.Columns[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME].Ordinal;
			string				physname			 = (string) props[ordinal];

			// delete the relationship type description rows
			string				filter				 = string.Format ("{0}={1}", PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME, PnPDatabase.ToSQLLiteral(reltypename));
			m_cacheEngine.DeleteRows (PnPInformationSchema.RELATIONSHIPTYPES, filter);

			string				roletypefilter		 = string.Format ("{0}={1}", PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME, PnPDatabase.ToSQLLiteral(reltypename));
			m_cacheEngine.DeleteRows (PnPInformationSchema.ROLETYPES, roletypefilter);

			string				relpropfilter		 = string.Format ("{0}={1}", PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME, PnPDatabase.ToSQLLiteral(reltypename));
			m_cacheEngine.DeleteRows (PnPInformationSchema.RELATIONSHIPPROPERTIES, relpropfilter);

			// drop the real relationship table from the caching engine
			m_cacheEngine.DropTable(physname);			
		}

		/// <summary>
		/// Diffs INDEXES by index name; deleted indexes are dropped, then new ones created.
		/// </summary>
		internal void SynchronizeIndexes ()
		{
			DataTable			dbtab			= Database.GetDataTable(PnPInformationSchema.INDEXES);
			StringCollection	dbtabsellist	= new StringCollection ();

			// extract the schema for this table
			int					dbtabidxordinal	= -1;
			int[]				dbkeyordinals	= new int[1];

			foreach (DataColumn col in dbtab.Columns)
			{
				dbtabsellist.Add (col.ColumnName);

				if (string.Compare (col.ColumnName, PnPInformationSchema.INDEXES_TABLE.IDXNAME,  StringComparison.OrdinalIgnoreCase)==0)
				{
					dbkeyordinals[0] = col.Ordinal;
				}
			}

			List<PnPSortItem>		dborder  = new List<PnPSortItem>();

			dborder.Add (new PnPSortItem (PnPInformationSchema.INDEXES_TABLE.IDXNAME, ListSortDirection.Ascending));

			ArrayList				addtabs	= null;
			ArrayList				deltabs = null;
			ArrayList				updtabs = null;

			FindMetadataTableDiffs (PnPInformationSchema.INDEXES, dbtabsellist, null, dborder, dbkeyordinals, dbtabidxordinal, out addtabs, out deltabs, out updtabs);

			// drop deleted indexes, create new ones
			SyncDropIndexes(deltabs);
			SyncCreateIndexes(addtabs);
		}

		internal void SyncDropIndexes(ArrayList dels)
		{
			foreach (object[] props in dels)
			{
				SyncDropIndex (props);
			}
		}

		/// <summary>
		/// Removes the index description rows and drops the physical index only if both the table
		/// and the index still exist, since SyncDropTables may already have dropped the table.
		/// </summary>
		internal void SyncDropIndex(object[] props)
		{
			DataTable				proptab	= Database.GetDataTable(PnPInformationSchema.INDEXES);

			int						ordinal = proptab.Columns[PnPInformationSchema.INDEXES_TABLE.IDXNAME].Ordinal;
			string					idxname = (string) props[ordinal];

			ordinal							= proptab.Columns[PnPInformationSchema.INDEXES_TABLE.TABLENAME].Ordinal;
			string					tabname = (string) props[ordinal];

			// drop the row
			string					filter  = string.Format ("{0}={1}", PnPInformationSchema.INDEXES_TABLE.IDXNAME, PnPDatabase.ToSQLLiteral(idxname));
			m_cacheEngine.DeleteRows (PnPInformationSchema.INDEXES, filter);

			string					colfilter  = string.Format ("{0}={1}", PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME, PnPDatabase.ToSQLLiteral(idxname));
			m_cacheEngine.DeleteRows (PnPInformationSchema.INDEXCOLUMNS, colfilter);

			// the table may already have been dropped
			if (m_cacheEngine.TableExists(tabname) && m_cacheEngine.IndexExists(idxname, tabname))
			{
				// drop the index
				m_cacheEngine.DropIndex (tabname, idxname);
			}
		}

		internal void SyncCreateIndexes(ArrayList news)
		{
			foreach (object[] props in news)
			{
				SyncCreateIndex (props);
			}
		}

		internal void SyncCreateIndex(object[] props)
		{
			DataTable				proptab	= Database.GetDataTable(PnPInformationSchema.INDEXES);

			int						ordinal = proptab.Columns[PnPInformationSchema.INDEXES_TABLE.IDXNAME].Ordinal;
			string					idxname = (string) props[ordinal];

			ordinal							= proptab.Columns[PnPInformationSchema.INDEXES_TABLE.TABLENAME].Ordinal;
			string					tabname = (string) props[ordinal];

			SyncCreateIndex (idxname, tabname);
		}

		/// <summary>
		/// Copies the index and index-column rows from the master, reads the column list back from
		/// the cache, and creates the physical index only when its table already exists in the
		/// cache.
		/// </summary>
		internal void SyncCreateIndex(string idxname, string tabname)
		{
			string					filter  = string.Format ("{0}={1}", PnPInformationSchema.INDEXES_TABLE.IDXNAME, PnPDatabase.ToSQLLiteral(idxname));

			// create the new index
			CopyRows (PnPInformationSchema.INDEXES, filter);

			string					colfilter  = string.Format ("{0}={1}", PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME, PnPDatabase.ToSQLLiteral(idxname));

			// create the columns for the index
			CopyRows (PnPInformationSchema.INDEXCOLUMNS, colfilter);

			// create the column descriptor
			IDataReader				rdr     = null;
			DbEng.PnPDbSelectCommand selector = null;

			StringCollection	cols	= new StringCollection();

			try
			{
				StringCollection	sellist = new StringCollection();

				sellist.Add (PnPInformationSchema.INDEXCOLUMNS_TABLE.COLUMNNAME);

				selector = m_cacheEngine.CreateSelectCommand (PnPInformationSchema.INDEXCOLUMNS, colfilter, sellist, false, null);

				rdr		 = selector.Execute();

				while (rdr!=null && rdr.Read())
				{
					cols.Add (rdr.GetString(0));
				}
			}
			finally
			{
				if (selector != null)
					selector.Dispose();
							
				if (rdr!=null)
				{
					rdr.Close();
					rdr.Dispose();
				}
			}

			// create the new index
			if (m_cacheEngine.TableExists (tabname))
				m_cacheEngine.CreateIndex (idxname, tabname, cols);
		}

		// look into the Database table and get the metadata revision - if there is no engine - return -1
		internal int GetMetadataRevision(bool bPlds)
		{
			// Reads METADATAREVISION from the DATABASE table of the cache (bPlds true) or the
			// master; returns -1 when that engine is null and 0 when the table has no row.
			DbEng.PnPDbEngine			engine = m_dbEngine;

			if (bPlds)
				engine = m_cacheEngine;
			
			if (engine==null)
				return -1;

			int							metarev = 0;
		
			StringCollection sellist = new StringCollection ();
			sellist.Add(PnPInformationSchema.DATABASE_TABLE.METADATAREVISION);


			IDataReader reader = null;

			reader = engine.GetReader (PnPInformationSchema.DATABASE, null, null, null, sellist,	false, null);

			try
			{
				if (reader!=null && reader.Read())
				{
					metarev = Convert.ToInt32(reader[0]);
				}
			}
			finally
			{
				if (reader!=null)
				{
					reader.Close();
					reader.Dispose();
				}
			}

			return metarev;
		}

		// rip through a query and extract the changed rows in key order
		internal void FindMetadataTableDiffs (string metatabname, StringCollection sellist, string filter, List<PnPSortItem> orderBy, int[] iKeyIdxs, int iRevIdx, out ArrayList news, out ArrayList dels, out ArrayList upds)
		{
			// Reads the same columns from cache and master with the same filter and order, then
			// merge-scans on the key columns. Master-only rows go to news, cache-only rows to
			// dels, and matched rows to upds always (iRevIdx below 0) or when revisions differ,
			// DBNull counting as 0. Example: cache keys A,C and master A,B give B in news and C in
			// dels.
			DbEng.PnPDbSelectCommand cacheCmd = null;
			DbEng.PnPDbSelectCommand dbCmd = null;

			IDataReader cacheReader = null;
			IDataReader dbReader = null;

			
			news = new ArrayList ();
			dels = new ArrayList ();
			upds = new ArrayList ();
			
			try
			{
				cacheCmd = m_cacheEngine.CreateSelectCommand (metatabname, filter, sellist, false, orderBy);

				dbCmd = DBEngine.CreateSelectCommand (metatabname, filter, sellist, false, orderBy);

				cacheReader = cacheCmd.Execute();
				dbReader = dbCmd.Execute();

				IComparable[] cacheKeys = null;
				IComparable[] dbKeys = null;

				bool bMoreCAData = cacheReader != null;
				bool bMoreDBData = dbReader != null;

				while (bMoreCAData | bMoreDBData)
				{
					// Fetch keys
					if (bMoreCAData)
					{
						if (cacheReader != null && cacheReader.Read ())
						{
							// cache key
							cacheKeys = new IComparable[iKeyIdxs.Length];

							for (int i = 0; i < iKeyIdxs.Length; i++)
							{
								// Keys are read by column ordinal, which equals their position in
								// sellist since both were built from the same DataTable.
								cacheKeys[i] = (IComparable)cacheReader[iKeyIdxs[i]];
							}
						}
						else
							cacheKeys = null;
					}

					if (bMoreDBData)
					{
						if (dbReader != null && dbReader.Read ())
						{
							// and db key
							dbKeys = new IComparable[iKeyIdxs.Length];

							for (int i = 0; i < iKeyIdxs.Length; i++)
							{
								dbKeys[i] = (IComparable)dbReader[iKeyIdxs[i]];
							}
						}
						else
							dbKeys = null;
					}

					if (cacheKeys == null && dbKeys == null)
					{
						bMoreCAData = false;
						bMoreDBData = false;
					}
					else if (cacheKeys != null && dbKeys != null && CompareKeys (cacheKeys, dbKeys) == 0)
					{
						// they're synched up
						if (iRevIdx >= 0)
						{
							object objCArev = cacheReader [iRevIdx];
							object objDBrev = dbReader [iRevIdx];

							int	   carev = 0;
							int	   dbrev = 0;

							if (objCArev != System.DBNull.Value)
								carev = Convert.ToInt32 (objCArev);

							if (objDBrev != System.DBNull.Value)
								dbrev = Convert.ToInt32 (objDBrev);

							if (dbrev != carev)
								upds.Add (PropsFromReader (dbReader));
						}
						else
						{
							upds.Add (PropsFromReader (dbReader));
						}

						bMoreCAData = true;
						bMoreDBData = true;
					}
					else if (cacheKeys == null || (dbKeys != null && CompareKeys (cacheKeys, dbKeys) > 0))
					{
						// only in the master database: add to cache
						news.Add (PropsFromReader (dbReader));
						bMoreCAData = false;
						bMoreDBData = true;
					}
					else if (dbKeys == null || (cacheKeys != null && CompareKeys (cacheKeys, dbKeys) < 0))
					{
						// only in the cache: remove from cache
						dels.Add (PropsFromReader (cacheReader));
						bMoreCAData = true;
						bMoreDBData = false;
					}

				}
			}
			finally
			{
				if (dbCmd != null)
					dbCmd.Dispose ();

				if (cacheCmd != null)
					cacheCmd.Dispose ();

				if (cacheReader != null)
				{
					cacheReader.Close ();
					cacheReader.Dispose ();
				}

				if (dbReader != null)
				{
					dbReader.Close ();
					dbReader.Dispose ();
				}
			}
		}
			
		/// <summary>
		/// Returns the index names recorded for tabname in the master or, with bCache, in the
		/// cache; the list is empty when that engine is null.
		/// </summary>
		private StringCollection SelectTableIndexes (string tabname, bool bCache)
		{
			StringCollection sellist = new StringCollection();
			sellist.Add(PnPInformationSchema.INDEXES_TABLE.IDXNAME);
			
			string sqlCol	= PnPDatabase.ToSQLIdentifier(PnPInformationSchema.INDEXES_TABLE.TABLENAME);
			string sqlTab	= PnPDatabase.ToSQLLiteral   (tabname);
			
			string filter	= string.Format("{0}={1}", sqlCol, sqlTab);

			DbEng.PnPDbEngine dbEngine = m_dbEngine;

			if (bCache)
				dbEngine = m_cacheEngine;

			StringCollection results = new StringCollection();

			if (dbEngine != null)
			{
				DbEng.PnPDbSelectCommand cmd = null;
				IDataReader rdr = null;
				
				try
				{
					cmd	= dbEngine.CreateSelectCommand (PnPInformationSchema.INDEXES, filter, sellist, false, null);
					rdr = cmd.Execute();
					while (rdr!=null && rdr.Read())
					{
						results.Add(rdr.GetString(0));
					}
				}
				finally 
				{
					if (cmd!=null)
						cmd.Dispose();

					if (rdr!=null)
					{
						rdr.Close ();
						rdr.Dispose();
					}
				}
			}


			return results;
		}
			
		#endregion Metadata
	}
}
