using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    class PnPJetSQLFormatter : PnPSQLFormatter
    {
        protected PnPJetDbEngine m_dbengine = null;
        protected bool m_bInsertParameterValues;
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
        public static string BoolToSQLString(bool b)
        {
            if (b)
                return "True" ;
            else
                return "False" ;
        }
    }
}
