/*
 * Defines the exception type for data-link failures, which pairs a DLStatus code with an optional
 * message and inner exception. Native status results go through ThrowError. It throws only for
 * non-OK codes, attaches any exception stored beforehand in the shared static InternalException,
 * then clears that field.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>
    /// ErrorCode holds the status. The message-only constructors set it to Failed, and the
    /// parameterless one leaves the enum's zero value.
    /// </summary>
    public class DLException : Exception, IDisposable
    {
        protected DLStatus m_error;
        private static System.Exception m_exception = null;

        public DLException(string msg, System.Exception ex) : base(msg, ex)
        { m_error = DLStatus.Failed; }

        public DLException(string msg) : base(msg)
        { m_error = DLStatus.Failed; }

        public DLException(DLStatus stat, string msg, System.Exception ex) : base(msg, ex)
        { m_error = stat; }

        public DLException(DLStatus stat, string msg) : base(msg)
        { m_error = stat; }

        public DLException(DLStatus stat)
        {
            m_error = stat;
        }

        public DLException()
        {

        }

        private void Cleanup()
        {
        }

        /// <summary>
        /// Builds an exception with an empty message, so Message falls back to the status name.
        /// </summary>
        public static DLException Create(DLStatus error, System.Exception ex)
        {
            return new DLException(error, string.Empty,ex);
        }

        public static DLException Create(DLStatus error)
        {
            return new DLException(error);
           
        }

        public DLStatus ErrorCode
        {
            get { return m_error; }
        }

        /// <summary>
        /// Uses the base message when one is present. An empty one, such as the one from
        /// Create(error, ex), is replaced by the status name from m_error.ToString().
        /// </summary>
        public override string Message
        {
            get 
            {
                var msg = base.Message;
                if (string.IsNullOrEmpty(msg))
                    msg=m_error.ToString();
                return msg; 
            }
        }

        /// <summary>
        /// The native status is cast to DLStatus by its numeric value. The finally block clears
        /// InternalException after the throw, so a stored exception is attached to one error only
        /// and does not carry over to the next.
        /// </summary>
        static internal void ThrowError(_EPpDataLinksStatus stat)
        {
            if (stat != _EPpDataLinksStatus.ePpDLOk)
            {
                try
                {
                    throw Create((DLStatus)stat, InternalException);
                }
                finally
                {
                    InternalException = null;
                }
            }
        }
        static internal void ThrowError(DLStatus stat)
        {

            if (stat != (DLStatus)_EPpDataLinksStatus.ePpDLOk)
            {
                try
                {
                    throw Create(stat, InternalException);
                }
                finally
                {
                    InternalException = null;
                }
            }
        }

        /// <summary>
        /// Static and shared by all callers: set it before ThrowError to make it the inner
        /// exception of the thrown error.
        /// </summary>
        internal static System.Exception InternalException
        {
            get { return m_exception; }
            set { m_exception = value; }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            unsafe
            {
                if (disposing)
                    this.Cleanup();

            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
