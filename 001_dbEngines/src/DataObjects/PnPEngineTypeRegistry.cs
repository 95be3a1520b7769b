using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Optional map from engine class names to the assembly files that hold them, read from
	/// PnPDbEngines.xml beside this assembly:
	/// &lt;PnPEngineTypeRegistry&gt;&lt;Engine Type="class" Assembly="file.dll"/&gt;&lt;/PnPEngineTypeRegistry&gt;
	/// </summary>
	public class PnPEngineTypeRegistry
	{
		public static string RegistryFileName = "PnPDbEngines.xml";

		/// <summary>
		/// Keys compare case-insensitively, so engine types differing only in case share one entry.
		/// </summary>
		private Dictionary<string, string> m_engines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The registry file beside this assembly, or null if there is none.
		/// </summary>
		public static string GetDbEngineRegistryFile()
		{
			string fname = Path.Combine(Path.GetDirectoryName(typeof(PnPEngineTypeRegistry).Assembly.Location), RegistryFileName);
			return File.Exists(fname) ? fname : null;
		}

		public static PnPEngineTypeRegistry FromXmlFile(string fname)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(fname);
			PnPEngineTypeRegistry registry = new PnPEngineTypeRegistry();
			// A later Engine element with the same Type overwrites an earlier one. A missing
			// attribute is stored as an empty string, not null.
			foreach (XmlElement e in doc.GetElementsByTagName("Engine"))
				registry.m_engines[e.GetAttribute("Type")] = e.GetAttribute("Assembly");
			return registry;
		}

		public bool Contains(string enginetype)
		{
			return m_engines.ContainsKey(enginetype);
		}

		public string GetAssemblyFile(string enginetype)
		{
			string file = null;
			// TryGetValue leaves file null when the type is not registered.
			m_engines.TryGetValue(enginetype, out file);
			return file;
		}
	}
}
