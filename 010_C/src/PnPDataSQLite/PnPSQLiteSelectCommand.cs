/*
 * Builds and prepares the SQLite SELECT statement for a select command whose table, filter, column
 * list, distinct flag and sort order are held by the PnPDbSelectCommand base. Prepare formats the
 * parsed filter with the engine's filter formatter and assembles the statement text. It then has
 * the engine create a DbCommand, prepares that command and stores it in the base Command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using Autodesk.ProcessPower.DataObjects.Expression;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPSQLiteSelectCommand : Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbSelectCommand
    {
        internal PnPSQLiteSelectCommand(PnPDbEngine engine, string tabname, string condition,
                                    StringCollection sellist, bool bDistinct,
                                    List<PnPSortItem> orderBy) : 
            base(engine, tabname, condition, sellist, bDistinct, orderBy)
        {
        }

        public override void Prepare()
        {
            // The engine is checked before any formatting or command creation.
            base.DBEngine.CheckEngine();

            PnPQryNode      parsedFilter = base.ParsedFilter;
            string          whereConditionString = null;
            StringBuilder   sbQueryString;

            if(parsedFilter != null)
            {
                PnPSQLFormatter fmt = m_dbEngine.FilterFormatter;
                whereConditionString = parsedFilter.ToSQLString(fmt);
            }

            sbQueryString = new StringBuilder(16000);
            try
            {
                sbQueryString.Append("select ");
                if(base.Distinct)
                    sbQueryString.Append("distinct ");
                // A null or empty select list selects every column with *.
                if (base.SelectList == null || base.SelectList.Count == 0)
                {
                    sbQueryString.Append("*");
                }
                else
                {
                    // bFirst starts false and turns true after the first name, so a comma precedes
                    // every name but the first: names A and B give A,B after ToIdentifier.
                    bool bFirst = false;
                    foreach (string name in base.SelectList)
                    {
                        if (bFirst)
                            sbQueryString.Append(",");
                        sbQueryString.Append(m_dbEngine.ToIdentifier(name));
                        bFirst = true;
                    }
                }
                sbQueryString.Append(" from ");
                sbQueryString.Append(m_dbEngine.ToIdentifier(base.TableName));
                // A null filter, or one that formats to an empty string, adds no where clause.
                if (!string.IsNullOrEmpty(whereConditionString))
                {
                    sbQueryString.Append(" where ");
                    sbQueryString.Append(whereConditionString);
                }
                if (base.OrderBy != null && base.OrderBy.Count > 0)
                {
                    sbQueryString.Append(" order by ");
                    bool bFirst = false;
                    foreach (PnPSortItem sortItem in base.OrderBy)
                    {
                        if (bFirst)
                            sbQueryString.Append(",");
                        sbQueryString.Append(m_dbEngine.ToIdentifier(sortItem.SortColumn));
                        // Each sort column is compared without case; for example, items Name
                        // ascending and Size descending append order by Name collate nocase,Size
                        // collate nocase desc, with each name passed through ToIdentifier.
                        sbQueryString.Append(" collate nocase");
                        if (sortItem.SortDirection == ListSortDirection.Descending)
                        {
                            sbQueryString.Append(" desc");
                        }
                        bFirst = true;
                    }
                }
                DbCommand cmd = m_dbEngine.CreateCommand(sbQueryString.ToString());
                cmd.Prepare();
                base.Command = cmd;
            }
            catch(Exception exc)
            {
                // Any failure while building or preparing goes to the engine's handler and is then
                // rethrown unchanged, so Command is not assigned in that case.
                base.DBEngine.HandleException(exc);
                throw;
            }
        }
    }
}
