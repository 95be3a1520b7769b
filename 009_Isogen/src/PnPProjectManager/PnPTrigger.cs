using System;
using Autodesk.ProcessPower.DataObjects;
using System.Xml.Serialization;
using System.IO;

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// PnPTrigger collection item
	/// </summary>
	[Serializable]
	public class PnPTrigger : PnPCollectionItem, ICloneable
    {
        private PnPTriggerAction m_action;
        private string m_rule;
        private string m_tableName;
        private PnPTargetObject m_target;
        /// <summary>
		/// The constructor, no value is required.
		/// </summary>
        public PnPTrigger() : base()
		{
		}

		~PnPTrigger() 
        {
		}

		public virtual void Dispose()
        {
		}
        /// <summary>
		/// Create a copy of the object
		/// </summary>
		/// <returns>clone object</returns>
		public virtual object Clone()
        {
             PnPTrigger cloneObj = new PnPTrigger();
             cloneObj.m_action = this.m_action;
             cloneObj.Name = this.Name;
             cloneObj.m_rule = this.m_rule;
             cloneObj.m_tableName = this.m_tableName;
             cloneObj.m_target = this.m_target;
            return cloneObj;

        }
        public string RuleName
        {
            get { return m_rule; }
            set { m_rule = value; }
        }

        public string TableName
        {
            get { return m_tableName; }
            set { m_tableName = value; }
        }

        public PnPTriggerAction Action
        {
            get { return m_action; }
            set { m_action = value; }
        }

        public PnPTargetObject Target
        {
            get { return m_target; }
            set { m_target = value; }
        }
    }
    /// <summary>
    /// Collection object for Project trigger
    /// </summary>
    [XmlTypeAttribute("ProjectTriggers")]
    public class PnPTriggersCollection : PnPGenericNamedCollection<PnPTrigger>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PnPTriggersCollection() : base()
        {
        }

        /// <summary>
        /// Serialize the trigger collection to XML file
        /// </summary>
        /// <param name="filename"></param>
        public void ToXmlFile(string filename)
        {
            // Creates the file, or overwrites an existing one. Close flushes the buffered XML to
            // disk.
            StreamWriter writer = new StreamWriter(filename);

            ToXmlStreamWriter(writer);

            writer.Close();
        }

        /// <summary>
        /// Serialize the trigger collection to a XML stream.
        /// </summary>
        /// <param name="stream"></param>
        public void ToXmlStream(Stream stream)
        {
            // The writer is flushed but not closed, because closing it would also close the
            // caller's stream.
            StreamWriter writer = new StreamWriter(stream);

            ToXmlStreamWriter(writer);

            writer.Flush();
        }

        /// <summary>
        /// Serialize the trigger collection to XML text file using a StreamWriter
        /// </summary>
        /// <param name="writer"></param>
        public void ToXmlStreamWriter(StreamWriter writer)
        {
            // A serializer is built on every call; any exception from Serialize reaches the
            // caller.
            XmlSerializer serializer = new XmlSerializer(typeof(PnPTriggersCollection));

            serializer.Serialize(writer, this);
        }

        /// <summary>
        /// Deserialize a trigger collection from XML text file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static PnPTriggersCollection FromXmlFile(string filename)
        {
            // The reader is closed on both paths before the result is returned or the exception is
            // rethrown.
            StreamReader reader = new StreamReader(filename);

            PnPTriggersCollection collection = null;

            try
            {
                collection = FromXmlStreamReader(reader);
            }
            catch (Exception ex)
            {
                reader.Close();
                throw ex;
            }

            reader.Close();

            return collection;
        }

        /// <summary>
        /// Deserialize a trigger collection from an XML stream
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static PnPTriggersCollection FromXmlStream(Stream stream)
        {
            // Closing this reader also closes the stream that was passed in, on success and on
            // failure alike.
            StreamReader reader = new StreamReader(stream);

            PnPTriggersCollection collection = null;

            try
            {
                collection = FromXmlStreamReader(reader);
            }
            catch (Exception ex)
            {
                reader.Close();
                throw ex;
            }

            reader.Close();

            return collection;
        }

        /// <summary>
        /// Deserialize from XML text file using a StreamReader
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static PnPTriggersCollection FromXmlStreamReader(StreamReader reader)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(PnPTriggersCollection));

            // XmlSerializer throws InvalidOperationException for XML that does not match the type;
            // it is not caught here.
            PnPTriggersCollection collection = (PnPTriggersCollection)deserializer.Deserialize(reader);

            return collection;
        }

    }
}
