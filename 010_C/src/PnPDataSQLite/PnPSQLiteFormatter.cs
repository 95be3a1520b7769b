/*
 * Turns query-expression nodes and identifiers into SQLite text for a PnPSQLiteEngine. String,
 * bool and Guid literals become a quoted string, True/False or an X'..' hex blob literal. A
 * parameter reference becomes either its current value in that same literal form or an engine-made
 * parameter name, chosen by the constructor flag. Identifiers and parameter names are produced by
 * the engine, so the formatter keeps no state beyond its two fields.
 */
using System;
using System.Text;
using System.Data.Common;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPSQLiteFormatter : PnPSQLFormatter
    {
        private PnPSQLiteEngine m_dbengine;
        private bool            m_bInsertParameterValues;
        
        /// <summary>
        /// Parameter Constructor
        /// </summary>
        /// <param name="engine">Database engine</param>
        /// <param name="bInsertParameterValues">true for formatting a query for viewer, false for DB query</param>
        public PnPSQLiteFormatter(PnPSQLiteEngine engine, bool bInsertParameterValues)
        {
            m_dbengine = engine;
            m_bInsertParameterValues = bInsertParameterValues;
        }

        /// <summary>
        /// Formats literal and value par ref to database specific literals.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public override string ToSQLString(PnPQryNode node)
        {
            // Only string, bool and Guid literals and parameter references are formatted here; any
            // other literal type or node type reaches the final return and yields null.
            if (node.Type() == EQryNodeType.eQryLit)
            {
                PnPQryLiteral literal = (PnPQryLiteral)node;
                if(literal.DataType == typeof(string))
                    return StrToSQLString((string)literal.Data);
                if(literal.DataType == typeof(bool))
                    return BoolToSQLString((bool)literal.Data);
                if(literal.DataType == typeof(Guid))
                    return GuidToSQLString((Guid)literal.Data);
            }

            else if (node.Type() == EQryNodeType.eQryParRef)
            {
                PnPQryParRef reference = (PnPQryParRef)node;

                // When values are inlined, string, bool and Guid values get the same SQLite forms
                // as literals, while a null value or a value of another type goes to
                // PnPQryLiteral.ToSQLLiteral.
                if (m_bInsertParameterValues)
                {
                    // Direct values for placeholders
                    object val = reference.Value;
                    if(val != null)
                    {
                        if(val.GetType() == typeof(string))
                            return StrToSQLString((string)val);
                        if(val.GetType() == typeof(bool))
                            return BoolToSQLString((bool)val);
                        if(val.GetType() == typeof(Guid))
                            return GuidToSQLString((Guid)val);
                    }
                    return PnPQryLiteral.ToSQLLiteral(val);
                }
                else // Use parameter names
                    return m_dbengine.MakeParameterName(reference.Name.Body);
            }
            return null;
        }

        /// <summary>
        /// Encloses identifiers in square brackets if needed
        /// </summary>
        /// <param name="ident"></param>
        /// <returns></returns>
        public override string ToSQLString(PnPIdent ident)
        {
            return m_dbengine.ToIdentifier(ident.Body);
        }
        /// <summary>
        /// A null string yields null rather than a literal; for example O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string StrToSQLString(string s)
        {
            if(s != null)
            {
                // Embedded ' characters are doubled so the value stays one string literal
                return String.Format("'{0}'", s.Replace("'", "''"));
            }
            return null;
        }

        private static string BoolToSQLString(bool b)
        {
            // Booleans are written as the bare words True and False, not as 1 or 0.
            return b ? "True" : "False";
        }

        /// <summary>
        /// Writes the Guid as an SQLite blob literal: its 16 bytes in Guid.ToByteArray order, each
        /// as two upper-case hex digits, give X' followed by 32 digits and a closing quote.
        /// ToByteArray reverses the first three groups, so the digit order differs from
        /// Guid.ToString.
        /// </summary>
        private static string GuidToSQLString(Guid val)
        {
            StringBuilder   sb = new StringBuilder(64);
            byte[]          arr = val.ToByteArray();

            sb.Append("X'");
            foreach(byte b in arr)
            {
                sb.Append(b.ToString("X2"));
            }
            sb.Append("'");
            return sb.ToString();
        }
    }
}
