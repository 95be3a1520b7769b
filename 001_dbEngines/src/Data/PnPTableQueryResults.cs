using Autodesk.ProcessPower.Common;
#if !NETSTANDARD
using System.Data.OleDb;
#endif

namespace Autodesk.ProcessPower.DataObjects
{
	internal class PnPTableQueryResults : PnPQueryResults
	{
		protected PnPRow[] m_rows;
		protected int m_pos;
		internal PnPTableQueryResults(PnPPreparedQuery prepquery, PnPRow[] rows) : base(prepquery)
		{
			this.m_rows = rows;
			m_pos = -1;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}

		public override bool Next()
		{
			m_pos++;
			m_currentRow = null;
			if (m_rows == null || m_pos >= m_rows.Length)
			{
				return false;
			}
			return true;
		}

		public override PnPRow CurrentRow
		{
			get
			{
				if (m_rows == null || m_pos >= m_rows.Length)
				{
					return null;
				}
				if (m_currentRow == null)
				{
					m_currentRow = new PnPTableQueryResultsRow(m_prepquery, m_rows[m_pos]);
				}
				return m_currentRow;
			}
		}

		public override void Close()
		{
			m_pos = -1;
			m_rows = null;
		}
	}

	internal class PnPOrderedQueryResults : PnPQueryResults
	{
		protected PnPRow[] m_rows;
		protected int m_pos;
		internal PnPOrderedQueryResults(PnPPreparedQuery prepquery, PnPRow[] rows)
			: base(prepquery)
		{
			this.m_rows = rows;
			m_pos = -1;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}

		public override bool Next()
		{
			m_pos++;
			m_currentRow = null;
			if (m_rows == null || m_pos >= m_rows.Length)
			{
				return false;
			}
			return true;
		}

		public override PnPRow CurrentRow
		{
			get
			{
				if (m_rows == null || m_pos >= m_rows.Length)
				{
					return null;
				}
				if (m_currentRow == null)
				{
					m_currentRow = m_rows[m_pos];
				}
				return m_currentRow;
			}
		}

		public override void Close()
		{
			m_pos = -1;
			m_rows = null;
		}
	}
}
