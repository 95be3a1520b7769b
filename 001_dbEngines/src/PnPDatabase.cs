/*
 * Builds and maintains the in-memory schema catalog of a PnPDatabase as ADO.NET DataTables.
 * CreateMetadataTables defines the metadata tables with primary keys and cascading foreign keys,
 * FillMetaTables loads them through the adapters from m_dbCache, and FillDataTables then loads
 * class tables base-first, followed by one table per relationship type. CreateTable, both
 * DropTable overloads and CreateRelationshipType keep the TABLES or RELATIONSHIPTYPES catalog
 * rows, the table objects and m_dataSet in step, and each of them calls CheckVersion. The add and
 * drop-by-object paths raise a schema-changed event once their steps succeed. Table lookups go
 * through GetDataTable, which needs m_dataSet to be set, with lazily cached shortcuts for the
 * column-attributes and row-relations tables.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
 
using Autodesk;

using System.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    public partial class PnPDatabase: IDisposable
    {
        #region "fundamental meta table creation and population"
        /// <summary>
        /// Adds the database schema metadata tables to the specified DataSet
        /// </summary>
        /// <param name="dataSet"></param>
            internal void CreateMetadataTables(DataSet dataSet, int version)
        {
            // Only the schema is built here; no rows are added. Each child table is added to
            // dataSet before its foreign key is created, because ADO.NET requires both tables of a
            // foreign key constraint to belong to the same DataSet. Adding a table whose name is
            // already in dataSet throws, so a second call on the same DataSet fails at the first
            // table.
            DataTable dt = null;
            DataColumn[] cols = null;
            ForeignKeyConstraint fk = null;
            DataRelation rel = null;

            // DATABASE TABLE
            dt = new DataTable(PnPInformationSchema.DATABASE);
            // The DATABASE table gets no key, foreign key or relation, so nothing in this schema
            // limits how many rows it holds.
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.DATABASE_TABLE.DBID, PnPInformationSchema.DATABASE_TABLE.DBID, typeof(Guid), -1, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.DATABASE_TABLE.DBTYPE, PnPInformationSchema.DATABASE_TABLE.DBTYPE, typeof(string), DefaultStringValueLength, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.DATABASE_TABLE.VERSION, PnPInformationSchema.DATABASE_TABLE.VERSION, typeof(int), -1, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.DATABASE_TABLE.METADATAREVISION, PnPInformationSchema.DATABASE_TABLE.METADATAREVISION, typeof(int), -1, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.DATABASE_TABLE.DATAREVISION, PnPInformationSchema.DATABASE_TABLE.DATAREVISION, typeof(long), -1, false));
            dataSet.Tables.Add(dt);

            // TABLES TABLE
            dt = new DataTable(PnPInformationSchema.TABLES);
            // TABLENAME becomes the primary key below, and the foreign keys of PROPERTIES,
            // TABLEATTRIBUTES and COLUMNATTRIBUTES point at it. DropTable's Rows.Find lookup also
            // depends on this key.
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLES_TABLE.TABLENAME, PnPInformationSchema.TABLES_TABLE.TABLENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLES_TABLE.BASETABLE, PnPInformationSchema.TABLES_TABLE.BASETABLE, typeof(string), DefaultStringValueLength, false));
            // Flag columns such as ABSTRACT are 16-character strings rather than booleans;
            // CreateTable writes S_TRUE or S_FALSE into ABSTRACT.
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLES_TABLE.ABSTRACT, PnPInformationSchema.TABLES_TABLE.ABSTRACT, typeof(string), 16, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLES_TABLE.PHYSICALNAME, PnPInformationSchema.TABLES_TABLE.PHYSICALNAME, typeof(string), DefaultStringValueLength, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLES_TABLE.REVISION, PnPInformationSchema.TABLES_TABLE.REVISION, typeof(int), -1, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLES_TABLE.SYNCTIMESTAMP, PnPInformationSchema.TABLES_TABLE.SYNCTIMESTAMP, typeof(long), -1, false));
            dataSet.Tables.Add(dt);
            // Primary Key
            DataColumn tablesTablePrimaryKey = dt.Columns[PnPInformationSchema.TABLES_TABLE.TABLENAME];
            // Passing true makes this column the table's PrimaryKey, which makes it unique and
            // non-null and enables Rows.Find by table name. While constraints are enforced, a
            // second row with the same TABLENAME is rejected.
            dt.Constraints.Add("PK", tablesTablePrimaryKey, true);

            // TOMBSTONE TABLE
            dt = new DataTable(PnPInformationSchema.TOMBSTONE);
            // TOMBSTONE is keyed by PNPGUID alone and has no foreign key to TABLES, so its
            // CLASSNAME values are not checked against the catalog.
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID, PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID, typeof(Guid), -1, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME, PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME, typeof(string), DefaultStringValueLength, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP, PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP, typeof(long), -1, false));
            dataSet.Tables.Add(dt);
            // Primary Key
            DataColumn tombstoneTablePrimaryKey = dt.Columns[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID];
            dt.Constraints.Add("PK", tombstoneTablePrimaryKey, true);

            // PROPERTIES TABLE
            dt = new DataTable(PnPInformationSchema.PROPERTIES);
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME, PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.PROPERTYTYPE, PnPInformationSchema.PROPERTIES_TABLE.PROPERTYTYPE, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.ISOBJECTID, PnPInformationSchema.PROPERTIES_TABLE.ISOBJECTID, typeof(string), 16, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER, PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER, typeof(string), 16, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.ISSYSTEM, PnPInformationSchema.PROPERTIES_TABLE.ISSYSTEM, typeof(string), 16, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE, PnPInformationSchema.PROPERTIES_TABLE.ISUNIQUE, typeof(string), 16, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.CHECKCONSTRAINT, PnPInformationSchema.PROPERTIES_TABLE.CHECKCONSTRAINT, typeof(string), DefaultStringValueLength, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE, PnPInformationSchema.PROPERTIES_TABLE.DEFAULTVALUE, typeof(string), DefaultStringValueLength, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.LENGTH, PnPInformationSchema.PROPERTIES_TABLE.LENGTH, typeof(int), -1, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION, PnPInformationSchema.PROPERTIES_TABLE.ISEXPRESSION, typeof(string), 16, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION, PnPInformationSchema.PROPERTIES_TABLE.EXPRESSION, typeof(string), 1024, false));
            dataSet.Tables.Add(dt);
            // Primary Key
            cols = new DataColumn[] { dt.Columns[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME], dt.Columns[PnPInformationSchema.PROPERTIES_TABLE.PROPERTYNAME] };
            dt.Constraints.Add("PK", cols, true);
            // ForeignKey
            fk = new ForeignKeyConstraint(tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME]);
            fk.ConstraintName = "FK" ;
            fk.DeleteRule = Rule.Cascade;
            fk.UpdateRule = Rule.Cascade;
            dt.Constraints.Add(fk);
            // Relationship
            rel = new DataRelation("TableColumns", tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME]);
            dataSet.Relations.Add(rel);

            // RELATIONSHIPTYPES TABLE
            dt = new DataTable(PnPInformationSchema.RELATIONSHIPTYPES);
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME, PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME, PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME, typeof(string), DefaultStringValueLength, false));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP, PnPInformationSchema.RELATIONSHIPTYPES_TABLE.SYNCTIMESTAMP, typeof(long), -1, false));
            dataSet.Tables.Add(dt);
            // Primary Key
            tablesTablePrimaryKey = dt.Columns[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME];
            dt.Constraints.Add("PK", tablesTablePrimaryKey, true);

            // ROLETYPES TABLE
            dt = new DataTable(PnPInformationSchema.ROLETYPES);
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME, PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROLETYPES_TABLE.ROLETYPENAME, PnPInformationSchema.ROLETYPES_TABLE.ROLETYPENAME, typeof(string), DefaultStringValueLength, true));
            // TABLEINROLE names a class table but gets no foreign key to TABLES.
            // CreateRelationshipType checks in code that each role's related table exists.
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE, PnPInformationSchema.ROLETYPES_TABLE.TABLEINROLE, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY, PnPInformationSchema.ROLETYPES_TABLE.CARDINALITY, typeof(string), 16, true));
            dataSet.Tables.Add(dt);
            // Primary Key
            cols = new DataColumn[] { dt.Columns[PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME], dt.Columns[PnPInformationSchema.ROLETYPES_TABLE.ROLETYPENAME] };
            dt.Constraints.Add("PK", cols, true);
            // ForeignKey
            fk = new ForeignKeyConstraint(tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME]);
            fk.ConstraintName = "FK" ;
            fk.DeleteRule = Rule.Cascade;
            fk.UpdateRule = Rule.Cascade;
            dt.Constraints.Add(fk);
            // Relationship
            rel = new DataRelation("RelationshipRoles", tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.ROLETYPES_TABLE.RELATIONSHIPTYPENAME]);
            dataSet.Relations.Add(rel);

            // RELATIONSHIPPROPERTIES TABLE
            dt = new DataTable(PnPInformationSchema.RELATIONSHIPPROPERTIES);
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME, PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYNAME, PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYNAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYTYPE, PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYTYPE, typeof(string), DefaultStringValueLength, true));
            dataSet.Tables.Add(dt);
            // Primary Key
            cols = new DataColumn[] { dt.Columns[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME], dt.Columns[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.PROPERTYNAME] };
            dt.Constraints.Add("PK", cols, true);
            // ForeignKey
            fk = new ForeignKeyConstraint(tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME]);
            fk.ConstraintName = "FK" ;
            fk.DeleteRule = Rule.Cascade;
            fk.UpdateRule = Rule.Cascade;
            dt.Constraints.Add(fk);
            // Relationship
            rel = new DataRelation("RelationshipProperties", tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.RELATIONSHIPPROPERTIES_TABLE.RELATIONSHIPTYPENAME]);
            dataSet.Relations.Add(rel);

            // TABLEATTRIBUTES TABLE
            dt = new DataTable(PnPInformationSchema.TABLEATTRIBUTES);
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME, PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME, PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE, PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTEVALUE, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE, PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTETYPE, typeof(string), DefaultStringValueLength, true));
            dataSet.Tables.Add(dt);
            // Primary Key
            cols = new DataColumn[] { dt.Columns[PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME], dt.Columns[PnPInformationSchema.TABLEATTRIBUTES_TABLE.ATTRIBUTENAME] };
            // Each attribute name can appear once per table.
            dt.Constraints.Add("PK", cols, true);
            // ForeignKey
            tablesTablePrimaryKey = dataSet.Tables[PnPInformationSchema.TABLES].Columns[PnPInformationSchema.TABLES_TABLE.TABLENAME];
            fk = new ForeignKeyConstraint(tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.TABLEATTRIBUTES_TABLE.TABLENAME]);
            fk.ConstraintName = "FK" ;
            fk.DeleteRule = Rule.Cascade;
            fk.UpdateRule = Rule.Cascade;
            // Neither attribute table gets a DataRelation; only the cascading foreign key to
            // TABLES links them.
            dt.Constraints.Add(fk);

            // COLUMNATTRIBUTES TABLE
            dt = new DataTable(PnPInformationSchema.COLUMNATTRIBUTES);
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME, typeof(string), DefaultStringValueLength, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE, PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTEVALUE, typeof(string), DefaultStringValueLength, true));
            dataSet.Tables.Add(dt);
            // Primary Key
            cols = new DataColumn[] { dt.Columns[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME], dt.Columns[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.COLUMNNAME], dt.Columns[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.ATTRIBUTENAME] };
            dt.Constraints.Add("PK", cols, true);
            // ForeignKey
            tablesTablePrimaryKey = dataSet.Tables[PnPInformationSchema.TABLES].Columns[PnPInformationSchema.PROPERTIES_TABLE.TABLENAME];
            fk = new ForeignKeyConstraint(tablesTablePrimaryKey, dt.Columns[PnPInformationSchema.COLUMNATTRIBUTES_TABLE.TABLENAME]);
            fk.ConstraintName = "FK" ;
            fk.DeleteRule = Rule.Cascade;
            fk.UpdateRule = Rule.Cascade;
            dt.Constraints.Add(fk);

            // ROWRELATIONS TABLE
            dt = new DataTable(PnPInformationSchema.ROWRELATIONS);
            // ROWRELATIONS has no foreign key. Its key is (ROWID, RELATIONID) without the type
            // name, so (10, 20, "A") followed by (10, 20, "B") is rejected as a duplicate.
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, PnPInformationSchema.ROWRELATIONS_TABLE.ROWID, typeof(long), 0, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID, typeof(long), 0, true));
            dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME, PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME, typeof(string), DefaultStringValueLength, true));
            dataSet.Tables.Add(dt);
            // Primary Key
            cols = new DataColumn[] { dt.Columns[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID], dt.Columns[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID] };
            dt.Constraints.Add("PK", cols, true);

            // The index catalog tables are created last, after all other metadata tables exist in
            // dataSet.
            CreateIndexesTable(dataSet);
		}

        /// <summary>
        /// Adds the index metadata tables to the specified DataSet
        /// </summary>
        /// <param name="dataSet"></param>
        internal void CreateIndexesTable(DataSet dataSet)
        {
            // INDEXES is keyed by IDXNAME alone, so index names must be unique across the whole
            // database, not just within one table.
            DataTable dt = null;
            DataColumn[] cols = null;
            ForeignKeyConstraint fk = null;
            DataRelation rel = null;

			// INDEXES TABLE
			dt = new DataTable(PnPInformationSchema.INDEXES);
			dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.INDEXES_TABLE.IDXNAME, PnPInformationSchema.INDEXES_TABLE.IDXNAME, typeof(string), DefaultStringValueLength, true));
			dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.INDEXES_TABLE.TABLENAME, PnPInformationSchema.INDEXES_TABLE.TABLENAME, typeof(string), DefaultStringValueLength, true));
			dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.INDEXES_TABLE.ISUNIQUE, PnPInformationSchema.INDEXES_TABLE.ISUNIQUE, typeof(string), DefaultStringValueLength, true));
			dataSet.Tables.Add(dt);
			// Primary Key
			DataColumn indexesTablePrimaryKey = dt.Columns[PnPInformationSchema.INDEXES_TABLE.IDXNAME];
			dt.Constraints.Add("PK", indexesTablePrimaryKey, true);

			// INDEXCOLUMNS TABLE
			dt = new DataTable(PnPInformationSchema.INDEXCOLUMNS);
			dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME, PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME, typeof(string), DefaultStringValueLength, true));
			dt.Columns.Add(PnPHelpers.CreateColumn(PnPInformationSchema.INDEXCOLUMNS_TABLE.COLUMNNAME, PnPInformationSchema.INDEXCOLUMNS_TABLE.COLUMNNAME, typeof(string), DefaultStringValueLength, true));
			dataSet.Tables.Add(dt);
			// Primary Key
			cols = new DataColumn[] { dt.Columns[PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME], dt.Columns[PnPInformationSchema.INDEXCOLUMNS_TABLE.COLUMNNAME] };
			dt.Constraints.Add("PK", cols, true);

			// ForeignKey
			fk = new ForeignKeyConstraint(indexesTablePrimaryKey, dt.Columns[PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME]);
			fk.ConstraintName = "FK";
			fk.DeleteRule = Rule.Cascade;
			fk.UpdateRule = Rule.Cascade;
			dt.Constraints.Add(fk);
			// Relationship
			rel = new DataRelation("IndexColumns", indexesTablePrimaryKey, dt.Columns[PnPInformationSchema.INDEXCOLUMNS_TABLE.IDXNAME]);
			dataSet.Relations.Add(rel);
        }
        #endregion 

        /// <summary>
        /// Fills the referenced dataset with all schema rows that
        /// can be queried without generating circular dependencies
        /// </summary>
        /// 
        internal void FillMetaTables(DataSet dataSet)
        {
			// Each table is loaded by the adapter that m_dbCache returns for that DataTable.
			// DATABASE, TOMBSTONE and ROWRELATIONS are not filled here. Tables on the parent side
			// of a foreign key are filled before their children: TABLES before PROPERTIES and the
			// attribute tables, and RELATIONSHIPTYPES before ROLETYPES.
			DataTable dt = null;

            // TABLES TABLE
			dt = dataSet.Tables[PnPInformationSchema.TABLES];
			// TABLES is loaded first because it is the parent of three foreign keys defined in
			// CreateMetadataTables, and FillDataTables reads it next to decide the class-table
			// order.
			m_dbCache.GetAdapter(dt).FillTable(dt);
  
			// PROPERTIES TABLE
			dt = dataSet.Tables[PnPInformationSchema.PROPERTIES];
			m_dbCache.GetAdapter(dt).FillTable(dt);

			// TABLEATTRIBUTES TABLE
			dt = dataSet.Tables[PnPInformationSchema.TABLEATTRIBUTES];
			m_dbCache.GetAdapter(dt).FillTable(dt);

			// COLUMNATTRIBUTES TABLE
			dt = dataSet.Tables[PnPInformationSchema.COLUMNATTRIBUTES];
			m_dbCache.GetAdapter(dt).FillTable(dt);

            // RELATIONSHIPTYPES TABLE
			dt = dataSet.Tables[PnPInformationSchema.RELATIONSHIPTYPES];
			m_dbCache.GetAdapter(dt).FillTable(dt);

            // ROLETYPES TABLE
			dt = dataSet.Tables[PnPInformationSchema.ROLETYPES];
			m_dbCache.GetAdapter(dt).FillTable(dt);
  
			// RELATIONSHIPPROPERTIES TABLE
			try
			{
				// Unlike the fills above, failures for RELATIONSHIPPROPERTIES, INDEXES and
				// INDEXCOLUMNS are swallowed by empty catch blocks. The method still returns
				// normally, and the affected table keeps whatever rows, if any, were loaded before
				// the error.
				dt = dataSet.Tables[PnPInformationSchema.RELATIONSHIPPROPERTIES];
				m_dbCache.GetAdapter(dt).FillTable(dt);
			}
			catch { }

			// INDEXES TABLE
			try
			{
				dt = dataSet.Tables[PnPInformationSchema.INDEXES];
				m_dbCache.GetAdapter(dt).FillTable(dt);
			}
			catch { }

			// INDEXCOLUMNS TABLE
			try
			{
				// This fill runs even if the INDEXES fill above failed, so INDEXCOLUMNS may hold
				// rows whose parent index row is missing.
				dt = dataSet.Tables[PnPInformationSchema.INDEXCOLUMNS];
				m_dbCache.GetAdapter(dt).FillTable(dt);
			}
			catch { }
		}

        /// <summary>
        /// Fills all the tables that represent data classes
        /// </summary>
        /// <param name="dataSet"></param>
        /// <param name="version"></param>
        internal void FillDataTables(DataSet dataSet, int version, Dictionary<string, Assembly> assemblies)
        {

			// Tables in base class relationships must be read before tables in derived class relationships because Update calls require that constraint column indexes are in sequence
			DataTable dt = dataSet.Tables[PnPInformationSchema.TABLES];
			// GetPrincipalBaseTables derives the order from the TABLES catalog, so FillMetaTables
			// must already have filled it. Each returned name is loaded into dataSet by
			// FillDataSetTable using the supplied assemblies.
			foreach (string tabname in GetPrincipalBaseTables(dt))
			{
				FillDataSetTable(dataSet, tabname, assemblies);
			}

            // Fill all relationship tables
            foreach (DataRow row in dataSet.Tables[PnPInformationSchema.RELATIONSHIPTYPES].Rows)
            {
                // Relationship tables are filled only after the class-table loop finishes, one
                // call per RELATIONSHIPTYPES catalog row, with version and assemblies passed
                // through unchanged.
                FillRelationshipTypeTable(dataSet, row, version, assemblies);
            }
        }

        internal DataSet GetDataSet()
        {
            // The field is returned without the initialization check that GetDataTable makes, so
            // this can be null where GetDataTable would throw NotInitialized.
            return this.m_dataSet;
        }

        /// <summary>
        /// Returns the <c>DataTable</c> object which corresponds to a <c>PnPTable</c> identified
        /// by <paramref name="tabname"/>
        /// </summary>
        /// <param name="tabname">name of <c>PnPTable</c> whose <c>DataTable</c> object is desired</param>
        /// <returns>
        /// A <c>DataTable</c> object that reflects the collections and schema of a <c>PnPTable</c> named
        /// <paramref name="tabname"/>
        /// </returns>
        public System.Data.DataTable GetDataTable(string tabname)
        {
            if (m_dataSet == null)
            {
                throw PnPException.Create(PnPCompletionStatus.NotInitialized);
            }
            // DataTableCollection's string indexer returns null for an unknown name rather than
            // throwing, so a missing table reaches the caller as null.
            return this.m_dataSet.Tables[tabname];
        }

        /// <summary>
        /// Returns the <c>DataTable</c> object for the column attributes provided by the
        /// collections database schema
        /// </summary>
        /// <returns>
        /// A <c>DataTable</c> object that reflects the collections and schema of the column attributes
        /// </returns>
        internal System.Data.DataTable GetColumnAttributesTable()
        {
            // The table is looked up on first use and kept in the field. If the lookup returns
            // null, the field stays null and the next call looks again.
            if (this.m_attributeTable == null)
            {
                this.m_attributeTable = GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES);
            }
            return this.m_attributeTable;
        }

        internal System.Data.DataTable GetRowRelationsTable()
        {
            // Uses the same lazy caching as GetColumnAttributesTable, applied to ROWRELATIONS.
            if (this.m_rowRelationsTable == null)
            {
                this.m_rowRelationsTable = GetDataTable(PnPInformationSchema.ROWRELATIONS);
            }
            return this.m_rowRelationsTable;
        }

        /// <summary>
        /// Create a new data table within the database. This is used in the synch algorithm when a table definition is added to the schema.
        /// Also called when application developers need to create a table.
        /// </summary>
        /// <param name="tab"></param>
        internal void CreateTable(PnPTable tab)
        {
            // All validation runs before any catalog row or DataSet table is touched, so a
            // rejected definition leaves no trace.
            CheckVersion();

            DataRow dRow = null;
            DataTable dataTable = this.GetDataTable(PnPInformationSchema.TABLES);
            PnPTable baseTab = null;

            // AllColumns of the base includes its inherited columns. For example, if the base
            // already has "Tag" and the new table also declares "Tag",
            // ColumnAlreadyExistsInBaseTable is thrown with the base name and "Tag".
            if (!string.IsNullOrEmpty(tab.BaseTableName))
            {
                if (!this.Tables.Contains(tab.BaseTableName))
                {
                    throw PnPException.Create(PnPCompletionStatus.BaseTableDoesNotExist, tab.BaseTableName);
                }
                baseTab = this.Tables[tab.BaseTableName];
                foreach (PnPColumn col in tab.Columns)
                {
                    if (baseTab.AllColumns.Contains(col.Name))
                    {
                        throw PnPException.Create(PnPCompletionStatus.ColumnAlreadyExistsInBaseTable, baseTab.Name, col.Name);
                    }
                }
            }

            #region create data table

            DataColumn[] key = null;

            DataTable dt = tab.AsDataTable();

            if (baseTab != null)
            {
                // Development note: By adding the columns BEFORE the retrieve algorithm, we save an extra IndexOf
                // at the expense of retrieving MORE data per round trip.
                DataColumn[] bk = baseTab.AsDataTable().PrimaryKey;

                // Each base primary-key column is copied by name and DataType only; other column
                // settings are not copied. For example, a base key of one long column yields one
                // long column with the same name in the derived table, and that column becomes its
                // key.
                key = new DataColumn[bk.Length];
                for (int i = 0; i < bk.Length; ++i)
                {
                    DataColumn b = bk[i];
                    DataColumn dk = new DataColumn(b.ColumnName, b.DataType);
                    dt.Columns.Add(dk);
                    key[i] = dk;
                }

                // Making the copied columns the PrimaryKey also marks them unique and non-null in
                // the derived table.
                dt.Constraints.Add("PK", key, true);

                // The string indexer returns null when the base has no "RowVersion" column, in
                // which case none is added.
                DataColumn rv = baseTab.AsDataTable().Columns["RowVersion"];
                if (rv != null)
                {
                    DataColumn dk = new DataColumn(rv.ColumnName, rv.DataType);
                    dt.Columns.Add(dk);
                }
            }

            #endregion

            #region add to data tables collection
            // Get a new row in the master table
            dRow = dataTable.NewRow();
            // PHYSICALNAME comes from the DataTable's name, which may differ from the logical
            // table name. When the row is added below, a duplicate TABLENAME is rejected by the
            // primary key while constraints are enforced. At that point no column records or
            // DataSet changes have been made yet.
            dRow[PnPInformationSchema.TABLES_TABLE.ABSTRACT] = (tab.IsAbstract ? S_TRUE : S_FALSE);
            dRow[PnPInformationSchema.TABLES_TABLE.BASETABLE] = tab.BaseTableName;
            dRow[PnPInformationSchema.TABLES_TABLE.TABLENAME] = tab.Name;
            dRow[PnPInformationSchema.TABLES_TABLE.PHYSICALNAME] = dt.TableName;
            // Add row to the table collection
            dataTable.Rows.Add(dRow);
            #endregion

            #region add properties into their new table

            // Each property requires a row insertion into the tableProperties table
            foreach (PnPColumn col in tab.Columns)
            {
                // Column records are written in three groups: the table's own columns, then
                // RowVersion if the base has one, then the copied key columns.
                WriteColumnRecord(tab, col);
            }

            DataColumn rowversionCol = null;
            if (baseTab != null)
            {
                rowversionCol = baseTab.AsDataTable().Columns["RowVersion"];
                if (rowversionCol != null)
                {
                    PnPColumn c = new PnPColumn(tab, rowversionCol);
                    // The copied RowVersion column is recorded as a non-system column of the
                    // derived table.
                    c.IsSystem = false;
                    WriteColumnRecord(tab, c);
                }
            }

            // key is non-null only when a base table exists, so a root table gets no key records
            // from this step.
            if (key != null)
            {
                foreach (DataColumn k in key)
                {
                    PnPColumn col = new PnPColumn(tab, k);
                    WriteColumnRecord(tab, col);
                }
            }

            #endregion

            // Only the steps from here on are covered by the rollback. On any exception, the
            // TABLES row added above is removed and the original exception is rethrown with its
            // stack trace. Failures before this point propagate without that removal.
            try
            {
                #region update base classes

                // Create the new table in the database
                dt = tab.AsDataTable();
                // DataTableCollection.Add throws if m_dataSet already holds a table with this
                // name, which triggers the rollback below.
                m_dataSet.Tables.Add(dt);
                tab.Adopt(this, dt, dRow);
                if (baseTab != null)
                {
                    // The base table's derived-table information is reset only after the new table
                    // is in m_dataSet and adopted.
                    baseTab.ResetDerivedTables();
                }

                #endregion

                // The TableAdded event is raised last, so listeners only see tables whose steps
                // all succeeded.
                OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.TableAdded, tab));
            }
            catch
            {
                if (dataTable != null)
                {
                    dataTable.Rows.Remove(dRow);
                }
                throw;
            }
        }

        /// <summary>
        /// Drops a simple data class from the collections database.
        /// </summary>
        /// <param name="tabname">name of <c>PnPTable</c> to be deleted</param>
        /// <remarks>
        /// <c>PnPTable</c> objects with derived tables cannot be dropped explicitly
        /// </remarks>
        public void DropTable(string tabname)
        {
            CheckVersion();
            PnPTable tab = Tables[tabname];

            // A table with derived tables is refused first, then a table that still holds loaded
            // rows.
            if (tab.HasDerivedTables)
            {
                throw PnPException.Create(PnPCompletionStatus.TableHasDerivations, tabname);
            }
            if (tab.Rows.Count > 0)
            {
                throw PnPException.Create(PnPCompletionStatus.TableHasOutstandingChanges, tabname);
            }
            // Stored rows are deleted through the cache before the table leaves the Tables
            // collection, and AcceptSchemaChanges then commits the removal.
            this.m_dbCache.DeleteAllTableRows(tab);
            Tables.Remove(tabname);
            AcceptSchemaChanges();
        }

		internal void DropTable(PnPTable tab, bool bSynching)
		{
			// The existence and derivation checks sit outside the try block, so they surface with
			// their own status codes. Any exception inside the try block, including a
			// PnPException, is rethrown as FailedToDropTable with the original as inner exception.
			if (! Tables.Contains(tab.Name))
			{
				throw PnPException.Create(PnPCompletionStatus.TableDoesNotExist, tab.Name);
			}

			CheckVersion();
			if (tab.HasDerivedTables)
			{
				throw PnPException.Create(PnPCompletionStatus.TableHasDerivations, tab.Name);
			}

			try
			{
				DataTable tables = this.GetDataTable(PnPInformationSchema.TABLES);

				// Rows.Find works by table name because TABLENAME is the primary key of the TABLES
				// catalog.
				DataRow dRow = tables.Rows.Find(tab.Name);
				DataTable dataTable = tab.AsDataTable();

				PnPTable baseTab = tab.BaseTable ;
                string tablename = tab.Name;

                PnPRowIdArray rowIds = null;
				// SelectRowIds is called with null for both remaining arguments. DeleteRows runs
				// only when a non-null, non-empty id array comes back.
				rowIds = SelectRowIds(tab, null, null);
				if (rowIds != null)
				{
					if (rowIds.Count > 0)
					{
						DeleteRows(rowIds);
					}
				}

				// Do not expect to see any problems from REMOVING the constraints
                // Must happen before removal from data set
				dataTable.Constraints.Clear();

                m_dataSet.Tables.Remove(dataTable.TableName);

                // Delete only marks the catalog row and, through the cascade rule, its PROPERTIES
                // and attribute rows as deleted. They stay pending until changes are accepted.
                dRow.Delete();
				if (bSynching)
				{
					// When synching, the catalog row's deletion is accepted at once, and the
					// pending PROPERTIES deletions are accepted through a filter on the table
					// name. For a table named Pump the filter compares the TABLENAME column with
					// 'Pump'.
					dRow.AcceptChanges();
					AcceptDeletedRows(PnPInformationSchema.PROPERTIES, String.Format("{0}='{1}'", PnPInformationSchema.PROPERTIES_TABLE.TABLENAME, tab.Name));
				}
				
				if (baseTab != null)
				{
					baseTab.ResetDerivedTables();
				}

				// tablename was captured before any removal, and each index on that table is
				// dropped with the same bSynching flag.
				foreach (string idxname in this.IndexNames(tablename))
				{
					DropIndex(idxname, bSynching);
				}

				OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.TableDropped, tab));
			}
			catch (Exception e)
			{
				// The exception is rethrown with the original as inner exception and the table
				// name as argument; steps already completed before the failure are not undone
				// here.
				throw PnPException.Create(PnPCompletionStatus.FailedToDropTable, e, tab.Name);
			}
		}

		/// <summary>
        /// The synch algorithm creates a <c>PnPTable</c> and then invokes this method to notifiy the <c>PnPDatabase</c> to update itself 
        /// </summary>
        /// <param name="rtype"><c>PnPRelationshipType</c> to be added</param>
        internal void CreateRelationshipType(PnPRelationshipType rtype)
        {
            // The order of steps is: validate that role tables exist, add the RELATIONSHIPTYPES
            // row, write role and property records, add the relationship's DataTable to m_dataSet,
            // adopt it, then raise the event.
            CheckVersion();

            DataRow dRow = null;
            DataTable dataTable = GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
            DataTable relnTable = rtype.AsDataTable();

            try
            {
                // A role naming a table that is not in Tables throws WrongTableInRole. Because
                // dRow is still null at that point, the catch block only rethrows.
                foreach (PnPRoleType roleType in rtype.RoleTypes)
                {
                    if (! this.Tables.Contains(roleType.RelatedTable))
                    {
                        throw PnPException.Create(PnPCompletionStatus.WrongTableInRole, roleType.RelatedTable);
                    }
                }

                #region add to relationship types table

                dRow = dataTable.NewRow();
                dRow[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME] = rtype.Name;
                dRow[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME] = relnTable.TableName;
                // RELATIONSHIPTYPENAME is this table's primary key, so a duplicate relationship
                // type name is rejected here while constraints are enforced.
                dataTable.Rows.Add(dRow);

                foreach (PnPRoleType roleType in rtype.RoleTypes)
                {
                    WriteRoleTypeRecord(rtype, roleType);
                }
                foreach (PnPRelationshipProperty property in rtype.Properties)
                {
                    WriteRelationshipPropertyRecord(rtype, property);
                }

                #endregion

                #region Create RowRelations table

                // DataTableCollection.Add throws if m_dataSet already holds a table with this
                // name, which leads to the rollback below.
                m_dataSet.Tables.Add(relnTable);
                rtype.Adopt(this, relnTable, dRow);

                #endregion

                OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.RelationshipTypeAdded, rtype));
            }
            catch
            {
                // Only the RELATIONSHIPTYPES row is removed before the exception is rethrown. The
                // null check on dRow covers failures raised before that row existed.
                if (dataTable != null && dRow != null)
                {
                    dataTable.Rows.Remove(dRow);
                }
                throw;
            }
        }


    }
}
