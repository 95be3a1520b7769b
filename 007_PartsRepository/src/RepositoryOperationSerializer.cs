/*
 * Serializes a repository operation for .NET serialization. GetObjectData writes the opcode and,
 * for DatabaseOp only, the byte buffer held in m_object, and the serialization constructor reads
 * them back under the same keys. DBRevertOperations hands a restored buffer to the repository
 * database's RevertOperation. Exceptions while reading or writing are swallowed, keeping whatever
 * was read or written so far.
 */
using System.Runtime.Serialization;
using System;

namespace Autodesk.ProcessPower.PartsRepository
{
	[Serializable]
	class RepositoryOperationSerializer : ISerializable
	{
		protected short m_opcode;
		protected object m_object;
		protected SerializationInfo m_info=null;

		/// <summary>
		/// For any opcode other than DatabaseOp, m_object and m_info stay null, so
		/// DBRevertOperations does nothing.
		/// </summary>
		internal RepositoryOperationSerializer(SerializationInfo info, StreamingContext context)
		{
			try
			{
				m_opcode=info.GetInt16("$$OC");

				if (m_opcode == RepositoryOperationOccurredEventArgs.DatabaseOp)
				{
					//the buffer has been serialized
					byte[] buffer = info.GetValue("$$B", typeof(byte[])) as byte[];
					m_object = buffer;
					m_info=info;
				}
			}
			catch(Exception)
			{
			}
		}

		internal RepositoryOperationSerializer(short opcode, object obj)
		{
			m_opcode=opcode;
			m_object=obj;
		}

		/// <summary>
		/// Subclasses can override how the opcode entry is written or read.
		/// </summary>
		protected virtual void GetOperationCode(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("$$OC", m_opcode);
		}

		protected virtual short ToOperationCode(SerializationInfo info, StreamingContext context)
		{
			return info.GetInt16("$$OC");
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			try
			{
				GetOperationCode(info, context);

				#region Process Database Operations
				if (this.OperationCode == RepositoryOperationOccurredEventArgs.DatabaseOp)
				{
					//Serialize the buffer
					byte[] buffer = m_object as byte[];
					info.AddValue("$$B", buffer, typeof(byte[]));
				}
				#endregion Process Database Operations
			}
			catch(Exception)
			{

			}
		}

		/// <summary>
		/// The info argument is not used.
		/// </summary>
		public virtual void DBRevertOperations(SerializationInfo info, PartsRepository pr)
		{
			byte[] buffer = m_object as byte[];
			if (buffer != null)
				pr.Database.RevertOperation(buffer);
		}

		public short OperationCode
		{
			get{return m_opcode;}
		}

		public object ObjectData
		{
			get { return m_object; }
		}

		public SerializationInfo Info
		{
			get { return m_info; }
		}
	}
}
