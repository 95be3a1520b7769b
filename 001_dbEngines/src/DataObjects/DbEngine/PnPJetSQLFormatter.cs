/*
 * Turns query expression nodes and identifiers into Jet SQL text, using Jet's own spellings for
 * string, bool and Guid values and for parameter references. The engine supplies identifier
 * delimiting and parameter names. The constructor flag picks whether parameter references become
 * those names or have their current values written inline.
 */
using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    class PnPJetSQLFormatter : PnPSQLFormatter
    {
        protected PnPJetDbEngine m_dbengine = null;
        protected bool m_bInsertParameterValues;

        /// <param name="engine">Database engine</param>
        /// <param name="bInsertParameterValues">true to write parameter values into the SQL, false for parameter names</param>
        public PnPJetSQLFormatter(PnPJetDbEngine engine, bool bInsertParameterValues)
        {
            m_dbengine = engine;
            m_bInsertParameterValues = bInsertParameterValues;
        }

        /// <summary>
        /// Formats string, bool and Guid literals and parameter references the Jet way; null lets other nodes format themselves.
        /// </summary>
        public override string ToSQLString(PnPQryNode node)
        {
            object val = null;
            if (node.Type() == EQryNodeType.eQryLit)
                val = ((PnPQryLiteral)node).Data;
            else if (node.Type() == EQryNodeType.eQryParRef)
            {
                PnPQryParRef reference = (PnPQryParRef)node;
                if (!m_bInsertParameterValues)
                    return m_dbengine.MakeParameterName(reference.Name.Body);
                val = reference.Value;
                // Parameter values other than string, bool and Guid use the generic literal
                // format; these three fall through to the Jet formats below.
                if (!(val is string || val is bool || val is Guid))
                    return PnPQryLiteral.ToSQLLiteral(val);
            }
            if (val is string)
                return StrToSQLString((string)val);
            if (val is bool)
                return BoolToSQLString((bool)val);
            if (val is Guid)
                return "{guid {" + val.ToString() + "}}";
            // Null covers literals of any other type as well as every other node kind.
            return null;
        }

        /// <summary>
        /// Delimits identifiers for Jet.
        /// </summary>
        public override string ToSQLString(PnPIdent ident)
        {
            return m_dbengine.ToIdentifier(ident.Body);
        }

        /// <summary>
        /// Quotes with single quotes, or with double quotes when the text contains a single quote,
        /// doubling each occurrence of the chosen quote: it's "x" becomes "it's ""x""". Null input
        /// returns null.
        /// </summary>
        public  static string StrToSQLString(string s)
        {
            if( s !=null )
            {
                string strQuote = "'";
                if( s.Contains(strQuote))
                    strQuote = "\"";
                return strQuote + s.Replace(strQuote, strQuote + strQuote) + strQuote;
            }
            return null;
        }
        /// <summary>
        /// Writes Jet boolean literals as the words True and False.
        /// </summary>
        public static string BoolToSQLString(bool b)
        {
            if (b)
                return "True" ;
            else
                return "False" ;
        }
    }
}
