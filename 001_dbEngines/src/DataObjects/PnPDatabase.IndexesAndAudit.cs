/*
 * Finds a row's relationships in two ways: by an "in (...)" query through the persistent cache,
 * and from the in-memory map m_rowrelations, whose pending changes can be accepted, rejected or
 * undone per row. Index definitions live as rows in the INDEXES and INDEXCOLUMNS tables. The same
 * part also keeps the attached databases, maps an engine type to an assembly file, and writes
 * trace lines when static switches are on. Tombstone lookups share one lazily prepared select
 * command. Audit scans the base table and every relationship table for rows without a class table
 * or with null system columns, and can repair them inside one engine transaction.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using Autodesk.ProcessPower.DataObjects.DbEngine;
namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase:IDisposable
    {
        /// <summary>
        /// Builds a filter such as "ROWID in (5,7)" and groups the relation ids it finds into
        /// relids, keyed by relationship type name. Ids already in reldict are skipped, and reldict
        /// itself is left unchanged. For example, with rowids {5,7} and stored rows (5,10,"T") and
        /// (7,10,"T"), relids["T"] ends up holding 10 only once.
        /// </summary>
        internal void SelectRelationships(PnPRowIdArray rowids,Dictionary<string,PnPRowIdArray> relids,Dictionary<int,bool> reldict)
        {
            // Returning early leaves relids untouched and avoids building an empty "in ()" list.
            if ((rowids == null) || (rowids.Count == 0))
                return;
            StringCollection list = new StringCollection();
            list.Add(PnPInformationSchema.ROWRELATIONS_TABLE.ROWID);
            list.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID);
            list.Add(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME);
            StringBuilder sb=new StringBuilder(1024);
            sb.Append(string.Format("{0} in (",PnPInformationSchema.ROWRELATIONS_TABLE.ROWID));
            // The flag starts false and turns true after the first id, so a comma goes before
            // every id except the first.
            bool bFirst = false;
            foreach (int rowid in rowids)
            {
                if (bFirst == true)
                    sb.Append(",");
                sb.Append(rowid);
                bFirst = true;
            }
            sb.Append(")");
            // A relation shared by several of the given rows is returned once per call; this local
            // set catches such repeats within this call.
            Dictionary<int,bool> reldictLocal=new Dictionary<int,bool>();
            using (PnPDbSelectCommand cmd = PersistentCache.CreateCacheSelectCommand(PnPInformationSchema.ROWRELATIONS, 
                sb.ToString(), list))
            using (IDataReader reader = cmd.Execute())
            {
                // A null reader is treated as an empty result.
                while ((reader != null) && reader.Read())
                {
                    // The reader's column positions follow the order of list: 0 is the row id, 1
                    // the relation id, 2 the type name.
                    int rowid = Convert.ToInt32(reader[0]);
                    int relid = Convert.ToInt32(reader[1]);
                    // Relationships marked deleted are dropped before the duplicate checks, so
                    // they never reach relids.
                    if (IsRelationshipDeleted(relid))
                        continue;
                    if (reldict.ContainsKey(relid))
                        continue;
                    if (reldictLocal.ContainsKey(relid))
                        continue;
                    string reltypename = reader.GetString(2);
                    PnPRowIdArray relrows = null;
                    // The first relation of a type creates its PnPRowIdArray; later ones of that
                    // type are appended to it.
                    if (!relids.TryGetValue(reltypename, out relrows))
                    {
                        relrows = new PnPRowIdArray();
                        relids[reltypename] = relrows;
                    }
                    relrows.AddLast(relid);
                    reldictLocal[relid] = true;
                }
                if (reader != null)
                    reader.Close();
            }
        }
        /// <summary>
        /// Resolves each cached relation row to its PnPRelationship through its relationship type.
        /// Relations the type cannot find are left out. With no cached rows for rowid the result is
        /// an empty array, never null.
        /// </summary>
        internal PnPRelationship[] SelectRowRelationshipsInMemory(int rowid)
        {
            LinkedList<DataRow> relrows = GetRowRelations(rowid);
            if (relrows == null)
                return new PnPRelationship[0];
            ArrayList relationships = new ArrayList();
            foreach (DataRow drow in relrows)
            {
                int relid = Convert.ToInt32(drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID]);
                string reltypename = (string)drow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME];
                PnPRelationshipType reltype = RelationshipTypes[reltypename];
                PnPRelationship rel = reltype.Relationships.Find(relid);
                if (rel != null)
                    relationships.Add(rel);
            }
            return (PnPRelationship[])relationships.ToArray(typeof(PnPRelationship));
        }
        /// <summary>
        /// Commits the pending changes of every cached relation row of rowid. Rows that come out
        /// Detached are removed from the inner dictionary. In ADO.NET a Deleted row becomes
        /// Detached after AcceptChanges, so this is where committed deletions leave the cache.
        /// </summary>
        internal void AcceptRowRelations(int rowid)
        {
            Dictionary<int,DataRow> drows=null;
            if(!m_rowrelations.TryGetValue(rowid,out drows))
                return;
            // Keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            ArrayList acceptedkeys=new ArrayList(10);
            foreach (KeyValuePair<int,DataRow> kvp in drows)
            {
                DataRow drow=kvp.Value;
                // Unchanged and Detached rows are not touched here. A Detached row still falls to
                // the next check and is pruned.
                if((drow.RowState!=DataRowState.Unchanged)&&(drow.RowState!=DataRowState.Detached))
                    drow.AcceptChanges();
                if(drow.RowState==DataRowState.Detached)
                    acceptedkeys.Add(kvp.Key);
            }
            foreach(int key in acceptedkeys)
                drows.Remove(key);
        }
        /// <summary>
        /// Undoes only additions and deletions of rowid's cached relation rows; Modified rows are
        /// left as they are. RejectChanges on an Added row detaches it, and such rows are then
        /// dropped from the dictionary. A Deleted row returns to its earlier state and stays.
        /// </summary>
        internal void RejectRowRelations(int rowid)
        {
            Dictionary<int, DataRow> drows = null;
            if (!m_rowrelations.TryGetValue(rowid, out drows))
                return;
            ArrayList acceptedkeys=new ArrayList(10);
            foreach (KeyValuePair<int, DataRow> kvp in drows)
            {
                DataRow drow = kvp.Value;
                if ((drow.RowState==DataRowState.Deleted)||(drow.RowState==DataRowState.Added))
                    drow.RejectChanges();
                if(drow.RowState==DataRowState.Detached)
                    acceptedkeys.Add(kvp.Key);
            }
            foreach(int key in acceptedkeys)
                drows.Remove(key);
        }
        /// <summary>
        /// Restores one cached relation row of rowid. It returns true only when the entry exists
        /// and is still attached to a table. A Detached entry is pruned and reported as false. Any
        /// pending change, including a deletion, is rolled back with RejectChanges.
        /// </summary>
        internal bool UndeleteRowRelations(int rowid,int relId)
        {
            Dictionary<int, DataRow> drows = null;
            if(!m_rowrelations.TryGetValue(rowid,out drows))
                return false;
            DataRow rel = null;
            if(!drows.TryGetValue(relId,out rel))
                return false;
            if(rel.RowState==DataRowState.Detached)
            {
                drows.Remove(relId);
                return false;
            }
            if(rel.RowState!=DataRowState.Unchanged)
                rel.RejectChanges();
            return true;
        }
        /// <summary>
        /// The base table's cache is asked first, only to learn the row's class name. The lookup
        /// then starts at that class's table and walks up BaseTable until some table has the row
        /// cached, so the most derived cached copy wins. For class table C with base B, C is tried,
        /// then B, and so on. If the base table has no cached row, null is returned at once.
        /// </summary>
        internal PnPTableRow GetCachedRow(int rowid)
        {
            PnPTable tab = Tables[PnPInformationSchema.PNPBASE];
            PnPTableRow drow = (PnPTableRow)tab.Rows.FindCached(rowid);
            if (drow != null)
            {
                string classname = drow.ClassName;
                tab = Tables[classname];
                // drow is cleared, so the result comes only from the class table chain. If no
                // table on that chain has the row cached, null is returned even though the base
                // table had it.
                drow = null;
                while (tab != null)
                {
                    drow = (PnPTableRow)tab.Rows.FindCached(rowid);
                    if (drow != null)
                        break;
                    tab = tab.BaseTable;
                }
            }
            return drow;
        }
        /// <summary>
        /// Checks run in a fixed order: null argument, table exists, at least one column, name not
        /// already used, then every column exists on the table. Only after all pass does it add one
        /// INDEXES row and one INDEXCOLUMNS row per column, in the given column order. Nothing is
        /// sent to the engine in this method; only DataTable rows are added.
        /// </summary>
        public void CreateIndex(PnPTableIndex idx)
        {
            if (idx == null)
                throw PnPException.Create(PnPCompletionStatus.Failed);
            string iname = idx.Name;
            string tabname = idx.TableName;
            StringCollection colnames = idx.Columns;
            if(!Tables.Contains(tabname))
                throw PnPException.Create(PnPCompletionStatus.TableDoesNotExist,tabname,null);
            if(colnames.Count==0)
                throw PnPException.Create(PnPCompletionStatus.NoIndexColumns);

            // IndexExists looks up the name alone, so index names must be unique across all
            // tables, not just within tabname.
            if(IndexExists(idx.Name))
                throw PnPException.Create(PnPCompletionStatus.IndexAlreadyExists);

            PnPTable tab=Tables[tabname];
            foreach(string colname in colnames)
            {
                if(!tab.Columns.Contains(colname))
                    throw PnPException.Create(PnPCompletionStatus.ColumnDoesNotExist,tabname,colname);
            }

            DataTable indextab=GetDataTable(PnPInformationSchema.INDEXES);
            DataRow drow=indextab.NewRow();
            drow[PnPInformationSchema.INDEXES_TABLE.IDXNAME]=iname;
            drow[PnPInformationSchema.INDEXES_TABLE.TABLENAME]=tabname;
            // ISUNIQUE is stored as the string "FALSE", so every index created here is non-unique.
            drow[PnPInformationSchema.INDEXES_TABLE.ISUNIQUE]="FALSE";
            indextab.Rows.Add(drow);

            DataTable indexcoltab=GetDataTable(PnPInformationSchema.INDEXCOLUMNS);
            foreach(string colname in colnames)
            {
                DataRow drow2=indexcoltab.NewRow();
                drow2[PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME]=iname;
                drow2[PnPInformationSchema.INDEXCOLUMNS_TABLE.COLUMNNAME]=colname;
                indexcoltab.Rows.Add(drow2);
            }
        }
        public void DropIndex(string iname)
        {
            DropIndex(iname,false);
        }
        /// <summary>
        /// Rows.Find needs a primary key on the INDEXES table; an unknown name throws
        /// IndexDoesNotExist. Column rows are reached through the "IndexColumns" relation and
        /// deleted before their parent row. When bSynching is true, each deletion is accepted at
        /// once, which removes the row from its table so it is not left pending as a deletion. The
        /// public overload passes false and keeps the deletions pending.
        /// </summary>
        internal void DropIndex(string iname,bool bSynching)
        {
            DataTable indextab=GetDataTable(PnPInformationSchema.INDEXES);
            DataRow drow=null;
            if(indextab!=null)
                drow=indextab.Rows.Find(iname);
            if(drow==null)
                throw PnPException.Create(PnPCompletionStatus.IndexDoesNotExist);
            DataRow[] coldrows=drow.GetChildRows("IndexColumns");
            foreach(DataRow coldrow in coldrows)
            {
                coldrow.Delete();
                if(bSynching)
                    coldrow.AcceptChanges();
            }
            drow.Delete();
            if(bSynching)
                drow.AcceptChanges();
        }
        /// <summary>
        /// A missing INDEXES table counts as no index.
        /// </summary>
        public bool IndexExists(string iname)
        {
            DataTable indextab=GetDataTable(PnPInformationSchema.INDEXES);
            DataRow drow=null;
            if(indextab!=null)
                drow=indextab.Rows.Find(iname);
            return (drow!=null);
        }
        /// <summary>
        /// A null tabname returns every index name; otherwise only those whose TABLENAME equals
        /// tabname. The filter is built with the name inside single quotes. A missing INDEXES table
        /// yields an empty collection.
        /// </summary>
        public StringCollection IndexNames(string tabname)
        {
            StringCollection names=new StringCollection ();
            DataTable indextab=GetDataTable(PnPInformationSchema.INDEXES);
            DataRow[] drows=null;
            if(indextab!=null)
            {
                if(tabname==null)
                    drows=indextab.Select ();
                else
                    drows=indextab.Select (string.Format("{0}='{1}'",PnPInformationSchema.INDEXES_TABLE.TABLENAME,tabname));
                foreach(DataRow drow in drows)
                    names.Add ((string)drow[PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME]);
            }
            return names;
        }
        /// <summary>
        /// Returns null for an unknown name. Otherwise the columns are gathered from INDEXCOLUMNS
        /// rows with a matching IDXNAME, in the order Select returns them, and a new PnPTableIndex
        /// is built from them.
        /// </summary>
        public PnPTableIndex GetIndex(string iname)
        {
            DataTable indextab=GetDataTable(PnPInformationSchema.INDEXES);
            DataRow drow=null;
            if(indextab!=null)
                drow=indextab.Rows.Find(iname);
            if(drow==null)
                return null;
            string tabname=(string)drow[PnPInformationSchema.INDEXES_TABLE.TABLENAME];
            DataRow[] coldrows=GetDataTable (PnPInformationSchema.INDEXCOLUMNS).Select (string.Format ("{0}='{1}'",PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME,iname));
            StringCollection colnames = new StringCollection();
            foreach(DataRow coldrow in coldrows)
                colnames.Add ((string)coldrow[PnPInformationSchema.INDEXCOLUMNS_TABLE.COLUMNNAME]);
            return new PnPTableIndex(iname,tabname,colnames);
        }

        /// <summary>
        /// A name that is already attached is bound to the new database, so each name maps to at
        /// most one database.
        /// </summary>
        public void AttachDatabase(string name,PnPDatabase db)
        {
            if(!m_attacheDbs.ContainsKey(name))
                m_attacheDbs.Add(name,db);
            else
                m_attacheDbs[name]=db;
        }
        /// <summary>
        /// Detaching a name that is not attached does nothing.
        /// </summary>
        public void DetachDatabase(string name)
        {
            if(m_attacheDbs.ContainsKey(name))
                m_attacheDbs.Remove(name);
        }
        /// <summary>
        /// Returns null when no database is attached under name.
        /// </summary>
        public PnPDatabase GetAttachedDatabase(string name)
        {
            PnPDatabase db = null;

            m_attacheDbs.TryGetValue(name, out db);

            return db;
        }
        /// <summary>
        /// Returns a new collection, so changing it does not affect the attached set.
        /// </summary>
        public StringCollection GetAttachedDatabaseNames()
        {
            StringCollection names=new StringCollection ();
            foreach(string name in m_attacheDbs.Keys)
                names.Add (name);
            return names;
        }
        /// <summary>
        /// Forwards to m_dataSet; pair every call with a later EndInit.
        /// </summary>
        public void BeginInit()
        {
            m_dataSet.BeginInit();
        }
        public void EndInit()
        {
            m_dataSet.EndInit();
        }
        /// <summary>
        /// Replaces colons, backslashes and dots with underscores, e.g. "C:\x\y.db" becomes
        /// "C__x_y_db". A null dbname throws.
        /// </summary>
        internal string MakeDatabaseName(string dbname)
        {
            return dbname.Replace(':', '_').Replace('\\', '_').Replace('.', '_');
        }
        /// <summary>
        /// The engine registry file is tried first. If there is no file, the type is not listed, or
        /// the entry is empty, the three built-in engine classes are matched without regard to
        /// case. An unknown type returns an empty string, not null.
        /// </summary>
        public static string ResolveEngineType(string enginetype)
        {
            string registry = PnPEngineTypeRegistry.GetDbEngineRegistryFile();
            PnPEngineTypeRegistry registry2 = null;
            if (!string.IsNullOrEmpty(registry))
                registry2 = PnPEngineTypeRegistry.FromXmlFile(registry);
            string engineassembly = string.Empty;
            if ((registry2 != null)&&(registry2.Contains(enginetype)))
                engineassembly = registry2.GetAssemblyFile(enginetype);
            if (string.IsNullOrEmpty(engineassembly))
            {
                if (string.Compare(enginetype, PnPDatabase.SQLiteEngineClass, StringComparison.OrdinalIgnoreCase) == 0)
                    engineassembly = "PnPSQLiteEngine.dll";
                else if (string.Compare(enginetype, PnPDatabase.MySqlEngineClass, StringComparison.OrdinalIgnoreCase) == 0)
                    engineassembly = "PnPMySQLEngine.dll";
                else if (string.Compare(enginetype, PnPDatabase.MsSQLEngineClass, StringComparison.OrdinalIgnoreCase) == 0)
                    engineassembly = "PnPMsSQLEngine.dll";
            }
            return engineassembly;
        }
        /// <summary>
        /// Reads and writes m_dataSet.EnforceConstraints directly.
        /// </summary>
        public bool EnforceConstraints { get { return m_dataSet.EnforceConstraints; } set { m_dataSet.EnforceConstraints = value; } }
        /// <summary>
        /// Reaches a non-public field on the runtime type of m_dataSet through reflection. Every
        /// failure is swallowed. The getter returns false when the field cannot be found, and the
        /// setter then does nothing.
        /// </summary>
        public bool EnableCascading
        {
            get
            {
                bool rv = false;
                try
                {
                    FieldInfo fi = this.GetEnableCascadingFieldInfo();
                    if (fi != null)
                        rv = (bool)fi.GetValue(this.m_dataSet);
                }
                catch
                {
                }
                return rv;
            }
            set
            {
                try
                {
                    FieldInfo fi = this.GetEnableCascadingFieldInfo();
                    if (fi != null)
                        fi.SetValue(this.m_dataSet, value);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns null when there is no m_dataSet, when the field is not found, or when reflection
        /// throws.
        /// </summary>
        private FieldInfo GetEnableCascadingFieldInfo()
        {
            FieldInfo fi = null;
            if (m_dataSet == null)
                return null;
            try
            {
                Type t = m_dataSet.GetType();
                if (t != null)
                {
                    fi = t.GetField("fEnableCascading",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetField |
                        BindingFlags.InvokeMethod | BindingFlags.Public);
                }
            }
            catch
            {
            }
            return fi;
        }
        /// <summary>
        /// False whenever s_dataObjectsSwitch is null; otherwise the switch's Enabled value.
        /// </summary>
        internal static bool IsBooleanSwitchOn
        {
            //Test with 
            //<system.diagnostics>
            //  <trace autoflush="true" indentsize="4">
            //    <listeners>
            //      <add name="DataObjectsListener" 
            //      type="System.Diagnostics.TextWriterTraceListener" 
            //      initializeData="DataObjectsListener.txt" />
            //    </listeners>
            //  </trace>
            //  <switches>
            //    <add name="DataObjectsSwitch" value="1" />
            //    <add name="DataObjectsExceptionSwitch" value="1" />
            //  </switches>
            //</system.diagnostics>
            get
            {
                if (s_dataObjectsSwitch != null)
                    return s_dataObjectsSwitch.Enabled;
                return false;
            }
        }
        /// <summary>
        /// Prefixes the text with this database's m_name; output still depends on the gates in
        /// WriteToListener.
        /// </summary>
        public void WriteToDatabaseListener(string str)
        {
            WriteToListener(string.Format("{0}: {1}", m_name, str));
        }
        /// <summary>
        /// Needs the exception switch here and the general switch in WriteToListener; only
        /// ex.Message is written.
        /// </summary>
        public void WriteExceptionToListener(Exception ex)
        {
            if ((s_exceptionSwitch != null) && (s_exceptionSwitch.Enabled == true))
                WriteToDatabaseListener(string.Format("Exception <{0}>", ex.Message));
        }
        /// <summary>
        /// Writes nothing unless the switch is on. The listener is looked up by name once and kept
        /// in the static s_dataObjectListener; if it is not configured, lines are dropped.
        /// </summary>
        public static void WriteToListener(string str)
        {
            if (IsBooleanSwitchOn == false)
                return;
            if (s_dataObjectListener == null)
                try
                {
                    s_dataObjectListener = Trace.Listeners["DataObjectsListener"];
                }
                catch
                {
                }
            if (s_dataObjectListener == null)
                return;
            // s_lineWritten counts every line across all instances, so a flush happens on the
            // 10th, 20th, 30th line and so on. Up to nine lines can sit unflushed in between.
            s_lineWritten++;
            s_dataObjectListener.WriteLine(str);
            if ((s_lineWritten % 10)==0)
                FlushListener();
        }
        /// <summary>
        /// Flush errors are swallowed, and nothing happens before the listener has been found.
        /// </summary>
        public static void FlushListener()
        {
            try
            {
                if (s_dataObjectListener != null)
                    s_dataObjectListener.Flush();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Only rows already marked Deleted that match filter are affected. AcceptChanges removes
        /// them from the DataTable, so a later adapter update will not issue deletes for them.
        /// </summary>
        internal void AcceptDeletedRows(string tabname,string filter)
        {
            DataTable tab = GetDataTable(tabname);
            DataRow[] drows = tab.Select(filter, null, DataViewRowState.Deleted);
            foreach (DataRow drow in drows)
                drow.AcceptChanges();
        }
        /// <summary>
        /// Built on first use and then reused, so every caller shares one prepared command. The
        /// "guid" parameter is added once, after Prepare, and callers set its value before each
        /// Execute. Columns come back in the order PNPGUID, CLASSNAME, TIMESTAMP.
        /// </summary>
        internal PnPDbSelectCommand GetTombstoneSelectByGuidCmd()
        {
            if (m_tombstoneSelectCmd == null)
            {
                StringCollection keys = new StringCollection();
                keys.Add(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID);
                keys.Add(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME);
                keys.Add(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP);
                string filter = null;
                filter =string.Format("{0}=:guid",
                    ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID));
                m_tombstoneSelectCmd = DBEngine.CreateSelectCommand(PnPInformationSchema.TOMBSTONE, filter, keys, false, null);
                m_tombstoneSelectCmd.Prepare();
                m_tombstoneSelectCmd.AddParameter("guid", typeof(Guid),-1);
            }
            return m_tombstoneSelectCmd;
        }
        /// <summary>
        /// The in-memory tombstone table is checked by primary key first; only on a miss is the
        /// engine queried. A missing tombstone table returns false without querying.
        /// </summary>
        public bool TombstoneExists(Guid guid)
        {
            DataTable tab=GetDataTable(PnPInformationSchema.TOMBSTONE);
            if(tab==null)
                return false;
            if(tab.Rows.Find(guid)!=null)
                return true;
            PnPDbSelectCommand cmd = GetTombstoneSelectByGuidCmd();
            {
                // The shared command's parameter is overwritten on each call, so one call must
                // finish executing before another sets it.
                cmd.SetParameterValue("guid", guid);
                using (IDataReader reader = cmd.Execute())
                {
                    if ((reader != null)&&(reader.Read()==true))
                    {
                        reader.Close();
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Marks the tombstone for guid as Deleted in tstable and returns whether any row was
        /// marked. An in-memory row is deleted directly. Otherwise every matching row in the
        /// database is loaded into tstable and then deleted.
        /// </summary>
        internal bool DeleteTombstoneRow(DataTable tstable, Guid guid)
        {
            bool rv = false;
            DataRow drow = tstable.Rows.Find(guid);
            if(drow!=null)
            {
                drow.Delete();
                rv = true;
            }
            else
            {
                PnPDbSelectCommand cmd = GetTombstoneSelectByGuidCmd();
                {
                    cmd.SetParameterValue("guid", guid);
                    using (IDataReader reader = cmd.Execute())
                    {
                        int cnt = 0;
                        while ((reader != null) && reader.Read())
                        {
                            cnt++;
                            drow = tstable.NewRow();
                            drow[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID] = PnPHelpers.GetGuid(reader[0]);
                            drow[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME] = (string)reader[1];
                            drow[PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP] = Convert.ToInt64(reader[2]);
                            tstable.Rows.Add(drow);
                            // AcceptChanges first makes the loaded row Unchanged, so Delete marks
                            // it Deleted. Delete on an Added row would just remove it from the
                            // table, and no delete would reach the database.
                            drow.AcceptChanges();
                            drow.Delete();
                            rv = true;
                        }
                        if (reader != null)
                            reader.Close();
                    }
                }
            }
            return rv;
        }
        /// <summary>
        /// Deletes the stored tombstones whose class name is strTable and whose timestamp in ticks
        /// is greater than dt.Ticks. Each matching row is marked Deleted in tstable, either the
        /// copy already there or a freshly loaded one. Then the whole table is written through the
        /// cache adapter.
        /// </summary>
        internal void ClearTombstone(string strTable, DateTime dt)
        {
            bool doDelete = false;
            DataTable tstable = GetDataTable(PnPInformationSchema.TOMBSTONE);
            StringCollection keys = new StringCollection();
            keys.Add(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID);
            keys.Add(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME);
            keys.Add(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP);
            string filter = null;
            filter = string.Format("{0}={1} AND {2}>{3}",
                ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME),
                ToSQLLiteral(strTable),
                ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP),
                ToSQLLiteral(dt.Ticks));
            using (PnPDbSelectCommand cmd = DBEngine.CreateSelectCommand(PnPInformationSchema.TOMBSTONE, filter, keys, false, null))
            {
                using (IDataReader reader = cmd.Execute())
                {
                    if (reader != null)
                    {
                        while (reader.Read() == true)
                        {
                            DataRow drow = tstable.NewRow();
                            // The row is built first only so its guid can be read back in the same
                            // form Rows.Find expects.
                            drow[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID] = (Guid)reader[0];
                            drow[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME] = (string)reader[1];
                            drow[PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP] = Convert.ToInt64(reader[2]);
                            Guid guid = PnPHelpers.GetGuid(drow[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID]);
                            DataRow drow2 = tstable.Rows.Find(guid);
                            // When a copy already exists, the new row is dropped without being
                            // added, because adding a second row with the same key would clash
                            // with it.
                            if (drow2 != null)
                            {
                                drow2.Delete();
                                doDelete = true;
                            }
                            else
                            {
                                tstable.Rows.Add(drow);
                                // Same Unchanged-then-Delete step as in DeleteTombstoneRow, so the
                                // update issues a real delete.
                                drow.AcceptChanges();
                                drow.Delete();
                                doDelete = true;
                            }
                        }
                        reader.Close();
                    }
                }
            }
            if (doDelete)
            {
                // Nothing is written when no row matched. After the update, every row is cleared
                // from the in-memory tombstone table, including rows that were not loaded by this
                // call.
                m_dbCache.GetAdapter(tstable).UpdateTable(tstable);
                tstable.Rows.Clear();
            }
        }

        /// <summary>
        /// issues is always replaced by a new list, so callers get only this run's findings; with
        /// no DBEngine it stays empty. Rows are collected first and then, if bFix is true, repaired
        /// in the same transaction. The commit sits in finally, so work done before an exception is
        /// still committed.
        /// </summary>
        public void Audit(bool bFix, ref List<KeyValuePair<PnPCompletionStatus, object>> issues)
        {
            issues = new List<KeyValuePair<PnPCompletionStatus, object>>();
            if (DBEngine == null)
                return;

            PnPRowIdArray nometadata = new PnPRowIdArray();
            ArrayList invalidSC = new ArrayList();
            List<KeyValuePair<string, ArrayList>> invalidRS = new List<KeyValuePair<string, ArrayList>>();
            try
            {
                DBEngine.StartTransaction();
                AuditRowMetadata(ref issues, nometadata, invalidSC);
                AuditRelationshipMetadata(ref issues, invalidRS);

                if (bFix == true)
                {
                    FixRowMetadata(nometadata);
                    FixTableSystemColumns(invalidSC);
                    FixRelationshipSystemColumns(invalidRS);
                }
            }
            finally
            {
                DBEngine.CommitTransaction();
            }
        }
        /// <summary>
        /// Reads every row of the base table. Rows whose class name has no table go into
        /// nometadata, with one TableDoesNotExist issue per distinct class name, tracked by warns.
        /// Rows with a null guid or timestamp are copied whole into invalidSC, with one issue per
        /// row. The issue always names the PNPGUID column, even when only the timestamp is null.
        /// </summary>
        private void AuditRowMetadata(ref List<KeyValuePair<PnPCompletionStatus, object>> issues,
            PnPRowIdArray nometadata, ArrayList invalidSC)
        {
            PnPTable pnpbase = Tables[PnPDatabase.PnPBase];
            if (pnpbase == null)
                return;
            DataTable tab = pnpbase.AsDataTable();
            // These DataTable ordinals are used as reader positions, which holds only if
            // SelectListColumns lists the columns in the DataTable's order.
            int idx0 = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.PNPID].Ordinal;
            int idx1 = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME].Ordinal;
            int idx2 = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.PNPGUID].Ordinal;
            int idx3 = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP].Ordinal;
            StringCollection list = pnpbase.SelectListColumns;
            using (IDataReader reader = DBEngine.GetReader(tab.TableName, PnPInformationSchema.PNPBASE_TABLE.PNPID, null, null,
                list, false, null))
            {
                Dictionary<string, int> warns = new Dictionary<string, int>();
                while ((reader != null) && reader.Read())
                {
                    int rowid = Convert.ToInt32(reader[idx0]);
                    string classname = Convert.ToString(reader[idx1]);

                    if (!Tables.Contains(classname))
                    {
                        nometadata.AddLast(rowid);
                        if (!warns.ContainsKey(classname) == true)
                        {
                            issues.Add(new KeyValuePair<PnPCompletionStatus, object>(PnPCompletionStatus.TableDoesNotExist, classname));
                            warns[classname] = 0;
                        }
                    }
                    else
                    {
                        object guid = reader[idx2];
                        object timestamp = reader[idx3];
                        if (Convert.IsDBNull(guid) || Convert.IsDBNull(timestamp))
                        {
                            // The full row is kept, so FixTableSystemColumns can write back every
                            // other column unchanged.
                            object[] invalidrow = new object[list.Count];
                            for (int c = 0; c < list.Count; c++)
                                invalidrow[c] = reader[c];
                            invalidSC.Add(invalidrow);
                            issues.Add(new KeyValuePair<PnPCompletionStatus, object>(PnPCompletionStatus.NullSystemColumnValue, PnPInformationSchema.PNPBASE_TABLE.PNPGUID));
                        }
                    }
                }
                if (reader != null)
                    reader.Close();
            }
        }
        /// <summary>
        /// Each relationship type is audited on its own, and only types with bad rows are added to
        /// invalidRS, keyed by type name.
        /// </summary>
        private void AuditRelationshipMetadata(ref List<KeyValuePair<PnPCompletionStatus, object>> issues,
            List<KeyValuePair<string, ArrayList>> invalidRS)
        {
            foreach (PnPRelationshipType drt in RelationshipTypes)
            {
                ArrayList invalidRels = new ArrayList();
                AuditRelationshipMetadata(drt, ref issues, invalidRels);
                if (invalidRels.Count > 0)
                    invalidRS.Add(new KeyValuePair<string, ArrayList>(drt.Name, invalidRels));
            }
        }
        /// <summary>
        /// Same null guid or timestamp check as for the base table, applied to one relationship
        /// type's table. No class name check is made here.
        /// </summary>
        private void AuditRelationshipMetadata(PnPRelationshipType rtype, ref List<KeyValuePair<PnPCompletionStatus, object>> issues,
            ArrayList invalidRels)
        {
            DataTable tab = rtype.AsDataTable();
            int idx0 = tab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.PNPID].Ordinal;
            int idx2 = tab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID].Ordinal;
            int idx3 = tab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP].Ordinal;
            StringCollection list = rtype.SelectListColumns;
            using (IDataReader reader = DBEngine.GetReader(tab.TableName, PnPInformationSchema.RELATIONSHIP_TABLE.PNPID, null, null,
                list, false, null))
            {
                while ((reader != null) && reader.Read())
                {
                    int relid = Convert.ToInt32(reader[idx0]);
                    object guid = reader[idx2];
                    object timestamp = reader[idx3];
                    if (Convert.IsDBNull(guid) || Convert.IsDBNull(timestamp))
                    {
                        object[] invalidrel = new object[list.Count];
                        for (int c = 0; c < list.Count; c++)
                            invalidrel[c] = reader[c];
                        invalidRels.Add(invalidrel);
                        issues.Add(new KeyValuePair<PnPCompletionStatus, object>(PnPCompletionStatus.NullSystemColumnValue,PnPInformationSchema.PNPBASE_TABLE.PNPGUID));
                    }
                }
                if (reader != null)
                    reader.Close();
            }
        }
        /// <summary>
        /// Each orphan id is deleted by PNPID from every table in Tables, not just from the base
        /// table. The cast requires PnPRowIdArray to be a LinkedList&lt;int&gt;.
        /// </summary>
        private void FixRowMetadata(PnPRowIdArray nometadata)
        {
            if (nometadata.Count > 0)
            {
                foreach (PnPTable tab in Tables)
                {
                    string tabname = tab.AsDataTable().TableName;
                    DBEngine.DeleteRows(tabname, PnPInformationSchema.PNPBASE_TABLE.PNPID,
                        (LinkedList<int>)nometadata);
                }
            }
        }
        /// <summary>
        /// Reuses the adapter's UpdateCommand and fills its parameters by position. Every column
        /// except PNPID comes first, in column order, and PNPID is placed last. Timestamp is always
        /// set to the current UTC ticks, and guid is replaced only when null. For columns ordered
        /// id, class, guid, timestamp, the parameters become class, new guid, now, id. With no
        /// adapter or no UpdateCommand the repair is silently skipped.
        /// </summary>
        private void FixTableSystemColumns(ArrayList invalidSC)
        {
            if ((invalidSC == null) || (invalidSC.Count == 0))
                return;
            PnPTable pnpbase = Tables[PnPDatabase.PnPBase];
            if (pnpbase == null)
                return;
            DataTable tab = pnpbase.AsDataTable();
            int i_pnpid = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.PNPID].Ordinal;
            int i_guid = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.PNPGUID].Ordinal;
            int i_timestamp = tab.Columns[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP].Ordinal;
            DbDataAdapter adapter = DBEngine.FindAdapter(tab);
            if (adapter == null)
                return;
            DbCommand cmd = adapter.UpdateCommand;
            if (cmd == null)
                return;
            foreach (object[] invalidrow in invalidSC)
            {
                int c = 0;
                for (int i = 0; i < invalidrow.Length; i++)
                {
                    if (i != i_pnpid)
                    {
                        if (i == i_timestamp)
                            cmd.Parameters[c++].Value = DateTime.UtcNow.Ticks;
                        else if ((i == i_guid) && (Convert.IsDBNull(invalidrow[i_guid])))
                            cmd.Parameters[c++].Value = Guid.NewGuid();
                        else
                            cmd.Parameters[c++].Value = invalidrow[i];
                    }
                }
                // After the loop, c equals the number of non-id columns, so the id fills the one
                // remaining parameter.
                cmd.Parameters[c].Value = invalidrow[i_pnpid];
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Repairs each relationship type's collected rows in turn.
        /// </summary>
        private void FixRelationshipSystemColumns(List<KeyValuePair<string, ArrayList>> invalidRs)
        {
            foreach (KeyValuePair<string, ArrayList> invalidRels in invalidRs)
                FixRelationshipSystemColumns(invalidRels.Key, invalidRels.Value);
        }
        /// <summary>
        /// Same positional parameter scheme as FixTableSystemColumns, applied to the table of the
        /// named relationship type. An unknown type name, a missing adapter or a missing update
        /// command skips that type.
        /// </summary>
        private void FixRelationshipSystemColumns(string name, ArrayList invalidRels)
        {
            if ((invalidRels == null) || (invalidRels.Count == 0))
                return;
            PnPRelationshipType drt = RelationshipTypes[name];
            if (drt == null)
                return;
            DataTable tab = drt.AsDataTable();
            int i_pnpid = tab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.PNPID].Ordinal;
            int i_guid = tab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID].Ordinal;
            int i_timestamp = tab.Columns[PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP].Ordinal;
            DbDataAdapter adapter = DBEngine.FindAdapter(tab);
            if (adapter == null)
                return;
            DbCommand cmd = adapter.UpdateCommand;
            if (cmd == null)
                return;
            foreach (object[] invalidrel in invalidRels)
            {
                int c = 0;
                for (int i = 0; i < invalidrel.Length; i++)
                {
                    if (i != i_pnpid)
                    {
                        if (i == i_timestamp)
                            cmd.Parameters[c++].Value = DateTime.UtcNow.Ticks;
                        else if ((i == i_guid) && (Convert.IsDBNull(invalidrel[i_guid])))
                            cmd.Parameters[c++].Value = Guid.NewGuid();
                        else
                            cmd.Parameters[c++].Value = invalidrel[i];
                    }
                }
                cmd.Parameters[c].Value = invalidrel[i_pnpid];
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Does nothing when Version already equals DB_VERSION_CURRENT. Otherwise it disconnects
        /// and reopens in the current Mode, passing true as the second argument to Open.
        /// </summary>
        public void Upgrade()
        {
            if (this.Version == PnPDatabase.DB_VERSION_CURRENT)
                return;

            Disconnect();
            Open(this.Mode, true);
        }

        public void ExemptTableFromRelationships(string tabname)
        {
            // Assigning through the indexer makes repeat calls harmless; the map serves only as a
            // set of names.
            m_exemptTables[tabname] = true;
        }
        public bool IsTableExempt(string tabname)
        {
            return m_exemptTables.ContainsKey(tabname);
        }
        /// <summary>
        /// Returns a new array of the exempt names, in the dictionary's key order.
        /// </summary>
        public string[] ExemptTables()
        {
            List<string> names = new List<string>();
            foreach (string name in m_exemptTables.Keys)
                names.Add(name);
            return names.ToArray();
        }
        public void RemoveFromExempt(string tabname)
        {
            // Removing a name that is not exempt does nothing.
            if (IsTableExempt(tabname))
                m_exemptTables.Remove(tabname);
        }
        public PnPDatabaseLink GetDatabaseLink() { return m_dbparams; }
    }
}
