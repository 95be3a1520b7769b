/*
 * Keeps two case-insensitive dictionaries of localized text: one loaded from a translation file
 * and one from a customization file. Each entry is keyed by table type, name, value and override,
 * joined with newlines. Assigning either file path reloads its dictionary at once. Lookups try
 * customization before translation, and within each the override key before the plain key; when
 * nothing matches, a callback may name base tables to try by the same rules. Edits go only into
 * the customization dictionary, which SaveStringTables writes as XML and CancelStringTablesEdit
 * reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace Autodesk.ProcessPower.Common
{
	/// <summary>
	/// Localized strings (display names, descriptions) read from a translation file and a customization
	/// file. Strings set through SetLocalizedString go to the customization file on SaveStringTables.
	/// File format: &lt;StringTable&gt;&lt;String Type="" Name="" Value="" [Override=""]&gt;text&lt;/String&gt;...
	/// </summary>
	public class AppStringTableReader
	{
		/// <summary>
		/// Load turns the Type attribute back into a member with Enum.Parse, and save writes it
		/// with ToString, so a file naming a member that does not exist makes loading throw.
		/// </summary>
		public enum StringTableType
		{
			eNames,
			eValueDescriptions,
			eRegularPicklistValues,
			eDrawingStatus,
			eCategory,
			eProject,
			GenericTable,
			PnIDTable,
			Drawings,
			DrawingAutogenDisplayNames,
			DrawingAutogenDescriptions,
			ProjectAutogenDisplayNames,
			ProjectAutogenDescriptions,
			ProjectCategoryDisplayNames,
			Class,
			StringTableColumnNames
		}

		/// <summary>
		/// Gives the base tables of a table in which a column is looked up when the table itself has no string.
		/// </summary>
		public interface BaseTablesCallback
		{
			StringCollection GetBaseTables(StringTableType type, string table, string column);
		}

		private string m_override;
		private string m_translationFile;
		private string m_customizationFile;
		private BaseTablesCallback m_repoCallback;
		/// <summary>
		/// Keys compare with OrdinalIgnoreCase, so names, values and overrides that differ only in
		/// case reach the same entry.
		/// </summary>
		private Dictionary<string, string> m_translation = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, string> m_customization = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public AppStringTableReader()
		{
		}

		/// <summary>
		/// The standard (DIN, ISA, ISO, JIS) whose strings take precedence.
		/// </summary>
		public string Override
		{
			get { return m_override; }
			set { m_override = value; }
		}

		public string TranslationFile
		{
			get { return m_translationFile; }
			set
			{
				m_translationFile = value;
				Load(m_translationFile, m_translation);
			}
		}

		public string CustomizationFile
		{
			get { return m_customizationFile; }
			set
			{
				// Load clears the dictionary first, so setting this path discards every string set
				// through SetLocalizedString and not yet saved.
				m_customizationFile = value;
				Load(m_customizationFile, m_customization);
			}
		}

		public BaseTablesCallback RepoCallback
		{
			get { return m_repoCallback; }
			set { m_repoCallback = value; }
		}

		public bool FindLocalizedString(StringTableType type, string name, ref string text)
		{
			return FindLocalizedString(type, name, null, ref text);
		}

		public bool FindLocalizedString(StringTableType type, string name, string value, ref string text)
		{
			// The table's own entries are tried first, and base tables are asked for only when
			// they fail. The first base, in the callback's order, that has a match wins.
			if (Find(type, name, value, ref text))
				return true;

			if (m_repoCallback != null)
			{
				StringCollection bases = m_repoCallback.GetBaseTables(type, name, value);
				if (bases != null)
				{
					foreach (string b in bases)
					{
						if (Find(type, b, value, ref text))
							return true;
					}
				}
			}
			return false;
		}

		public void SetLocalizedString(StringTableType type, string name, string value, string text)
		{
			// Stored under an empty override, so a customization entry loaded with the current
			// Override still shadows it in Find.
			m_customization[MakeKey(type, name, value, null)] = text;
		}

		/// <summary>
		/// Writes the customized strings to the customization file.
		/// </summary>
		public void SaveStringTables()
		{
			if (string.IsNullOrEmpty(m_customizationFile))
				return;

			string dir = Path.GetDirectoryName(Path.GetFullPath(m_customizationFile));
			Directory.CreateDirectory(dir);

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			using (XmlWriter writer = XmlWriter.Create(m_customizationFile, settings))
			{
				writer.WriteStartElement("StringTable");
				foreach (KeyValuePair<string, string> e in m_customization)
				{
					// The key came from MakeKey, so the parts are type, name, value and override.
					// An empty value or override is left out as an attribute, and Load reads it
					// back as empty through GetAttribute.
					string[] parts = e.Key.Split('\n');
					writer.WriteStartElement("String");
					writer.WriteAttributeString("Type", parts[0]);
					writer.WriteAttributeString("Name", parts[1]);
					if (parts[2].Length > 0)
						writer.WriteAttributeString("Value", parts[2]);
					if (parts[3].Length > 0)
						writer.WriteAttributeString("Override", parts[3]);
					writer.WriteString(e.Value ?? string.Empty);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Drops the strings set since the last save.
		/// </summary>
		public void CancelStringTablesEdit()
		{
			Load(m_customizationFile, m_customization);
		}

		private bool Find(StringTableType type, string name, string value, ref string text)
		{
			// Customization comes before translation, so edited or customized text wins over the
			// translated text.
			foreach (Dictionary<string, string> table in new Dictionary<string, string>[] { m_customization, m_translation })
			{
				string s;
				// Example: with Override "ISO", type eNames, name "Pump" and a null value, the
				// keys tried are "eNames\nPump\n\nISO" and then "eNames\nPump\n\n" in
				// customization, then the same two in translation.
				if ((!string.IsNullOrEmpty(m_override) && table.TryGetValue(MakeKey(type, name, value, m_override), out s)) ||
					table.TryGetValue(MakeKey(type, name, value, null), out s))
				{
					text = s;
					return true;
				}
			}
			return false;
		}

		private static string MakeKey(StringTableType type, string name, string value, string over)
		{
			// Null and empty name, value or override give the same key.
			return string.Join("\n", type.ToString(), name ?? string.Empty, value ?? string.Empty, over ?? string.Empty);
		}

		private static void Load(string fname, Dictionary<string, string> table)
		{
			// Clearing first means an unset or missing file leaves an empty table, not the
			// previous entries.
			table.Clear();
			if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
				return;

			XmlDocument doc = new XmlDocument();
			doc.Load(fname);
			// Only String elements directly under the root are read, and a repeated key keeps the
			// text of the last element.
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("String"))
			{
				StringTableType type = (StringTableType)Enum.Parse(typeof(StringTableType), e.GetAttribute("Type"));
				table[MakeKey(type, e.GetAttribute("Name"), e.GetAttribute("Value"), e.GetAttribute("Override"))] = e.InnerText;
			}
		}
	}
}
