/*
 * Presents the records of an open data reader as rows that are read one at a time, front to back.
 * PnPReaderRow maps each column name, case-insensitively, to its position in the supplied column
 * list and reads values from whatever record the reader is on; Next moves it to the following
 * record. The ReaderHelper subclasses offer two ways to step through results. ReaderArrayHelper
 * copies every record into memory and closes the reader before any Next call. ReaderDataHelper
 * reads straight from the live reader and keeps it open until Close.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
namespace Autodesk.ProcessPower.DataObjects
{
    class PnPReaderRow : PnPAbstractRow
    {
        public IDataReader	m_reader;
        public PnPTable		m_table;
        /// <summary>
        /// The ordinal stored for a name is its index in dcols, so dcols must list the names in the
        /// reader's own column order.
        /// </summary>
        public Dictionary<string,int> m_names;

        public PnPReaderRow( IDataReader reader, PnPTable tab,StringCollection dcols )
        {
            m_reader = reader;
            m_table = tab;
            m_names = new Dictionary<string,int>( StringComparer.OrdinalIgnoreCase );
            for(int i = 0;i < dcols.Count; i++ )
            {
                // Add throws on a duplicate, and names differing only in case count as duplicates
                // here, for example "Tag" and "TAG".
                m_names.Add( dcols[i],i );
            }
        }
        override protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the field to null after closing makes a second Dispose call skip the
                // reader.
                if (m_reader != null)
                {
                    m_reader.Close();
                    m_reader.Dispose();
                }
                m_reader = null;
            }
            base.Dispose(disposing);
        }
        public override PnPTable Table
        {
            get
            {
                return m_table;
            }
        }

        public override object this[int columnIndex]
        {
            get 
            {
                return m_reader[columnIndex];
            }
            set
            {
            }
        }

        public override object this[string column]
        {
            get 
            {
                // An unknown column name throws KeyNotFoundException from the dictionary before
                // the reader is touched.
                return this[m_names[column]];
            }
			set
			{
			}
        }

        public override bool IsNull(int columnIndex)
        {
            // DBNull.Value is a singleton, so comparing references is enough to spot a database
            // null.
            return this[columnIndex] == DBNull.Value;
        }

        public override bool IsNull(string columnName)
        {
            return this[columnName] == DBNull.Value;
        }

		public override int RowId
		{
			get
			{
				// Returns -1 when the id column was not in the name list; a DBNull id throws in
				// Convert.ToInt32.
				if( m_names.ContainsKey( PnPDatabase.PnPID ) )
				{
					return Convert.ToInt32( this[PnPDatabase.PnPID] );
				}
				return -1;
			}

			internal set
			{
			}
		}

        /// <summary>
        /// A data reader starts before its first record, so Next must return true before any value
        /// is read.
        /// </summary>
        public bool Next()
        {
            return m_reader.Read();
        }
    }

    public abstract class ReaderHelper
    {
        public abstract bool Next();
        public abstract object this[int idx] { get; }
        public abstract DataTable GetSchemaTable();
        public virtual void Close()
        {
        }
    }

    class ReaderArrayHelper : ReaderHelper
    {
        private ArrayList	m_arr;
        private object[]	m_vals;
        private int			m_pos;
        private DataTable   m_schemaTable;

        /// <summary>
        /// Each record keeps only its first nCnt fields; if nCnt exceeds the reader's field count,
        /// reader[i] throws, and the finally block still closes the reader. A null reader gives an
        /// empty helper.
        /// </summary>
        public ReaderArrayHelper(IDataReader reader, int nCnt)
        {
            m_arr = new ArrayList();
            m_pos = 0;
            m_vals = null;
            m_schemaTable = null;
            if( reader != null )
            {
                try
                {
                    m_schemaTable = reader.GetSchemaTable();
                    while( reader.Read() )
                    {
                        object[] arrx = new object[nCnt];
                        for( int i = 0;i < nCnt; i++ )
                        {
                            arrx[i] = reader[i];
                        }
                        m_arr.Add( arrx );
                    }
                }
                finally
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
        }
        public override bool Next()
        {
            if( m_arr == null || m_pos >= m_arr.Count )
            {
                // Clearing the current record makes the indexer throw after the end is reached,
                // not return stale values.
                m_vals = null;
                return false;
            }
            m_vals = (object[])m_arr[m_pos];
            m_pos++;
            return true;
        }
        public override object this[int idx] 
        {
            get
            {
                if( m_vals != null )
                    return m_vals[idx];
                // This is reached before the first successful Next and after the last one.
                throw new Exception();
            }
        }
        public override DataTable GetSchemaTable()
        {
            return m_schemaTable;
        }
    }

    class ReaderDataHelper : ReaderHelper
    {
        private IDataReader m_reader;
        public ReaderDataHelper(IDataReader reader)
        {
            m_reader = reader;
        }
        public override bool Next()
        {
            // After Close this returns false rather than failing.
            if( m_reader == null )
                return false;
            return m_reader.Read();            
        }
        public override object this[int idx]
        {
            get
            {
                if( m_reader == null )
                    throw new Exception();
                return m_reader[idx];
            }
        }
        public override void Close()
        {
            if( m_reader != null )
            {
                m_reader.Close();
                m_reader.Dispose();
            }
            m_reader = null;
        }
        public override DataTable GetSchemaTable()
        {
            if( m_reader == null )
                return null;
            return m_reader.GetSchemaTable();
        }
    }

}
