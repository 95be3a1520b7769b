using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using System.Xml.Serialization;


namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// Qualified name for a table or view.
    /// </summary>
    public class PnPQualifiedName
    {
        private string m_qualifier; // table qualifier, like databse in sql server
        private string m_name;  // table name


        /// <summary>
        /// Creates a qualified name object.
        /// </summary>
        public PnPQualifiedName()
        {
            m_qualifier = null;
            m_name = null;
        }


        /// <summary>
        /// Creates a qualified name object with specified qualifier and name.
        /// </summary>
        /// <param name="qualifier">The qualifier.</param>
        /// <param name="name">The name.</param>
        public PnPQualifiedName(string qualifier, string name)
        {
            m_qualifier = qualifier;
            m_name = name;
        }


        /// <summary>
        /// The table qualifier if its there, tables name in MSSQL for instance.
        /// </summary>
        public string Qualifier
        {
            get
            {
                return m_qualifier;
            }
            set
            {
                m_qualifier = value;
            }
        }


        /// <summary>
        /// The name of the table.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }
    }

    /// <summary>
    /// Abstract base class for a query spec.
    /// </summary>
    [XmlInclude(typeof(PnPTableQuerySpecification))]
    [XmlInclude(typeof(PnPJoinQuerySpecification))]
    [XmlInclude(typeof(PnPRelationshipQuerySpecification))]
    [XmlInclude(typeof(PnPEqualJoinQuerySpecification))]
    [XmlInclude(typeof(PnPSetQuerySpecification))]
    public abstract class PnPQuerySpecification
    {
        protected PnPQuerySpecification()
        {
        }


        /// <summary>
        /// The primary table name
        /// </summary>
        public abstract PnPQualifiedName PrimaryTableName
        {
            get;
        }
    }

    /// <summary>
    /// Query specification for a single table.
    /// </summary>
    [Serializable]
    public class PnPTableQuerySpecification : PnPQuerySpecification
    {
        private PnPQualifiedName m_tabname = new PnPQualifiedName();  // table name with possible qualifier
        private string m_filter;  // expression a string
        private string m_corrname;  // corellation name


        /// <summary>
        /// Constructs a table query specification.
        /// </summary>
        public PnPTableQuerySpecification()
        {
            m_tabname.Qualifier = String.Empty;
            m_tabname.Name = String.Empty;
            m_filter = String.Empty;
            m_corrname = String.Empty;
        }


        /// <summary>
        /// Constructs a table query specification with tablename.
        /// </summary>
        /// <param name="tablename">The name of the table.</param>
        public PnPTableQuerySpecification(string tablename)
        {
            m_tabname.Qualifier = String.Empty;
            m_tabname.Name = tablename;
            m_filter = String.Empty;
            m_corrname = String.Empty;
        }


        /// <summary>
        /// Constructs a table query specification with tablename and SQL filter.
        /// </summary>
        /// <param name="tablename">The name of the table.</param>
        /// <param name="filter">Filter.</param>
        public PnPTableQuerySpecification(string tablename, string filter)
        {
            m_tabname.Qualifier = String.Empty;
            m_tabname.Name = tablename;
            m_filter = filter == null ? String.Empty : filter;
        }


        /// <summary>
        /// Constructs a table query specification with full table name and SQL filter.
        /// </summary>
        /// <param name="qname">The name of the table.</param>
        /// <param name="filter">Filter.</param>
        public PnPTableQuerySpecification(PnPQualifiedName qname, string filter)
        {
            m_tabname = qname;
            m_filter = filter == null ? String.Empty : filter;
        }


        /// <summary>
        /// The table name without required qualifier.
        /// </summary>
        public string TableName
        {
            get
            {
                return m_tabname.Name;
            }
            set
            {
                m_tabname.Name = value;
            }
        }


        /// <summary>
        /// The table qualifier if its there, tables name in MSSQL for instance.
        /// </summary>
        public string TableQualifier
        {
            get
            {
                return m_tabname.Qualifier;
            }
            set
            {
                m_tabname.Qualifier = value;
            }
        }


        public override PnPQualifiedName PrimaryTableName
        {
            get
            {
                return m_tabname;
            }
        }


        /// <summary>
        /// The filter SQL string.
        /// </summary>
        public string Filter
        {
            get
            {
                return m_filter;
            }
            set
            {
                m_filter = value;
            }
        }


        /// <summary>
        /// The requested correlation name for the table.
        /// </summary>
        public string CorrelationName
        {
            get
            {
                return m_corrname;
            }
            set
            {
                m_corrname = value;
            }
        }
    }


    /// <summary>
    /// Query specification for a select following by a single set operation.
    /// </summary>
    [Serializable]
    public class PnPSetQuerySpecification : PnPQuerySpecification
    {
        private SetOpType m_setop;
        private PnPQuerySpecification m_leftquery;
        private PnPQuerySpecification m_rightquery;
        private StringCollection m_rightcols;
        private StringCollection m_leftcols;
        private bool m_all;

        /// <summary>
        /// Constructs a set query specification.
        /// </summary>
        public PnPSetQuerySpecification()
        {
            m_setop = SetOpType.Unknown;
            m_all = false;
            m_leftquery = null;
            m_rightquery = null;
            m_leftcols = null;
            m_rightcols = null;
        }


        /// <summary>
        /// Constructs a set query specification.
        /// </summary>
        /// <param name="left">Left hand side query.</param>
        /// <param name="right">Right hand side query.</param>
        /// <param name="type">The type of set operation to perform.</param>
        /// <param name="all">True if duplicates should be included, use UNION ALL (UNION only specified).</param>
        /// <param name="leftcols">The columns from table specified on the left.</param>
        /// <param name="rightcols">The columns from the table specified on the right.</param>
        public PnPSetQuerySpecification(PnPQuerySpecification left, PnPQuerySpecification right, SetOpType type,
            bool all, StringCollection leftcols, StringCollection rightcols)
        {
            m_setop = type;
            m_all = all;
            m_leftquery = left;
            m_rightquery = right;
            m_leftcols = leftcols;
            m_rightcols = rightcols;
        }


        public override PnPQualifiedName PrimaryTableName
        {
            get
            {
                if (LeftQuerySpecification != null)
                {
                    return LeftQuerySpecification.PrimaryTableName;
                }
                else
                {
                    return new PnPQualifiedName(); // null names if no left query specification
                }
            }
        }


        /// <summary>
        /// The left hand query specification.
        /// </summary>
        public PnPQuerySpecification LeftQuerySpecification
        {
            get
            {
                return m_leftquery;
            }
            set
            {
                m_leftquery = value;
            }
        }


        /// <summary>
        /// The right hand query specification.
        /// </summary>
        public PnPQuerySpecification RightQuerySpecification
        {
            get
            {
                return m_rightquery;
            }
            set
            {
                m_rightquery = value;
            }
        }


        /// <summary>
        /// The right hand side columns.
        /// </summary>
        public StringCollection RightColumns
        {
            get
            {
                return m_rightcols;
            }
            set
            {
                m_rightcols = value;
            }
        }


        /// <summary>
        /// The left hand side columns.
        /// </summary>
        public StringCollection LeftColumns
        {
            get
            {
                return m_leftcols;
            }
            set
            {
                m_leftcols = value;
            }
        }


        /// <summary>
        /// The set operation to perform.
        /// </summary>
        public SetOpType SetOperation
        {
            get
            {
                return m_setop;
            }
            set
            {
                m_setop = value;
            }
        }


        /// <summary>
        /// Whether or not to do UNION ALL vs. UNION
        /// </summary>
        public bool All
        {
            get
            {
                return m_all;
            }
            set
            {
                m_all = value;
            }
        }
    }


    /// <summary>
    /// Abstract query specification for joins.
    /// </summary>
    [Serializable]
    public abstract class PnPJoinQuerySpecification : PnPQuerySpecification
    {
        private PnPQuerySpecification m_leftquery;
        private PnPQuerySpecification m_rightquery;

        /// <summary>
        /// Constructs an abstract query specification for a join.
        /// </summary>
        public PnPJoinQuerySpecification()
        {
            m_leftquery = null;
            m_rightquery = null;
        }


        /// <summary>
        /// Constructs an abstract query specification for a join.
        /// </summary>
        public PnPJoinQuerySpecification(PnPQuerySpecification left, PnPQuerySpecification right)
        {
            m_leftquery = left;
            m_rightquery = right;
        }


        public override PnPQualifiedName PrimaryTableName
        {
            get
            {
                if (LeftQuerySpecification != null)
                {
                    return LeftQuerySpecification.PrimaryTableName;
                }
                else
                {
                    return new PnPQualifiedName(); // null names if no left query specification
                }
            }
        }


        /// <summary>
        /// The left hand query specification.
        /// </summary>
        public PnPQuerySpecification LeftQuerySpecification
        {
            get
            {
                return m_leftquery;
            }
            set
            {
                m_leftquery = value;
            }
        }


        /// <summary>
        /// The right hand query specification.
        /// </summary>
        public PnPQuerySpecification RightQuerySpecification
        {
            get
            {
                return m_rightquery;
            }
            set
            {
                m_rightquery = value;
            }
        }
    }


    /// <summary>
    /// Query specification for a relationship join.
    /// </summary>
    [Serializable]
    public class PnPRelationshipQuerySpecification : PnPJoinQuerySpecification
    {
        private StringCollection m_rtypes;
        private string m_lrole;
        private string m_rrole;


        /// <summary>
        /// Constructs a relationship query specification.
        /// </summary>
        public PnPRelationshipQuerySpecification()
        {
            m_rtypes = null;
            m_lrole = String.Empty;
            m_rrole = String.Empty;
        }


        /// <summary>
        /// Constructs a relationship query specification.
        /// </summary>
        /// <param name="relatioshipTypeNames">The relationship type names to use.</param>
        /// <param name="leftRoleType">The left role type to use.</param>
        /// <param name="rightRoleType">The right role type to use.</param>
        /// <param name="left">The left hand query specification to use.</param>
        /// <param name="right">The right hand query specificaiton to use.</param>
        public PnPRelationshipQuerySpecification(StringCollection relatioshipTypeNames, string leftRoleType, string rightRoleType,
                PnPQuerySpecification left, PnPQuerySpecification right)
            : base(left, right)
        {
            m_rtypes = relatioshipTypeNames;
            m_lrole = leftRoleType;
            m_rrole = rightRoleType;
        }


        /// <summary>
        /// The relationship type names.
        /// </summary>
        public StringCollection RelationshipTypes
        {
            get
            {
                return m_rtypes;
            }
            set
            {
                m_rtypes = value;
            }
        }


        /// <summary>
        /// The left role, from, for the relationship fetch.
        /// </summary>
        public string LeftRole
        {
            get
            {
                return m_lrole;
            }
            set
            {
                m_lrole = value;
            }
        }


        /// <summary>
        /// The right role, to, for the relationship fetch.
        /// </summary>
        public string RightRole
        {
            get
            {
                return m_rrole;
            }
            set
            {
                m_rrole = value;
            }
        }
    }


    /// <summary>
    /// Query specification for a join between two query sets.
    /// </summary>
    [Serializable]
    public class PnPEqualJoinQuerySpecification : PnPJoinQuerySpecification
    {
        private JoinType m_jointype;  // partial or full
        private StringCollection m_leftjoincols;  // constraints in left hand specification
        private StringCollection m_rightjoincols;  // constraints in right hand side specification


        /// <summary>
        /// Constructs a query set specification.
        /// </summary>
        public PnPEqualJoinQuerySpecification()
        {
            m_jointype = JoinType.Unknown;
            m_leftjoincols = null;
            m_rightjoincols = null;
        }


        /// <summary>
        /// Constructs a query set specification.
        /// </summary>
        /// <param name="jointype">The join type to perform.</param>
        /// <param name="leftjoincols">The left hand set columns to use.</param>
        /// <param name="rightjoincols">The right hand set columns to use.</param>
        /// <param name="left">The left query to use.</param>
        /// <param name="right">The right hand query to use.</param>
        public PnPEqualJoinQuerySpecification(JoinType jointype, StringCollection leftjoincols, StringCollection rightjoincols,
                PnPQuerySpecification left, PnPQuerySpecification right)
            : base(left, right)
        {
            m_jointype = jointype;
            m_leftjoincols = leftjoincols;
            m_rightjoincols = rightjoincols;
        }


        /// <summary>
        /// The join operation to perform.
        /// </summary>
        public JoinType JoinOperation
        {
            get
            {
                return m_jointype;
            }
            set
            {
                m_jointype = value;
            }
        }


        /// <summary>
        /// The left columns to join with right.
        /// </summary>
        public StringCollection LeftJoinColumns
        {
            get
            {
                return m_leftjoincols;
            }
            set
            {
                m_leftjoincols = value;
            }
        }


        /// <summary>
        /// The right columns to match with left.
        /// </summary>
        public StringCollection RightJoinColumns
        {
            get
            {
                return m_rightjoincols;
            }
            set
            {
                m_rightjoincols = value;
            }
        }
    }


    /// <summary>
    /// A single derived property.
    /// </summary>
    [Serializable]
    public class PnPDerivedProperty
    {
        private string m_propname; // the name of the derived property
        private PnPPropertyExpression m_expr;  // the expression to use


        /// <summary>
        /// Constructs an empty derived property.
        /// </summary>
        public PnPDerivedProperty()
        {
            m_propname = String.Empty;
            m_expr = null;
        }


        /// <summary>
        /// Constructs a derived property specification.
        /// </summary>
        /// <param name="propname">The name of the derived property.</param>
        /// <param name="expr">The expression to use.</param>
        public PnPDerivedProperty(string propname, PnPPropertyExpression expr)
        {
            m_propname = propname;
            m_expr = expr;
        }


        /// <summary>
        /// The name of the derived property.
        /// </summary>
        public string Name
        {
            get
            {
                return m_propname;
            }
            set
            {
                m_propname = value;
            }
        }


        /// <summary>
        /// The expression to use for the derived property.
        /// </summary>
        public PnPPropertyExpression Expression
        {
            get
            {
                return m_expr;
            }
            set
            {
                m_expr = value;
            }
        }
    }


    /// <summary>
    /// Abstract class for the possible values for a derived expression.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(PnPAggregateFunction))]
    public class PnPPropertyExpression
    {
        public PnPPropertyExpression()
        {
        }
    }


    /// <summary>
    /// Class for an aggregate function for a derived property.
    /// </summary>
    [Serializable]
    public class PnPAggregateFunction : PnPPropertyExpression
    {
        private AggregateType m_atype; // the aggregate operator to perform
        private string m_pname; // the property to perform the aggregate on


        /// <summary>
        /// Constructs an aggregate function for a derived property.
        /// </summary>
        public PnPAggregateFunction()
        {
            m_atype = AggregateType.Count;
            m_pname = String.Empty;
        }


        /// <summary>
        /// Constructs an aggregate function for a derived property.
        /// </summary>
        /// <param name="atype">The type of aggregate function to perform.</param>
        /// <param name="pname">The name of the property to perform the aggregate function on.</param>
        public PnPAggregateFunction(AggregateType atype, string pname)
        {
            m_atype = atype;
            m_pname = pname;
        }


        /// <summary>
        /// The property to perform the aggregate function on.
        /// </summary>
        public string PropertyName
        {
            get
            {
                return m_pname;
            }
            set
            {
                m_pname = value;
            }
        }


        /// <summary>
        /// The type of aggregate function to perform on the propety.
        /// </summary>
        public AggregateType Aggregate
        {
            get
            {
                return m_atype;
            }
            set
            {
                m_atype = value;
            }
        }
    }

    /// <summary>
    /// A complete query definition, basically a PropSpec, a QuerySpec, and a filter.
    /// </summary>
    [Serializable]
    public class PnPQueryDefinition
    {
        private StringCollection m_sellist;
        private List<PnPDerivedProperty> m_derivedPops;
        private PnPQuerySpecification m_qspec;
        private string m_filter;
        private StringCollection m_groupBy;
        private List<PnPSortItem> m_orderBy;


        /// <summary>
        /// Constructs a complete query definition.
        /// </summary>
        public PnPQueryDefinition()
        {
            m_sellist = new StringCollection();
            m_derivedPops = null;
            m_qspec = null;
            m_filter = null;
            m_orderBy = null;
        }


        /// <summary>
        /// Constructs a complete query definition.
        /// </summary>
        /// <param name="sellist">The select list to use.</param>
        /// <param name="qspec">The query specification to use.</param>
        public PnPQueryDefinition(StringCollection sellist, PnPQuerySpecification qspec)
        {
            m_sellist = sellist;
            m_derivedPops = null;
            m_qspec = qspec;
            m_filter = null;
            m_groupBy = null;
            m_orderBy = null;
        }


        /// <summary>
        /// Constructs a complete query definition.
        /// </summary>
        /// <param name="sellist">The select list to use.</param>
        /// <param name="qspec">The query specification to use.</param>
        /// <param name="filter">The SQL where clause.</param>
        public PnPQueryDefinition(StringCollection sellist, PnPQuerySpecification qspec, string filter)
        {
            m_sellist = sellist;
            m_derivedPops = null;
            m_qspec = qspec;
            m_filter = filter;
            m_groupBy = null;
            m_orderBy = null;
        }


        /// <summary>
        /// Constructs a complete query definition.
        /// </summary>
        /// <param name="sellist">The select list to use.</param>
        /// <param name="qspec">The query specification to use.</param>
        /// <param name="filter">The SQL where clause.</param>
        /// <param name="orderBy">The orderby list.</param>
        public PnPQueryDefinition(StringCollection sellist, PnPQuerySpecification qspec, string filter, List<PnPSortItem> orderBy)
        {
            m_sellist = sellist;
            m_derivedPops = null;
            m_qspec = qspec;
            m_filter = filter;
            m_groupBy = null;
            m_orderBy = orderBy;
        }


        /// <summary>
        /// Constructs a complete query definition.
        /// </summary>
        /// <param name="sellist">The select list to use.</param>
        /// <param name="qspec">The query specification to use.</param>
        /// <param name="filter">The SQL where clause.</param>
        /// <param name="groupBy">The list of columns to group by.</param>
        /// <param name="orderBy">The orderby list.</param>
        public PnPQueryDefinition(StringCollection sellist, PnPQuerySpecification qspec, string filter, StringCollection groupBy, List<PnPSortItem> orderBy)
        {
            m_sellist = sellist;
            m_derivedPops = null;
            m_qspec = qspec;
            m_filter = filter;
            m_groupBy = groupBy;
            m_orderBy = orderBy;
        }


        /// <summary>
        /// Constructs a complete query definition.
        /// </summary>
        /// <param name="sellist">The select list to use.</param>
        /// <param name="qspec">The query specification to use.</param>
        /// <param name="dprops">The derived properties to use.</param>
        /// <param name="filter">The SQL where clause.</param>
        /// <param name="groupBy">The list of columns to group by.</param>
        /// <param name="orderBy">The orderby list.</param>
        public PnPQueryDefinition(StringCollection sellist, PnPQuerySpecification qspec, List<PnPDerivedProperty> dprops, string filter, StringCollection groupBy, List<PnPSortItem> orderBy)
        {
            m_sellist = sellist;
            m_derivedPops = dprops;
            m_qspec = qspec;
            m_filter = filter;
            m_groupBy = groupBy;
            m_orderBy = orderBy;
        }


        /// <summary>
        /// The primary table in the query definition.
        /// </summary>
        public PnPQualifiedName PrimaryTableName
        {
            get
            {
                if (QuerySpecification != null)
                {
                    return QuerySpecification.PrimaryTableName;
                }
                else
                {
                    return new PnPQualifiedName(); // empty name is qualifier and name are null
                }
            }
        }


        /// <summary>
        /// The select list.
        /// </summary>
        public StringCollection SelectList
        {
            get
            {
                return m_sellist;
            }
            set
            {
                m_sellist = value;
            }
        }


        /// <summary>
        /// The derived properties list.
        /// </summary>
        public List<PnPDerivedProperty> DerivedProperties
        {
            get
            {
                return m_derivedPops;
            }
            set
            {
                m_derivedPops = value;
            }
        }


        /// <summary>
        /// The query specification.
        /// </summary>
        public PnPQuerySpecification QuerySpecification
        {
            get
            {
                return m_qspec;
            }
            set
            {
                m_qspec = value;
            }
        }


        /// <summary>
        /// The SQL where clause.
        /// </summary>
        public string Filter
        {
            get
            {
                return m_filter;
            }
            set
            {
                m_filter = value;
            }
        }


        /// <summary>
        /// The list of column names to group by.
        /// </summary>
        public StringCollection GroupBy
        {
            get
            {
                return m_groupBy;
            }
            set
            {
                m_groupBy = value;
            }
        }


        /// <summary>
        /// The list of columns to sort with.
        /// </summary>
        public List<PnPSortItem> OrderBy
        {
            get
            {
                return m_orderBy;
            }
            set
            {
                m_orderBy = value;
            }
        }


        /// <summary>
        /// Saves a query definition as xml into the specified file.
        /// </summary>
        /// <param name="filename">The file name.</param>
        public void ToXmlFile(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            ToXmlStreamWriter(writer);
            writer.Close();
        }


        /// <summary>
        /// Saves a query definition as xml into the specified stream.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        public void ToXmlStream(Stream stream)
        {
            StreamWriter writer = new StreamWriter(stream);
            ToXmlStreamWriter(writer);
            writer.Close();
        }


        /// <summary>
        /// Saves a query definition as xml into the specified StreamWriter.
        /// </summary>
        /// <param name="writer">The StreamWriter.</param>
        public void ToXmlStreamWriter(StreamWriter writer)
        {
            s_serializer.Serialize(writer, this);
        }


        /// <summary>
        /// Loads a query definition from the specified file.
        /// </summary>
        /// <param name="filename">The file name</param>
        /// <returns>The query definition.</returns>
        public static PnPQueryDefinition FromXmlFile(string filename)
        {
            StreamReader reader = new StreamReader(filename);
            PnPQueryDefinition qdef = null;

            try
            {
                qdef = FromXmlStreamReader(reader);
            }
            catch (Exception)
            {
                reader.Close();
                throw;
            }

            reader.Close();

            return qdef;
        }


        /// <summary>
        /// Loads a query definition from a stream.
        /// </summary>
        /// <param name="stream">The query definition.</param>
        /// <returns></returns>
        public static PnPQueryDefinition FromXmlStream(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            PnPQueryDefinition qdef = null;

            try
            {
                qdef = FromXmlStreamReader(reader);
            }
            catch (Exception)
            {
                reader.Close();
                throw;
            }

            reader.Close();

            return qdef;

        }


        /// <summary>
        /// Loads a query definition from a StreamReader.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static PnPQueryDefinition FromXmlStreamReader(StreamReader reader)
        {
            PnPQueryDefinition queryDef = (PnPQueryDefinition)s_serializer.Deserialize(reader);

            return queryDef;
        }


        internal static XmlSerializer s_serializer = new XmlSerializer(typeof(PnPQueryDefinition));

    }
}
