using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Text.RegularExpressions;

namespace Autodesk.ProcessPower.ProjectManager
{
  /// <summary>
  /// Represents a picklist item
  /// </summary>
  public class PnPPicklistItem
  {
    /// <summary>
    /// The value, defined by the end user
    /// </summary>
    protected string m_strValue;

    /// <summary>
    /// The description of the value
    /// </summary>
    protected string m_strDesc;

    protected PnPPicklist m_owner;

    protected int m_nRowId;

    #region Constructors
    internal PnPPicklistItem()
    {
      m_strValue = string.Empty;
      m_strDesc = string.Empty;
      m_owner = null;
      m_nRowId = -1;
    }
    internal PnPPicklistItem(string strValue, string strDesc)
    {
      m_strValue = strValue;
      m_strDesc = strDesc;
      m_owner = null;
      m_nRowId = -1;
    }
    #endregion

    #region Public Properties
    public string Value
    {
      get
      {
        return m_strValue;
      }
      set
      {
        if (String.Compare(m_strValue, value) == 0)
        {
          return;
        }
        // An owner is required here. An unchanged value returns above before this check, so an
        // item never counts as a duplicate of itself.
        if (m_owner.Contains(value))
        {
          throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
        }
        // handle any post modification here.
        string origValue = m_strValue;
        m_strValue = value;
        // The value is assigned first because UpdateStorage writes the fields; on failure it is
        // restored so memory and storage never diverge.
        if (!UpdateStorage())
        {
          m_strValue = origValue;
          throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
        }
      }
    }

    public string Description
    {
      get
      {
        return m_strDesc;
      }
      set
      {
        if (String.Compare(m_strDesc, value) == 0)
        {
          return;
        }
        // handle any post modification here.
        string origDesc = m_strDesc;
        m_strDesc = value;
        if (!UpdateStorage())
        {
          m_strDesc = origDesc;
          throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
        }
      }
    }

    /// <summary>
    /// Changes only the in-memory description, with no storage write and no exception.
    /// </summary>
    internal void SetDescriptionLocal(string value)
    {
      if (String.Compare(m_strDesc, value) == 0)
      {
        return;
      }
      m_strDesc = value;
    }

    protected virtual bool UpdateStorage()
    {
      bool retVal = false;
      // A row id of -1 marks an item not yet stored, so edits to a detached or unsaved item fail
      // and their setters throw.
      if (this.Project == null || m_nRowId == -1)
        return retVal;

      try
      {
        PnPDatabase pnpDB = this.Project.DataLinksManager.GetPnPDatabase();
        PnPTable pnpTable = pnpDB.Tables[Project.PICKLISTVALUESTABLE];
        PnPRow pnpRow = pnpTable.Rows.Find(m_nRowId);
        // Only a thrown exception counts as failure; when Find returns no row, nothing is written
        // but true is still returned.
        if (pnpRow != null)
        {
          pnpRow[Project.PICKLISTVALUECOLUMN] = this.m_strValue;
          pnpRow[Project.PICKLISTVALUEDESCRIPTIONCOLUMN] = this.m_strDesc;
        }
        retVal = true;
      }
      catch
      {
        // Inavlid row Id , Do nothing
      }

      return retVal;
    }
    #endregion

    #region Properties
    public PnPPicklist Owner
    {
      get { return m_owner; }
      internal set { m_owner = value; }
    }

    internal int RowId
    {
      get { return m_nRowId; }
      set { m_nRowId = value; }
    }

    protected Project Project
    {
      get
      {
        // Null unless the item belongs to a picklist whose owner is a PnPPicklistCollection.
        PnPPicklistCollection collection = null;
        if (m_owner != null)
        {
          collection = m_owner.Owner as PnPPicklistCollection;
        }
        if (collection == null)
        {
          return null;
        }
        return collection.Owner;
      }
    }
    #endregion
  }

  /// <summary>
  /// Represents a picklist item with an associated symbol
  /// </summary>
  public class PnPSymbolPicklistItem : PnPPicklistItem
  {
    protected string m_strSymbolName;

    #region Constructors
    internal PnPSymbolPicklistItem()
      : base()
    {
      m_strSymbolName = string.Empty;
    }
    internal PnPSymbolPicklistItem(string strValue, string strSymbolName)
      : base(strValue, string.Empty)
    {
      m_strSymbolName = strSymbolName;
    }
    #endregion

    #region Public Properties
    public string SymbolName
    {
      get
      {
        return m_strSymbolName;
      }
      // With no equality shortcut, even an unchanged symbol name writes storage again.
      set
      {
        string origSymbol = m_strSymbolName;
        m_strSymbolName = value;
        if (!UpdateStorage())
        {
          m_strSymbolName = origSymbol;
          // in case of failure to update, report an exception
          throw new System.Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
        }
      }
    }

    protected override bool UpdateStorage()
    {
      // The rule case is touched only after the row write succeeds; errors while updating the rule
      // are swallowed, so the result reflects the row write alone.
      bool retVal = base.UpdateStorage();
      if (retVal == true)
      {
        try
        {
          if (this.Project.Rules.Contains(m_owner.Name))
          {
            PnPClassRule rule = (PnPClassRule)(this.Project.Rules[m_owner.Name]);
            PnPSwitch pnpSwitch = (PnPSwitch)(rule.Operator);
            // Found by the current value, so a Value change must already be stored before the
            // symbol is reassigned.
            PnPCase pnpCase = pnpSwitch.FindCase((object)this.m_strValue);
            if (pnpCase != null)
            {
              pnpCase.Action = new PnPAssignment(new PnPObjectProperty(PnPObjectProperty.Styles, PnPObjectProperty.GraphicalStyle), new PnPLiteral(this.m_strSymbolName));
            }
          }
        }
        catch
        {
          //Do nothing
        }
      }
      return retVal;
    }
    #endregion
  }

  #region helpers
  /// <summary>
  /// Implements the specific compare between picklist values
  /// </summary>
  internal class PnPPicklistValueComparer : System.Collections.Generic.IComparer<string>
  {
    /// <summary>
    /// Implements the particular comparison method to 
    /// sort the picklist values.
    /// </summary>
    /// <param name="a">First string to compare</param>
    /// <param name="b">Second string to compare</param>
    /// <returns>zero - if equal, greater or less than zero otherwise</returns>
    public int Compare(string a, string b)
    {
      // Handle the null and empty strings
      if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
      {
        return string.Compare(a, b);
      }

      // if both of them are dimensions, perform a smart conversion
      // to distances
      Regex ex = new Regex(@"[\d]");
      // The distance path runs only when both strings contain a digit; otherwise they are compared
      // as plain text.
      if (ex.IsMatch(a) && ex.IsMatch(b))
      {
        try
        {
          double da = Converter.StringToDistance(a, DistanceUnitFormat.Architectural);
          double db = Converter.StringToDistance(b, DistanceUnitFormat.Architectural);
          int compareResult = da.CompareTo(db);
          // Distinct texts that convert to the same distance are ordered as text instead of
          // comparing equal, which keeps the sort order stable.
          if ((compareResult == 0) && (string.Compare(a, b) != 0))
          {
            return string.Compare(a, b);
          }

          return compareResult;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
          // do nothing
        }

        // perform a simple string conversion
        decimal aSimple;
        decimal bSimple;
        // Parsing uses the current culture, so the decimal separator depends on the locale.
        if (decimal.TryParse(a, out aSimple) && decimal.TryParse(b, out bSimple))
        {
          return aSimple.CompareTo(bSimple);
        }
      }

      // not a dimension, do a standard string comparison
      return string.Compare(a, b);
    }
  }
  #endregion
}
