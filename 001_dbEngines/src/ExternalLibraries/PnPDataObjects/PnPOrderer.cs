/*
 * Sorts a list of rows by several columns at once. OrderArray first reads each row's values for
 * the sort columns through the supplied getter into a key array, and pairs that key with its row.
 * It then sorts the pairs with a PnPOrderer that compares keys column by column, and copies the
 * rows back into the input list in sorted order. OrderPnPRowsArray supplies a getter that reads
 * PnPRow columns by name.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPOrderer : IComparer
    {
        /// <summary>
        /// Key array positions match the order of these items, so keys must be built from this same
        /// list.
        /// </summary>
        private List<PnPPreparedSortItem> m_sortOrder;

        internal PnPOrderer(List<PnPPreparedSortItem> sortOrder)
        {
            m_sortOrder = sortOrder;
        }

        #region IComparer Members

        /// <summary>
        /// The first column whose comparison is nonzero decides, and its sign is flipped for
        /// descending columns; 0 means all key columns tie. Example: keys {1,"b"} and {1,"a"} tie
        /// on the first column, then "b" sorts after "a", so a descending second column returns a
        /// negative result.
        /// </summary>
        public int Compare(object x, object y)
        {
            KeyValuePair<object[], object> entryX = (KeyValuePair<object[], object>)x;
            KeyValuePair<object[], object> entryY = (KeyValuePair<object[], object>)y;

            object[] rowX = entryX.Key;
            object[] rowY = entryY.Key;

            int ret = 0;
            int indx = 0;
            foreach (PnPPreparedSortItem it in m_sortOrder)
            {
                object valx = rowX[indx];
                object valy = rowY[indx];

                // An override replaces the column's own comparison and is also passed the column.
                if (it.SortCompareOverride != null)
                {
                    ret = it.SortCompareOverride(valx, valy, it.SortColumn);
                }
                else
                {
                    ret = it.SortColumn.Compare(valx, valy);
                }

                indx++;
                if (ret != 0)
                {
                    if (it.SortDirection != ListSortDirection.Descending)
                    {
                        break;
                    }
                    else
                    {
                        ret = -ret;
                        break;
                    }
                }
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// A container that is not a PnPRow yields DBNull instead of throwing.
        /// </summary>
        internal static object sortValueGetter(object container, string name)
        {
            PnPRow row = container as PnPRow;
            if (row == null)
                return System.DBNull.Value;
            return row[name];
        }

        public static ArrayList OrderPnPRowsArray(ArrayList rowlist, List<PnPPreparedSortItem> orderBy)
        {
            SortValueGetter sortValueGetterFunction = new SortValueGetter(sortValueGetter);
            return OrderArray(rowlist, orderBy, sortValueGetterFunction);
        }

        public static ArrayList OrderArray(ArrayList rowlist, List<PnPPreparedSortItem> orderBy, SortValueGetter valgetter)
        {
            //
            // Simple Sorting Algorithm
            // Prepare array in the form
            // {key(sort order object array), row}
            // and then sort the array using special comparator with the size 
            // of the key part. It should be rather fast
            //
            if (orderBy == null)
            {
                // A null order list leaves the rows as given; an empty one makes every key equal.
                return rowlist;
            }

            int oby = orderBy.Count;
            ArrayList orderedlist = new ArrayList();

            foreach (object curRow in rowlist)
            {
                object[] keyval = new object[oby];
                int indx = 0;
                foreach (PnPPreparedSortItem sit in orderBy)
                {
                    keyval[indx++] = valgetter(curRow, sit.SortColumn.Name);
                }
                orderedlist.Add(new KeyValuePair<object[], object>(keyval, curRow));
            }

            PnPOrderer orderer = new PnPOrderer(orderBy);
            // ArrayList.Sort is not stable, so rows with equal keys may change their relative
            // order.
            orderedlist.Sort(orderer);

            for (int i = 0; i < orderedlist.Count; i++)
            {
                KeyValuePair<object[], object> entry = (KeyValuePair<object[], object>)orderedlist[i];
                // The caller's list is overwritten in place, and the same instance is returned.
                rowlist[i] = entry.Value;
            }
            return rowlist;
        }
    }
}
