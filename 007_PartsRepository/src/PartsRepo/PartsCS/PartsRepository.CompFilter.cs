/*
 * Turns a user filter string into two conditions for a part query. One condition is on part-level
 * columns of the chosen part class. The other is on port columns written with a qualifier such as
 * S1. PartsFilter.Prepare first parses the filter and rewrites equality tests on NominalDiameter
 * with PartsFilterFormater. It then hands the rewritten text to FilterData.DecomposeFilter. That
 * parse uses PartsFilterProduction, so the tree is built from PartsAnd, PartsOr, PartsEq and
 * PartsObjectRef nodes. Their prepare passes sort terms into the two lists that every FilterData
 * in one walk shares. PartsFilter prepares a select on the part table from the part-level list. It
 * carries the qualified list into the query results.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;


using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.PartsRepository
{
    // This is a special SQL formatter which
    // fixes issues where in NominalDiameter criteria,
    // user criteria may not use the NominalUnit, or user criteria
    // uses a new nominal unit other that stored
    internal class PartsFilterFormater : PnPSQLFormatter
    {
        public PartsFilterFormater() : base()
        {
        }

        /// <summary>
        /// Handles only an equality between a column reference and a literal, in either order,
        /// whose column is NominalDiameter. It returns null for every other node and for any
        /// literal it cannot parse as a nominal diameter.
        /// </summary>
        public override String ToSQLString(PnPQryNode node)
        {
            if (((node.Type() == EQryNodeType.eQryEq)))
            {
                PnPQryEq equal = node as PnPQryEq;

                // Accepts `col = lit` or `lit = col`; any other operand pair, such as two columns,
                // returns null here.
                if (!((equal.Left.Type() == EQryNodeType.eQryObjectRef) &&
                       (equal.Right.Type() == EQryNodeType.eQryLit)))
                {
                    if (!((equal.Right.Type() == EQryNodeType.eQryObjectRef) &&
                          (equal.Left.Type() == EQryNodeType.eQryLit)))
                    {
                        return null;
                    }
                }

                Boolean bLeftHandIdent = true;

                String portName = String.Empty;
                // bLeftHandIdent records which side held the column, so the literal is then taken
                // from the opposite side.
                PnPQryObjectRef objref = equal.Left as PnPQryObjectRef;
                if (objref == null)
                {
                    objref = equal.Right as PnPQryObjectRef;
                    bLeftHandIdent = false;
                }

                if ((objref == null) ||
                    (0 != PnPDatabase.CompareIdentifiers(objref.Name.Name.Body, "NominalDiameter")))
                {
                    return null;
                }
                // The schema part of the reference is the port qualifier, such as S1. It is empty
                // for a part-level NominalDiameter.
                portName = objref.Name.Schema.Body;

                PnPQryLiteral literal;
                if (bLeftHandIdent)
                {
                    literal = equal.Right as PnPQryLiteral;
                }
                else
                {
                    literal = equal.Left as PnPQryLiteral;
                }
                if (literal == null)
                {
                    return null;
                }

                String ndStr = literal.Data as String;
                if (ndStr == null)
                {
                    return null;
                }

                NominalDiameter parsedND;
                // The literal must be a string that parses into a value and a unit. The trailing
                // true argument is passed straight to the parse call.
                if (!NominalDiameter.TryParse(ndStr, null, out parsedND, true))
                {
                    return null;
                }

                // An alternative nominal diameter, when one exists (not IsNull), adds a second
                // value/unit pair to the condition.
                NominalDiameter altND = parsedND.GetAlternativeND(null);

                String valName, unitName;

                // With qualifier S1 the columns become S1.NominalDiameter and S1.NominalUnit.
                // Without a qualifier they stay NominalDiameter and NominalUnit.
                if (String.IsNullOrEmpty(portName))
                {
                    valName = "NominalDiameter";
                    unitName = "NominalUnit";
                }
                else
                {
                    valName = String.Format("{0}.{1}", portName, "NominalDiameter");
                    unitName = String.Format("{0}.{1}", portName, "NominalUnit");
                }

                StringBuilder condFilter = new StringBuilder(256);
                condFilter.Append("(");
                // Gives `(ND=v and Unit=u or ND=v2 and Unit=u2)`. SQL binds `and` tighter than
                // `or`, so each value is matched only together with its own unit. The outer
                // parentheses keep the group whole inside a larger condition.
                condFilter.Append(String.Format("{0}={1} and {2}={3}", valName, PnPDatabase.ToSQLLiteral(parsedND.Value), unitName, PnPDatabase.ToSQLLiteral(parsedND.Units)));
                if (!altND.IsNull)
                {
                    condFilter.Append(String.Format(" or {0}={1} and {2}={3}", valName, PnPDatabase.ToSQLLiteral(altND.Value), unitName, PnPDatabase.ToSQLLiteral(altND.Units)));
                }
                condFilter.Append(")");

                return condFilter.ToString();
            }

            return null;
        }
    }

    /// <summary>
    /// Carries the state of one walk over a parsed filter. Each node's prepareBExpr gets its own
    /// FilterData for its flags and QualifierState. All copies made through AssignData or the copy
    /// constructor hold the same two ArrayLists, so a term added at any depth lands in the lists of
    /// the root FilterData.
    /// </summary>
    internal class FilterData
    {
        public PartsRepository Repository;
        public string PartClass;
        public NodeState QualifierState;
        public bool ProcessingOr;
        public bool ProcessingAnd;

        ArrayList m_unqualified;
        ArrayList m_qualified;

        public FilterData()
        {
            QualifierState = NodeState.None;
            ProcessingOr = false;
            ProcessingAnd = false;
            m_unqualified = new ArrayList();
            m_qualified = new ArrayList();
            Repository = null;
            PartClass = String.Empty;
        }

        /// <summary>
        /// Copies the list references, not the lists, so both objects then add to the same
        /// collections.
        /// </summary>
        public FilterData(FilterData other)
        {
            QualifierState = other.QualifierState;
            ProcessingOr = other.ProcessingOr;
            ProcessingAnd = other.ProcessingAnd;
            m_unqualified = other.m_unqualified;
            m_qualified = other.m_qualified;
            Repository = other.Repository;
            PartClass = other.PartClass;
        }

        /// <summary>
        /// Shares the lists, repository and part class, but leaves QualifierState and the
        /// processing flags as they are. This lets a child start with its own state.
        /// </summary>
        public void AssignData(FilterData other)
        {
            m_unqualified = other.m_unqualified;
            m_qualified = other.m_qualified;
            Repository = other.Repository;
            PartClass = other.PartClass;
        }

        public void AddQualified(PnPQryNode n)
        {
            if (n != null)
            {
                m_qualified.Add(n);
            }
        }

        public void AddUnqualified(PnPQryNode n)
        {
            if (n != null)
            {
                m_unqualified.Add(n);
            }
        }

        public PnPQryNode QualifiedCondition
        {
            get 
            { 
                return CombineNodes(m_qualified);
            }
        }

        public PnPQryNode UnqualifiedCondition
        {
            get 
            { 
                return CombineNodes(m_unqualified); 
            }
        }

        /// <summary>
        /// Clears both lists and parses the filter. It then walks the tree, so that qualified terms
        /// collect in m_qualified and part-level terms in m_unqualified. A null or empty filter
        /// leaves both lists empty.
        /// </summary>
        public void DecomposeFilter(PartsRepository rep, String classname, String filterStr)
        {
            m_qualified.Clear();
            m_unqualified.Clear();
            Repository = rep;
            PartClass = classname;

            if (!String.IsNullOrEmpty(filterStr))
            {
                PnPQryParser parser = new PnPQryParser();
                // The production makes the parser build the Parts* node types, whose prepare
                // overrides do the sorting. Its PartsFilter is null here.
                parser.SetProduction(new PartsFilterProduction(null));
                PnPQryNode root = parser.ParseCondition(filterStr);
                root.prepareBExpr(this);

                // When the walk added nothing, the whole tree goes to one side, chosen by the
                // root's QualifierState. This happens for a single comparison or a top-level OR.
                if ((m_qualified.Count == 0) &&
                    (m_unqualified.Count == 0))
                {
                    if (QualifierState == NodeState.Qualfied)
                    {
                        m_qualified.Add(root);
                    }
                    else
                    {
                        m_unqualified.Add(root);
                    }
                }
            }
        }

        /// <summary>
        /// Chains the nodes into a left-deep AND: [a, b, c] becomes And(And(a, b), c). An empty
        /// list gives null and one node is returned unchanged.
        /// </summary>
        internal PnPQryNode CombineNodes(ArrayList nodes)
        {
            PnPQryNode retNode = null;

            foreach (PnPQryNode nd in nodes)
            {
                if (retNode == null)
                {
                    retNode = nd;
                }
                else
                {
                    retNode = new PnPQryAnd()
                    {
                        Left = retNode,
                        Right = nd
                    };
                }
            }

            return retNode;
        }

    }

    /// <summary>
    /// Column reference that knows whether it points at a part column or, with an Sn qualifier, at
    /// a port column.
    /// </summary>
    internal class PartsObjectRef : PnPQryObjectRef
    {
        PartsFilter m_filter;
        int m_nPort;

        public PartsObjectRef(PartsFilter filter) : base()
        {
            m_filter = filter;
            m_nPort = -1;
        }

        /// <summary>
        /// Checks the qualifier and sets the column type from the matching table. It also records
        /// on the FilterData whether a port column was seen.
        /// </summary>
        public override void prepareSExpr(ref Type type, object p2)
        {
            FilterData filterData = p2 as FilterData;
            if (!String.IsNullOrEmpty(Name.Schema.Body))
            {

                String qual = Name.Schema.Body;

                bool bError = false;
                // A qualifier must be at least two characters: S or s followed by text that
                // Int32.TryParse accepts. S2 gives port 2 and s10 gives 10; X1, S and Sx throw.
                // m_nPort keeps the parsed number, which can be zero or negative, such as for S0.
                if (qual.Length < 2)
                {
                    bError = true;
                }
                if (!bError &&
                    (String.Compare(qual.Substring(0, 1), "S", StringComparison.OrdinalIgnoreCase) != 0))
                {
                    bError = true;
                }
                if (!bError &&
                    (!Int32.TryParse(qual.Substring(1), out m_nPort)))
                {
                    bError = true;
                }

                if (bError)
                {
                    throw new PnPExpressionException(EQryError.eQryErSynWrColSpec, "Wrong port qualifier", 0);
                }

                // The column name is looked up in the port table whatever the port number is.
                PnPColumn portCol = filterData.Repository.GetPortTable().AllColumns[Name.Name.Body];
                type = portCol.ColumnType;

                filterData.QualifierState = NodeState.Qualfied;
            }
            else
            {
                PnPColumn partCol = filterData.Repository.GetPartTable(filterData.PartClass).AllColumns[Name.Name.Body];
                type = partCol.ColumnType;
                // Once any reference in this FilterData has set Qualfied, later part-level
                // references do not lower it.
                if (filterData.QualifierState != NodeState.Qualfied)
                {
                    filterData.QualifierState = NodeState.NotQualfied;
                }
            }
        }
        /// <summary>
        /// Reads the referenced value from a Part. A non-Part object gives DBNull.
        /// </summary>
        public override object executeSExpr(object obj)
        {
            Part part = obj as Part;
            if (part == null)
            {
                return DBNull.Value;
            }

            // With no qualifier m_nPort stays -1, so the value comes from the part itself. A
            // qualifier parsed to zero or less also reads the part.
            if (m_nPort <= 0)
            {
                return part[Name.Name.Body];
            }
            else
            {
                // The port is found by the qualifier text, such as S1, not by m_nPort. Any
                // exception during the lookup gives DBNull.
                try
                {
                    return part.Ports[Name.Schema.Body][Name.Name.Body];
                }
                catch
                {
                }

                return DBNull.Value;
            }
        }
    }

    /// <summary>
    /// AND node that splits its operands between the qualified and unqualified lists when it is not
    /// inside an OR.
    /// </summary>
    internal class PartsAnd : PnPQryAnd
    {
        PartsFilter m_filter;

        public PartsAnd(PartsFilter filter) : base()
        {
            m_filter = filter;
        }


        /// <summary>
        /// Each side is walked with a fresh FilterData, so its QualifierState starts at None.
        /// ProcessingAnd = true tells a nested AND that it is not the top of the chain. Example:
        /// And(And(a, b), c) with a qualified and b, c part-level. The inner And adds a to
        /// qualified and b to unqualified and reports Decomposed. The outer And then adds c to
        /// unqualified, so the part condition becomes And(b, c).
        /// </summary>
        public override void prepareBExpr(Object o)
        {
            FilterData prevFilterData = o as FilterData;
            FilterData leftFilterData = new FilterData();
            leftFilterData.ProcessingAnd = true;
            leftFilterData.ProcessingOr = prevFilterData.ProcessingOr;
            leftFilterData.AssignData(prevFilterData);

            Left.prepareBExpr(leftFilterData);

            // evaluate the right side
            FilterData rightFilterData = new FilterData();
            rightFilterData.ProcessingAnd = true;
            rightFilterData.ProcessingOr = prevFilterData.ProcessingOr;
            rightFilterData.AssignData(prevFilterData);

            Right.prepareBExpr(rightFilterData);

            // Inside an OR nothing is split, because the OR must stay one term. The result is
            // Qualfied if either side uses a port column, else NotQualfied.
            if (prevFilterData.ProcessingOr)
            {
                if ((leftFilterData.QualifierState == NodeState.Qualfied) ||
                    (rightFilterData.QualifierState == NodeState.Qualfied))
                {
                    prevFilterData.QualifierState = NodeState.Qualfied;
                }
                else
                {
                    prevFilterData.QualifierState = NodeState.NotQualfied;
                }
            }
            else
            {
                // When both sides are part-level, only the top AND of a chain adds itself as one
                // unqualified term. A nested AND reports NotQualfied, so the AND above can take it
                // whole.
                if ((leftFilterData.QualifierState == NodeState.NotQualfied) ||
                    (leftFilterData.QualifierState == NodeState.None))
                {
                    if ((rightFilterData.QualifierState == NodeState.NotQualfied) ||
                        (rightFilterData.QualifierState == NodeState.None))
                    {
                        // both sides are not qualified
                        if (!prevFilterData.ProcessingAnd)
                        {
                            // propagate the term for the node
                            prevFilterData.AddUnqualified(this);
                            prevFilterData.QualifierState = NodeState.Decomposed;
                        }
                        else
                        {
                            prevFilterData.QualifierState = NodeState.NotQualfied;
                        }

                        return;
                    }
                }

                // Both sides qualified is handled the same way: the top AND adds itself to the
                // qualified list, and a nested AND reports Qualfied.
                if (leftFilterData.QualifierState == NodeState.Qualfied)
                {
                    if (rightFilterData.QualifierState == NodeState.Qualfied)
                    {
                        if (!prevFilterData.ProcessingAnd)
                        {
                            prevFilterData.AddQualified(this);
                            prevFilterData.QualifierState = NodeState.Decomposed;
                        }
                        else
                        {
                            prevFilterData.QualifierState = NodeState.Qualfied;
                        }
                    }
                    else
                    {
                        // Mixed sides are split: the qualified side goes to one list and a
                        // part-level side to the other. A side already Decomposed added its own
                        // terms during its walk.
                        prevFilterData.AddQualified(Left);
                        if ((rightFilterData.QualifierState == NodeState.NotQualfied) ||
                                (rightFilterData.QualifierState == NodeState.None))
                        {
                            prevFilterData.AddUnqualified(Right);
                        }
                        prevFilterData.QualifierState = NodeState.Decomposed;
                    }
                }
                else if (rightFilterData.QualifierState == NodeState.Qualfied)
                {
                    prevFilterData.AddQualified(Right);
                    if ((leftFilterData.QualifierState == NodeState.NotQualfied) ||
                            (leftFilterData.QualifierState == NodeState.None))
                    {
                        prevFilterData.AddUnqualified(Left);
                    }
                    prevFilterData.QualifierState = NodeState.Decomposed;
                }
                else if (leftFilterData.QualifierState == NodeState.Decomposed)
                {
                    // The left side is already split, so only the right side is placed here, by
                    // its own state.
                    if ((rightFilterData.QualifierState == NodeState.NotQualfied) ||
                            (rightFilterData.QualifierState == NodeState.None))
                    {
                        prevFilterData.AddUnqualified(Right);
                    }
                    if (rightFilterData.QualifierState == NodeState.Qualfied)
                    {
                        prevFilterData.AddQualified(Right);
                    }
                    prevFilterData.QualifierState = NodeState.Decomposed;
                }
                else if (rightFilterData.QualifierState == NodeState.Decomposed)
                {
                    if ((leftFilterData.QualifierState == NodeState.NotQualfied) ||
                            (leftFilterData.QualifierState == NodeState.None))
                    {
                        prevFilterData.AddUnqualified(Left);
                    }
                    if (leftFilterData.QualifierState == NodeState.Qualfied)
                    {
                        prevFilterData.AddQualified(Left);
                    }
                    prevFilterData.QualifierState = NodeState.Decomposed;
                }
                else
                {
                    // Both sides already added their terms, so only the state moves up.
                    prevFilterData.QualifierState = NodeState.Decomposed;
                }
            }
        }
    }

    /// <summary>
    /// OR node that never adds to the lists. It reports Qualfied if either side uses a port column,
    /// so an OR mixing both kinds stays whole on the qualified side.
    /// </summary>
    internal class PartsOr : PnPQryOr
    {
        PartsFilter m_filter;

        public PartsOr(PartsFilter filter) : base()
        {
            m_filter = filter;
        }

        public override void prepareBExpr(Object o)
        {
            FilterData prevFilterData = o as FilterData;
            FilterData leftFilterData = new FilterData();
            leftFilterData.ProcessingOr = true;
            leftFilterData.AssignData(prevFilterData);

            Left.prepareBExpr(leftFilterData);

            // evaluate the right side
            FilterData rightFilterData = new FilterData();
            rightFilterData.ProcessingOr = true;
            rightFilterData.AssignData(prevFilterData);

            Right.prepareBExpr(rightFilterData);

            // The children were walked with ProcessingOr set, so ANDs beneath this OR keep their
            // terms whole instead of splitting them.
            if ((leftFilterData.QualifierState == NodeState.Qualfied) ||
                (rightFilterData.QualifierState == NodeState.Qualfied))
            {
                prevFilterData.QualifierState = NodeState.Qualfied;
            }
            else
            {
                prevFilterData.QualifierState = NodeState.NotQualfied;
            }
        }
    }

    internal class PartsEq : PnPQryEq
    {
        PartsFilter m_filter;

        public PartsEq(PartsFilter filter)
            : base()
        {
            m_filter = filter;
        }

        public override void prepareBExpr(object o)
        {
            base.prepareBExpr(o);
        }
    }

    /// <summary>
    /// Factory the parser calls for each reference, AND, OR and equality. Each node it makes
    /// receives the same PartsFilter.
    /// </summary>
    internal class PartsFilterProduction : PnPQryProduction
    {

        PartsFilter m_filter;

        public PartsFilterProduction(PartsFilter filter)
            : base()
        {
            m_filter = filter;
        }

        public override PnPQryObjectRef makeObjectRef()
        {
            return new PartsObjectRef(m_filter);
        }

        public override PnPQryAnd makeAnd()
        {
            return new PartsAnd(m_filter);
        }
        public override PnPQryOr makeOr()
        {
            return new PartsOr(m_filter);
        }
        public override PnPQryCompare makeEq()
        {
            return new PartsEq(m_filter);
        }
    }

    /// <summary>
    /// Holds one part query: class, filter text, port filter and sort order. Prepare builds the
    /// prepared selects once. Execute runs them, and Dispose releases them.
    /// </summary>
    internal class PartsFilter : IDisposable
    {
        private PartsRepository m_repository;
        private string m_classname;
        private String m_sqlStr;
        private String m_expandedSqlStr;
        private String m_portSql;
        private List<PnPSortItem> m_orderBy;
        private PnPSelectFilter m_selectFilter;
        private PnPSelectFilter m_sportFilter;
        private PnPQryNode m_partCond;
        private PnPQryNode m_commonCond;
        private Dictionary<int, object> m_hints;

        public PartsFilter(PartsRepository rep, String classname, String filter, String portfilter, List<PnPSortItem> orderBy)
        {
            m_repository = rep;
            m_classname = classname;
            m_sqlStr = filter;
            m_portSql = portfilter;
            m_partCond = null;
            m_commonCond = null;
            m_selectFilter = null;
            m_sportFilter = null;
            m_orderBy = orderBy;
            m_hints = null;
        }

        #region IDisposable Members

        /// <summary>
        /// Nulls each filter after disposing it, so a second Dispose does nothing and a later
        /// Prepare builds them again.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_selectFilter != null)
            {
                m_selectFilter.Dispose();
                m_selectFilter = null;
            }
            if (m_sportFilter != null)
            {
                m_sportFilter.Dispose();
                m_sportFilter = null;
            }
        }

        #endregion

        public PartsRepository Repository
        {
            get
            {
                return m_repository;
            }
        }

        public String Filter
        {
            get
            {
                return m_sqlStr;
            }
        }

        public String PortFilter
        {
            get
            {
                return m_portSql;
            }
        }

        private String ExpandedFilter
        {
            get
            {
                return m_expandedSqlStr;
            }
        }

        /// <summary>
        /// Does nothing once m_selectFilter exists, so repeated Execute calls reuse one prepared
        /// select.
        /// </summary>
        public void Prepare()
        {
            if (m_selectFilter != null)
            {
                return;
            }

            // we are going to decompose the filter into two
            // parts, - if the user select filter consists of
            // multiple parts ANDed together, we are going to
            // separate broken down into condition applies to
            // the the rows in the "part" table associated with
            // selected Part Class, and condition applies to the
            // rows in "common" table. We are going to select parts
            // using the former, and further filter the result set
            // using the latter.

            try
            {
                PnPTable tbl = m_repository.GetPartTable(m_classname);
                m_partCond = null;
                m_commonCond = null;

                if (String.IsNullOrEmpty(m_sqlStr))
                {
                    m_expandedSqlStr = m_sqlStr;
                }
                else
                {
                    PnPQryParser filterParser = new PnPQryParser();
                    PnPQryNode rootNode = filterParser.ParseCondition(m_sqlStr);
                    // The first parse uses the default node types. It only produces text with
                    // NominalDiameter equalities expanded by PartsFilterFormater, and that text is
                    // parsed again below.
                    m_expandedSqlStr = rootNode.ToSQLString(new PartsFilterFormater());
                 }

                FilterData filterData = new FilterData();
                // A null or empty expanded string leaves both conditions null.
                filterData.DecomposeFilter(Repository, m_classname, m_expandedSqlStr);

                // Part-level terms feed the part-table select. Port-qualified terms are kept in
                // m_commonCond and passed on to the query results.
                m_partCond = filterData.UnqualifiedCondition;
                m_commonCond = filterData.QualifiedCondition;

                // PartFilter reads m_partCond, so it must be set before this line. With no
                // part-level terms an empty filter string is passed.
                m_selectFilter = tbl.PrepareFilter(PartFilter, m_orderBy);

                if (!String.IsNullOrEmpty(m_portSql))
                {
                    m_sportFilter = Repository.GetPortTable().PrepareFilter(m_portSql, null);
                }
            }
            catch
            {
                // Disposes whatever was prepared before the failure and leaves m_selectFilter
                // null, so the next call tries Prepare again.
                if (m_selectFilter != null)
                {
                    m_selectFilter.Dispose();
                    m_selectFilter = null;
                }
                if (m_sportFilter != null)
                {
                    m_sportFilter.Dispose();
                    m_sportFilter = null;
                }

                throw;
            }
        }

        public PartQueryResults Execute()
        {
            return Execute(null);
        }

        /// <summary>
        /// Rowids, when given, go with the prepared part select to SelectPartRows. The hints set
        /// through SetHint are passed along too.
        /// </summary>
        public PartQueryResults Execute(PnPRowIdArray rowids)
        {
            Prepare();

            Dictionary<int, int> partIds = null;
            if (m_sportFilter != null)
            {
                // Collects the RowId of every row the port filter returns as a dictionary key.
                // Dictionary.Add throws ArgumentException if the same id appears twice.
                PnPRow[] ports = m_sportFilter.Execute(null, false);
                foreach (PnPRow port in ports)
                {
                    // The dictionary is created on the first row, so partIds stays null both when
                    // no port filter is set and when it returns no rows.
                    if (partIds == null)
                    {
                        partIds = new Dictionary<int, int>();
                    }
                    partIds.Add(port.RowId, 0);
                }
            }

            PnPRow[] parts = m_repository.SelectPartRows(m_selectFilter, rowids, m_hints);

            return new PartQueryResultsSingle(parts, partIds, m_commonCond, m_repository);

        }

        /// <summary>
        /// SQL text of the part-level condition, or an empty string before Prepare or when there is
        /// none.
        /// </summary>
        public String PartFilter
        {
            get
            {
                if (m_partCond != null)
                {
                    return m_partCond.ToSQLString(null);
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// SQL text of the port-qualified condition, or an empty string when there is none.
        /// </summary>
        public String CommonFilter
        {
            get
            {
                if (m_commonCond != null)
                {
                    return m_commonCond.ToSQLString(null);
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns null both for a missing id and for a stored null value.
        /// </summary>
        internal object GetHint(int hid)
        {
            object retVal = null;

            if ((m_hints != null) &&
                (m_hints.TryGetValue(hid, out retVal)))
            {
                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Creates the dictionary on first use. Setting an existing id replaces its value.
        /// </summary>
        internal void SetHint(int hid, object hval)
        {
            if (m_hints == null)
            {
                m_hints = new Dictionary<int, object>();
            }
            m_hints[hid] = hval;
        }
    }
}
