using System;



namespace Autodesk.ProcessPower.DataObjects
{


	/// <summary>
	///    The PnPOperationOccurredEventArgs class provides the data for the 
	///    operation occurred event.
	/// </summary>
	public class PnPOperationOccurredEventArgs
	{
		private byte[]				m_buffer;
		private int					m_len;
		private PnPOperationCode	m_opcode;
		private object				m_opdata;

		internal PnPOperationOccurredEventArgs( PnPOperationCode opcode,
										   object opdata,
										   byte[] buffer,
										   int    len )
		{
			m_opcode	= opcode;
			m_opdata	= opdata;
			m_buffer	= buffer;
			m_len		= len;
		}

		public PnPOperationOccurredEventArgs( PnPOperationCode opcode,
			object opdata )
		{
			m_opcode	= opcode;
			m_opdata	= opdata;
			m_len		= 0;
			m_buffer	= new byte[m_len];
		}


        /// <summary>
        /// This property returns the buffer that is to be persisted...
        /// </summary>
        public byte[] Buffer
        {
            get
            {
                return m_buffer;
            }
        }

        /// <summary>
        /// This property returns the length of the buffer
        /// </summary>
        public int Length
        {
            get
            {
                return m_len;
            }
        }

        /// <summary>
        /// This property returns the operation code
        /// </summary>
        public PnPOperationCode OperationCode
        {
            get
            {
                return m_opcode;
            }
        }

        /// <summary>
        /// This property returns the operation specific data
        /// </summary>
        public object OperationData
        {
            get
            {
                return m_opdata;
            }
        }
        
	}

}
