using System;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
  /// <summary>
  /// Row object in the table of derived type, like NUT
  /// It is constructed on top of a row of base class, delegating all
  /// the properties to the base class row.
  /// Also note that derived row object itself has no EDIT mode
  /// since only the base row can be edited, but rather it calls
  /// the edit mode flag in the base table row.
  /// </summary>
  internal sealed class PnPDerivedTableRow : PnPTableRow
  {
    /// <summary>
    /// Parent object, should be assigned for each 
    /// </summary>
    PnPTableRow m_parentrow;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="table">Owner table</param>
    /// <param name="row">Should reference to base row</param>
    internal PnPDerivedTableRow(PnPTable table, DataRow row)
      : base(table, row)
    {
      m_parentrow = null;
      PnPTable base_tab = m_table.BaseTable;
      int rowid = System.Convert.ToInt32(row[PnPDatabase.PnPID]);
      if (base_tab != null)
      {
        m_parentrow = (PnPTableRow)base_tab.Rows.FindCached(rowid);
      } 
      this.RowId = rowid;
      this.InEditMode = false;
    }

    /// <summary>
    /// This constructor is used when the row is populated with the serializer
    /// and is used only inside the serializer
    /// </summary>
    /// <param name="table"></param>
    /// <param name="row"></param>
    /// <param name="baserow"></param>
    internal PnPDerivedTableRow(PnPTable table, DataRow row, PnPTableRow baserow)
      : base(table, row)
    {
      m_parentrow = baserow;
      this.InEditMode = false;
      RowId = System.Convert.ToInt32(row[PnPDatabase.PnPID]);
    }

    internal override void InitializeDataRow(DataRow row)
    {
			// This method is called by the json deserializer assuming the row was constructed with the
			// serializer, i.e. the table constructor is not called
			m_row = row;
      PnPTable base_tab = m_table.BaseTable;
      int rowid = System.Convert.ToInt32(row[PnPDatabase.PnPID]);
      if (base_tab != null)
      {
        m_parentrow = (PnPTableRow)base_tab.Rows.FindCached(rowid);
      }
      this.InEditMode = false;
      this.RowId = rowid;
    }

    /// <summary>
    /// Obtains row id from the parent row
    /// </summary>
    public override int RowId
    {
      get
      {
        // parent should exist
        return GetBaseRow().RowId;
      }
      internal set
      {
        GetBaseRow().RowId = value;
      }
    }

    /// <summary>
    /// Delegated to the parent row
    /// All row edit operations should actually be performed on the 
    /// parent base row that's why InEditMode flag applies to it rather
    /// then to separate derived rows
    /// </summary>
    internal override bool InEditMode
    {
      get { return GetBaseRow().InEditMode; }
      set { GetBaseRow().InEditMode = value; }
    }

    internal override PnPTableRow GetBaseRow()
    {
			// for derived class should point to the corresponding
			// row in the base class. For BaseClass this is not used.
      System.Diagnostics.Debug.Assert(m_parentrow != null);
			return m_parentrow;
    }
  }
}
