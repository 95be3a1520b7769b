using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	internal class PnPMsSQLFormatter : PnPSQLFormatter
	{
        public static String StrToSQLString(String s)
        {
            if (s != null)
            {
                string quote = @"'";

                // PWI 0x26: "'" is natively unsupported in strings so we do quoted_identifier off for 
                // filterstrings. This requires a little bit of logic to know which quote symbol to use.
                if (s.Contains(quote))
                    quote = @"""";

            	return @"N" + quote + s.Replace(quote, quote + quote) + quote;
            }

            return null;
        }

        public static String BoolToSQLString (bool b)
        {
            return b ? "'True'" : "'False'";
        }

        protected PnPMsSQLDbEngine m_dbengine;
        protected bool m_bInsertParameterValues;
	}
}
