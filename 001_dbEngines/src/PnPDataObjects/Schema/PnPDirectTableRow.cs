using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// Optimized row object for cases where the only values required are the row ID and index values
    /// for particular columns. For instance, when a query returns a large number of rows with only the
    /// row ID and a few indexed column values, a PnPDirectTableRow can be creates inplace of a PnPTableRow.
    /// This helps memory scalablity most. Property accesors have been made to ensure no change is 
    /// seen by the user other than the time required for retriving the values that are not stored in 
    /// a PnPDirectTableRow.
    /// </summary>
    internal sealed class PnPDirectTableRow : PnPTableRow
    {
        object m_vals;
        int m_rowId;
        bool m_delayedBeginEdit;

        internal PnPDirectTableRow(PnPTable table, object[] vals)
            :base(table,null)
        {
            m_vals = vals;
            m_rowId = Convert.ToInt32(GetValue(Table.GetSelectColumnOrdinal(PnPInformationSchema.PNPBASE_TABLE.PNPID)));
            m_delayedBeginEdit = false;
        }

        internal PnPDirectTableRow(PnPTable table, int rid)
            : base(table, null)
        {
            m_vals = null;
            m_rowId = rid;
            m_delayedBeginEdit = false;
        }

        /// <summary>
        /// Indexer to access a column value using a column object or column index. 
        /// </summary>
        /// <param name="col">The Column to be indexed.</param>
        /// <returns>The column value for the specified column.</returns>
        public override object this[PnPColumn col]
        {
            get
            {
                return this[col.Name];
            }
            set
            {
                this[col.Name] = value;
            }
        }

        public override object this[int columnIndex]
        {
            get
            {
                return this[Table.AllColumns[columnIndex]];
            }
            set
            {
                this[Table.Columns[columnIndex].Name] = value;
            }
        }

        /// <summary>
        /// Indexer to access a column value using a column name. The indexer is read-write.
        /// </summary>
        /// <param name="column">The column name to be indexed.</param>
        /// <returns> The column value for the specified column.</returns>
        public override object this[string column]
        {
            get
            {
                return this[column, DataRowVersion.Default];
            }
            set
            {               
                if ((Table != null) && (Table.Database != null))
                    Table.Database.CheckVersion();

                PnPTableRow row = GetTableRow();
                if (row == null)
                {
                    row = Table.CacheDirectRow(this, true);
                    if (row != null)
                        m_vals = row;                    
                }
                if (row != null)
                {
                    if (m_delayedBeginEdit)
                    {
                        row.BeginEdit();
                        m_delayedBeginEdit = false;
                    }
                    row[column] = value;
                }
            }
        }

        public override void SetPropertyValue(string pname, object val)
        {
            if ((Table != null) && (Table.Database != null))
                Table.Database.CheckVersion();
            
            PnPTableRow row = GetTableRow();
            if (row == null)
            {
                row = Table.CacheDirectRow(this, true);
                if (row != null)
                    m_vals = row;                
            }
            if (row != null)
            {
                if (m_delayedBeginEdit)
                {
                    row.BeginEdit();
                    m_delayedBeginEdit = false;
                }
                row.SetPropertyValue(pname, val);
            }   

        }

        //-----------------------------------------
        /// <summary>
        /// Indexer to retrieve a column value by specifying the object and the row version.
        /// </summary>
        /// <param name="col">The column object to be indexed.</param>
        /// <param name="rowver">the row version from where the column values are retrieved.</param>
        /// <returns></returns>
        public override object this[PnPColumn col, DataRowVersion rowver]
        {
            get
            {
                return this[col.Name, rowver];
            }
        }

        /// <summary>
        /// Indexer to retrive a column value by specifying the column index and the row version..
        /// </summary>
        /// <param name="columnIndex">The column index to be indexed.</param>
        /// <param name="rowver">the row version from where the column values are retrieved.</param>
        /// <returns></returns>
        public override object this[int columnIndex, DataRowVersion rowver]
        {
            get
            {
                return this[Table.AllColumns[columnIndex], rowver];
            }
        }

        public override object this[string column, DataRowVersion ver]
        {
            get 
            {
                PnPTableRow row = (PnPTableRow)Table.Rows.FindCached(RowId);    // Intentionally let row be null if not cached.
                if (row != null) // Else finish this off using a direct access on the cached row
                    return row[column, ver];

                // Not in the cache. Look up the persistent cache.
                int idx = Table.GetSelectColumnOrdinal(column);
                object[] oarr = m_vals as object[];
                if (((oarr == null) && (idx >= 0)) ||
                    ((oarr != null) && (0 <= idx) && (idx < oarr.Length) && (oarr[idx] == null)))
                {
                    if (idx >= 0)
                    {
                        using (IDataReader rdr = Table.Database.PersistentCache.GetDataRowReader(Table, RowId, false))
                        {
                            if (rdr == null)
                                return DBNull.Value;

                            try
                            {
                                if (rdr.Read())
                                {
                                    object retval = rdr[idx];
                                    // Save the other values just read from the database
                                    // (We capture the other values since it should be inexpensive. As of new a test project having about 1.4M objects and queries with potentially 12K column values the difference was only a second.
                                    if (oarr != null)
                                    {
                                        for (int i = 0; i < oarr.Length; i++)
                                        {
                                            if (oarr[i] == null)
                                                oarr[i] = rdr[i];
                                        }
                                    }                                 
                                    return retval;
                                }
                                else
                                    return DBNull.Value;
                            }
                            finally
                            {
                                rdr.Close();
                            }
                        }
                    }
                }
 
                if ((idx >= 0) && (idx < oarr.Length))
                    return GetValue(idx);

                PnPColumn col = Table.AllColumns[column];
                if (col.IsExpression)
                    return GetExpressionColumnValue(col);
                else if (col.IsExtensionColumn)
                {
                    object o = GetExtensionColumnValue(col.Name);
                    if (o != null)
                        return o;
                }

                return DBNull.Value;
            }
        }

        internal object GetValue(int columnIndex)
        {
            object[] oarr = m_vals as object[];
            if (oarr == null)
                return DBNull.Value;
            return oarr[columnIndex];
        }

        internal void GetCachedRow()
        {
            PnPTableRow row = m_vals as PnPTableRow;
            if (row == null)
            {
                row = (PnPTableRow)Table.Rows.FindCached(RowId);
                if (row != null)
                    m_vals = row;
            }
        }     

        internal PnPTableRow GetTableRow()
        {

            PnPTableRow tmp = m_vals as PnPTableRow;
            // Check if the underlying row went missing. This may happen if the cache is cleared front under you and
            // your operating on a row in orphan state with pending changes.
            if ((tmp != null) && (tmp.GetDataRowNoCheck() == null))
            {
                int rowid = this.RowId;
                PnPRow row = Table.Rows.Find(rowid);
                if (row == null)
                    throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted); // There is no obvious error code to use.

                PnPDirectTableRow dtr = row as PnPDirectTableRow;
                if (dtr != null)
                {
                    m_vals = dtr.m_vals;
                    tmp = null;
                }
                else
                {
                    m_vals = row;
                    tmp = row as PnPTableRow;
                }
            }
            return tmp;
        }

        public override void BeginEdit()
        {
            GetCachedRow();
            PnPTableRow row = m_vals as PnPTableRow;
            if (row != null)
                row.BeginEdit();
            else
                m_delayedBeginEdit = true;
        }

        public override void CancelEdit()
        {
            if (!m_delayedBeginEdit)
            {
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                    row.CancelEdit();
            }
            m_delayedBeginEdit = false;
        }

        public override void EndEdit()
        {
            if (!m_delayedBeginEdit)
            {
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                    row.EndEdit();
            }
            m_delayedBeginEdit = false;
        }


        /// <summary>
        /// Schedule this row for deletion. The actual deletion operation is not performed until it is explicitly committed through PnPTableRow.EndEdit() or
        /// PnPDatabase.Commit().
        /// </summary>       
        public override void Delete()
        {
            if ((Table != null) && (Table.Database != null))
                Table.Database.CheckVersion();
           
            GetCachedRow(); // If the underlying row is requried for canceling the delayed begin edit do a lazy cache .
            PnPTableRow row = GetTableRow();
            if (row == null)
            {
                row = Table.CacheDirectRow(this, true);
                if (row != null)
                    m_vals = row;
            }
            if (row != null)
                row.Delete();
        }

        /// <summary>
        /// Test a column using DBNull.Value comparison
        /// </summary>
        /// <param name="column">The PnPColumn object to test.</param>
        /// <returns>True if the value is DBNull.</returns>
        public override bool IsNull(PnPColumn column)
        {
            return this[column] == DBNull.Value;
        }

        /// <summary>
        /// Test a column using DBNull.Value comparison
        /// </summary>
        /// <param name="column">The name of the column to test.</param>
        /// <returns>True if the value is DBNull.</returns>
        public override bool IsNull(string column)
        {
            return this[column] == DBNull.Value;
        }

        /// <summary>
        /// Test a column using DBNull.Value comparison
        /// </summary>
        /// <param name="index">The index of the column to test.</param>
        /// <returns>True if the value is DBNull.</returns>
        public override bool IsNull(int index)
        {
            return this[index] == DBNull.Value;
        }

        /// <summary>
        /// The RowState of this row.
        /// </summary>
        public override DataRowState RowState
        {
            get 
            {
                GetCachedRow();
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                {
                    if (row.RowState == DataRowState.Detached)
                        m_vals = null; // Row was deleted 
                    else
                        return row.RowState;
                }
                return DataRowState.Unchanged;
            }
        }

        /// <summary>
        /// ForceModified forces the row state to DataRowState.Modified. If currently in a deleted state, SetModified will
        /// actually set the row state to DataRowState.Detached. No action is taken if the row state is DataRowState.Detached. 
        /// </summary>
        public override void SetModified()
        {
            GetCachedRow();
            PnPTableRow row = m_vals as PnPTableRow;
            if (row == null)
            {
                row = Table.CacheDirectRow(this, true);
                if (row != null)
                    m_vals = row;
            }
            if (row != null)
                row.SetModified();
        }

        /// <summary>
        /// Gets the ClassName for this row
        /// </summary>
        public override string ClassName
        {
            get
            {
                try
                {
                    return Convert.ToString(this[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME]);
                }
                catch (Exception ex)
                {
                    throw PnPException.Create(PnPCompletionStatus.NullSystemColumnValue, ex, Table != null ? Table.Name : String.Empty, PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);
                }
            }
        }

        /// <summary>
        /// Gets the  RevisionNumber for this row
        /// </summary>
        public override short RevisionNumber
        {
            get 
            {
                try
                {
                    return Convert.ToInt16(this[PnPInformationSchema.PNPBASE_TABLE.REVISION]);
                }
                catch (Exception e)
                {
                    throw PnPException.Create(PnPCompletionStatus.NullSystemColumnValue, e, Table != null ? Table.Name : String.Empty, PnPInformationSchema.PNPBASE_TABLE.REVISION);
                }
            }
            internal set
            {
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                    row.RevisionNumber = value;
            }
        }

        /// <summary>
        /// Gets the  Revision Id of this row.
        /// </summary>
        public override Guid RowGuid
        {
            get 
            {
                try
                {
                    return PnPHelpers.GetGuid(this[PnPInformationSchema.PNPBASE_TABLE.PNPGUID]);
                }
                catch (Exception ex)
                {
                    throw PnPException.Create(PnPCompletionStatus.NullSystemColumnValue, ex, Table != null ? Table.Name : String.Empty, PnPInformationSchema.PNPBASE_TABLE.PNPGUID);
                }
            }
            internal set
            {
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                    row.RowGuid = value;
            }
        }



        /// <summary>
        /// Gets the  Timestamp of this row.
        /// </summary>
        public override long Timestamp 
        {
            get 
            {
                try
                {
                    return Convert.ToInt64(this[PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP]);
                }
                catch (Exception ex)
                {
                    throw PnPException.Create(PnPCompletionStatus.NullSystemColumnValue, ex, Table != null ? Table.Name : String.Empty, PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP);
                }
            }
            internal set
            {
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                    row.Timestamp = value;
            }
        }

        internal override void SetRowStatus(int val)
        {
            PnPTableRow row = m_vals as PnPTableRow;
            if (row != null)
                row.SetRowStatus(val);
        }
        /// <summary>
        /// Gets the  RowId of this row.
        /// </summary>
        public override int RowId
        {
            get
            {
                return m_rowId;
            }
            [ExcludeFromCodeCoverage]
            internal set
            {
            }
        }

        /// <summary>
        /// Gets or sets the  EditMode of this row.
        /// </summary>
        internal override bool InEditMode
        {
            get
            {
                PnPTableRow row = m_vals as PnPTableRow;
                return (row != null ? row.InEditMode : false);
            }
            set
            {
                PnPTableRow row = m_vals as PnPTableRow;
                if (row != null)
                    row.InEditMode = value;
            }
        }
    }
}
