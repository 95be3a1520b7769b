/*
 * Defines the event-argument types that carry data-link, tag-registry, audition, drawing and error
 * notifications to handlers. Most are filled through internal constructors or internal setters, so
 * only this assembly sets their data. Handlers read them and, on some, write back answers: a
 * candidate tag value, Cancel and Handled flags on tag-registry events, or a Continue flag on
 * audition events. The parameterless constructors default row and drawing ids to -1 and strings to
 * empty.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;


namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>
    /// Carries one data-link action with either a relationship or an object id and row id,
    /// depending on which constructor built it.
    /// </summary>
    public class DataLinkEventArgs : IDisposable
    {
        DataLinkAction m_dlaction;
        PpObjectId m_oid;
        int m_rowid;
        PpCommonRelationship m_rel;

        /// <summary>
        /// Relationship form: the object id is set to PpObjectId.Null and the row id to -1, which
        /// lets handlers tell it apart from the object form.
        /// </summary>
        internal DataLinkEventArgs(DataLinkAction dlaction, PpCommonRelationship rel)
        {
            m_dlaction = dlaction;
            m_oid = PpObjectId.Null;
            m_rowid = -1;
            m_rel = rel;
        }




        /// <summary>
        /// Object form: m_rel is not assigned and stays null, so Relationship returns null for
        /// these events.
        /// </summary>
        internal DataLinkEventArgs(DataLinkAction dlaction, PpObjectId oid, int rowId)
        {
            m_dlaction = dlaction;
            m_oid = oid;
            m_rowid = rowId;
        }


        private void Cleanup()
        {
        }

        public int RowId
        {
            get { return m_rowid; }
        }

        public PpObjectId ObjectId
        {
            get { return m_oid; }
        }

        public PpCommonRelationship Relationship
        {
            get { return m_rel; }
        }

        public DataLinkAction Action
        {
            get { return m_dlaction; }
        }


        /// <summary>
        /// The U1 attribute marshals the flag as a single byte. Cleanup runs only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            unsafe
            {
                if (disposing)
                    this.Cleanup();

            }
        }

        /// <summary>
        /// Disposes through the virtual overload and suppresses finalization. KeepAlive keeps the
        /// object reachable until these calls return.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }

    }

    /// <summary>
    /// Lets a handler answer a tag-registry request by proposing a tag value, cancelling the action
    /// or marking it handled. Internal setters fix the request details.
    /// </summary>
    public class TagRegistryEventArgs
    {
        TagRegistryAction m_action;
        string m_tagregname;
        string m_tabname;
        string m_colname;
        int m_rowid;
        string m_tagValue;
        string m_candidateTagValue;
        bool m_valueset;
        bool m_bCancel;
        bool m_bHandled;

        /// <summary>
        /// Starts with an Undefined action, empty names and values, row id -1 and all flags false,
        /// so an instance that is never filled reports no row and no answer.
        /// </summary>
        internal TagRegistryEventArgs()
        {
            m_action = TagRegistryAction.Undefined;
            m_tagregname = string.Empty;
            m_tabname = string.Empty;
            m_colname = string.Empty;
            m_tagValue = string.Empty;
            m_candidateTagValue = string.Empty;
            m_valueset = false;
            m_rowid = -1;
            m_bCancel = false;
            m_bHandled = false;

        }

        public TagRegistryAction Action
        {
            get { return m_action; }
            internal set { m_action = value; }
        }

        public string TagRegistryName
        {
            get { return m_tagregname; }
            internal set { m_tagregname = value; }

        }

        public string TableName
        {
            get { return m_tabname; }
            internal set { m_tabname = value; }
        }

        public string ColumnName
        {
            get { return m_colname; }
            internal set { m_colname = value; }
        }

        public int RowId
        {
            get { return m_rowid; }
            internal set { m_rowid = value; }
        }

        public string TagValue
        {
            get { return m_tagValue; }
            internal set { m_tagValue = value; }
        }

        /// <summary>
        /// Write-once for handlers: only the first assignment is kept, and it sets
        /// CandidateTagValueSet. For example, setting "A" then "B" leaves "A". The value can change
        /// again only after internal code resets the flag to false.
        /// </summary>
        public string CandidateTagValue
        {

            get { return m_candidateTagValue; }
            set
            {
                if (m_valueset == false)
                {
                    m_candidateTagValue = value;
                    m_valueset = true;
                }
            }

        }

        /// <summary>
        /// Internal code can clear this so that CandidateTagValue accepts a new value. The U1
        /// attributes marshal the bool as one byte.
        /// </summary>
        public bool CandidateTagValueSet
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return m_valueset; }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            internal set { m_valueset = value; }

        }

        public bool Cancel
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return m_bCancel; }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set { m_bCancel = value; }
        }

        public bool Handled
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return m_bHandled; }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set { m_bHandled = value; }
        }
    }

    /// <summary>
    /// Describes one audition step by type, row id and tag. Handlers set Continue to false to
    /// signal stopping; both constructors start it as true.
    /// </summary>
    public class AuditionEventArgs
    {
        AuditionEventType m_type;
        int m_rowid;
        string m_tag;
        bool m_continue;

        public AuditionEventArgs(AuditionEventType t, int rowid, string tag)
        {
            m_type = t;
            m_rowid = rowid;
            m_tag = tag;
            m_continue = true;
        }

        /// <summary>
        /// Type is not assigned here and keeps the enum's zero value.
        /// </summary>
        public AuditionEventArgs()
        {
            m_tag = string.Empty;
            m_rowid = -1;
            m_continue = true;
        }

        public int RowId
        {
            get { return m_rowid; }
            set { m_rowid = value; }
        }

        public string Tag
        {
            get { return m_tag; }

            set { m_tag = value; }
        }

        public AuditionEventType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public bool Continue
        {
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set { m_continue = value; }
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return m_continue; }
        }
    }

    public class DrawingEventArgs
    {

        DrawingEventType m_type;
        int m_dwgid;
        System.Collections.Generic.Dictionary<int, int> m_rowidset;

        /// <summary>
        /// The dictionary reference is stored as given, so the caller and the handlers share the
        /// same instance.
        /// </summary>
        internal DrawingEventArgs(DrawingEventType t, int dwgid, System.Collections.Generic.Dictionary<int, int> rowidset)
        {
            m_type = t;
            m_dwgid = dwgid;
            m_rowidset = rowidset;
        }

        /// <summary>
        /// Defaults to the accepting-changes event type, drawing id -1 and a new empty map, so
        /// RowIdsSet is not null for this form.
        /// </summary>
        internal DrawingEventArgs()
        {
            m_type = DrawingEventType.ePpDwgAcceptingChanges;
            m_dwgid = -1;
            m_rowidset = new System.Collections.Generic.Dictionary<int, int>();
        }

        public int DwgId
        {
            get { return m_dwgid; }
            internal set { m_dwgid = value; }

        }
        public System.Collections.Generic.Dictionary<int, int> RowIdsSet
        {
            get { return m_rowidset; }
            internal set { m_rowidset = value; }

        }

        public DrawingEventType Type
        {
            get { return m_type; }
            internal set { m_type = value; }
        }

    }

    /// <summary>
    /// Read-only error report holding a numeric code, a message and the exception passed in at
    /// construction.
    /// </summary>
    public class ErrorOccurredEventArgs
    {
        int m_errcode;
        string m_msg;
        System.Exception m_ex;

        internal ErrorOccurredEventArgs(int errcode, string msg, System.Exception ex)
        {
            m_errcode = errcode;
            m_msg = msg;
            m_ex = ex;
        }

        public int ErrorCode { get { return m_errcode; } }

        public string ErrorMessage { get { return m_msg; } }

        public System.Exception InnerException { get { return m_ex; } }
    }
}
