using System;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.Common
{
	/// <summary>
	/// Import source on a delimited text file (comma or tab, as Excel writes a "Unicode text" file).
	/// </summary>
	public class PnPCsvImportSource : PnPImportSource
	{
		private string m_fileName;
		private string m_delimiter;
		private bool m_hasHeader;
		private CsvReader m_reader;
		private StringCollection m_propertyNames;

		/// <param name="fileName">the file</param>
		/// <param name="delimiter">the field delimiter; empty: tab</param>
		/// <param name="hasHeader">the first line holds the property names</param>
		public PnPCsvImportSource(string fileName, string delimiter, bool hasHeader)
		{
			m_fileName = fileName;
			m_delimiter = delimiter;
			m_hasHeader = hasHeader;
		}

		public override void Prepare(StringCollection propertyNames)
		{
			m_reader = new CsvReader(m_fileName, string.IsNullOrEmpty(m_delimiter) ? '\t' : m_delimiter[0]);
			m_reader.Open();
			m_propertyNames = new StringCollection();
			if (m_hasHeader && propertyNames == null)
				m_propertyNames.AddRange(m_reader.FieldNames);
			else if (propertyNames != null)
				foreach (string name in propertyNames)
					m_propertyNames.Add(name);
		}

		public override StringCollection getPropertyNames()
		{
			return m_propertyNames;
		}

		public override void Dispose()
		{
			if (m_reader != null)
			{
				m_reader.Close();
				m_reader = null;
			}
		}
	}
}
