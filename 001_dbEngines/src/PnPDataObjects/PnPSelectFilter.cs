/*
 * Binds the expression parser to a select filter: TableProduction creates column and parameter
 * reference nodes that all share one filter. During prepare, a column node looks up its name in
 * the filter's table, flags the filter when the column is an expression or extension column, and
 * reports the column type. At execute time it reads that column from a row. Parameter nodes read
 * the filter's parameter list by index when they are evaluated.
 */
using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
    // Produce a reference to a table column 
    //
    // !\cond INTERNAL
    internal class TableColReference: PnPQryObjectRef
    {
        protected PnPSelectFilter m_filter;
        protected string m_name;

        public TableColReference(PnPSelectFilter filter)
        {
            m_filter = filter;
        }
        public TableColReference(TableColReference other)
        {
            CopyFrom(other);
        }
        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            TableColReference tcr = o as TableColReference;
            if(tcr != null)
            {
                m_filter = tcr.m_filter;
            }
        }
        public override object Clone()
        {
            return new TableColReference(this);
        }
        /// <summary>
        /// Must run before executeSExpr, because it caches the column name in m_name, which
        /// execution reads. Any failure during the lookup, such as an unknown name, becomes a
        /// column-not-found error carrying the column and table names.
        /// </summary>
        public override void prepareSExpr(ref Type t, Object o)
        {
            try
            {
                this.m_name = this.Name.Name.Body;
                PnPColumn coldef = m_filter.Table.AllColumns[m_name];
                if (coldef.IsExpression)
                    m_filter.HasExpressionColumn = true;
                if (coldef.IsExtensionColumn)
                    m_filter.HasExtensionColumn = true;
                // Only plain stored columns are recorded in ReferencedColumns, each with the value
                // false.
                if (!coldef.IsExpression && !coldef.IsExtensionColumn)
                    m_filter.ReferencedColumns[this.m_name] = false;
                t = coldef.ColumnType; 
            }
            catch (Exception)
            {
                PnPExpressionException exx = new PnPExpressionException(EQryError.eQrySynErColumnNotFound) {
                        Parameters = { [PnPException.PARAM_COLUMNNAME] = m_name,
						               [PnPException.PARAM_TABLENAME] = m_filter.Table.Name }
					};
                throw exx;
            }
        }
        public override Object executeSExpr(Object o)
        {
            PnPRow r = (PnPRow)o;
            // Null column values come back as DBNull.Value instead of the row's own value.
            if (r.IsNull(this.m_name))
                return DBNull.Value;
            return r[this.m_name];
        }
    }
    // !\endcond

    // Produce a reference to a filter parameter 
    //
    // !\cond INTERNAL
    internal class FilterParameterReference: PnPQryParRef
    {
        protected PnPSelectFilter m_filter;

        public FilterParameterReference(PnPSelectFilter filter)
        {
            m_filter = filter;
        }
        public FilterParameterReference(FilterParameterReference other)
        {
            CopyFrom(other);
        }
        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            FilterParameterReference frr = o as FilterParameterReference;
            if(frr != null)
            {
                m_filter = frr.m_filter;
            }
        }
        public override object Clone()
        {
            return new FilterParameterReference(this);
        }

        /// <summary>
        /// The type is not known until a value is bound, so DBNull is reported here.
        /// </summary>
        public override void prepareSExpr(ref Type t, Object o)
        {
            t = typeof(DBNull);
        }
        public override Object executeSExpr(Object o)
        {
            return this.Value;
        }
        public override object Value
        {
            get
            {
                // An index past the filter's current parameter count yields DBNull.Value instead
                // of throwing. For example, Index 2 with two parameters fails the 2 < 2 test and
                // returns DBNull.
                if (this.Index < m_filter.Parameters.Count)
                    return m_filter.Parameters[this.Index].Value;
                else
                    return DBNull.Value;
            }
            // Assignments are ignored; the getter reads only from the filter's parameter list.
            set { }
        }
    }
    // !\endcond

    // Expression parser productions 
    //
    // !\cond INTERNAL
    internal class TableProduction : PnPQryProduction
    {
        protected PnPSelectFilter m_filter;

        public TableProduction(PnPSelectFilter filter)
        {
            m_filter = filter;
        }

        /// <summary>
        /// Each node made here shares this production's filter, so the flags and referenced columns
        /// recorded during prepare land on that filter.
        /// </summary>
        public override PnPQryObjectRef makeObjectRef()
        {
            return new TableColReference(m_filter);
        }
        public override PnPQryParRef makeParRef()
        {
            return new FilterParameterReference(m_filter);
        }
    }
    // !\endcond
}
