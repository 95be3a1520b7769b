/*
 * Holds static product identification strings and an IComparer that orders DataRow objects by
 * their key columns, comparing each column's string form ordinally in order until one differs.
 */
using System;

using System.Collections;


using System.Data;

namespace Autodesk
{
    namespace ProcessPower
    {
        namespace DataObjects
        {
            public class ProductInformation
            {
                public static string ProductName = "AutoCAD Plant 3D 2024";
                public static string ProductYear = "2024";
                public static string ProductVersion = "15.0.6100.3";
            }
        }
    }
}

class DataRowStringComparer : IComparer
{
    public DataColumn[] m_pk;
    public DataRowStringComparer(DataColumn[] pk)
    {
        m_pk = pk;
    }

    public virtual int Compare(object x, object y)
    {
        int rc;
        int i;
        DataColumn[] cachedPk;
        string yval;
        DataRow xRow = (DataRow)x;
        DataRow yRow = (DataRow)y;
        rc = 0;
        i = 0;
        // Stops at the first differing column or after the last; an empty key array returns 0.
        // Example: keys ("A","2") and ("A","10") tie on "A", then ordinal "2" versus "10" is
        // positive.
        do
        {
            cachedPk = m_pk;
            if (i >= cachedPk.Length)
                break;
            string xval = Convert.ToString(xRow[cachedPk[i].ColumnName]);
            yval = Convert.ToString(yRow[m_pk[i].ColumnName]);
            rc = string.Compare(xval, yval, StringComparison.Ordinal);
            ++i;
        } while (rc == 0);
        return rc;
    }
} // DataRowStringComparer
