using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics;
using Autodesk.ProcessPower.DataObjects.DbEngine;


namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase : IDisposable
    {
        /// <summary>
        /// Drops every in-memory relationship type whose name no longer appears in the database's
        /// RELATIONSHIPTYPES table. Names are matched case-insensitively, and two in-memory types
        /// whose names differ only by case make Add throw.
        /// </summary>
        private void SynchronizeRelationshipMetadata()
        {
            DataTable relationshiptypes = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
            DbDataAdapter adapter = DBEngine.FindAdapter(relationshiptypes);
            DbDataReader reader = null;
            Dictionary<string, int> mem_reltypesMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Collect the in-memory relationship types
                foreach (PnPRelationshipType reltype in RelationshipTypes)
                    mem_reltypesMap.Add(reltype.Name, 0);
                // Collect all the relationship types from the database
                reader = adapter.SelectCommand.ExecuteReader();
                // Each name found in the database is removed from the map, so after the loop the
                // map holds only the types that exist in memory alone.
                while (reader.Read())
                {
                    string name = (string)reader[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME];
                    if (mem_reltypesMap.ContainsKey(name))
                        mem_reltypesMap.Remove(name);
                }
                // The reader is closed before any drop runs, so no reader stays open while further
                // commands execute. Nulling it keeps the finally block from closing it a second
                // time.
                reader.Close();
                reader.Dispose();
                reader = null;
                // Only RelationshipTypes is changed inside this loop, never the map being
                // enumerated.
                foreach (KeyValuePair<string, int> kvp in mem_reltypesMap)
                {
                    PnPRelationshipType reltype = RelationshipTypes[kvp.Key];
                    DropRelationshipType(reltype, true);
                    RelationshipTypes.RemoveItem(reltype);
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
            }
        }

        /// <summary>
        /// Reads METADATAREVISION from the first row of the DATABASE table; a null value counts as
        /// 0. Any difference from SchemaRevision, even a lower value, reports a change. For
        /// example, local 5 and stored 7 returns true with newrevision 7. With no engine, or on any
        /// exception, it returns false, so a failed read is treated as "no change".
        /// </summary>
        internal bool SchemaRevisionChanged(out int newrevision)
        {
            newrevision = 0;

            if (DBEngine == null) return false;

            DataTable database = GetDataTable(PnPInformationSchema.DATABASE);
            DbDataAdapter adapter = DBEngine.FindAdapter(database);
            DbDataReader reader = null;
            try
            {
                reader = adapter.SelectCommand.ExecuteReader();
                if (reader.Read())
                {
                    object rev = reader[PnPInformationSchema.DATABASE_TABLE.METADATAREVISION];
                    if (rev != DBNull.Value)
                        newrevision = (int)rev;
                }
                return newrevision != this.SchemaRevision;
            }
            catch (Exception) { return false;}
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
        }


        /// <summary>
        /// Create the physical tables in the database
        /// </summary>
        /// <param name="bRelationships">if true create the tables of all relationship types</param>
        /// <param name="tables">names of the tables to create when they don't exist yet</param>
        [Browsable(false)] 
        public void MaterializeTables(bool bRelationships, StringCollection tables)
        {
            // All tables are created in one transaction. Any failure rolls back everything created
            // here and is rethrown as FailedToAcceptChanged.
            try
            {
                StartTransaction();

                if (bRelationships)
                    foreach (PnPRelationshipType reltype in RelationshipTypes)
                    {
                        DataTable src = reltype.AsDataTable();
                        // Relationship tables get no primary key. Their role indexes are built
                        // only when this call actually created the table.
                        if (CreatePhysicalTable(reltype.Name, src, null, /*primaryKey*/ false))
                        {
                            CreateRelationshipIndexes(reltype);
                        }
                    }

                if (tables != null)
                    foreach (string name in tables)
                    {
                        if (Tables.Contains(name))
                        {
                            PnPTable tab = Tables[name];
                            DataTable src = tab.AsDataTable();
                            // A principal base table has no base table, so null is passed; a
                            // derived table is created against its base's DataTable.
                            DataTable basetable = tab.IsPrincipalBase ? null : tab.BaseTable.AsDataTable();

                            // Names not found in Tables are skipped silently.
                            if (!tab.PhysicalTableExists)
                            {
                                if (CreatePhysicalTable(tab.Name, src, basetable, /*primaryKey*/ true))
                                {
                                    CreateTableIndexes(tab);
                                }
                                // The flag is set even when CreatePhysicalTable returns false,
                                // i.e. the table already existed or there is no engine.
                                tab.PhysicalTableExists = true;
                            }
                        }
                    }

                CommitTransaction();
            }
            catch (Exception ex)
            {
                RollbackTransaction();
                throw PnPException.Create(PnPCompletionStatus.FailedToAcceptChanged, ex);
            }
        }

        internal static string S_TRUE = "TRUE";
        internal static string S_FALSE = "FALSE";

        internal static int MAX_SELECT_BATCH = 10000;
        internal static int PrefetchSize = 1000;

        internal static string RELATIONSHIPCOUNTER = "RelationshipSystem";

        public static string PnPID = "PnPID";
        public static string PnPBase = "PnPBase";

        /// <summary>
        /// If a column name length is greater than this limit then it gets truncated
        /// </summary>
        public static int MaxColumnNameLength = 64;
        /// <summary>
        /// If a table name length is greater than this limit then it gets truncated
        /// </summary>
        public static int MaxTableNameLength = 128;
        /// <summary>
        /// If a attribute name length is greater than this limit then it gets truncated
        /// </summary>
        public static int MaxAttributeNameLength = 128;
        /// <summary>
        /// If a string value length is greater than this limit then it gets truncated
        /// </summary>
        public static int MaxStringValueLength = 64000;
        /// <summary>
        /// If a string is of unspecified Length e.g. string s instead of string s[] then this
        /// Default Length is used for table creation
        /// </summary>
        public static int DefaultStringValueLength = 255;

        public static int MaxAttributeValueLength = 255;

        /// <summary>
        /// This is the initial version of the database revision. In the first phase classes
        /// had only attributes no states and transitions. In the second version classes can
        /// have attributes, states, and transitions.
        /// </summary>
        public static int DB_VERSION_0 = 0;

        /// <summary>
        /// This version of database revision gets created when a user opens a 
        /// database file created by DB_VERSION_0 and drops a class. Since, the state and
        /// transitions metadata doesn't exist for classes in database file version DB_VERSION_0,
        /// it has to be created for each class after schema synchronization.
        /// </summary>
        public static int DB_VERSION_1 = 1;

        /// <summary>
        /// This version of database revision gets created when a user uses a Version 2 class
        /// project (CreateProterties, UpdateProperties, ByUniqueId, User changed).
        /// </summary>
        public static int DB_VERSION_1_5 = 2;

        /// <summary>
        /// Current database revision version. Should be same as the maximum DB_VERSION_x
        /// defined.
        /// </summary>
        public static int DB_VERSION_CURRENT = DB_VERSION_1_5;

        public static string DB_TYPE_REGULAR = "Regular";

        protected static BooleanSwitch s_dataObjectsSwitch = null;
        protected static BooleanSwitch s_exceptionSwitch = null;
        protected static TraceListener s_dataObjectListener = null;

        protected static int s_lineWritten = 0;

        public static string MsSQLEngineClass = "Autodesk.ProcessPower.DataObjects.DbEngine.PnPMsSQLDbEngine";
        public static string SQLiteEngineClass = "Autodesk.ProcessPower.DataObjects.DbEngine.PnPSQLiteEngine";
        public static string MySqlEngineClass = "Autodesk.ProcessPower.DataObjects.DbEngine.PnPMySqlEngine";
        public static string JetEngineClass = "Autodesk.ProcessPower.DataObjects.DbEngine.PnPJetDbEngine";

        public static string DisplayNameAttribute = "DisplayName";

    }

}
