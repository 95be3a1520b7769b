using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.SchemaConverter
{
    /// <summary>
    /// Builds the classes of a data cache from a class schema (.xsd): each named complexType is a table,
    /// derived from the type its complexContent extends (else from PnPBase), with a column for each
    /// element of a simple xs type (string length from maxLength, else 255).
    /// </summary>
    public static class PnIdSchemaConverter
    {
        private const string XS = "http://www.w3.org/2001/XMLSchema";

        /// <summary>
        /// Adds to the cache the tables and columns of the schema that it does not have yet.
        /// </summary>
        /// <param name="xsdFile">class schema</param>
        /// <param name="xmlFile">class data of the schema (not read here)</param>
        /// <param name="db">data cache</param>
        /// <param name="bNewCache">whether the cache is a new one</param>
        public static bool CreateCacheSchema(string xsdFile, string xmlFile, PnPDatabase db, bool bNewCache)
        {
            if (!File.Exists(xsdFile))
                return false;
            XmlDocument doc = new XmlDocument();
            doc.Load(xsdFile);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("xs", XS);
            Dictionary<string, XmlElement> types = new Dictionary<string, XmlElement>();
            foreach (XmlElement type in doc.SelectNodes("/xs:schema/xs:complexType[@name]", ns))
                types[type.GetAttribute("name")] = type;
            foreach (string name in types.Keys)
                AddTable(db, name, types, ns);
            return true;
        }

        private static PnPTable AddTable(PnPDatabase db, string name, Dictionary<string, XmlElement> types, XmlNamespaceManager ns)
        {
            XmlElement type = types[name];
            XmlElement ext = type.SelectSingleNode("xs:complexContent/xs:extension", ns) as XmlElement;
            string baseName = (ext != null) ? LocalName(ext.GetAttribute("base")) : PnPDatabase.PnPBase;
            PnPTable table = db.Tables.Contains(name) ? db.Tables[name] : null;
            if (table == null)
            {
                PnPTable parent = types.ContainsKey(baseName) ? AddTable(db, baseName, types, ns) : db.Tables[baseName];
                table = new PnPTable(name, parent, type.GetAttribute("abstract") == "true");
                db.Tables.Add(table);
            }
            foreach (XmlElement elem in type.SelectNodes(".//xs:element[@name]", ns))
            {
                string colName = elem.GetAttribute("name");
                if (table.Columns.Contains(colName))
                    continue;
                string xsType = LocalName(elem.GetAttribute("type"));
                XmlElement maxLength = elem.SelectSingleNode("xs:simpleType/xs:restriction/xs:maxLength", ns) as XmlElement;
                if (maxLength != null)
                    xsType = LocalName(((XmlElement)maxLength.ParentNode).GetAttribute("base"));
                Type colType = ColumnType(xsType);
                int length = (colType == typeof(string)) ? ((maxLength != null) ? int.Parse(maxLength.GetAttribute("value")) : 255) : -1;
                table.Columns.Add(new PnPColumn(colName, colType, length));
            }
            return table;
        }

        private static Type ColumnType(string xsType)
        {
            switch (xsType)
            {
                case "int": case "integer": return typeof(int);
                case "double": case "decimal": case "float": return typeof(double);
                case "boolean": return typeof(bool);
                case "dateTime": return typeof(DateTime);
                default: return typeof(string);
            }
        }

        private static string LocalName(string qname)
        {
            int i = qname.IndexOf(':');
            return (i < 0) ? qname : qname.Substring(i + 1);
        }
    }
}
