using System.Data;
using System.Data.Common;
using System.Collections;


namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPPersistentCacheDataAdapter
    {
        private PnPPersistentCache m_cache;
        private DbDataAdapter m_dbAdapter;
        private DbDataAdapter m_cacheAdapter;
        ArrayList m_datarows; //Holds rows that fail on update as dbconcurrency exception.

        public PnPPersistentCacheDataAdapter(PnPPersistentCache cache, DbDataAdapter dbAdapter, DbDataAdapter cacheAdapter)
        {
            m_cache = cache;
            m_dbAdapter = dbAdapter;
            m_cacheAdapter = cacheAdapter;
            m_datarows = null; 
        }

        public int UpdateTable(DataTable tab)
        {
            bool accepteddbrow = m_dbAdapter.AcceptChangesDuringUpdate;
            int nrows = 0;
            try
            {
                if (m_cacheAdapter != null)
                {
                    m_dbAdapter.AcceptChangesDuringUpdate = false;
                }
                nrows = m_dbAdapter.Update(tab);

                if (m_cacheAdapter != null)
                {
                    m_cache.CacheDbEngine.RowUpdated +=
                        new Autodesk.ProcessPower.DataObjects.DbEngine.PnPRowUpdatedEventHandler(this.RowUpdated);
                    try
                    {
                        m_cacheAdapter.Update(tab);
                        if (m_datarows != null)
                        {
                            foreach (DataRow row in m_datarows)
                            {
                                row.AcceptChanges();
                                row.SetAdded();
                            }
                            m_cacheAdapter.Update((DataRow[])m_datarows.ToArray(typeof(DataRow)));
                        }
                    }
                    finally
                    {
                        m_datarows = null;
                        m_cache.CacheDbEngine.RowUpdated -=
                            new Autodesk.ProcessPower.DataObjects.DbEngine.PnPRowUpdatedEventHandler(this.RowUpdated);
                    }
                }
            }
            finally
            {
                m_dbAdapter.AcceptChangesDuringUpdate = accepteddbrow;
            }
            return (nrows);
        }
        public int FillTable(DataTable tab)
        {
            return (m_dbAdapter.Fill(tab));
        }
        internal void RowUpdated(object sender, RowUpdatedEventArgs e)
        {
            if ((e.Status == UpdateStatus.ErrorsOccurred) && (e.Errors is DBConcurrencyException))
            {
                // Some rows failed on concurrency violation.  Either we can update it on the server
                // or we can't
                if (e.RecordsAffected < e.RowCount)
                {
                    //In this case, if it is an insert, we already have that row in the cache.
                    //we can ignore the concurrent update error and move on.
                    if (e.StatementType == StatementType.Insert)
                    {
                        e.Status = UpdateStatus.Continue;
                        return;
                    }
                    //In this case, somebody else deleted this datarow in the database - since Reset should have deleted
                    //this row from the cache anyway.  We can ignore error and move on.
                    if (e.StatementType == StatementType.Delete)
                    {
                        e.Status = UpdateStatus.Continue;
                        return;
                    }
                    //the concurrency violation occured for update - NEVER should occur
                    //because nobody else is ever supposed to modify our cache.
                    //Here is one situation we might encounter such a violation:
                    //1. Process A reset the cache. (T1)
                    //2. Process A modfied row 1 (T2) and committed in the database.
                    //3. Process B also decided to reset cache and it does reset.
                    //   This row, in its form at T1 has been deleted from the database in
                    //   step 2 and the cache in step 3.  Because database has been modified
                    //   after T1, the check for concurrency will fail.  Process A will throw
                    //   a concurrency exception at step 3 and this catch block will set the error
                    //   code to ignore - the row with modification made at step 2 will have been
                    //   recreated at that point by process B at step 3.
                    //   This update will still fail in the cache!
                    //   So, we watch for concurrency errors and record the row and associated adapter
                    //   and update the row in the cache provided reset hasn't occured.
                    if (e.StatementType == StatementType.Update)
                    {
                        if (m_datarows == null)
                        {
                            m_datarows = new ArrayList();
                        }
                        m_datarows.Add(e.Row);
                        e.Status = UpdateStatus.Continue;
                        return;
                    }
                }
                //Rest of the cases: update when no rows are affected, delete
                //for no rows affected, insert: we must throw concurrency exceptions.
            }
        }
    }
}
