/*
 * Receives row-cache and operation events and forwards them through the native manager pointer
 * m_lman. Paired Stop and Start methods raise and lower nesting counters. The two row-cache
 * handlers forward only when both the general counter and the caching counter are zero, while
 * OperationOccurred forwards regardless of the counters.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

namespace ManagedHelpers
{
    partial class AcPpEventAcceptor : IDisposable
    {

        /// <summary>
        /// Must point to a live native manager whenever a handler runs, because every handler
        /// dereferences it.
        /// </summary>
        protected unsafe AcPpDataLinksManagerImp* m_lman;
        /// <summary>
        /// These counters nest: two Stop calls need two Start calls before handling resumes. A
        /// Start call at zero leaves the count at zero.
        /// </summary>
        protected int m_supressedDepth;
        protected int m_cachingSupressedDepth; // only caching events
        protected int m_surpressDeleting;

        public unsafe void RowCacheStatusChanged(Object sender, PnPRowCacheStatusChangedEventArgs e)
        {

            if (m_supressedDepth == 0 && m_cachingSupressedDepth == 0)
            {
                m_lman->HandleRowCacheStatusChangedEvent(e);
            }

            // Keeps this object reachable until the native call through m_lman has returned.
            GC.KeepAlive(this);
        }

        public unsafe void DataLinkRowCacheStatusChanged(Object sender, PnPRowCacheStatusChangedEventArgs e)
        {

            if (m_supressedDepth == 0 && m_cachingSupressedDepth == 0)
            {
                m_lman->HandDataLinkRowCacheStatusChangedEvent(e);
            }

            GC.KeepAlive(this);
        }
        public unsafe void OperationOccurred(Object sender, PnPOperationOccurredEventArgs e)
        {
            // No counter gates this handler.
            m_lman->HandleOperationOccurredEvent(e);

            GC.KeepAlive(this);
        }

        public void StopHandlingEvents()
        {
            m_supressedDepth++;
        }
        public void StartHandlingEvents()
        {
            if (m_supressedDepth > 0)
                m_supressedDepth--;
        }
        /// <summary>
        /// Reports only the general counter, so caching suppression alone does not make this true.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool HandlingSupressed()
        {
            return m_supressedDepth > 0;
        }

        public void StopHandlingRowDeletingEvents()
        {
            m_surpressDeleting++;


        }

        public void StartHandlingRowDeletingEvents()
        {

            if (m_surpressDeleting > 0)
                m_surpressDeleting--;

        }

        public void StopHandlingCachingEvents()
        {
            m_cachingSupressedDepth++;

        }

        public void StartHandlingCachingEvents()
        {

            if (m_cachingSupressedDepth > 0)
                m_cachingSupressedDepth--;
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

            GC.KeepAlive(this);
        }
    }
}
