using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// The PnPPersistentCacheReader represents an object that reads result rows
    /// when executing a query/projection against the database.  The
    /// rows are read either through the filter's select command or through
    /// a view reader, in batches when a list of rowids is supplied.
    /// </summary>
    internal class PnPPersistentCacheReader : PnPRow
    {
        Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine m_dbEngine;
        PnPTable m_tab;
        StringCollection m_sellist;
        PnPSelectFilter m_filter;
        PnPRowIdArray m_rowids;
        bool m_bOpened;
        IDataReader m_reader;

        //Current position in the rowids list when reading rows in batches.
        //Set to null once it has no more rows.
        System.Collections.Generic.LinkedListNode<int> m_curitem;

        int m_idOrd;
        int m_clsOrd;
        int m_revOrd;
        int m_tsOrd;//Ordinal in the select list to find the row time stamp.
        int m_guidOrd;//Ordinals in the select list to find the row guid.


         //////////////////////////////////////////////////////////////////////
        // Construction/Desctruction


        /// <summary>
        /// Construct the reader object from the request parameters.
        /// </summary>
        public PnPPersistentCacheReader(
            Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine dbEngine,
            PnPTable tab,
            PnPSelectFilter filter,
            PnPRowIdArray rowids)
        {
            m_dbEngine = dbEngine;
            m_tab = tab;
            m_sellist = tab.SelectListColumns;
            m_filter = filter;
            m_rowids = rowids;

            m_bOpened = false;
            m_reader = null;
            m_curitem = null;

            //Defaults for indexers.
            m_idOrd = -1;
            m_clsOrd = -1;
            m_revOrd = -1;
            m_guidOrd = -1;
            m_tsOrd = -1;
        }

        /// <summary>
        /// Implementation of disposable object.  Closes the underlying reader.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        ///<summary>
        /// The cursor object interface: Next moves the cursor to the next element
        /// in the list.  The first call will move it from BOF state and if it returns
        /// false, no object exists.
        ///</summary>
        public bool Next()
        {
            if (m_rowids != null)
            {
                if (m_rowids.Count == 0)
                    return false;
            }
            if (!m_bOpened)
            {
                //If we don't have the supplied list of rowids to get, query the database
                //using the select filter.
                if (m_rowids == null)
                {
                    if ((m_filter != null) && (m_filter.CommandToExecute != null))
                    {
                        Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbSelectCommand sc =
                            m_filter.CommandToExecute as Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbSelectCommand;
                        if (sc != null)
                        {
                            m_reader = sc.Execute();
                            m_bOpened = true;
                            InitalizeColumnIndexers();
                        }
                    }
                }
            }

            if (!m_bOpened)
            {
                if ((m_rowids == null) || (m_rowids.Count <= PnPPersistentCache.BatchSize))
                {
                    //Create the reader for the affected rows, could be small subset or for
                    //the entire table.    
                    IDataReader reader = m_dbEngine.GetViewReader(
                           m_tab.PhysicalName,
                           PnPDatabase.PnPID,
                           m_rowids,
                           m_filter,
                           m_sellist,
                           false,
                           null
                           );
                    if (reader != null)
                    {
                        if (m_reader != null)
                        {
                            m_reader.Close();
                            m_reader.Dispose();
                            m_reader = null;
                        }
                        m_reader = reader;
                        m_bOpened = true;
                        InitalizeColumnIndexers();
                    }
                }
                else
                {
                    m_curitem = m_rowids.First;
                    m_bOpened = true;
                }
            }
            if (m_bOpened)
            {
                if (m_rowids == null)
                {
                    if (m_reader != null)
                        return m_reader.Read();
                }
                else
                {
                    //Otherwise we're reading rows from db in chunks of BatchSize.
                    while (true)
                    {
                        if (m_reader == null)
                        {
                            PnPRowIdArray rowids = null;
                            int nReads = 0;
                            while (m_curitem != null)
                            {
                                if (rowids == null)
                                {
                                    rowids = new PnPRowIdArray();
                                }
                                nReads++;
                                if (nReads == PnPPersistentCache.BatchSize)
                                {
                                    break;
                                }
                                rowids.AddLast(m_curitem.Value);
                                m_curitem = m_curitem.Next;
                            }
                            if ((rowids != null) && (rowids.Count > 0))
                            {
                                //Create the reader just for this batch.
                                IDataReader reader = m_dbEngine.GetViewReader(
                                       m_tab.PhysicalName,
                                       PnPDatabase.PnPID,
                                       rowids,
                                       m_filter,
                                       m_sellist,
                                       false,
                                       null
                                       );
                                if (m_reader != null)
                                {
                                    m_reader.Close();
                                    m_reader.Dispose();
                                    m_reader = null;
                                }
                                m_reader = reader;
                                m_bOpened = true;
                                InitalizeColumnIndexers();
                            }
                            else
                            {
                                //No more rows to read.
                                break;
                            }
                        }
                        if (m_reader != null)
                        {
                            if (m_reader.Read())
                                return true;
                        }
                        if (m_reader != null)
                        {
                            m_reader.Close();
                            m_reader.Dispose();
                            m_reader = null;
                        }
                    }
                }
            }
            return false;
        }
        //This function initializes the indexers for all columns we use by ordinals
        //for optimizing access.
        private void InitalizeColumnIndexers()
        {
            int i = 0;
            foreach (string col in m_sellist)
            {
                if (PnPDatabase.CompareIdentifiers(col, PnPDatabase.PnPID) == 0)
                {
                    m_idOrd = i;
                }
                else if (PnPDatabase.CompareIdentifiers(col,
                                PnPInformationSchema.PNPBASE_TABLE.CLASSNAME) == 0)
                {
                    m_clsOrd = i;
                }
                else if (PnPDatabase.CompareIdentifiers(col,
                                PnPInformationSchema.PNPBASE_TABLE.REVISION) == 0)
                {
                    m_revOrd = i;
                }
                else if (PnPDatabase.CompareIdentifiers(col,
                                PnPInformationSchema.PNPBASE_TABLE.PNPGUID) == 0)
                {
                    m_guidOrd = i;
                }
                else if (PnPDatabase.CompareIdentifiers(col,
                                PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP) == 0)
                {
                    m_tsOrd = i;
                }
                i++;
            }
        }

        /// <summary>
        /// Closes the underlying data reader.  It can be called multiple times.
        /// </summary>
        public void Close()
        {
            if (m_reader != null)
            {
                m_reader.Close();
                m_reader.Dispose();
                m_reader = null;
            }
        }


        /// <summary>
        /// Converts the row to a snapshot (no operations allowed on this row)
        /// in which the column values are cached.  If bCopyValues is not
        /// set, only the rowid is copied.
        /// </summary>
        public new PnPDirectTableRow ToDirectTableRow(bool bCopyValues)
        {
            if (bCopyValues)
            {
                bool[] selectColumnsIndexes = m_filter.SelectColumnsIndexes;
                object[] objs = new object[selectColumnsIndexes.Length];
                for (int i = 0; i < objs.Length; i++)
                {
                    if (selectColumnsIndexes[i])
                    {
                        objs[i] = m_reader[i];
                    }
                }
                return (new PnPDirectTableRow(m_tab, objs));
            }
            else
            {
                //Create the object and return it - snapshot objects created
                //with a minimum of server activity
                return (new PnPDirectTableRow(m_tab, this.RowId));
            }
        }

        internal override void SetRowStatus(int val) { }

        //returns the table instance this is a row of
        public override PnPTable Table { get { return (m_tab); } }

        /// <summary>
        /// Returns the row id of this row.
        /// </summary>
        /// <value>The row id of this event</value>
        public override int RowId
        {
            get
            {
                if (m_idOrd >= 0)
                {
                    return (Convert.ToInt32(m_reader[m_idOrd]));
                }
                return (-1);
            }
            internal set
            {
            }
        }

        /// <summary>
        ///  The current revision of this row, guid and timestamps.
        /// </summary>
        public override string ClassName
        {
            get
            {
                if (m_clsOrd >= 0)
                {
                    return (m_reader.GetString(m_clsOrd));
                }
                return (String.Empty);
            }
        }
        public override Int16 RevisionNumber
        {
            get
            {
                if (m_revOrd >= 0)
                    return (m_reader.GetInt16(m_revOrd));
                return (-1);
            }
            internal set
            {
                throw new NotImplementedException();
            }
        }
        public override Guid RowGuid
        {
            get
            {
                object gval = DBNull.Value;
                if (m_guidOrd >= 0)
                {
                    gval = m_reader[m_guidOrd];
                }
                if (gval == DBNull.Value)
                    return (new Guid());
                return (PnPHelpers.GetGuid(gval));
            }
            internal set
            {
                throw new NotImplementedException();
            }
        }
        public override Int64 Timestamp
        {
            get
            {
                object tsval = DBNull.Value;
                if (m_tsOrd >= 0)
                {
                    tsval = m_reader[m_tsOrd];
                }
                if (tsval == DBNull.Value)
                    return (0);
                return (Convert.ToInt64(tsval));
            }
            internal set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// BeginEdit puts this row into the edit mode.  Changes to the row made after
        /// this call and up to an EndEdit are treated as a transaction.
        /// </summary>
        public override void BeginEdit()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// EndEdit ends a transaction started using BeginEdit and the result
        /// of the transaction at this point is either a commit or a rollback
        /// depending on RowTransactionResult property.  This should not be
        /// called if a BeginEdit has not been called.  The row is
        /// updated in the database after this call.
        /// </summary>
        public override void EndEdit()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// CancelEdit is called to stop the recording of changes to the row.
        /// </summary>
        public override void CancelEdit()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delete is the way to remove the row from the database.  Changed values of the columns
        /// after delete will not work.
        /// </summary>
        public override void Delete()
        {
            throw new NotImplementedException();
        }


        /////<summary>
        /// The status of this row with respect to the batch, EndEdit and Updates.
        /// The cached rows always return DataRowState.Unchanged
        ///</summary>
        public override DataRowState RowState
        {
            get
            {
                return (DataRowState.Unchanged);
            }
        }

        /// <summary>
        /// All attributes indexers must go in this section.  The colname parameter should be the
        /// pnp column name, not the case variations for model attributes.  This is the name commonly used
        /// in the Table class to manipulate the table rows.
        /// </summary>
        /// <value>The object stored in the column row requested</value>
        public override object this[int columnIndex]
        {
            get
            {
                if (m_reader != null)
                    return (m_reader[columnIndex]);
                return (DBNull.Value);//As in no data.
            }
            set
            {
                throw new NotImplementedException();
            }
        }
        public override object this[string colname]
        {
            get
            {
                if (m_reader != null)
                {
                    int colordinal = Table.GetSelectColumnOrdinal(colname);
                    if (colordinal >= 0)
                        return (m_reader[colordinal]);
                    PnPColumn col = Table.AllColumns[colname];
                    if (col.IsExpression)
                    {
                        //Get the column value.
                        return (this.GetExpressionColumnValue(col));
                    }
                    else if (col.IsExtensionColumn)
                    {
                        object ret = GetExtensionColumnValue(col.Name);
                        if (ret != null)
                            return (ret);
                    }
                }
                return (DBNull.Value);//As in no data.
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// All attributes indexers must go in this section.  The PnPColumn will point
        /// to a column object in the system assigned via  PnPTable.AllColumns and will
        /// either be a model attribute or an event attribute.
        /// </summary>
        /// <value>The object stored in the column row requested</value>
        public override object this[PnPColumn col]
        {
            get
            {
                if (m_reader != null)
                {
                    return (m_reader[col.Name]);
                }
                return (DBNull.Value);//As in no data.
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// IsNull takes as argument the name of an column and returns true or
        /// false based on whether the cell is null or not.  In cases of data types
        /// which do not have a value (as in null - like BOOL,DATETIME), it will
        /// return true.
        /// </summary>
        public override bool IsNull(int colnum)
        {
            return (this[colnum] == System.DBNull.Value);
        }
        public override bool IsNull(string colname)
        {
            return (this[colname] == System.DBNull.Value);
        }


        /// <summary>
        /// IsNull takes as argument a PnPColumn object reference - to a model
        /// or event attribute and returns true or false based on whether the
        /// cell in the row is null or not.  In cases of data types
        /// which do not have a value (as in null - like BOOL,DATETIME), it will
        /// return true.
        /// </summary>
        public override bool IsNull(PnPColumn col)
        {
            return (this[col] == System.DBNull.Value);
        }

        public override void SetModified()
        {
        }
    }
}
