using System;
using System.Data.Common;

using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
    internal class ColRefNameFormater : PnPSQLFormatter
    {
        public ColRefNameFormater()
        {
        }


        public override string ToSQLString(PnPIdent ident)
        {
            return ident.Body;
        }
    }

    /// <summary>
    /// Column reference that may be used within expressions.
    /// </summary>
    internal class QueryColReference : PnPQryObjectRef
    {
        protected PnPQuery m_query;
        protected string m_name;

        /// <summary>
        /// Creates a column reference.
        /// </summary>
        /// <param name="query">The PnPQuery that this expression is for.</param>
        public QueryColReference(PnPQuery query)
        {
            m_query = query;
        }


        public QueryColReference(QueryColReference other)
        {
            CopyFrom(other);
            m_query = other.m_query;
        }


        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            QueryColReference other = o as QueryColReference;
            if (other != null)
            {
                m_query = other.m_query;
            }
        }


        public override object Clone()
        {
            return new QueryColReference(this);
        }


        /// <summary>
        /// Prepares the expression to be executed.
        /// </summary>
        /// <param name="t">The .NET type of the expression.</param>
        /// <param name="o">The expression.</param>
        public override void prepareSExpr(ref System.Type t, object o)
        {
            try
            {
                m_name = Name.ToSQLString(new ColRefNameFormater());

                // find it in the detached row
                PnPColumn col = m_query.FindColumnInResults(m_name);
                if (col == null)
                {
                    throw new PnPExpressionException(EQryError.eQrySynErColumnNotFound)
                    {
                        Parameters = { [PnPException.PARAM_COLUMNNAME] = m_name }
                    };
                }
                t = col.ColumnType;
            }
            catch (Exception)
            {
                throw new PnPExpressionException(EQryError.eQrySynErColumnNotFound)
                {
                    Parameters = { [PnPException.PARAM_COLUMNNAME] = m_name }
                };
            }
        }


        /// <summary>
        /// Executes the expressions on the rows.
        /// </summary>
        /// <param name="o">The row to execute within.</param>
        /// <returns>The column value in the row.</returns>
        public override object executeSExpr(object o)
        {
            PnPRow row = (PnPRow)o;
            if (row.IsNull(m_name))
            {
                return DBNull.Value;
            }
            return row[m_name];
        }
    }


    /// <summary>
    /// A QueryProduction is used to generate references to detached rows columns from SQL fragments.
    /// </summary>
    internal class QueryProduction : PnPQryProduction
    {
        protected PnPQuery m_query;


        /// <summary>
        /// Create a QueryProduction.
        /// </summary>
        /// <param name="query">The PnPQuery production is for.</param>
        public QueryProduction(PnPQuery query)
        {
            m_query = query;
        }


        /// <summary>
        /// Creates a QueryColReference string.
        /// </summary>
        /// <returns>Returns a QueryColReference object.</returns>
        public override PnPQryObjectRef makeObjectRef()
        {
            return new QueryColReference(m_query);
        }
    }
}
