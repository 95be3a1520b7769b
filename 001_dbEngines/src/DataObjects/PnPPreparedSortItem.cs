/*
 * Describes one sort key and compares rows by an ordered list of such keys. RowComparer walks the
 * keys in order, reads each row's value by the key column's name and compares the two with that
 * column's Compare. The first nonzero result decides and is negated for descending keys. Rows
 * equal under every key, or compared with an empty key list, give 0.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Autodesk.ProcessPower.DataObjects
{
    internal struct PnPPreparedSortItem
    {
        private PnPColumn m_column;
        private ListSortDirection m_sortdir;

        /// <summary>
        /// Only use for expensive comparisons and adhoc queries.
        /// </summary>
        public PnPSortCompare SortCompareOverride;


        public PnPPreparedSortItem(PnPColumn col, ListSortDirection sortdir)
        {
            m_column = col;
            m_sortdir = sortdir;
            SortCompareOverride = null;
        }


        public PnPColumn SortColumn
        {
            get
            {
                return m_column;
            }
        }


        public ListSortDirection SortDirection
        {
            get
            {
                return m_sortdir;
            }
        }
    }


    internal class RowComparer : IComparer
    {
        private List<PnPPreparedSortItem> m_sortOrder;

        public RowComparer(List<PnPPreparedSortItem> sortOrder)
        {
            m_sortOrder = sortOrder;
        }


        /// <summary>
        /// Example: keys Size ascending, then Tag descending; with equal Size, the Tag comparison
        /// decides, and a negative result for Tag A against B flips positive, so B sorts first.
        /// </summary>
        public int Compare(object x, object y)
        {
            // Both arguments must be PnPRow; anything else throws InvalidCastException.
            PnPRow xRow = (PnPRow)x;
            PnPRow yRow = (PnPRow)y;

            int result = 0;
            foreach (PnPPreparedSortItem sortItem in m_sortOrder)
            {
                object xVal = xRow[sortItem.SortColumn.Name];
                object yVal = yRow[sortItem.SortColumn.Name];

                result = sortItem.SortColumn.Compare(xVal, yVal);
                if (result != 0)
                {
                    if (sortItem.SortDirection == ListSortDirection.Descending)
                    {
                        // flip the compare sign
                        result = -result;
                    }
                    break;
                }
            }
            return result;
        }
    }
}
