using System;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Definition of an index on columns of a table (PnPDatabase.CreateIndex / GetIndex).
	/// </summary>
	public class PnPTableIndex
	{
		private string m_name;
		private string m_tabname;
		private StringCollection m_columns;

		public PnPTableIndex(string name, string tableName, StringCollection columns)
		{
			m_name = name;
			m_tabname = tableName;
			m_columns = columns;
		}

		public string Name
		{
			get { return m_name; }
		}

		public string TableName
		{
			get { return m_tabname; }
		}

		public StringCollection Columns
		{
			get { return m_columns; }
		}
	}
}
