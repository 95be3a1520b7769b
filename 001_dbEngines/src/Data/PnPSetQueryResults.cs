/*
 * Answers a set query by running its left and right queries, loading each one's rows into memory
 * and sorting them ascending on the set's key columns. PnPUnionSetQueryResults then merges the two
 * sorted lists one row per Next call, the way a sort-merge does. Each call keeps a lookahead row
 * per side in m_left and m_right, and m_currentRow is the row just returned. When the query is not
 * All, rows equal to the last output are skipped, so each distinct key comes out once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.Specialized;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.DataObjects
{
#region PnPSetQueryResults classes
	internal abstract class PnPSetQueryResults : PnPQueryResults
	{
		/// <summary>
		/// Enumerators over the sorted in-memory row lists; they are set once in the constructor
		/// and cleared by Close.
		/// </summary>
		protected IEnumerator m_leftEnum;
		protected IEnumerator m_rightEnum;
		/// <summary>
		/// Lookahead rows, one per side; null means that side must fetch its next row before the
		/// next comparison.
		/// </summary>
		protected PnPRow m_left;
		protected PnPRow m_right;

		/// <summary>
		/// Performs an incremental sort-merge on the left and right rowsets
		/// Note: Unlike the other QueryResults which are IDisposable and thus pass the
		/// PnPPreparedXXXQuery object as the prepquery
		/// the setqueryresults are not disposable; the query objects they contain will be disposed
		/// so we pass the prepsetquery object itself as the prepquery
		/// </summary>
		/// <param name="prepqry"></param>
#pragma warning disable IDE0290 // Use primary constructor
		internal PnPSetQueryResults(PnPPreparedSetQuery prepqry) : base(prepqry)
#pragma warning restore IDE0290 // Use primary constructor
		{
			{
				// Both inner queries run to completion here, so all their rows are held in memory
				// before the first Next.
				PnPQueryResults leftres = prepqry.LeftQuery.Execute();
				PnPQueryResults rightres = prepqry.RightQuery.Execute();
			
				ArrayList leftrows = new ArrayList();
				ArrayList rightrows = new ArrayList();

				while (leftres.Next())
				{
					leftrows.Add(leftres.CurrentRow);
				}
				while (rightres.Next())
				{
					rightrows.Add(rightres.CurrentRow);
				}

				List<PnPPreparedSortItem> leftlist = new List<PnPPreparedSortItem>();
				List<PnPPreparedSortItem> rightlist = new List<PnPPreparedSortItem>();
				
				// Only names that resolve to a table column become sort keys; unresolved names are
				// dropped from the sort but still used by cmp.
				foreach (string s in prepqry.LeftColumns)
				
				{
					PnPColumn col = prepqry.LeftQuery.GetTableColumn(s);
					if (col != null)
					{
						leftlist.Add(new PnPPreparedSortItem(col, ListSortDirection.Ascending));
						col = null;
					}
				}

				foreach (string s in prepqry.RightColumns)
				{
					PnPColumn col = prepqry.RightQuery.GetTableColumn(s);
					if (col != null)
					{
						rightlist.Add(new PnPPreparedSortItem(col, ListSortDirection.Ascending));
						col = null;
					}
				}

				// Both sides must be sorted on the same key order, or the merge in Next would emit
				// rows out of order and miss duplicates.
				leftrows = PnPOrderer.OrderPnPRowsArray(leftrows, leftlist);
				rightrows = PnPOrderer.OrderPnPRowsArray(rightrows, rightlist);

				m_leftEnum = leftrows.GetEnumerator();
				m_rightEnum = rightrows.GetEnumerator();
				// The rows are already copied into the lists, so the inner results can be closed
				// now.
				leftres.Close();
				rightres.Close();
			}
			m_left = null;
			m_right = null;
			m_currentRow = null;
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}

		public override PnPRow CurrentRow
		{
			get
			{
				return m_currentRow;
			}
		}

		/// <summary>
		/// Drops every reference, so Next must not be called after Close; the enumerators would be
		/// null.
		/// </summary>
		public override void Close()
		{
			if (m_currentRow != null)
			{
				m_currentRow = null;
			}
			if (m_left != null)
			{
				m_left = null;
			}
			if (m_right != null)
			{
				m_right = null;
			}
			if (m_leftEnum != null)
			{
				m_leftEnum = null;
			}
			if (m_rightEnum != null)
			{
				m_rightEnum = null;
			}
		}

	}

	internal class PnPUnionSetQueryResults : PnPSetQueryResults
	{
		internal PnPUnionSetQueryResults(PnPPreparedSetQuery prepqry) : base(prepqry)
		{}

		public override bool Next()
		{
			PnPPreparedSetQuery setquery = (PnPPreparedSetQuery)m_prepquery;

			// When not All, a row equal to the last output is a duplicate and is skipped. The left
			// row is read by LeftColumns, and the right row by RightColumns.
			while (m_left == null && m_leftEnum.MoveNext()) {
				m_left = (PnPRow)m_leftEnum.Current;
				if (!setquery.All && m_currentRow != null && this.cmp(m_currentRow, m_left, setquery.LeftColumns) == 0)
				{
					m_left = null;
				}
			}

			while (m_right == null && m_rightEnum.MoveNext())
			{
				m_right = (PnPRow)m_rightEnum.Current;
				if (!setquery.All && m_currentRow != null && this.cmp(m_currentRow, m_right) == 0)
				{
					m_right = null;
				}
			}

			// Both sides exhausted means the union is complete.
			if (m_left == null && m_right == null)
			{
				return false;
			}
			if (m_left != null && m_right == null)
			{
				m_currentRow = this.makeResultRow(m_left, true);
				m_left = null;
				return true;
			}
			if (m_left == null && m_right != null)
			{
				m_currentRow = this.makeResultRow(m_right, false);
				m_right = null;
				return true;
			}

			// both not null
			int c = this.cmp(m_left, m_right);

			if (c > 0) // left greater, output right
			{
				m_currentRow = this.makeResultRow(m_right, false);
				m_right = null;
				return true;
			}
			if (c < 0) // right greater, output left
			{
				m_currentRow = this.makeResultRow(m_left, true);
				m_left = null;
				return true;
			}
			// On a tie the left row is output and both sides are consumed, so a matching pair
			// yields one row.
			if (c == 0)
			{
				m_currentRow = this.makeResultRow(m_left, true);
				m_left = null;
				m_right = null;
				if (!setquery.All)
				{
					// If not all rows, then advance through and consume all dups.
					while (m_leftEnum.MoveNext())
					{
						m_left = (PnPRow)m_leftEnum.Current;
						if (this.cmp(m_currentRow, m_left, setquery.LeftColumns) == 0)
						{
							m_left = null;
							continue;
						}
						break;
					}

					// cmp returns 0 when either row is null, so this loop first fetches a right
					// row, then skips right rows equal to the output.
					while (this.cmp(m_currentRow, m_right) == 0 && m_rightEnum.MoveNext())
					{
						m_right = (PnPRow)m_rightEnum.Current;
					}
					// Clears m_right when it is still a duplicate, or when the right side ran out.
					if (this.cmp(m_currentRow, m_right) == 0)
					{
						m_right = null;
					}
				}
				return true;
			}
			return false;

		}

		public PnPSetQueryResultsRow makeResultRow(PnPRow row, bool bLeft)
		{
			return new PnPSetQueryResultsRow(m_prepquery, row, bLeft);
		}
		// rightcols: the names to read rightrow by, LeftColumns for a row of the left query (default RightColumns)
		public int cmp(PnPRow leftrow, PnPRow rightrow, StringCollection rightcols = null)
		{
			PnPPreparedSetQuery setquery = (PnPPreparedSetQuery)m_prepquery;
			// With either row null the rows compare as equal.
			if (leftrow != null && rightrow != null)
			{
				StringEnumerator leftenum = setquery.LeftColumns.GetEnumerator();
				StringEnumerator rightenum = (rightcols ?? setquery.RightColumns).GetEnumerator();
				// Columns are paired by position, and comparison stops at the shorter of the two
				// name lists.
				while (leftenum.MoveNext() && rightenum.MoveNext())
				{
					string lcol = leftenum.Current;
					string rcol = rightenum.Current;
					if (!leftrow.IsNull(lcol) && !rightrow.IsNull(rcol))
					{
						PnPColumn column = setquery.GetTableColumn(lcol);
						object leftval = leftrow[lcol];
						object rightval = rightrow[rcol];
						int c = column.Compare(leftval, rightval);
						if (c != 0)
						{
							return c;
						}
					}
					else
					{
						// A null sorts before any value, e.g. a null left and a right of 5 gives
						// -1; two nulls count as equal and the next column is tried.
						if (leftrow.IsNull(lcol) && !rightrow.IsNull(rcol))
						{
							return -1;
						}
						else {
							if (!leftrow.IsNull(lcol) && rightrow.IsNull(rcol))
							{
								return 1;
							}
						}

					}
				}


			}
			return 0;
		}
	}
#endregion PnPSetQueryResults Classes
}
