/*
 * Describes the registry that the factory lookup reads: a named collection of part entries, each
 * holding an assembly file path and a factory type name, written to and read from XML through one
 * shared XmlSerializer. FromXmlFile and FromXmlStream wrap their input in a StreamReader, hand it
 * to FromXmlStreamReader, and close it whether the read succeeds or fails. The CanDeserialize
 * overloads check whether input has the registry's root element without building the object. Every
 * read ignores DTDs and sets no XmlResolver.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PlantInstance
{
	[Serializable]
	[XmlType("ProjectPartType", IncludeInSchema=false)]
	public class PnPProjectPartType : PnPCollectionItem
    {
        string m_assembly;
        string m_facttype;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor; the factory type stays null until it
		/// is set.
		/// </summary>
		public PnPProjectPartType()
        {
            m_assembly = string.Empty;            
        }

        public PnPProjectPartType(string partName, string assembly, string ftype) : base(partName)
        { 
            m_assembly = assembly;
            m_facttype = ftype;
        }

        public string AssemblyFile { get { return m_assembly; } set { m_assembly = value; } }
        public string FactoryType { get { return m_facttype; } set { m_facttype = value; } }
	}

	[Serializable]
	[XmlType("ProjectPartRegistry", IncludeInSchema=false)]
	public class PnPProjectPartRegistry : PnPGenericNamedCollection<PnPProjectPartType>
	{
		internal static XmlSerializer s_serializer = new XmlSerializer(typeof(PnPProjectPartRegistry));

		public PnPProjectPartRegistry()
		{
		}

		/// <summary>
		/// A name that is already present only has its assembly file updated. A new entry also uses
		/// the type name as its factory type, so Add("Pipe", "p.dll") gives FactoryType "Pipe".
		/// </summary>
		void Add(string type, string assembly)
		{
			if (this.Contains(type))
			{
				this[type].AssemblyFile = assembly;
				return;
			}

            Add(new PnPProjectPartType(type, assembly, type));
		}

		public string GetAssemblyFile(string type)
		{
			return this[type].AssemblyFile;
		}

		public void SetAssembly(string type, string assembly)
		{
			this[type].AssemblyFile = assembly;
		}

		public void ToXmlFile(string filename)
		{
			// StreamWriter(filename) replaces any existing file at that path.
			StreamWriter writer = new StreamWriter(filename);
			ToXmlStreamWriter(writer);
			writer.Close();
		}

		void ToXmlStream(Stream stream)
		{
			StreamWriter writer = new StreamWriter(stream);
			ToXmlStreamWriter(writer);
			writer.Close();
		}

		void ToXmlStreamWriter(StreamWriter writer)
		{
			s_serializer.Serialize(writer, this);
		}

		/// <summary>
		/// Any exception, including a missing file, makes this return false.
		/// </summary>
		public static bool CanDeserialize(string filename)
		{
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(filename);
                return CanDeserialize(reader);
            }
            catch
            {
                // might throw a File not found exception.
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return false;
		}

		static bool CanDeserialize(Stream stream)
		{
			StreamReader reader = new StreamReader(stream);
			try
			{
				return CanDeserialize(reader);
			}
			catch
			{
				reader.Close();
			}

			return false;
		}

		// Same function as above, but here for explicit overriding
		public static bool CanDeserialize(StreamReader reader)
		{
			XmlTextReader xmlReader = new XmlTextReader(reader);
			xmlReader.DtdProcessing = DtdProcessing.Ignore;
			xmlReader.XmlResolver = null;
			// Returns true when the root element matches what the serializer expects; the rest of
			// the content is not validated.
			return s_serializer.CanDeserialize(xmlReader);
		}

		public static PnPProjectPartRegistry FromXmlFile(string filename)
		{
			// Let the good deserializers throw while holding the reader
			StreamReader reader = new StreamReader(filename);
            PnPProjectPartRegistry map = null;
			try { map = FromXmlStreamReader(reader); }
			catch (Exception ex) { reader.Close(); throw ex; }

			reader.Close();
			return map;
		}

		public static PnPProjectPartRegistry FromXmlStream(Stream stream)
		{
			// Let the good deserializers throw while holding the reader
			StreamReader reader = new StreamReader(stream);
            PnPProjectPartRegistry map = null;
			try { map = FromXmlStreamReader(reader); }
			catch (Exception ex) { reader.Close(); throw ex; }

			reader.Close();
			return map;
		}

		static PnPProjectPartRegistry FromXmlStreamReader(StreamReader reader)
		{
			XmlSerializer serializer = s_serializer;

			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;

			// Can throw an assortment of exceptions:
			//	InvalidOperation - if the data is valid xml but fails to deserialize
			using (XmlReader xmlReader = XmlReader.Create(reader, settings))
			{
				object obj = serializer.Deserialize(xmlReader);
				return ((PnPProjectPartRegistry)obj);
			}
		}
	} 
}
