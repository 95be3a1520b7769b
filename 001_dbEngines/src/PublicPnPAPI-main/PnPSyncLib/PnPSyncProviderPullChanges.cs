/*
 * Orders DataRow objects by key columns, turning each key value into a string and comparing
 * ordinally, column by column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    internal class DataRowStringComparer : System.Collections.IComparer
    {
        private DataColumn[] m_pk;
        public DataRowStringComparer(DataColumn[] pk)
        {
            m_pk = pk;
        }

        public virtual Int32 Compare(Object x, Object y)
        {
            DataRow row1 = (DataRow)x;
            DataRow row2 = (DataRow)y;
            int res = 0;
            // Stops at the first key column that differs; with no key columns the rows compare
            // equal.
            for (int i = 0; ((res == 0) && (i < m_pk.Length)); i++)
            {

                string strx = Convert.ToString(row1[m_pk[i].ColumnName]);
                string stry = Convert.ToString(row2[m_pk[i].ColumnName]);
                // Text order, so a numeric key of 10 sorts before 9.
                res = String.Compare(strx, stry, StringComparison.Ordinal);
            }
            return res;
        }
    }
}
