/*
 * Hands out 64-bit counter values for a table column from a Jet table whose autoincrement column
 * advances by s_increment, so only one database round trip is needed per block of values. Prepare
 * must run first: it creates the table if it is missing and loads the current maximum. NextValue
 * then serves values from memory and reserves a new block whenever the current one is used up.
 */
using System;
using System.Data.OleDb;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPJetCounter : PnPCounter
    {
        internal PnPJetCounter(PnPJetDbEngine engine, string tabname, string colnanme) : base(engine, tabname, colnanme)
        {
        }
        /// <summary>
        /// Returns the current value and then advances it. Once m_currcnt reaches m_maxcnt a new
        /// block is fetched first, so the first call after Prepare always fetches one.
        /// </summary>
        public override long NextValue
        {
            get        
            {
                if( m_currcnt >= m_maxcnt )
                {
                    GetNextSequence();
                }
                return m_currcnt++;
            }
        }
        /// <summary>
        /// Holds one past the last value NextValue returned; right after Prepare it holds the
        /// table's maximum, or 1 if the table is empty.
        /// </summary>
        public override long CurrentValue
        {
            get        
            {
                return m_currcnt;       
            }
        }
        public override void Prepare()
        {
            PnPJetCounter.Create((PnPJetDbEngine)m_dbengine, m_tabname, m_colname);
            // The table has to exist before its maximum can be read, so Create must come first.
            GetCurrentSequence();

        }
        protected override void  GetNextSequence()
        {
            using (OleDbCommand cmd = new OleDbCommand())
            {
                cmd.Transaction = (OleDbTransaction)m_dbengine.Transaction;
                cmd.Connection = (OleDbConnection)m_dbengine.Connection;


                // Emptying the table leaves only the row inserted next, so max(cnt) below reads
                // exactly the value that insert generated.
                cmd.CommandText = "delete from " + m_dbengine.ToIdentifier(CounterName());
                cmd.ExecuteNonQuery();

                cmd.CommandText = "insert into " + m_dbengine.ToIdentifier(CounterName()) + "(d) values (NULL)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "select max (cnt) from " + m_dbengine.ToIdentifier(CounterName());
                object retValue = cmd.ExecuteScalar();
                m_currcnt = Convert.ToInt64(retValue);
                // The inserted row reserves s_increment values: if the insert yields 21 and the
                // step is 10, NextValue hands out 21 through 30 before fetching again.
                m_maxcnt = m_currcnt + s_increment;
            }
        }

        protected void GetCurrentSequence()
        {
            using (OleDbCommand cmd = new OleDbCommand())
            {
                cmd.Transaction = (OleDbTransaction)m_dbengine.Transaction;
                cmd.Connection = (OleDbConnection)m_dbengine.Connection;

                cmd.CommandText = "select max (cnt) from " + m_dbengine.ToIdentifier(CounterName());
                object retValue = cmd.ExecuteScalar();
                // An empty table yields DBNull, and starting at 1 matches the counter seed.
                if (retValue == DBNull.Value)
                    m_currcnt = 1;
                else 
                    m_currcnt = Convert.ToInt64(retValue);
                // Making the limit equal to the current value marks the block as used up, which
                // forces GetNextSequence on the next NextValue.
                m_maxcnt = m_currcnt;
            }
        }

        internal static  void Create(PnPJetDbEngine dbengine, string tabname, string colname)
        {
            if (!dbengine.TableExists(CounterName(tabname, colname)))
            {
                string szSQL = string.Empty;
                szSQL += "Create table " + dbengine.ToIdentifier(CounterName(tabname, colname));
                // cnt counts from 1 in steps of s_increment; d exists so a row can be inserted
                // without naming cnt.
                szSQL += "(cnt counter (1," + s_increment + "),d char (1))";
                using (OleDbCommand cmd = new OleDbCommand())
                {
                    cmd.CommandText = szSQL;
                    cmd.Connection = (OleDbConnection)dbengine.Connection;
                    cmd.Transaction = (OleDbTransaction)dbengine.Transaction;
                    cmd.ExecuteNonQuery();
                }
            }      
        }

        /// <summary>
        /// Forwards the disposing flag unchanged to the base class.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
