/*
 * Jet variant of the select command. The constructor passes the table name, condition, select
 * list, distinct flag and sort order straight to the base class, and disposal forwards its flag
 * unchanged, so all query behaviour comes from PnPDbSelectCommand.
 */
using System.Collections.Specialized;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.ProcessPower.DataObjects.Expression;


namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPJetSelectCommand:PnPDbSelectCommand
    { 
        internal PnPJetSelectCommand(PnPDbEngine engine, string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
            : base(engine, tabname, condition, sellist, bDistinct, orderBy)
        {
        }
        protected override void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
