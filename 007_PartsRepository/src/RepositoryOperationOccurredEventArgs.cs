/*
 * Carries a repository operation's opcode, an optional byte buffer and an arbitrary value to
 * handlers; all three are set by an internal constructor and exposed read-only.
 */
using System;

namespace Autodesk.ProcessPower.PartsRepository
{
	public class RepositoryOperationOccurredEventArgs:IDisposable
	{
		public const short NoOp=0;
		public const short DatabaseOp = 1;

		private short m_opcode=NoOp;
		private byte[] m_buffer=null;
		private object m_object=null;

		internal RepositoryOperationOccurredEventArgs(short opcode, byte[] buffer, object obj)
		{
			m_buffer = buffer;
			m_opcode = opcode;
			m_object=obj;
		}

		public void Dispose()
		{

		}

		public short OpCode
		{
			get{return m_opcode;}
		}

		public byte[] Buffer
		{
			get {return m_buffer;}
		}

		/// <summary>
		/// Zero when there is no buffer.
		/// </summary>
		public int Length
		{
			get{return m_buffer!=null?m_buffer.Length:0;}
		}

		public object Value
		{
			get{return m_object;}
		}
	}
}
