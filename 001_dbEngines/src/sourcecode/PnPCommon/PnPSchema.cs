/*
 * Holds the names of the metadata tables and their columns as public static string fields. The
 * top-level fields name the tables, and each nested class lists the column names of one of those
 * tables. The base table name and the row id column are copied from PnPDatabase, so they follow
 * whatever that class holds when these statics are initialized. There is no logic here; callers
 * read these fields when they build or query the metadata tables.
 */
using System;

using System.Xml.XPath;
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.DataObjects
{
  public class PnPInformationSchema
  {
    /// <summary>
    /// Copied from PnPDatabase.PnPBase at type initialization, so it matches the base table name
    /// used there rather than repeating a literal.
    /// </summary>
    public static string PNPBASE = PnPDatabase.PnPBase;

    /// <summary>
    /// The fields from here to INDEXCOLUMNS name the metadata tables; each nested class below lists
    /// the columns of one of them.
    /// </summary>
    public static string DATABASE = "PnPDatabase";
    public static string TABLES = "PnPTables";
    public static string TOMBSTONE = "PnPTombstone";
    public static string PROPERTIES = "PnPProperties";
    public static string RELATIONSHIPTYPES = "PnPRelationshipTypes";
    public static string ROLETYPES = "PnPRoleTypes";
    public static string RELATIONSHIPPROPERTIES = "PnPRelationshipProperties";
    public static string ROWRELATIONS = "PnPRowRelations";
    public static string TABLEATTRIBUTES = "PnPTableAttributes";
    public static string COLUMNATTRIBUTES = "PnPColumnAttributes";
    public static string INDEXES = "PnPIndexes";
    public static string INDEXCOLUMNS = "PnPIndexColumns";

    /// <summary>
    /// Column names of the table named by DATABASE, which holds the database id, type, version and
    /// the two revision counters.
    /// </summary>
    public class DATABASE_TABLE
    {
      public static string DBID = "DBID";
      public static string DBTYPE = "DBType";
      public static string VERSION = "Version";
      public static string METADATAREVISION = "MetadataRevision";
      public static string DATAREVISION = "DataRevision";
    }

    /// <summary>
    /// Column names of the base table. PNPID is shared with RELATIONSHIP_TABLE.PNPID, since both
    /// read PnPDatabase.PnPID.
    /// </summary>
    public class PNPBASE_TABLE
    {
      public static string PNPID = PnPDatabase.PnPID;
      public static string CLASSNAME = "PnPClassName";
      public static string STATUS = "PnPStatus";
      public static string REVISION = "PnPRevision";
      public static string PNPGUID = "PnPGuid";
      public static string TIMESTAMP = "PnPTimestamp";
      public static string ROWVERSION = "RowVersion";
    }

    /// <summary>
    /// Uses the same literals for guid, class name and timestamp as PNPBASE_TABLE, so a tombstone
    /// column can be matched to a base-table column by name.
    /// </summary>
    public class TOMBSTONE_TABLE
    {
      public static string PNPGUID = "PnPGuid";
      public static string CLASSNAME = "PnPClassName";
      public static string TIMESTAMP = "PnPTimestamp";
    }

    public class TABLES_TABLE
    {
      public static string TABLENAME = "TableName";
      public static string BASETABLE = "BaseTable";
      public static string ABSTRACT = "Abstract";
      public static string PHYSICALNAME = "PhysicalName";
      public static string REVISION = "Revision";
      public static string SYNCTIMESTAMP = "SyncTimestamp";
    }

    /// <summary>
    /// Rows are keyed by table name plus property name; the remaining columns describe one column
    /// of that table.
    /// </summary>
    public class PROPERTIES_TABLE
    {
      public static string TABLENAME = "TableName";
      public static string PROPERTYNAME = "PropertyName";
      public static string PROPERTYTYPE = "PropertyType";
      public static string ISOBJECTID = "IsObjectId";
      public static string ISCOUNTER = "IsCounter";
      public static string ISSYSTEM = "IsSystem";
      public static string CHECKCONSTRAINT = "CheckConstraint";
      public static string DEFAULTVALUE = "DefaultValue";
      public static string ISUNIQUE = "IsUnique";
      public static string LENGTH = "Length";
      public static string ISEXPRESSION = "IsExpression";
      public static string EXPRESSION = "Expression";
    }

    /// <summary>
    /// Column names of the role types table; each row ties one role of a relationship type to the
    /// table that fills it.
    /// </summary>
    public class ROLETYPES_TABLE
    {
      public static string RELATIONSHIPTYPENAME = "RelationshipTypeName";
      public static string ROLETYPENAME = "RoletypeName";
      public static string TABLEINROLE = "TableInRole";
      public static string CARDINALITY = "Cardinality";
    }

    public class RELATIONSHIPPROPERTIES_TABLE
    {
      public static string RELATIONSHIPTYPENAME = "RelationshipTypeName";
      public static string PROPERTYNAME = "PropertyName";
      public static string PROPERTYTYPE = "PropertyType";
    }

    public class RELATIONSHIPTYPES_TABLE
    {
      public static string RELATIONSHIPTYPENAME = "RelationshipTypeName";
      public static string PHYSICALNAME = "PhysicalName";
      public static string SYNCTIMESTAMP = "SyncTimestamp";
    }

    /// <summary>
    /// These two literals are upper case, unlike the mixed-case names in the other tables, so
    /// lookups must use these fields rather than retyped strings.
    /// </summary>
    public class ROWRELATIONS_TABLE
    {
      public static string ROWID = "ROWID";
      public static string RELATIONID = "RELID";
      public static string RELATIONSHIPTYPENAME = "RelationshipTypeName";
    }

    /// <summary>
    /// Not in the top-level list of table names; these are the id, guid and timestamp columns that
    /// a relationship row carries.
    /// </summary>
    public class RELATIONSHIP_TABLE
    {
      public static string PNPID = PnPDatabase.PnPID;
      public static string PNPGUID = "PnPGuid";
      public static string TIMESTAMP = "PnPTimestamp";
    }

    public class TABLEATTRIBUTES_TABLE
    {
      public static string TABLENAME = "TableName";
      public static string ATTRIBUTENAME = "AttributeName";
      public static string ATTRIBUTEVALUE = "AttributeValue";
      public static string ATTRIBUTETYPE = "AttributeType";
    }

    public class COLUMNATTRIBUTES_TABLE
    {
      public static string TABLENAME = "TableName";
      public static string COLUMNNAME = "ColumnName";
      public static string ATTRIBUTENAME = "AttributeName";
      public static string ATTRIBUTEVALUE = "AttributeValue";
    }

    public class INDEXES_TABLE
    {
      public static string IDXNAME = "IndexName";
      public static string TABLENAME = "TableName";
      public static string ISUNIQUE = "IsUnique";
    }

    /// <summary>
    /// IDXNAME holds the same literal as INDEXES_TABLE.IDXNAME, which links each index column row
    /// to its index.
    /// </summary>
    public class INDEXCOLUMNS_TABLE
    {
      public static string IDXNAME = "IndexName";
      public static string COLUMNNAME = "ColumnName";
    }
  }
}
