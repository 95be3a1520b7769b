using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.ProcessPower.Common
{
	/// <summary>
	/// Reads a delimited text file whose first line holds the field names. Fields may be quoted ("a, b").
	/// </summary>
	public class CsvReader
	{
		private string m_fileName;
		private char m_delimiter;
		private StreamReader m_reader;
		private string[] m_fieldNames;
		private string[] m_values;

		/// <param name="fileName">the file</param>
		/// <param name="tabDelimited">fields separated by tabs instead of commas</param>
		public CsvReader(string fileName, bool tabDelimited)
		{
			m_fileName = fileName;
			m_delimiter = tabDelimited ? '\t' : ',';
		}

		internal CsvReader(string fileName, char delimiter)
		{
			m_fileName = fileName;
			m_delimiter = delimiter;
		}

		/// <summary>
		/// Opens the file and reads the field names.
		/// </summary>
		public void Open()
		{
			m_reader = new StreamReader(m_fileName, true);
			string line = m_reader.ReadLine();
			m_fieldNames = line == null ? new string[0] : Split(line);
		}

		public string[] FieldNames
		{
			get { return m_fieldNames; }
		}

		/// <summary>
		/// Reads the next record; false at the end of the file.
		/// </summary>
		public bool Next()
		{
			string line;
			while ((line = m_reader.ReadLine()) != null)
			{
				if (line.Trim().Length == 0)
					continue;
				m_values = Split(line);
				return true;
			}
			m_values = null;
			return false;
		}

		/// <summary>
		/// The value of a field in the current record; empty where the record has no such field.
		/// </summary>
		public string this[string fieldName]
		{
			get
			{
				int index = Array.FindIndex(m_fieldNames, f => string.Compare(f, fieldName, true) == 0);
				if (index < 0 || m_values == null || index >= m_values.Length)
					return string.Empty;
				return m_values[index];
			}
		}

		public void Close()
		{
			if (m_reader != null)
			{
				m_reader.Close();
				m_reader = null;
			}
		}

		private string[] Split(string line)
		{
			List<string> fields = new List<string>();
			System.Text.StringBuilder field = new System.Text.StringBuilder();
			bool quoted = false;
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (quoted)
				{
					if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
						field.Append(line[++i]);
					else if (c == '"')
						quoted = false;
					else
						field.Append(c);
				}
				else if (c == '"' && field.Length == 0)
					quoted = true;
				else if (c == m_delimiter)
				{
					fields.Add(field.ToString());
					field.Length = 0;
				}
				else
					field.Append(c);
			}
			fields.Add(field.ToString());
			return fields.ToArray();
		}
	}
}
