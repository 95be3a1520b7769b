/*
 * Maps between the information-schema metadata tables and runtime ADO.NET objects, and selects and
 * loads rows from the persistent cache into PnPTable instances. The *FromInfRow methods turn
 * metadata rows into DataColumns. The Write*Record and Delete*Record methods add and remove the
 * matching metadata rows. FillDataSetTable builds a physical DataTable for a logical table and
 * then recurses into its derived tables. On the query side, SelectDataRows merges rows returned by
 * the cache reader with rows already held in memory, using a dictionary of row ids already
 * returned to avoid duplicates. FillPnPTable first works out which row ids to load, then loads
 * them in PrefetchSize batches through FillPnPTableFast, and finally releases cached rows that the
 * load did not confirm.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Autodesk.ProcessPower.DataObjects {
    /// <summary>
    /// This class represents an open database.
    /// </summary>
    public partial class PnPDatabase : IDisposable {
        #region methods

        /// <summary>
        /// Removes a relationship type from the in-memory schema: its relationship list, its
        /// DataTable in the dataset and its RELATIONSHIPTYPES row. When bSynching is true, the
        /// deletions are also accepted, so nothing is left pending for a later save. Listeners are
        /// notified only after all of this succeeds.
        /// </summary>
        internal void DropRelationshipType(PnPRelationshipType rtype, bool bSynching) {
            // This check sits outside the try block, so an unknown name reaches the caller as
            // RelationshipTypeDoesNotExist rather than being wrapped as
            // FailedToDropRelationshipType.
            if (!RelationshipTypes.Contains(rtype.Name))
                throw PnPException.Create(PnPCompletionStatus.RelationshipTypeDoesNotExist);

            CheckVersion();

            try {
                // delete from metadata tables
                DataRow rr = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES).Rows.Find(rtype.Name);
                // The DataTable is fetched before the relationships are cleared, because its
                // TableName is needed to remove it from the dataset.
                DataTable dtable = rtype.AsDataTable();

                rtype.Relationships.Clear();

                // remove from dataset
                m_dataSet.Tables.Remove(dtable.TableName);

                // delete from information schema
                rr.Delete();

                if (bSynching) {
                    // Calling AcceptChanges on a row in the Deleted state detaches it from its
                    // table for good. A synchronizing caller therefore leaves no pending deletion
                    // to be written back.
                    rr.AcceptChanges();
                    // The filter matches role type rows by owning type name. For a type named
                    // O'Brien, the expression is RELATIONSHIPTYPENAME='O''Brien'.
                    AcceptDeletedRows(PnPInformationSchema.ROLETYPES,
                                        String.Format("{0}='{1}'",
                                                      PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME,
                                                      EscapeSelectLiteral(rtype.Name)));
                    AcceptDeletedRows(PnPInformationSchema.RELATIONSHIPPROPERTIES,
                                        String.Format("{0}='{1}'",
                                                      PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME,
                                                      EscapeSelectLiteral(rtype.Name)));
                }

                // The event is raised inside the try block, so an exception thrown by a handler is
                // also reported as FailedToDropRelationshipType.
                this.OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.RelationshipTypeDropped, rtype));
            } catch (Exception ex) {
                // Every failure after the existence check is wrapped, and the original exception
                // is kept as the inner exception.
                throw PnPException.Create(PnPCompletionStatus.FailedToDropRelationshipType, ex);
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can be used as a literal in a DataTable filter expression.
        /// </summary>
        private static string EscapeSelectLiteral(string value) {
            // A single quote becomes two, so a'b becomes a''b. A null value gives null, which
            // String.Format renders as empty text, producing a filter of the form NAME=''.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Builds a typed DataColumn from one PROPERTIES metadata row and copies the row's flags,
        /// check constraint, expression and default value onto it as extended properties. This
        /// method is the reverse of WriteColumnRecord.
        /// </summary>
        internal DataColumn DataColumnFromInfRow(DataRow isrow, Dictionary<string, Assembly> assemblies) {
            String sVal = null;
            Type dtype = null;
            // Older metadata tables may lack the LENGTH or ISEXPRESSION columns. Their presence is
            // tested so that such rows can still be read without throwing.
            bool hasLength = isrow.Table.Columns.Contains(PnPInformationSchema.PROPERTIES_TABLE.LENGTH);
            bool hasIsExpression = isrow.Table.Columns.Contains(PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION);

            if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.PROPERTYTYPE)) {
                sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYTYPE];
                // The stored type name is a Type.FullName written by WriteColumnRecord. It is
                // resolved to a Type through the supplied assemblies.
                dtype = ResolvePropertyType(sVal, assemblies);
            } else
                sVal = String.Empty;

            // A missing PROPERTYTYPE and an unresolvable one both leave dtype null, and both are
            // rejected here.
            if (dtype == null)
                throw PnPException.Create(PnPCompletionStatus.UnregognizedPropertyType);

            // length
            Int32 length = 0;
            // A length of zero or less, or one that was not stored, leaves MaxLength at its
            // default.
            if (hasLength && !isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.LENGTH))
                length = (Int32)isrow[PnPInformationSchema.PROPERTIES_TABLE.LENGTH];

            // create column
            DataColumn column = new DataColumn((string)isrow[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME], dtype);

            // set some extended properties
            if (length > 0) column.MaxLength = length;

            // Flags are stored as text and compared case-insensitively with S_TRUE. Any other
            // non-null text is taken as false.
            if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.ISSYSTEM)) {
                sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.ISSYSTEM];
                PnPHelpers.SetXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.ISSYSTEM, (String.Compare(sVal, S_TRUE, StringComparison.OrdinalIgnoreCase) == 0));
            }

            if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE)) {
                sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE];
                PnPHelpers.SetXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE, (String.Compare(sVal, S_TRUE, StringComparison.OrdinalIgnoreCase) == 0));
            }

            if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.CHECKCONSTRAINT)) {
                sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.CHECKCONSTRAINT];
                PnPHelpers.SetXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.CHECKCONSTRAINT, sVal);
            }

            sVal = null;
            // The EXPRESSION column is read only when ISEXPRESSION exists, so the two columns are
            // expected to appear in the schema together.
            if (hasIsExpression) {
                // Make sure the column is part of this DataTable
                if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION)) {
                    sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION];
                    PnPHelpers.SetBoolXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION,
                                String.Compare(sVal, S_TRUE, StringComparison.OrdinalIgnoreCase) == 0);
                }
                if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION)) {
                    sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION];
                    PnPHelpers.SetXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION, sVal);
                }
            }

            // The variable is reset so that an expression value read above cannot be mistaken for
            // a default value.
            sVal = null;
            if (!isrow.IsNull(PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE)) {
                sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE];
            }

            // An empty stored default is treated the same as no default, and the extended property
            // is not set.
            if (!string.IsNullOrEmpty(sVal)) {
                Type[] argType = { typeof(string) };
                Object defaultValue = sVal;

                // For a column of type Int32 with default "42", the static Parse(string) turns it
                // into the int 42. String has no such Parse method, so the default stays as text.
                // If Parse throws, for example on "abc" for Int32, the exception is swallowed and
                // the raw string is kept.
                try {
                    // assuming all value types are parsable
                    MemberInfo parseMethod = dtype.GetMethod("Parse", argType);

                    if (parseMethod != null) {
                        Object[] parms = { sVal };
                        defaultValue = dtype.InvokeMember(parseMethod.Name,
                                                        BindingFlags.InvokeMethod | BindingFlags.Static
                                                        | BindingFlags.Public, null, null, parms);
                    }
                } catch (Exception) {
                }
                PnPHelpers.SetXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE, defaultValue);
            }
            // Unlike the other flags, ISCOUNTER is read without an IsNull check, so every
            // PROPERTIES row must have a value in it.
            sVal = (string)isrow[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER];
            PnPHelpers.SetXProperty(column, PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER, (String.Compare(sVal, S_TRUE, StringComparison.OrdinalIgnoreCase) == 0));

            return column;
        }

        /// <summary>
        /// Writes a new PROPERTIES row that describes col as part of tab, adds it to the metadata
        /// table, and lets the column adopt the row. Booleans are written as S_TRUE or S_FALSE,
        /// matching the comparisons in DataColumnFromInfRow.
        /// </summary>
        internal DataRow WriteColumnRecord(PnPTable tab, PnPColumn col) {
            DataRow rr = null;
            DataTable dtable = GetDataTable(PnPInformationSchema.PROPERTIES);

            // allocate a new row
            rr = dtable.NewRow();

            rr[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME] = col.Name;
            // The FullName is stored so that ResolvePropertyType can map it back to a Type when
            // the schema is read again.
            rr[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYTYPE] = col.ColumnType.FullName;
            rr[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME] = tab.Name;
            // The object-id flag comes from the table's primary key, not from the column.
            // FillDataSetTable later uses it to rebuild the "PK" constraint.
            rr[PnPInformationSchema.PROPERTIES_TABLE.ISOBJECTID] = (tab.IsPrimaryKey(col.Name) ? S_TRUE : S_FALSE);
            rr[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER] = (col.IsCounter ? S_TRUE : S_FALSE);
            rr[PnPInformationSchema.PROPERTIES_TABLE.ISSYSTEM] = (col.IsSystem ? S_TRUE : S_FALSE);
            rr[PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE] = (col.IsUnique ? S_TRUE : S_FALSE);
            rr[PnPInformationSchema.PROPERTIES_TABLE.CHECKCONSTRAINT] = col.CheckConstraint;

            // Both null and DBNull are stored as DBNull. Any other default is stored as its
            // ToString text, which DataColumnFromInfRow later tries to Parse back into the column
            // type.
            if (col.DefaultValue == null || col.DefaultValue.GetType() == typeof(System.DBNull))
                rr[PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE] = DBNull.Value;
            else
                rr[PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE] = col.DefaultValue.ToString();

            rr[PnPInformationSchema.PROPERTIES_TABLE.LENGTH] = col.Length;
            rr[PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION] = (col.IsExpression ? S_TRUE : S_FALSE);
            rr[PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION] = col.Expression;

            // DeleteColumnRecord finds these rows by table name plus property name. A second
            // record for the same pair is rejected wherever that key is enforced.
            dtable.Rows.Add(rr);

            // Adopt this column for future sessions
            col.Adopt(rr);

            return rr;
        }

        /// <summary>
        /// Deletes the PROPERTIES row for one column. A column with no row is ignored without
        /// error. When bSynching is true, the deletion is accepted at once, so no pending change
        /// remains.
        /// </summary>
        internal void DeleteColumnRecord(PnPTable tab, string colname, bool bSynching) {
            DataRow rr = null;
            DataTable dtable = GetDataTable(PnPInformationSchema.PROPERTIES);

            // Find this property
            object[] pkvals = { tab.Name, colname };
            // The key values must follow the key column order: table name first, then property
            // name.
            rr = dtable.Rows.Find(pkvals);

            if (rr != null) {
                rr.Delete();

                if (bSynching)
                    rr.AcceptChanges();
            }
        }

        /// <summary>
        /// Builds the Int32 column that stores a related row id for one role. The role's table and
        /// cardinality are attached as extended properties.
        /// </summary>
        internal DataColumn RoleColumnFromInfRow(DataRow isrow) {
            String sVal = null;
            DataColumn column = new DataColumn((string)isrow[PnPInformationSchema.ROLETYPES_TABLE.ROLETYPENAME], typeof(System.Int32));

            // A null table-in-role is stored as an empty string rather than left unset, so the
            // extended property always exists.
            if (!isrow.IsNull(PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE))
                sVal = (string)isrow[PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE];
            else
                sVal = String.Empty;
            // set some extended properties
            PnPHelpers.SetXProperty(column, PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE, sVal);

            // Cardinality defaults to Many. Only the text "One", in any letter case, yields One.
            // Any other value, including a missing one, stays Many.
            RoleCardinality card = RoleCardinality.Many;
            if (!isrow.IsNull(PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY)) {
                sVal = (string)isrow[PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY];
                card = (String.Compare(sVal, "One", StringComparison.OrdinalIgnoreCase) == 0) ? RoleCardinality.One : RoleCardinality.Many;
            }
            PnPHelpers.SetXProperty(column, PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY, card);

            return column;
        }

        /// <summary>
        /// Adds the ROLETYPES row for one role of rtype. The cardinality is written as the exact
        /// text "Many" or "One", which RoleColumnFromInfRow reads back.
        /// </summary>
        internal void WriteRoleTypeRecord(PnPRelationshipType rtype, PnPRoleType role) {
            DataRow row = null;
            DataTable dtable = GetDataTable(PnPInformationSchema.ROLETYPES);

            row = dtable.NewRow();
            row[PnPInformationSchema.ROLETYPES_TABLE.ROLETYPENAME] = role.Name;
            row[PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME] = rtype.Name;
            row[PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE] = role.RelatedTable;
            row[PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY] = (role.Cardinality == RoleCardinality.Many) ? "Many" : "One";

            // Add the new row to the RoleTypes table
            dtable.Rows.Add(row);
        }

        /// <summary>
        /// Adds the RELATIONSHIPPROPERTIES row for one property of rtype. The type's FullName is
        /// stored so that RelationshipPropertyColumnFromInfRow can resolve it later.
        /// </summary>
        internal void WriteRelationshipPropertyRecord(PnPRelationshipType rtype, PnPRelationshipProperty prop) {
            DataRow row = null;
            DataTable dtable = GetDataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);

            row = dtable.NewRow();
            row[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYNAME] = prop.Name;
            row[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME] = rtype.Name;
            row[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYTYPE] = prop.PropertyType.FullName;

            // Add the new row to the RelationshipProperties table
            dtable.Rows.Add(row);
        }

        /// <summary>
        /// Marks a relationship property row as deleted, looking it up by type name and then
        /// property name. No AcceptChanges is called, so the deletion stays pending. A missing row
        /// is ignored.
        /// </summary>
        internal void DeleteRelationshipPropertyRecord(PnPRelationshipType rtype, String propname) {
            DataRow rr = null;
            DataTable dtable = GetDataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);

            // Find this property
            object[] pkvals = { rtype.Name, propname };
            rr = dtable.Rows.Find(pkvals);

            if (rr != null)
                rr.Delete();
        }

        /// <summary>
        /// Resolves the column type the same way DataColumnFromInfRow does, but attaches no
        /// extended properties. A missing or unresolvable type throws UnregognizedPropertyType.
        /// </summary>
        internal DataColumn RelationshipPropertyColumnFromInfRow(DataRow isrow, Dictionary<string, Assembly> assemblies) {
            String sVal = null;
            Type dtype = null;

            if (!isrow.IsNull(PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYTYPE)) {
                sVal = (string)isrow[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYTYPE];
                dtype = ResolvePropertyType(sVal, assemblies);
            } else
                sVal = String.Empty;

            if (dtype == null)
                throw PnPException.Create(PnPCompletionStatus.UnregognizedPropertyType);

            // create column
            return new DataColumn((string)isrow[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYNAME], dtype);
        }

        /// <summary>
        /// Utility routine to walk the base table relationships and create a list of the bases.
        /// </summary>
        /// <param name="dtab"></param>
        /// <returns></returns>
        internal StringCollection GetPrincipalBaseTables(DataTable dtab) {
            // StringDictionary keys ignore case. A second table name that differs only in letter
            // case makes Add throw ArgumentException.
            StringDictionary d_principal = new StringDictionary();

            foreach (DataRow r in dtab.Rows) {
                // Deleted rows are skipped because reading a field of a deleted row throws
                // DeletedRowInaccessibleException.
                if (r.RowState != DataRowState.Deleted) {
                    string tabname = (string)r[PnPInformationSchema.TABLES_TABLE.TABLENAME];
                    d_principal.Add(tabname, String.Empty);
                }
            }

            StringCollection baselist = new StringCollection();
            // A table is a principal base when its base name is empty or is not in the set of live
            // tables. Take rows A (no base), B (base A) and C (base X, where X is absent): the
            // result is A and C.
            foreach (DataRow r in dtab.Rows) {
                if (r.RowState != DataRowState.Deleted) {
                    string tabname = (string)r[PnPInformationSchema.TABLES_TABLE.TABLENAME];
                    string basename = String.Empty;
                    DataColumn basecol = dtab.Columns[PnPInformationSchema.TABLES_TABLE.BASETABLE];
                    if (!r.IsNull(basecol))
                        basename = (string)r[basecol];

                    if (!d_principal.ContainsKey(basename))
                        baselist.Add(tabname);
                }
            }

            return baselist;
        }

        /// <summary>
        /// Utility routine to walk the derived table relationships and create a list of the derived tables.
        /// </summary>
        internal StringCollection GetDerivedTables(DataTable tables_table, string name) {
            // This returns only direct children of name, not grandchildren. DataTable.Select by
            // default returns current rows, so tables marked as deleted are excluded.
            DataRow[] tablerows = tables_table.Select(PnPInformationSchema.TABLES_TABLE.BASETABLE + "='" + EscapeSelectLiteral(name) + "'");
            StringCollection coltests = new StringCollection();
            foreach (DataRow r in tablerows) {
                coltests.Add((string)r[PnPInformationSchema.TABLES_TABLE.TABLENAME]);
            }

            return coltests;
        }

        /// <summary>
        /// Utility routine to walk the derived table relationships and create a list of the derived tables.
        /// </summary>
        internal StringCollection GetDerivedTables(string tabname) {
            // This overload reads the TABLES metadata table of this database.
            DataTable tables_table = GetDataTable(PnPInformationSchema.TABLES);

            return GetDerivedTables(tables_table, tabname);
        }

        /// <summary>
        /// Utility method to fill a collection of tables from the logical name.
        /// </summary>
        internal DataTable FillDataSetTable(DataSet dataSet, string name, Dictionary<string, Assembly> assemblies) {
            // find the  table
            DataTable tables_table = dataSet.Tables[PnPInformationSchema.TABLES];
            // The name is a logical table name and must exist in TABLES. If no row is found, the
            // next line fails.
            DataRow tab = tables_table.Rows.Find(name);

            string physname = (string)tab[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME];

            // find the table in the dataSet
            DataTable dtable = dataSet.Tables[physname];
            bool bCreate = false;

            if (dtable == null) {
                dtable = new DataTable(physname);
                bCreate = true;
            }

            // find the columns for this table
            DataRow[] proprows = tab.GetChildRows("TableColumns");
            ArrayList pklist = new ArrayList();
            foreach (DataRow r in proprows) {
                // create the column
                DataColumn column = DataColumnFromInfRow(r, assemblies);
                // Columns that are already present are skipped, so calling this again for the same
                // table adds only new properties.
                if (!dtable.Columns.Contains(column.ColumnName)) {
                    dtable.Columns.Add(column);

                    // add this column as a primary key if specified
                    if (String.Compare((string)r[PnPInformationSchema.PROPERTIES_TABLE.ISOBJECTID], S_TRUE, StringComparison.OrdinalIgnoreCase) == 0)
                        pklist.Add(column);
                    else if (!r.IsNull(PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE) &&
                            (String.Compare((string)r[PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE], S_TRUE, StringComparison.OrdinalIgnoreCase) == 0))
                        AddUniqueConstraint(dtable, column);
                }
            }

            // Object-id columns are gathered during the loop, but the key is built only for a
            // table created in this call.
            if (bCreate) {
                if (pklist.Count > 0) {
                    DataColumn[] pkary = new DataColumn[pklist.Count];

                    for (int i = 0; i < pklist.Count; i++)
                        pkary[i] = (DataColumn)pklist[i];

                    // All object-id columns together form one primary key named "PK". Two flagged
                    // columns give a composite key.
                    dtable.Constraints.Add("PK", pkary, true);
                }

                dataSet.Tables.Add(dtable);
                string basename = null;

                if (!tab.IsNull(PnPInformationSchema.TABLES_TABLE.BASETABLE)) {
                    basename = (string)tab[PnPInformationSchema.TABLES_TABLE.BASETABLE];

                    string basephysname = GetTablePhysicalName(dataSet, basename);

                    if (basephysname != null) {
                        DataTable basetab = dataSet.Tables[basephysname];
                    }
                }
            }

            // make recursive calls
            foreach (string childname in GetDerivedTables(tables_table, name)) {
                // Recursion is depth-first, so each derived table is built after its base table,
                // and its own derived tables are built after it.
                FillDataSetTable(dataSet, childname, assemblies);
            }

            return (dtable);
        }

        /// <summary>
        /// Standard method to select zero or more datarows from a table.
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="pFilter"></param>
        /// <param name="rowIds"></param>
        /// <returns></returns>
        internal ArrayList SelectDataRows(PnPTable tab, PnPSelectFilter pFilter, PnPRowIdArray rowIds, bool bSynchCache, bool bRowIdOnly) {
            // With no cache engine the result is null, not an empty list. Callers such as
            // SelectRowIds pass that null through.
            if (!m_dbCache.HasEngine)
                return null;

            PnPSelectFilter select_filter = null;
            bool bRequiresAdvanced = false;

            if (pFilter != null)
                bRequiresAdvanced = pFilter.HasExpressionColumn || pFilter.HasExtensionColumn;

            // When the filter uses expression or extension columns, the query sent to the cache
            // has an empty condition. Matching is then done in memory with
            // pFilter.ExecuteExpression.
            if (bRequiresAdvanced)
                select_filter = pFilter.Table.PrepareFilter(string.Empty, pFilter.SelectList, null);
            else
                select_filter = pFilter;

            ArrayList rlist = new ArrayList();

            // store the hashtable in cache otherwise it is too expensive to create it for each record
            Dictionary<int, bool> psel = new Dictionary<int, bool>();
            using (PnPPersistentCacheReader reader =
                m_dbCache.SelectDataRows(tab, select_filter, rowIds, bSynchCache)) {
                if (reader == null)
                    return null;

                while (reader.Next()) {
                    int rowid = reader.RowId;
                    // Rows marked as deleted in this session are left out, even if the cache still
                    // returns them.
                    if (!IsRowDeleted(rowid)) {
                        // never mind cached because the persistent cache is up to date 
                        if (tab.Rows.FindCached(rowid) is { RowState: DataRowState.Unchanged } row) {
                            // A cached row whose revision is at least the stored revision is
                            // returned from memory. An older cached row is released, and the
                            // reader's row is used instead.
                            if (row.RevisionNumber >= reader.RevisionNumber) {
                                // When the advanced path is active, pFilter is always non-null, so
                                // this test only checks whether the cached row matches the
                                // expression.
                                if (bRequiresAdvanced && (pFilter == null || !pFilter.ExecuteExpression(row))) {
                                    continue;
                                }
                                if (bRowIdOnly) {
                                    rlist.Add(row.RowId);
                                } else {
                                    rlist.Add(row);
                                }
                                psel[rowid] = false;

                                continue;
                            } else {
                                PnPRowIdArray releaseIds = new PnPRowIdArray();
                                releaseIds.AddLast(rowid);
                                ReleaseRows(releaseIds);
                            }
                        }

                        // On the simple path, the reader has already applied select_filter, so
                        // every row it returns is accepted.
                        if (!bRequiresAdvanced || (pFilter != null && pFilter.ExecuteExpression(reader))) {
                            if (bRowIdOnly) {
                                rlist.Add(reader.RowId);
                            } else {
                                // The row is built directly from the reader's current record,
                                // without going through the table's cache.
                                rlist.Add(reader.ToDirectTableRow(true));
                            }
                            psel[reader.RowId] = false;
                        }
                    }
                }

                reader.Close();
            }

            // find any other rowids let's get the cached version
            if (rowIds != null) {
                // Requested ids that the reader did not return are looked up among cached rows.
                // Each id is recorded first, so an id listed twice is checked only once.
                foreach (int rowid in rowIds) {
                    // find those rowids we did not retrieve above
                    if (!psel.ContainsKey(rowid)) {
                        psel[rowid] = false;
                        PnPRow row = tab.Rows.FindCached(rowid);
                        if (row != null) {
                            if (pFilter == null ||
                                pFilter.ExecuteExpression(row)) {
                                if (bRowIdOnly)
                                    rlist.Add(row.RowId);
                                else
                                    rlist.Add(row);
                            }
                        }
                    }
                }
            } else {
                // With no id list, every in-memory row not already returned is checked against the
                // full filter and included if it matches.
                foreach (PnPRow row in tab.Rows) {
                    // find those rowids we did not retrieve above
                    if (!psel.ContainsKey(row.RowId)) {
                        if (pFilter == null ||
                            pFilter.ExecuteExpression(row)) {
                            if (bRowIdOnly)
                                rlist.Add(row.RowId);
                            else
                                rlist.Add(row);
                        }
                    }
                }
            }

            return rlist;
        }

        /// <summary>
        /// This selecs a set of rowids that are in the database.
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="pFilter"></param>
        /// <param name="rowIds"></param>
        /// <returns></returns>
        internal PnPRowIdArray SelectRowIds(PnPTable tab,
            PnPSelectFilter pFilter, PnPRowIdArray rowIds) {
            // Row-id-only mode makes the list hold boxed ints, which the loop below unboxes. Cache
            // synchronization is always requested.
            ArrayList list = SelectDataRows(tab, pFilter, rowIds, true, true);

            if (list == null)
                return null;

            PnPRowIdArray ids = new PnPRowIdArray();

            foreach (int rowid in list) {
                ids.AddLast(rowid);
            }

            return ids;
        }

        /// <summary>
        /// Convenience overload that always asks the cache to synchronize.
        /// </summary>
        internal ArrayList SelectRelationshipRows(PnPRelationshipType rtype, PnPRowIdArray relIds) {
            return SelectRelationshipRows(rtype, relIds, true);
        }

        /// <summary>
        /// The result list is created only on the first hit. A null return therefore means either
        /// no cache engine or no relationships found, and callers must handle null in both cases.
        /// </summary>
        internal ArrayList SelectRelationshipRows(PnPRelationshipType rtype, PnPRowIdArray relIds, bool bSyncCache) {
            if (!m_dbCache.HasEngine)
                return null;

            ArrayList rlist = null;

            // store the hashtable in cache otherwise it is too expensive to create it for each record
            Dictionary<int, bool> psel = new Dictionary<int, bool>();

            using (PnPPersistentCacheRelationshipReader reader = m_dbCache.SelectRelationshipRows(rtype, relIds, bSyncCache)) {
                while (reader.Next()) {
                    if (rlist == null)
                        rlist = new ArrayList();

                    // The reader's current record is turned into a relationship object directly.
                    rlist.Add(reader.ToDirectRelationship());

                    psel[reader.RelationshipId] = false;
                }

                reader.Close();
            }

            // find any other relationship ids let's get the cached version
            if (relIds != null) {
                foreach (int relid in relIds) {
                    // find those rowids we did not retrieve above
                    if (!psel.ContainsKey(relid)) {
                        psel[relid] = false;
                        PnPRelationship rel = null;
                        if (rel != null) {
                            if (rlist == null)
                                rlist = new ArrayList();

                            rlist.Add(rel);
                        }
                    }
                }
            } else {
                // With no id list, every in-memory relationship of the type that the reader did
                // not return is added.
                foreach (PnPRelationship rel in rtype.Relationships) {
                    // find those rowids we did not retrieve above
                    if (!psel.ContainsKey(rel.RelationshipId)) {
                        if (rlist == null)
                            rlist = new ArrayList();

                        rlist.Add(rel);
                    }
                }
            }

            return rlist;
        }

        internal PnPRow[] FillPnPTable(PnPTable tab, PnPSelectFilter pFilter, PnPRowIdArray iRowids, bool bRefreshCached, ref Exception delayed_exception, bool bCache, bool bLoadRelationships) {
            // Loads rows of tab from the persistent cache into memory and returns them. Metadata
            // is synchronized, and surplus cache rows are collected, before deciding what to load.
            if (!m_dbCache.HasEngine)
                return null;

            // let's make sure that the dataset is in sync
            SynchronizeMetadata();

            // make sure that our cache doesn't have too much stuff
            CollectCacheRows();

            PnPRowIdArray rowids_to_load = null;
            // Dictionary contains each rowid and its last version number
            Dictionary<int, int> cacherowstatus = new Dictionary<int, int>();
            PnPSelectFilter select_filter = null;
            bool bRequiresAdvanced = false;

            if (pFilter != null)
                bRequiresAdvanced = pFilter.HasExpressionColumn || pFilter.HasExtensionColumn;

            // An advanced filter cannot be used to choose row ids, so ids are chosen with no
            // condition at all.
            if (bRequiresAdvanced)
                select_filter = null;
            else
                select_filter = pFilter;

            long tick = Environment.TickCount;
            // When there is no filter, no pending dataset change and no row of tab in memory, the
            // requested ids are passed straight through. A null value still means all rows. In
            // that case cacherowstatus stays empty, so nothing is released afterwards.
            if (select_filter != null || m_dataSet.HasChanges() || tab.Rows.Count != 0)
                rowids_to_load = GetRowIdsToLoad(tab, select_filter, iRowids, bRefreshCached, ref cacherowstatus);
            else
                rowids_to_load = iRowids;
            long tick2 = Environment.TickCount;

            // FillPnPTableFast fills the PnPTable with row ids from the PnPDirectTable
            PnPRow[] returnRows = FillPnPTableFast(tab, rowids_to_load, bRefreshCached, ref delayed_exception, bCache, bLoadRelationships);

            long tick3 = Environment.TickCount;

            // The timings and filter parameters are used only for this diagnostic line.
            if (IsBooleanSwitchOn) {
                StringBuilder filterParms = new StringBuilder(256);
                // Errors while formatting parameters are swallowed, so logging can never make the
                // fill fail.
                try {
                    if (select_filter != null && select_filter.Parameters != null) {
                        for (int i = 0; i < select_filter.Parameters.Count; i++) {
                            PnPFilterParameter prm = select_filter.Parameters[i];

                            if ((prm != null) && (prm.Value != null)) {
                                filterParms.Append("<");
                                filterParms.Append(prm.Value.ToString());
                                filterParms.Append(">");
                            }
                        }
                    }
                } catch { }
                WriteToDatabaseListener($"select from '{tab.Name}'{(select_filter == null || String.IsNullOrEmpty(select_filter.Filter) ? string.Empty : string.Format(" where {0}", select_filter.Filter))} [{(filterParms.Length == 0 ? string.Empty : filterParms.ToString())}]{(bRefreshCached ? " refresh cache " : string.Empty)}(# rows: requested <{(iRowids == null ? "all" : iRowids.Count.ToString())}> returned {((rowids_to_load != null) ? rowids_to_load.Count : 1000000)}): ({tick2 - tick}/{tick3 - tick2} ms)");
            }

            // Every id still left in the dictionary after GetRowIdsToLoad was a cached row that
            // the load did not confirm. All such rows are released with the UncachingDeleted
            // action.
            if (cacherowstatus.Count > 0) {
                PnPRowIdArray rowIdsToRemove = new PnPRowIdArray();
                foreach (KeyValuePair<int, int> entry in cacherowstatus) {
                    rowIdsToRemove.AddLast(entry.Key);
                }

                ReleaseRows(rowIdsToRemove, PnPRowAction.UncachingDeleted);
            }

            return returnRows;
        }

        /// <summary>
        /// Alternate implementation of FillPnPTable that should be used only if we can pass big lists of rows to the constructors
        /// </summary>
        /// 
        internal PnPRow[] FillPnPTableFast(PnPTable tab, PnPRowIdArray iRowids, bool bRefreshCached,
            ref Exception exception, bool bCache, bool bLoadRelationships) {
            // Loads the given row ids, or all rows when iRowids is null, into tab in PrefetchSize
            // batches, and returns the resulting rows. Errors collected during loading are
            // reported through the exception parameter only when the rows are returned. A
            // constraint failure returns null with that parameter set.
            PnPRowIdArray rowIds = iRowids;
            StringCollection extensions = tab.RuntimeExtensions;
            Exception delayed_exception = null;
            exception = null;
            int rowCounter = 0;
            PnPRowIdArray PrefetchRows = new PnPRowIdArray();
            Dictionary<int, bool> PrefetchRowsDictionary = new Dictionary<int, bool>();

            // An empty but non-null id list returns null before the table is prepared or any
            // setting is changed.
            if ((rowIds != null) && (rowIds.Count == 0))
                return null;

            // notify all runtimes that we want to load
            tab.PrepareForLoad();

            // remember if cascading was enabled
            bool bCascading = EnableCascading;

            // temporarily disable constraint enforcement while we load the database in
            m_dataSet.EnforceConstraints = false;

            // disable cascading until we are loaded
            EnableCascading = false;

            // load data rows
            Dictionary<int, PnPDirectTableRow> directTableRows = new Dictionary<int, PnPDirectTableRow>();

            // When no ids are given, everything is loaded, and rowIds is replaced by the ids the
            // load reports. The later steps walk that list.
            if (rowIds == null) {
                rowIds = LoadDataRowsFast(tab, null, bRefreshCached, ref delayed_exception, directTableRows, bCache);
            } else {
                // Duplicate ids are dropped, and a batch is loaded each time rowCounter reaches a
                // multiple of PrefetchSize. With a PrefetchSize of 100 and 250 unique ids, batches
                // of 100 and 100 load here, and the last 50 load below.
                foreach (int rowid in rowIds) {
                    if (!PrefetchRowsDictionary.ContainsKey(rowid)) {
                        PrefetchRowsDictionary.Add(rowid, false);
                        PrefetchRows.AddLast(rowid);
                        rowCounter++;

                        if (rowCounter % PrefetchSize == 0) {
                            LoadDataRowsFast(tab, PrefetchRows, bRefreshCached, ref delayed_exception, directTableRows, bCache);
                            PrefetchRows.Clear();
                        }
                    }
                }

                if (PrefetchRows != null && PrefetchRows.Count > 0) {
                    LoadDataRowsFast(tab, PrefetchRows, bRefreshCached, ref delayed_exception, directTableRows, bCache);
                    PrefetchRows.Clear();
                }
            }

            // re-enable constraint enforcement
            try {
                // Turning enforcement back on checks every row that was loaded and throws if any
                // constraint is broken.
                m_dataSet.EnforceConstraints = true;
            } catch (Exception ex) {
                exception = ex;

                // recover all rows that succeeded
                tab.RecoverRowsCollection(rowIds);

                // This second assignment is outside any handler, so if violations remain after
                // recovery, it throws to the caller.
                m_dataSet.EnforceConstraints = true;
            }

            // restore cascading
            EnableCascading = bCascading;

            // notify all runtimes that we are done loading
            tab.DoneWithLoad();

            // Rows are initialized, relationships loaded and rows returned only when constraints
            // were restored without error.
            if (exception == null) {
                // create persistent rows and set their dirty flags
                tab.InitializeRowsCollection(rowIds);

                // Load relationships
                if (bLoadRelationships) {
                    // Relation rows are loaded with constraint checks and cascading turned off,
                    // and with BeginLoadData set. The finally block makes sure EndLoadData runs
                    // and enforcement is switched back on even if loading fails.
                    m_dataSet.EnforceConstraints = false;
                    EnableCascading = false;

                    DataTable rowrelstable = GetRowRelationsTable();
                    rowrelstable.BeginLoadData();

                    try {
                        // Load all the relationships for all iRowids
                        PrefetchRows.Clear(); // Make sure to init this again
                        foreach (int rowid in rowIds) {
                            PrefetchRows.AddLast(rowid);
                            rowCounter++;

                            if (rowCounter % PrefetchSize == 0) {
                                LoadRowRelations(PrefetchRows);
                                PrefetchRows.Clear();
                            }
                        }

                        if (PrefetchRows.Count > 0) {
                            LoadRowRelations(PrefetchRows);
                            PrefetchRows.Clear();
                        }
                    } finally {
                        rowrelstable.EndLoadData();

                        // re-enable constraint enforcement
                        m_dataSet.EnforceConstraints = true;
                    }
                }

                // Check that all the rows are cached
                ArrayList rlist = new ArrayList();
                PnPRowIdArray inCachedRowIds = new PnPRowIdArray();
                // Each id is served by its cached PnPRow if one exists, and otherwise by the
                // direct-table row captured during loading. Ids found in neither place are left
                // out of the result.
                foreach (int rowid in rowIds) {
                    PnPRow UncachedRow = tab.Rows.FindCached(rowid);
                    if (UncachedRow == null) {
                        PnPDirectTableRow DirectTableRow = null;
                        directTableRows.TryGetValue(rowid, out DirectTableRow);
                        UncachedRow = DirectTableRow;
                    } else {
                        // Only ids served from the cache are reported in the Cached notification.
                        inCachedRowIds.AddLast(rowid);
                    }

                    if (UncachedRow != null)
                        rlist.Add(UncachedRow);
                }

                // create the row array
                PnPRow[] rows = (PnPRow[])rlist.ToArray(typeof(PnPRow));

                // set up extensions
                foreach (string extName in extensions) {
                    // extend each row here
                    XDbReferenceManager.LoadReferencedRows(rows, extName);
                }

                // say that we cached some rows
                tab.FireRowCacheStatusChanged(inCachedRowIds, PnPRowAction.Cached);

                // Load the PnPRelationships
                LoadPnPRelationships(rowIds);

                // re-establish cascading rules
                EnableCascading = bCascading;
                // Errors collected during loading are handed back only now, together with the rows
                // that did load.
                exception = delayed_exception;
                return rows;
            }

            // Reached only after a constraint failure, in which case the exception parameter holds
            // that failure.
            return null;
        }

        /// <summary>
        /// Chooses which row ids of tab need loading. With an explicit id list and no refresh, ids
        /// already loaded or belonging to another class are dropped. A refresh compares ids against
        /// stored revisions, and with no id list the ids come from the filter. deletedrows collects
        /// cached rows that the cache did not confirm.
        /// </summary>
        internal PnPRowIdArray GetRowIdsToLoad(PnPTable tab, PnPSelectFilter condition, PnPRowIdArray iRowids, bool bRefreshCached, ref Dictionary<int, int> deletedrows) {
            PnPRowIdArray rowidsToLoad = null;
            HashSet<int> loadedDictionary = new HashSet<int>();
            System.Collections.Specialized.StringCollection extensions = tab.RuntimeExtensions;
            PnPSelectFilter cFilter = null;
            // Rows of any class are looked up in the principal base table, so an id cached under a
            // different class can be detected.
            PnPTable toTable = PrincipalBaseTable;

            // Tables with runtime extensions ignore the condition when selecting ids by filter.
            if (extensions.Count > 0)
                cFilter = null;
            else
                cFilter = condition;

            // row Ids that are selected
            if (iRowids != null) {
                // Are we in refresh cached?
                if (!bRefreshCached) {
                    rowidsToLoad = new PnPRowIdArray();
                    foreach (int rowid in iRowids) {
                        // make sure we only check this rowid once
                        if (!loadedDictionary.Contains(rowid)) {
                            loadedDictionary.Add(rowid);

                            // The rowid is not in the view of the table passed
                            //  - we need to check the base table
                            PnPRow ExistingRow = toTable.Rows.FindCached(rowid);
                            bool continueCheck = true;
                            // A cached row whose class is not tab or a table derived from it is
                            // skipped. Ids that are not cached at all are kept as candidates.
                            if (ExistingRow != null) {
                                if (!Tables[ExistingRow.ClassName].IsKindOf(tab.Name))
                                    continueCheck = false;
                            }
                            // Found a row within view - check if this rowid is with in the table
                            if (continueCheck) {
                                // add the row id to load if the row is not in the cache yet
                                if (!tab.Rows.IsLoaded(rowid))
                                    rowidsToLoad.AddLast(rowid);
                            }
                        }
                    }
                } else {
                    // Refresh cache - determine which have changed and must be reloaded
                    rowidsToLoad = GetRowIdsToLoadByRowIds(tab, iRowids, ref deletedrows);
                }
            } else {
                // With no id list, the ids come from a query, using cFilter when there is one.
                rowidsToLoad = GetRowIdsToLoadByFilter(tab, cFilter, ref deletedrows);
            }

            return rowidsToLoad;
        }

        internal PnPRowIdArray GetRowIdsToLoadByFilter(
            PnPTable tab, PnPSelectFilter filter,
            ref Dictionary<int, int> cacherowstatus) {
            // Collects the ids that the filter selects from the cache, and records matching
            // in-memory rows with their revisions in cacherowstatus. The dictionary's Add throws
            // on a duplicate key, so none of these ids may already be in it.
            PnPRowIdArray rowidsToLoad = new PnPRowIdArray();

            System.Data.IDataReader reader = null;

            foreach (PnPRow row in tab.Rows) {
                if ((filter == null) || filter.ExecuteExpression(row)) {
                    // Added rows exist only in memory, so they are not recorded for comparison
                    // with the cache.
                    if (row.RowState != DataRowState.Added)
                        cacherowstatus.Add(row.RowId, (int)row.RevisionNumber);
                }
            }

            try {
                // retrieve the reader
                if (filter == null) {
                    // Without a filter, only the id and revision columns are read through the
                    // table's view.
                    StringCollection selectlist = new StringCollection();
                    selectlist.Add(PnPID);
                    selectlist.Add(PnPInformationSchema.PNPBASE_TABLE.REVISION);

                    reader = m_dbCache.GetViewReader(tab.AsDataTable().TableName, null, null, filter, selectlist, false, null);
                } else
                    reader = filter.ExecuteReader2();

                // The reader's rows are turned into ids to load, and cacherowstatus is passed
                // along as well.
                if (reader != null)
                    CollectRowidsFromReader(reader, rowidsToLoad, ref cacherowstatus);
            } finally {
                // The reader is closed and disposed even when the query or the collection step
                // throws.
                if (reader != null) {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return rowidsToLoad;
        }

        #endregion methods
    }
}
