/*
 * Hands out 64-bit counter values for a table column by backing each counter with a SQL Server
 * table whose identity column steps by s_increment. Prepare creates that table if needed and
 * reserves a first block. GetNextSequence inserts a row and takes the new identity as the start of
 * a block, so s_increment values can be handed out from memory before the database is touched
 * again. NextValue walks m_currcnt up to m_maxcnt, while Seed and Allocate move the identity with
 * DBCC CHECKIDENT. Each command here, except in GetCurrentSequence and Create, runs on the
 * engine's current connection and transaction.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.ExceptionServices;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPMsSQLCounter : PnPCounter
    {
	    internal PnPMsSQLCounter (PnPDbEngine engine, String tabname, String colnanme) : 
			base (engine, tabname, colnanme)
	    {
	    }

	    public override long NextValue
	    {
		    get 
		    {
			    // Once the block is used up (m_currcnt has reached m_maxcnt), a new block is
			    // reserved before a value is taken.
			    if (m_currcnt >= m_maxcnt)
			    {
				    GetNextSequence();
			    }

			    // The value is returned before advancing, so the first call after a new block
			    // yields the identity value just inserted.
			    long index = m_currcnt;
			    m_currcnt +=  1;

			    return index;
		    }
	    }

	    public override long CurrentValue
	    {
		    get
		    {
			    // Reads m_currcnt without reserving anything, so this is the value the next
			    // NextValue returns unless the block is exhausted.
			    long index = m_currcnt;

			    return index;
		    }
	    }

	    public override void Prepare()
	    {
		    Create ((PnPMsSQLDbEngine)m_dbengine, m_tabname, m_colname);
		    GetNextSequence();
	    }

	    public override void Seed (int value)
	    {
		    using (SqlCommand Cmd = new SqlCommand())
		    {
			    // enlist it in the transaction
			    Cmd.Transaction = (SqlTransaction)m_dbengine.Transaction;
			    Cmd.Connection = (SqlConnection)m_dbengine.Connection;

			    ValueType Value = value;
                string Countername = CounterName();
                var engine = (PnPMsSQLDbEngine) m_dbengine;
                string Schema = engine.Schema;

				// Reseeds the counter table's identity to the given value, then reserves a fresh
				// block from it so the in-memory range follows the new seed.
				string SearchString = "dbcc checkident ('[{0}].[{1}]',RESEED,{2})";

                Cmd.CommandText = String.Format (SearchString, Schema, Countername, Value);

			    Cmd.ExecuteNonQuery();
		    }

		    GetNextSequence();
	    }

	    public override void Allocate(int value)
	    {
		    using (SqlCommand Cmd = new SqlCommand())
		    {
			    // enlist it in the transaction
			    Cmd.Transaction = (SqlTransaction)m_dbengine.Transaction;
			    Cmd.Connection  = (SqlConnection)m_dbengine.Connection;

                var engine = (PnPMsSQLDbEngine) m_dbengine;
			    long seq;
                long cnt    = m_currcnt;
                // Rounds value plus the current count down to a multiple of s_increment, then adds
                // one step. With an increment of 10, m_currcnt 23 and value 5: 28 / 10 = 2, newtop
                // 20, seq 30.
                long startseq = (value + cnt) / s_increment;
                long newtop = (s_increment * startseq);

                seq = s_increment + newtop;

                ValueType Value = seq;

                string Countername = CounterName();
                string Schema = engine.Schema;

				string SearchString = "dbcc checkident ('[{0}].[{1}]',RESEED,{2})";

                Cmd.CommandText = String.Format (SearchString, Schema, Countername, Value);

			    Cmd.ExecuteNonQuery();

                // m_currcnt is left unchanged; only the block's upper bound moves, and Math.Max
                // means it is never lowered.
                m_maxcnt = Math.Max (seq, m_maxcnt);
		    }

		    GC.KeepAlive(this);
	    }

	    // PRIVATE PnPCounter implementation
	    override protected void GetNextSequence ()
	    {
		    using (SqlCommand Cmd = new SqlCommand())
		    {
			    // enlist it in the transaction
			    Cmd.Transaction = (SqlTransaction)m_dbengine.Transaction;
			    Cmd.Connection = (SqlConnection)m_dbengine.Connection;

                string Countername = CounterName();
                var engine = (PnPMsSQLDbEngine) m_dbengine;
                string Schema = engine.Schema;

                string Template = "select max (cnt) from [{0}].[{1}]";
				// Deleting first keeps the table at one row. The insert advances the identity by
				// s_increment, and max(cnt) returns that new identity, which starts a block of
				// s_increment values.
				string SearchString = "delete from [{0}].[{1}];" + "insert into [{0}].[{1}] (d) values (NULL);" + Template;

                Cmd.CommandText =
                    String.Format(SearchString, Schema, Countername);;

			    object obj = Cmd.ExecuteScalar();

			    m_currcnt = Convert.ToInt64 (obj);
                m_maxcnt = s_increment + m_currcnt;
		    }

		    GC.KeepAlive(this);
	    }

        protected void GetCurrentSequence()
        {
            using (SqlCommand Cmd = new SqlCommand())
            {
                // enlist it in the transaction
                Cmd.Transaction = (SqlTransaction)m_dbengine.Transaction;
                Cmd.Connection = (SqlConnection)m_dbengine.Connection;

                var name = m_dbengine.ToIdentifier((CounterName()));
                var engine = (PnPMsSQLDbEngine)m_dbengine;
                var Schema = engine.Schema;

                String Template = "select max (cnt) from [{0}].{1}";
                String SearchString = Template;

                Cmd.CommandText = String.Format(SearchString, Schema, name);

                var cntr = Convert.ToInt64(Cmd.ExecuteScalar());

                // Both bounds are set to the current maximum, so the next NextValue call finds the
                // block empty and reserves a new one.
                m_currcnt = cntr;
                m_maxcnt = cntr;
            }

             GC.KeepAlive(this);
        }

	    internal static void Create (PnPMsSQLDbEngine dbengine, String tabname, String colname)
        {
		    // An existing counter table is reused, so Create can run on every Prepare without
		    // failing on a duplicate table.
		    if (dbengine.TableExists (CounterName (tabname, colname)))
		    {
			    return;
		    }

		    String tablename = dbengine.ToIdentifier (CounterName (tabname, colname));
            string Template = string.Empty;
		    String statement;
		    String Right;
            String Schema = dbengine.Schema;
		    Template = String.Format ("Create table [{0}].{1}", Schema, tablename);

		    // The identity starts at 1 and steps by s_increment, which lets each inserted row
		    // reserve one whole block.
		    Right = "(cnt bigint identity (1,"+ s_increment + ")," + "d char (1))";
		    statement = Template + Right;

		    using (SqlCommand Cmd = new SqlCommand())
		    {
			    Cmd.CommandText = statement;
			    Cmd.Connection = (SqlConnection)dbengine.Connection;
			    Cmd.Transaction = (SqlTransaction)dbengine.Transaction;

			    Cmd.ExecuteNonQuery();
		    }
	    }

        [HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
