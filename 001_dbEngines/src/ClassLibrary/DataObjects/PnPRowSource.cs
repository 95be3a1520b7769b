using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices; // For COMException
using System.Security.Permissions;
using System.ComponentModel;

namespace Autodesk.ProcessPower.DataObjects {
public class PnPRowSourceEventArgs {
    private PnPRowView      m_row;
    private int             m_rowid = -1;
    private PnPPropertyDescriptor   m_propdsc;
    private PnPRowSourceAction  m_action;
    private object          m_args;
    private string          m_tabname = string.Empty;
    
    /// <summary>
    /// Initializes event arguments for a row.
    /// </summary>
    public PnPRowSourceEventArgs(PnPRowSourceAction action, PnPRowView row, int rowid, object innterargs) {
        m_action = action;
        m_row = row;
        m_rowid = rowid;
        m_propdsc = null;
        m_args = innterargs;
    }
    
    /// <summary>
    /// Initializes event arguments for a row id.
    /// </summary>
    public PnPRowSourceEventArgs(PnPRowSourceAction action, int rowid, object innterargs) {
        m_action = action;
        m_row = null;
        m_rowid = rowid;
        m_propdsc = null;
        m_args = innterargs;
    }
    
    /// <summary>
    /// Initializes event arguments for a property descriptor.
    /// </summary>
    public PnPRowSourceEventArgs(PnPRowSourceAction action, PnPPropertyDescriptor propdsc, object innterargs) {
        m_action = action;
        m_row = null;
        m_rowid = -1;
        m_propdsc = propdsc;
        m_args = innterargs;
    }

    /// <summary>
    /// Gets action type for this event.
    /// </summary>
    public PnPRowSourceAction Action { get { return(m_action); } }
    
    /// <summary>
    /// Gets row for this event.
    /// </summary>
    public PnPRowView Row { get { return(m_row); } }
    
    /// <summary>
    /// Gets row id for this event.
    /// </summary>
    public int RowId { get { return(m_rowid); } }
    
    /// <summary>
    /// Gets row table name for this event.
    /// </summary>
    public string TableName { get { return(m_tabname); } }
    
    /// <summary>
    /// Gets internal event arguments for this event.
    /// </summary>
    public object InnerArgs { get { return(m_args); } }

    /// <summary>
    /// Gets property descriptor for this event.
    /// </summary>
    public PnPPropertyDescriptor PropertyDescriptor { get { return(m_propdsc); } }
};

/// <summary>
/// Abstract source of rows for a PnPDataView. Describes its columns, selects and creates rows,
/// and broadcasts row source events.
/// </summary>
public abstract class PnPRowSource : IDisposable {
    protected PnPRowSourceEventHandler m_RowSourceEvent;
    protected PnPDataView      m_dataview;

    public PnPRowSource() {
        m_dataview = null;
    }
    
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    protected virtual void Dispose(bool disposing) {}
    
    public PnPDataView DataView { get { return(m_dataview); } set { m_dataview = value; } }
    
    public abstract List<KeyValuePair<PnPTable, PnPColumn>> Describe();
    
    public abstract PnPQualifiedName Name { get; }

    /// <summary>
    /// Gets whether the RowSource overriding this method allows adding a new PnPRowView
    /// </summary>
    public abstract bool AllowNew { get;}
    
    /// <summary>
    /// Gets whether the RowSource overriding this method allows the editing of PnPRowViews
    /// </summary>
    public abstract bool AllowEdit { get; }

    /// <summary>
    /// Gets whether the RowSource overriding this method allows deleting a PnPRowView
    /// </summary>
    public abstract bool AllowRemove { get;}

    public abstract PnPRowView NewRow();

    /// <summary>
    /// Evaluates a filter and returns the matching rows
    /// </summary>
    public abstract PnPRowView[] Select(string filter, PnPRowIdArray rowids);
    
    public abstract System.Collections.ArrayList DescribeColumns();
    
    /// <summary>
    /// Event is broadcast when the Row Source is being Refreshed or one of its rows has been inserted/changed/deleted
    /// </summary>
    public event PnPRowSourceEventHandler RowSourceEventOccurred { 
        add { m_RowSourceEvent += value; } 
        remove { m_RowSourceEvent -= value; }
    }

    protected void FireRowSourceEventOccurred(PnPRowSourceEventArgs args) {
        if (m_RowSourceEvent != null) m_RowSourceEvent(this, args);
    }
}

}
