/*
 * Hands out long integer values from a SQLite table kept per table and column, whose single row
 * holds the top of the block of values reserved so far. Prepare creates that table if it is
 * missing and loads its maximum. NextValue then returns values from memory and goes back to the
 * database only when the block runs out, replacing the stored row with a higher top. Seed
 * overwrites the stored row and at once reserves a block above it. The database steps join the
 * engine's open transaction if there is one, and otherwise run in their own.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPSQLiteCounter : PnPCounter
    {
        internal PnPSQLiteCounter(PnPDbEngine engine, string tabname, string colname)
            : base(engine, tabname, colname)
        {
        } // PnPSQLiteCounter

        public override long NextValue
        {
            get
            {
                // Prepare leaves m_currcnt equal to m_maxcnt, so the first call after it always
                // reserves a block here. With a stored top of 0 and an s_increment of 10, calls
                // return 1 through 9. The tenth call finds 10 >= 10, reserves again from the
                // stored 10, and returns 11.
                if (m_currcnt >= m_maxcnt)
                    GetNextSequence();
                return m_currcnt++;
            } // get
        } // NextValue

        public override long CurrentValue
        {
            get
            {
                // This is the value the next NextValue call will return if the block is not used
                // up, not the value returned last.
                return m_currcnt;
            } // get
        } // CurrentValue

        /// <summary>
        /// Must run before NextValue, so that the table exists and both in-memory fields come from
        /// its stored maximum.
        /// </summary>
        public override void Prepare()
        {
            Create((PnPSQLiteEngine)m_dbengine, m_tabname, m_colname);
            GetCurrentSequence();
        } // Prepare()

        protected void GetCurrentSequence()
        {
            PnPSQLiteEngine tmpEngine = m_dbengine as PnPSQLiteEngine;
            if (tmpEngine != null)
                tmpEngine.CheckEngine();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = (SQLiteConnection)m_dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)m_dbengine.Transaction;
                    cmd.CommandText = "select max (cnt) from " + m_dbengine.ToIdentifier(CounterName());
                    object resObj = cmd.ExecuteScalar();
                    long res = 0;
                    // On an empty table, max returns DBNull, which is read as 0.
                    if (resObj != System.Convert.DBNull)
                        res = Convert.ToInt64(resObj);
                    // Setting both fields to the stored top marks the block as used up, so
                    // NextValue reserves a fresh block before it returns anything.
                    m_currcnt = res;
                    m_maxcnt = res;
                } // using cmd
            }
            catch (Exception exc)
            {
                if (tmpEngine != null)
                    tmpEngine.HandleException(exc);
                throw;
            }
        } // GetCurrentSequence()

        protected override void GetNextSequence()
        {
            bool StartedTransaction = false;
            PnPSQLiteEngine tmpEngine = m_dbengine as PnPSQLiteEngine;
            if (tmpEngine != null)
                tmpEngine.CheckEngine();
            try
            {
                // A transaction started here is the only one committed or rolled back here. The
                // read, delete and insert below therefore apply together, either in the caller's
                // transaction or in this one.
                if (m_dbengine.Transaction == null)
                {
                    m_dbengine.StartTransaction();
                    StartedTransaction = true;
                } // if

                // Read current sequence value
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    // get the max value present in the nexseq table 
                    cmd.Connection = (SQLiteConnection)m_dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)m_dbengine.Transaction;
                    cmd.CommandText = "select max (cnt) from " + m_dbengine.ToIdentifier(CounterName());
                    object resObj = cmd.ExecuteScalar();
                    long res = 0;
                    if (resObj != System.Convert.DBNull)
                        res = Convert.ToInt64(resObj);
                    // The block starts one past the stored top, and m_maxcnt becomes the new
                    // stored top. The values from res+1 up to res+s_increment-1 are handed out
                    // before the next reservation.
                    m_currcnt = res + 1;
                    m_maxcnt = res + s_increment;
                } // using cmd 

                // delete the current value present in the next sequence table
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = (SQLiteConnection)m_dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)m_dbengine.Transaction;
                    // Removing every row keeps the table at one row, so later max queries see only
                    // the newest reserved top.
                    cmd.CommandText = "delete from " + m_dbengine.ToIdentifier(CounterName());
                    cmd.ExecuteNonQuery();
                }

                // insert the new value to the sequence table
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = (SQLiteConnection)m_dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)m_dbengine.Transaction;
                    cmd.CommandText = "insert into " + m_dbengine.ToIdentifier(CounterName()) + " values (" + m_maxcnt.ToString() + ",NULL)";
                    cmd.ExecuteNonQuery();
                }
                if (StartedTransaction)
                    m_dbengine.CommitTransaction();
            }
            catch (Exception exc)
            {
                // A transaction the caller opened is left for the caller to end. The exception is
                // passed to the engine's handler and then rethrown unchanged.
                if (StartedTransaction)
                    m_dbengine.RollbackTransaction();
                if (tmpEngine != null)
                    tmpEngine.HandleException(exc);
                throw;
            }
        } // GetNextSequence()
        public override void Seed(int value)
        {
            bool StartedTransaction = false;
            PnPSQLiteEngine tmpEngine = m_dbengine as PnPSQLiteEngine;
            if (tmpEngine != null)
                tmpEngine.CheckEngine();
            try
            {
                if (m_dbengine.Transaction == null)
                {
                    m_dbengine.StartTransaction();
                    StartedTransaction = true;
                } // if transaction
                // delete the current value present in the next sequence table
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = (SQLiteConnection)m_dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)m_dbengine.Transaction;
                    // As in GetNextSequence, the table is emptied so that the inserted seed
                    // becomes the only row and therefore the maximum.
                    cmd.CommandText = string.Format("delete from {0}", m_dbengine.ToIdentifier(CounterName()));
                    cmd.ExecuteNonQuery();
                } // delete from table

                // insert the new value to the sequence table
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = (SQLiteConnection)m_dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)m_dbengine.Transaction;
                    cmd.CommandText = string.Format("insert into {0} values ({1},NULL)", m_dbengine.ToIdentifier(CounterName()), value);
                    cmd.ExecuteNonQuery();
                } // insert value to table
                if (StartedTransaction)
                    m_dbengine.CommitTransaction();
            }
            catch (Exception exc)
            {
                if (StartedTransaction)
                    m_dbengine.RollbackTransaction();
                if (tmpEngine != null)
                    tmpEngine.HandleException(exc);
                throw;
            }
            // This runs after the seed is stored. It reads the seeded value back as the maximum,
            // so the first NextValue afterwards returns value+1.
            GetNextSequence();
        } // Seed()


        internal static void Create(PnPSQLiteEngine dbengine, string tabname, string colname)
        {
            // Returning early when the table exists lets Prepare call this on every counter
            // without error.
            if (dbengine.TableExists(PnPCounter.CounterName(tabname, colname)))
                return; // We already created once. We don't need to do it again
            PnPSQLiteEngine tmpEngine = dbengine;
            if (tmpEngine != null)
                tmpEngine.CheckEngine();
            
            String sql = String.Empty;
            sql = "Create table " + dbengine.ToIdentifier(PnPCounter.CounterName(tabname, colname));
            // Inserts always give cnt explicitly and NULL for d, so cnt alone carries the stored
            // top.
            sql += "(cnt integer primary key autoincrement,d char (1))";
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = (SQLiteConnection)dbengine.Connection;
                    cmd.Transaction = (SQLiteTransaction)dbengine.Transaction;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exc)
            {
                if (tmpEngine != null)
                    tmpEngine.HandleException(exc);
                throw;
            }
        } // Create
    }
}
