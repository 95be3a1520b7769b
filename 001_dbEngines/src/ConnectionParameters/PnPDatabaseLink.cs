using System;
using System.Collections.Generic;
using System.Xml;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Names a database: the engine class that serves it, a display name and the engine's
	/// connection parameters ("Data Source", UserIDParam, PasswordParam, ...).
	/// </summary>
	[Serializable]
	public class PnPDatabaseLink : PnPXDbConnectionParameters
	{
		public static string UserIDParam = "User ID";
		public static string PasswordParam = "Password";

		private string m_engine = string.Empty;
		private string m_name = string.Empty;

		public PnPDatabaseLink()
		{}

		/// <summary>
		/// Full name of the PnPDbEngine class (e.g. PnPDatabase.SQLiteEngineClass).
		/// </summary>
		public string DatabaseEngine
		{
			get { return m_engine; }
			set { m_engine = value; }
		}

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// Handed to the engine, which asks it for a provider password.
		/// </summary>
		[NonSerialized]
		private object m_pwdcallback;
		public object ProviderPasswordCallback
		{
			get { return m_pwdcallback; }
			set { m_pwdcallback = value; }
		}

		public void Add(string name, string value)
		{
			Add(new PnPXDbConnectionParameter(name, value));
		}

		/// <summary>
		/// The parameters as the engines' Connect/CreateDatabase take them.
		/// </summary>
		public Dictionary<string, object> ToDictionary()
		{
			Dictionary<string, object> dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (PnPXDbConnectionParameter p in this)
				dict[p.Name] = p.Value;
			return dict;
		}

		public void ToXmlFile(string fname)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("PnPDatabaseLink");
			root.SetAttribute("Name", Name);
			root.SetAttribute("DatabaseEngine", DatabaseEngine);
			foreach (PnPXDbConnectionParameter p in this)
			{
				XmlElement e = doc.CreateElement("Parameter");
				e.SetAttribute("Name", p.Name);
				e.SetAttribute("Value", p.Value);
				root.AppendChild(e);
			}
			doc.AppendChild(root);
			doc.Save(fname);
		}

		public static PnPDatabaseLink FromXmlFile(string fname)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(fname);
			XmlElement root = doc.DocumentElement;
			if (root == null || root.Name != "PnPDatabaseLink")
				throw new FormatException(fname);
			PnPDatabaseLink link = new PnPDatabaseLink();
			link.Name = root.GetAttribute("Name");
			link.DatabaseEngine = root.GetAttribute("DatabaseEngine");
			foreach (XmlElement e in root.GetElementsByTagName("Parameter"))
				link.Add(e.GetAttribute("Name"), e.GetAttribute("Value"));
			return link;
		}
	}
}
