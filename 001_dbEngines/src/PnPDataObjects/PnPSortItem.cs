using System;
using System.ComponentModel;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Provides information about a sort key (column and direction).
	/// </summary>
	[Serializable()]
	public struct PnPSortItem
	{
		/// <summary>Instance Data</summary>
		private string m_colname;
		private ListSortDirection m_sortdir;
		/// <summary>Constructors</summary>
		/// <param name="colname">Column name.</param>
		/// <param name="sortdir">Sort direction.</param>
		public PnPSortItem(string colname, ListSortDirection sortdir)
		{
			m_colname = colname;
			m_sortdir = sortdir;
		}
		/// <summary>Properties</summary>
		public string SortColumn
        {
            set                   {m_colname = value;}
            get                   {return m_colname;}
        }
        public ListSortDirection SortDirection
        {
            set                   {m_sortdir = value;}
            get                   {return m_sortdir;}
        }

    }
}
