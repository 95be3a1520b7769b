using System;
using System.Collections.Generic;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
    // Data of a row operation (new, updated or deleted row): the row and the values of its columns
    public class PnPRowUpdatedData
    {
        private Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.Ordinal);

        public PnPRowUpdatedData(string table, int rowId, DataRowState state)
        {
            TableName = table;
            RowId = rowId;
            RowState = state;
        }

        // Properties describing the row operation.
        public string TableName { get; set; }
        public int RowId { get; set; }
        public DataRowState RowState { get; set; }

        // Names of the columns with a value, in the order they were added
        public ICollection<string> Columnnames
        {
            get { return m_values.Keys; }
        }

        public void Add(string column, object value)
        {
            m_values[column] = value;
        }

        public object this[string column]
        {
            get { return m_values[column]; }
        }
    }
}
