using System;

namespace Autodesk.ProcessPower.DataObjects
{
  /// <summary>
  /// This class is forward only enumerator for the table columns that always returns true for the Contains
  /// method. It is used as the column collection for a query table.
  /// </summary>
  internal class PnPAllColumns : PnPColumns
  {
    #region Constructor
    /// <summary>
    /// Constructor, store and store the PnPTable object
    /// </summary>
    /// <param name="tab"></param>
    internal PnPAllColumns(PnPTable tab) : base(tab)
    {
    }
    #endregion

    #region Overridden Common Collection and Enumeration Methods
    /// <summary>
    /// Returns total number of columns in the table
    /// </summary>
    public override int Count
    {
      get
      {
        return Table.ColumnsCount();
      }
    }
    /// <summary>
    /// Returns true if data is readonly
    /// </summary>
    public override bool IsReadOnly
    {
      get 
      {
        return true;
      }
    }
    /// <summary>
    /// Throws exception since this enumeration is readonly
    /// </summary>
    public override void Add(PnPColumn item)
    {
      throw new System.NotSupportedException();
    }

    /// <summary>
    /// Throws exception since this enumeration is readonly
    /// </summary>
    public override void Clear()
    {
      throw new System.NotSupportedException();
    }

    /// <summary>
    /// Throws exception since this enumeration is readonly
    /// </summary>
    public override bool Remove(PnPColumn item)
    {
      throw new System.NotSupportedException();
    }

    /// <summary>
    /// Throws exception since this enumeration is readonly
    /// </summary>
    public override bool Remove(System.String name)
    {
      throw new System.NotSupportedException();
    }

    /// <summary>
    /// Overriden method to check for the specified column exists in the underline table
    /// </summary>
    public override bool Contains(PnPColumn item)
    {
      return Contains(item.Name);
    }

    /// <summary>
    /// Overriden method to check for the specified column exists in the underline table
    /// </summary>
    public override bool Contains(System.String item)
    {
      return Table.ContainsColumn(item);
    }
    /// <summary>
    /// Overridden method to returns the indexed column from the underline table
    /// </summary>
    public override PnPColumn this[int idx]
    {
      get
      {
        return Table.FindColumn(idx);
      }
    }
    /// <summary>
    /// Overridden method to returns the column from the underline table
    /// </summary>
    public override PnPColumn this[string name]
    {
      get
      {
        return Table.FindColumn(name);
      }
    }
    #endregion
  }
}
