/*
 * Gives the database its change notifications, the revert of recorded operations, and helpers for
 * identifiers, literals, counters, distinct selection and XML export. Row, column and relationship
 * operations all pass through FireOperationOccurred. It serializes each operation into a byte
 * buffer that handlers receive. RevertOperation later hands that buffer back to the same
 * serializer. m_bCompletingOperation and m_opStack make a notification raised inside a handler
 * wait for the current one. The counter methods, TableHasRows and SelectDistinct use the storage
 * engine when m_dbCache has one, and otherwise work from the rows held in memory; offline counters
 * are kept in m_offlineCounters.
 */
using System;
using System.IO;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase : IDisposable
    {
        #region Events
        public event PnPDatabasePersistActionEventHandler DatabasePersistActionOccurred
        {
            add { m_OnDatabasePersistAction += value; }
            remove { m_OnDatabasePersistAction -= value; }
        }

        /// <summary>
        /// A null delegate means no handler is subscribed, so nothing is raised; the same check
        /// guards the schema and constraint events below.
        /// </summary>
        internal void OnDatabasePersistAction(PnPDatabasePersistActionEventArgs args)
        {
            if (m_OnDatabasePersistAction != null)
                m_OnDatabasePersistAction(this, args);
        }

        internal void OnSchemaChanged(PnPSchemaChangedEventArgs args)
        {
            if (m_OnSchemaChanged != null)
                m_OnSchemaChanged(this, args);
        }

        internal void OnRowConstraintsCheck(PnPRowConstraintsCheckEventArgs args)
        {
            if (m_OnRowConstraintsCheck != null)
                m_OnRowConstraintsCheck(this, args);
        }

        /// <summary>
        /// Subscribers receive each row, column and relationship operation with a serialized
        /// buffer. When there are none, the On...OperationOccurred methods return before building
        /// or serializing anything.
        /// </summary>
        public event PnPOperationOccurredEventHandler OperationOccurred
        {
            add { m_OnOperationOccurred += value; }
            remove { m_OnOperationOccurred -= value; }
        }
        #endregion Events

        #region Operations
        // opdata is the new or deleted PnPTableRow, or the PnPRowUpdatedData of an edit
        internal void OnRowOperationOccurred(PnPOperationCode opcode, object opdata)
        {
            if (m_OnOperationOccurred == null)
                return;

            // An edit arrives already as PnPRowUpdatedData. An insert or delete arrives as the
            // PnPTableRow itself and is turned into update data for this opcode, while the event
            // still carries the row as its operation data.
            PnPRowUpdatedData data = opdata as PnPRowUpdatedData;
            if (data == null)
                data = ((PnPTableRow)opdata).ToPnPRowUpdatedData(opcode);

            // A PnPRowUpdatedDataConverter set to this opcode is added to the serializer options
            // for this buffer only.
            FireOperationOccurred(opcode, opdata, data, new PnPRowUpdatedDataConverter() { OpCode = opcode });
        }

        internal void OnColumnOperationOccurred(PnPOperationCode opcode, PnPRow row, PnPColumn col, object oldval, object newval)
        {
            if (m_OnOperationOccurred == null)
                return;

            // The same args object is both the event's operation data and what is serialized, with
            // default options.
            PnPColumnOperationArgs args = new PnPColumnOperationArgs(row, col, oldval, newval);
            FireOperationOccurred(opcode, args, args, null);
        }

        internal void OnRelationshipOperationOccurred(PnPOperationCode opcode, PnPRelationship rel)
        {
            if (m_OnOperationOccurred == null)
                return;

            // The event carries the relationship itself, while the buffer holds a
            // PnPRelationshipOperationArgs built from it.
            FireOperationOccurred(opcode, rel, new PnPRelationshipOperationArgs(rel), new PnPRelationshipOperationArgsConverter() { OpCode = opcode });
        }

        /// <summary>
        /// Serializes a PnPOperationObject of opcode and data into a buffer, then delivers it.
        /// Callers check first that a handler is subscribed, because the first delivery below does
        /// not check again.
        /// </summary>
        private void FireOperationOccurred(PnPOperationCode opcode, object opdata, object data, JsonConverter converter)
        {
            JsonSerializerOptions options = new JsonSerializerOptions();
            if (converter != null)
                options.Converters.Add(converter);

            byte[] buffer = null;
            using (MemoryStream stream = new MemoryStream())
            {
                m_serializer.Serialize(stream, new PnPOperationObject() { OpCode = opcode, Data = data }, options);
                buffer = stream.ToArray();
            }

            // The buffer and its length both come from the finished stream, so they always agree.
            PnPOperationOccurredEventArgs args = new PnPOperationOccurredEventArgs(opcode, opdata, buffer, buffer.Length);

            // an operation raised from within a handler is reported after the current one
            if (m_bCompletingOperation)
            {
                // If a handler of operation A causes operation B, B's args are queued here and
                // this call returns. The outer call delivers B after A's handlers have returned,
                // and further ones in the order they were raised.
                if (m_opStack == null)
                    m_opStack = new LinkedList<PnPOperationOccurredEventArgs>();
                m_opStack.AddLast(args);
                return;
            }

            m_bCompletingOperation = true;
            try
            {
                m_OnOperationOccurred(this, args);
                // Operations raised while the queue drains are appended and delivered in the same
                // loop. The handler field is checked again because a handler may have
                // unsubscribed.
                while (m_opStack != null && m_opStack.Count > 0)
                {
                    args = m_opStack.First.Value;
                    m_opStack.RemoveFirst();
                    if (m_OnOperationOccurred != null)
                        m_OnOperationOccurred(this, args);
                }
            }
            finally
            {
                // Reset in finally, so a handler that throws leaves neither the flag set nor a
                // queue behind; queued operations not yet delivered are dropped.
                m_opStack = null;
                m_bCompletingOperation = false;
            }
        }

        /// <summary>
        /// Reverts the operation recorded in the buffer of an OperationOccurred event.
        /// </summary>
        public void RevertOperation(byte[] buffer)
        {
            // The previous value is saved and restored rather than cleared, so a revert started
            // inside another revert leaves IsReverting true for the outer one. Deserializing the
            // buffer is what carries out the revert.
            bool bReverting = m_bReverting;
            m_bReverting = true;
            try
            {
                using (MemoryStream stream = new MemoryStream(buffer))
                {
                    m_serializer.Deserialize(stream);
                }
            }
            finally
            {
                m_bReverting = bReverting;
            }
        }

        public bool IsReverting
        {
            get { return m_bReverting; }
        }
        #endregion Operations

        #region Static Functions
        public static int CompareIdentifiers(string id1, string id2)
        {
            // Ordinal and case-insensitive, returning negative, zero or positive like
            // string.Compare.
            return string.Compare(id1, id2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the literal of a value in the filter language.
        /// </summary>
        public static string ToSQLLiteral(object value)
        {
            return PnPQryLiteral.ToSQLLiteral(value);
        }

        /// <summary>
        /// Returns the delimited identifier of a name in the filter language.
        /// </summary>
        public static string ToSQLIdentifier(string name)
        {
            // Each double quote is doubled and the whole name is wrapped in double quotes: a"b
            // becomes "a""b". A null name throws.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        internal static void AddUniqueConstraint(DataTable dtab, DataColumn col)
        {
            dtab.Constraints.Add(new UniqueConstraint(col));
        }

        internal static string GetTablePhysicalName(DataSet dataSet, string tabname)
        {
            // Finds the information schema row by its key, the table name; returns null when the
            // table is unknown or has no physical name.
            DataRow row = dataSet.Tables[PnPInformationSchema.TABLES].Rows.Find(tabname);
            if (row == null || row.IsNull(PnPInformationSchema.TABLES_TABLE.PHYSICALNAME))
                return null;
            return (string)row[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME];
        }

        internal static Type ResolvePropertyType(string typename, Dictionary<string, Assembly> assemblies)
        {
            // Type.GetType without an assembly-qualified name searches only the calling assembly
            // and the core library, so the given assemblies are tried in turn. The first match
            // wins, and null is returned if none has the type.
            Type type = Type.GetType(typename);
            if (type == null && assemblies != null)
            {
                foreach (Assembly assembly in assemblies.Values)
                {
                    type = assembly.GetType(typename);
                    if (type != null)
                        break;
                }
            }
            return type;
        }
        #endregion Static Functions

        #region Counters
        public int GetNextCounterValue(string tabname, string colname)
        {
            // With no storage engine, counters live in m_offlineCounters, keyed by
            // PnPCounter.CounterName.
            if (!m_dbCache.HasEngine)
            {
                string key = PnPCounter.CounterName(tabname, colname);
                int value = 0;
                // On the first request for a key, the start is the largest non-null value of
                // colname among live loaded rows. With loaded values 3 and 7, this call stores and
                // returns 8, and the next returns 9; with no rows it returns 1.
                if (!m_offlineCounters.TryGetValue(key, out value))
                {
                    // without storage the counter goes on from the values loaded
                    List<DataTable> dtabs = new List<DataTable>();
                    // The relationship counter name scans the tables of every relationship type
                    // for colname instead of a single table.
                    if (string.Compare(tabname, RELATIONSHIPCOUNTER, StringComparison.OrdinalIgnoreCase) == 0)
                        foreach (PnPRelationshipType rtype in RelationshipTypes)
                            dtabs.Add(rtype.AsDataTable());
                    else if (GetDataTable(tabname) != null)
                        dtabs.Add(GetDataTable(tabname));
                    foreach (DataTable dtab in dtabs)
                        foreach (DataRow drow in dtab.Rows)
                            if (dtab.Columns.Contains(colname) && drow.RowState != DataRowState.Deleted && !drow.IsNull(colname))
                                value = Math.Max(value, Convert.ToInt32(drow[colname]));
                }
                m_offlineCounters[key] = ++value;
                return value;
            }
            // With an engine, the counter is kept and advanced by the engine.
            return Convert.ToInt32(DBEngine.GetCounter(tabname, colname).NextValue);
        }

        public int GetCurrentCounterValue(string tabname, string colname)
        {
            if (!m_dbCache.HasEngine)
            {
                int value = 0;
                // Returns 0 for a counter never advanced or seeded offline; no rows are scanned
                // here.
                m_offlineCounters.TryGetValue(PnPCounter.CounterName(tabname, colname), out value);
                return value;
            }
            return Convert.ToInt32(DBEngine.GetCounter(tabname, colname).CurrentValue);
        }

        public void SeedCounter(string tabname, string colname, int value)
        {
            if (!m_dbCache.HasEngine)
            {
                // An offline seed replaces the stored value, so the next GetNextCounterValue
                // returns value + 1 without scanning rows.
                m_offlineCounters[PnPCounter.CounterName(tabname, colname)] = value;
                return;
            }
            DBEngine.GetCounter(tabname, colname).Seed(value);
        }
        #endregion Counters

        #region Misc
        public PnPTable PrincipalBaseTable
        {
            get
            {
                // Looked up once from the table named PnPBase and kept in m_basetable.
                if (m_basetable == null)
                    m_basetable = Tables[PnPBase];
                return m_basetable;
            }
        }

        /// <summary>
        /// Returns the localized display name of a table or column, or the given default.
        /// </summary>
        public string GetDisplayName(string key, string defaultName)
        {
            // Without a resource manager, or when it has no text for the key, the given default is
            // returned.
            string name = (m_rm != null) ? m_rm.GetString(key) : null;
            return string.IsNullOrEmpty(name) ? defaultName : name;
        }

        internal bool TableHasRows(PnPTable tab)
        {
            // Without an engine nothing is stored, so false is returned even if rows are held in
            // memory. Otherwise the engine is asked about the table's physical name, and a table
            // not yet created reports no rows.
            if (!m_dbCache.HasEngine)
                return false;
            string name = tab.AsDataTable().TableName;
            return DBEngine.TableExists(name) && DBEngine.TableHasRows(name);
        }

        internal bool TableHasRelationships(PnPRelationshipType rtype)
        {
            if (!m_dbCache.HasEngine)
                return false;
            string name = rtype.AsDataTable().TableName;
            return DBEngine.TableExists(name) && DBEngine.TableHasRows(name);
        }

        internal DataTable SelectDistinct(PnPTable tab, PnPSelectFilter filter, PnPRowIdArray rowids, StringCollection cols)
        {
            DataTable result = new DataTable(tab.Name);
            // Without an engine the result is built from cached rows, with one column per name in
            // cols, typed like the table's column.
            if (!m_dbCache.HasEngine)
            {
                foreach (string col in cols)
                    result.Columns.Add(col, tab.AllColumns[col].ColumnType);
                Dictionary<string, bool> seen = new Dictionary<string, bool>();
                // With rowids, the cached rows for those ids are taken and the filter is applied
                // to each one below; without rowids, the filter selects the rows itself.
                PnPRow[] rows = (rowids == null) ? tab.SelectCached(filter) : tab.SelectCached(rowids);
                foreach (PnPRow row in rows)
                {
                    if (rowids != null && filter != null && !filter.ExecuteExpression(row))
                        continue;
                    object[] values = new object[cols.Count];
                    for (int i = 0; i < cols.Count; i++)
                        values[i] = row[cols[i]];
                    // Duplicates are found by joining the values' strings with a U+0001 separator,
                    // so 1 and "A" give "1", U+0001, "A". The first row with a given key is kept.
                    string key = string.Join("\u0001", Array.ConvertAll(values, v => Convert.ToString(v)));
                    if (seen.ContainsKey(key))
                        continue;
                    seen[key] = true;
                    result.Rows.Add(values);
                }
                return result;
            }

            // With an engine, the selection is read through the cache's view reader over the
            // table's physical name and loaded into the result.
            using (IDataReader reader = m_dbCache.GetViewReader(tab.AsDataTable().TableName, PnPID, rowids, filter, cols, true, null))
            {
                if (reader != null)
                    result.Load(reader);
            }
            return result;
        }

        /// <summary>
        /// Writes the metadata, the rows and the relationships among them as a DataSet with its
        /// schema, the form Open(name, Stream) reads.
        /// </summary>
        public void WriteXml(PnPRowIdArray rowids, Stream stream)
        {
            // Clone copies the schema without rows. Constraints are switched off so rows can be
            // added in any order, such as a derived row before its base row.
            DataSet dset = m_dataSet.Clone();
            dset.EnforceConstraints = false;

            string[] metatables = { PnPInformationSchema.DATABASE, PnPInformationSchema.TABLES, PnPInformationSchema.PROPERTIES,
                PnPInformationSchema.TABLEATTRIBUTES, PnPInformationSchema.COLUMNATTRIBUTES, PnPInformationSchema.RELATIONSHIPTYPES,
                PnPInformationSchema.ROLETYPES, PnPInformationSchema.RELATIONSHIPPROPERTIES, PnPInformationSchema.INDEXES,
                PnPInformationSchema.INDEXCOLUMNS };
            foreach (string name in metatables)
            {
                foreach (DataRow drow in m_dataSet.Tables[name].Rows)
                {
                    // Metadata rows marked Deleted are left out.
                    if (drow.RowState != DataRowState.Deleted)
                        dset.Tables[name].ImportRow(drow);
                }
            }

            Dictionary<int, bool> rowidset = new Dictionary<int, bool>();
            foreach (int rowid in rowids)
            {
                // A repeated id, or one with no row, is skipped. Only ids that yield a row enter
                // rowidset, which later decides which relationships are complete.
                PnPRow row = rowidset.ContainsKey(rowid) ? null : GetRow(rowid);
                if (row == null)
                    continue;
                rowidset[rowid] = true;
                // The row is written into each table of its inheritance chain, from its own class
                // table up through BaseTable. Each column is filled by name, with null written as
                // DBNull.
                for (PnPTable tab = Tables[row.ClassName]; tab != null; tab = tab.BaseTable)
                {
                    DataTable dtab = dset.Tables[tab.AsDataTable().TableName];
                    DataRow drow = dtab.NewRow();
                    foreach (DataColumn col in dtab.Columns)
                        drow[col] = row[col.ColumnName] ?? DBNull.Value;
                    dtab.Rows.Add(drow);
                }
            }

            DataTable rrtable = dset.Tables[PnPInformationSchema.ROWRELATIONS];
            foreach (PnPRelationship rel in SelectRowRelationships(rowids, true))
            {
                PnPRelationshipType rtype = rel.RelationshipType;
                // A relationship is written only if every role's row is among those written, and
                // only once even when several rows share it.
                bool bComplete = true;
                foreach (PnPRoleType role in rtype.RoleTypes)
                    bComplete = bComplete && rowidset.ContainsKey(rel[role]);
                DataTable dtab = dset.Tables[rtype.AsDataTable().TableName];
                if (!bComplete || dtab.Rows.Find(rel.RelationshipId) != null)
                    continue;

                DataRow drow = dtab.NewRow();
                foreach (DataColumn col in dtab.Columns)
                {
                    string name = col.ColumnName;
                    object value = null;
                    // Each column is matched by name to the id, a role's row id, a property value,
                    // the guid or the timestamp; any other column stays DBNull.
                    if (CompareIdentifiers(name, PnPID) == 0)
                        value = rel.RelationshipId;
                    else if (rtype.RoleTypes.Contains(name))
                        value = rel[rtype.RoleTypes[name]];
                    else if (rtype.Properties.Contains(name))
                        value = rel.PropertyValues[name];
                    else if (CompareIdentifiers(name, PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID) == 0)
                        value = rel.RelationshipGuid;
                    else if (CompareIdentifiers(name, PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP) == 0)
                        value = rel.Timestamp;
                    drow[col] = value ?? DBNull.Value;
                }
                dtab.Rows.Add(drow);

                foreach (PnPRoleType role in rtype.RoleTypes)
                {
                    // One row relation record, keyed by row id and relationship id as longs, is
                    // added per role unless it is already present.
                    if (rrtable.Rows.Find(new object[] { (long)rel[role], (long)rel.RelationshipId }) == null)
                        rrtable.Rows.Add((long)rel[role], (long)rel.RelationshipId, rtype.Name);
                }
            }

            // AcceptChanges marks all rows unchanged, so they are written as plain data;
            // WriteSchema puts the schema in the stream ahead of them.
            dset.AcceptChanges();
            dset.WriteXml(stream, XmlWriteMode.WriteSchema);
        }

        internal void FillRelationshipTypeTable(DataSet dataSet, DataRow row, int version, Dictionary<string, Assembly> assemblies)
        {
            // An existing DataTable with the physical name is extended. Otherwise a new one is
            // created with the relationship id column, plus the sync columns for version
            // DB_VERSION_1_5 or later.
            string physname = (string)row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME];
            DataTable dtable = dataSet.Tables[physname];
            bool bCreate = (dtable == null);
            if (bCreate)
            {
                dtable = new DataTable(physname);
                PnPRelationshipType.AddRelIDColumn(dtable);
                if (version >= DB_VERSION_1_5)
                    PnPRelationshipType.AddSyncColumns(dtable);
            }

            // Role columns, then property columns, come from the info row's child rows; a column
            // name already present is not added again.
            foreach (DataRow r in row.GetChildRows("RelationshipRoles"))
            {
                DataColumn column = RoleColumnFromInfRow(r);
                if (!dtable.Columns.Contains(column.ColumnName))
                    dtable.Columns.Add(column);
            }
            foreach (DataRow r in row.GetChildRows("RelationshipProperties"))
            {
                DataColumn column = RelationshipPropertyColumnFromInfRow(r, assemblies);
                if (!dtable.Columns.Contains(column.ColumnName))
                    dtable.Columns.Add(column);
            }

            // A newly created table joins the DataSet only after all its columns are in place.
            if (bCreate)
                dataSet.Tables.Add(dtable);
        }
        #endregion Misc
    }
}
