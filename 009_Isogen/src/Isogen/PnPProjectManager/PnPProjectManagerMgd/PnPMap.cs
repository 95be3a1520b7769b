/*
 * A named collection item that saves itself to an XML file and loads a new instance from one,
 * using one XmlSerializer created when the type is first used.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// An import/export map of the project, kept in its own xml file of the import/export settings directory.
    /// </summary>
    [Serializable]
    [XmlType("PnPMap")]
    public class PnPMap : PnPCollectionItem
    {
        static XmlSerializer s_serializer = new XmlSerializer(typeof(PnPMap));
        string m_xmlFileName;

        public PnPMap()
        {
        }

        public string XmlFileName { get { return m_xmlFileName; } set { m_xmlFileName = value; } }

        public void ToXmlFile(string filename)
        {
            // StreamWriter replaces any existing file at that path.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                s_serializer.Serialize(writer, this);
            }
        }

        public static PnPMap FromXmlFile(string filename)
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                // Returns a new object; nothing is copied into an existing map.
                return (PnPMap)s_serializer.Deserialize(reader);
            }
        }
    }
}
