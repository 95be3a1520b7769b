using System;
using System.Data;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Row object in the table of base type, like BOLT
	/// It includes information about row editing and store the data in the DataRow.
	/// </summary>
  internal sealed class PnPBaseTableRow : PnPTableRow
	{
    private bool m_bEdited;
    private int m_rowId;   // RowId assigned to row
		/// <summary>
		///  a corresponding node in the cache list, no need to be serialized
		/// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
		private LinkedListNode<int> m_cnode; 

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="table">Owner table</param>
		/// <param name="row">Data-storage row</param>
    internal PnPBaseTableRow(PnPTable table, DataRow row)
      : base(table, row)
    {
			m_bEdited = false;
			// preinitialization
			m_rowId = System.Convert.ToInt32(row[PnPDatabase.PnPID]);
			m_cnode = null;
		}

    internal override void InitializeDataRow(DataRow row)
    {
			// This method is called by the json deserializer assuming the row was constructed with the
			// serializer, i.e. the table constructor is not called
			m_row = row;
      m_bEdited = false;
			// preinitialization
			m_rowId = System.Convert.ToInt32(row[PnPDatabase.PnPID]);
			m_cnode = null;
    }
		
    /// <summary>
    /// Returns the row id
    /// </summary>
    public override int RowId
    {
      get { return m_rowId; }
      internal set { m_rowId = value; }
    }

		/// <summary>
		/// Set or clear the row for edit mode
		/// </summary>
    internal override bool InEditMode
    {
      get { return m_bEdited; }
      set { m_bEdited = value; }
    }

    internal override PnPTableRow GetBaseRow()
    {
			// for derived class should point to the corresponding
			// row in the base class. For BaseClass this is not used
			return null;
    }

    /// <summary>
    /// Cache node associated with the row. The orderID is corresponding
    /// to the position of the row in the linked list constructed on top
    /// of table cache
    /// </summary>
    internal LinkedListNode<int> CacheNode
    {
      get { return m_cnode; }
      set { m_cnode = value; }
    }
	}
}
