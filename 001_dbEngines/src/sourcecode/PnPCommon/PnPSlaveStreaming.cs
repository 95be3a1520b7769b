/*
 * Walks the rows to be synchronized as triples of row id, revision and class name, the same three
 * values that CacheSynchRow stores. PnPSynchIterator defines the walk: call Next until it returns
 * false and read the three properties only after it returns true. Dispose calls Close.
 * PnPDataReaderIterator reads the triple from columns 0, 1 and 2 of an IDataReader.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using System.Data;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects
{
  internal class CacheSynchRow
  {
    internal long rowid = 0;
    internal short revision = 0;
    internal string classname = null;
  }

  /// <summary>
  /// Orders rows by rowid alone, ascending. For example, rowid 5 against 9 gives -1, and two rows
  /// with rowid 7 give 0 whatever their revision or class name. A non-CacheSynchRow argument throws
  /// on the cast.
  /// </summary>
  internal class CacheSynchRowComparer : System.Collections.IComparer
  {
    public int Compare(object x, object y)
    {
      CacheSynchRow _x;
      CacheSynchRow _y;

      _x = (CacheSynchRow)x;
      _y = (CacheSynchRow)y;

      // Comparing the rowid
      if (_x.rowid < _y.rowid)
        return (-1);

      if (_x.rowid == _y.rowid)
        return (0);

      return (1);
    }
  }

  internal abstract class PnPSynchIterator : IDisposable
  {
    public abstract bool Next();
    public abstract void Close();
    public abstract Int64 RowId
    {
      get;
    }

    public abstract Int16 Revision
    {
      get;
    }

    public abstract String ClassName
    {
      get;
    }

    #region Dispose Pattern

    /// <summary>
    /// Dispose Pattern
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose Pattern
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      // Close runs only on the disposing path, so Dispose() releases the reader and no finalizer
      // is needed.
      if (disposing)
      {
        Close();
      }
    }

    #endregion
  }

  /// <summary>
  /// PnP data reader iterator
  /// </summary>
  internal class PnPDataReaderIterator : PnPSynchIterator
  {
    #region Constructor

    /// <summary>
    /// Constructor
    /// </summary>
    public PnPDataReaderIterator(PnPDbEngine dbeng, IDataReader reader)
      : base()
    {
      m_reader = reader;
      m_dbEng = dbeng;
    }

    #endregion

    #region Abstract implementation

    /// <summary>
    /// Next
    /// </summary>
    public override bool Next()
    {
      // After Close has set the reader to null, Next returns false instead of throwing.
      if (m_reader == null)
        return (false);

      try
      {
        return (m_reader.Read());
      }
      catch (Exception e)
      {
        // The engine handles the error first, and then the original exception is rethrown with its
        // stack unchanged.
        m_dbEng.HandleException(e);
        throw;
      }
    }

    /// <summary>
    /// Close
    /// </summary>
    public override void Close()
    {
      if (m_reader != null)
      {
        m_reader.Close();
        m_reader.Dispose();
        // Nulling the reader makes a second Close, for example from Dispose, do nothing.
        m_reader = null;
      }
    }

    /// <summary>
    /// Rowid
    /// </summary>
    public override Int64 RowId
    {
      get
      {
        // Reads column 0 of the current row, so this is valid only after Next returned true. After
        // Close, m_reader is null and the call throws.
        return (m_reader.GetInt64(0));
      }
    }

    /// <summary>
    /// Revision
    /// </summary>
    public override Int16 Revision
    {
      get
      {
        return (m_reader.GetInt16(1));
      }
    }

    /// <summary>
    /// ClassName
    /// </summary>
    public override String ClassName
    {
      get
      {
        return (m_reader.GetString(2));
      }
    }

    #endregion

    #region Locals

    private IDataReader m_reader;
    private PnPDbEngine m_dbEng;

    #endregion
  }
}
