// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Runtime.DisposableWrapper): a managed wrapper whose
// "unmanaged object" is a unique number here, by which Create finds the wrapper again.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class DisposableWrapper : IDisposable
    {
        private static long s_last;
        private static readonly Dictionary<IntPtr, WeakReference> s_wrappers = new Dictionary<IntPtr, WeakReference>();
        private IntPtr m_imp;

        protected DisposableWrapper()
        {
            m_imp = new IntPtr(Interlocked.Increment(ref s_last));
            lock (s_wrappers) s_wrappers[m_imp] = new WeakReference(this);
        }

        public IntPtr UnmanagedObject => m_imp;

        /// <summary>
        /// Only returns a live wrapper already registered under the pointer, or null, and ignores
        /// autoDelete, while AutoCAD's Create builds a wrapper of the given type.
        /// </summary>
        public static DisposableWrapper Create(Type type, IntPtr unmanagedPointer, bool autoDelete)
        {
            WeakReference wr;
            lock (s_wrappers)
                if (!s_wrappers.TryGetValue(unmanagedPointer, out wr))
                    return null;
            DisposableWrapper w = wr.Target as DisposableWrapper;
            return w != null && type.IsInstanceOfType(w) ? w : null;
        }

        internal static List<T> LiveWrappers<T>() where T : DisposableWrapper
        {
            List<T> list = new List<T>();
            lock (s_wrappers)
                foreach (WeakReference wr in s_wrappers.Values)
                    if (wr.Target is T t)
                        list.Add(t);
            return list;
        }

        public void Dispose()
        {
            if (m_imp != IntPtr.Zero)
            {
                DeleteUnmanagedObject();
                lock (s_wrappers) s_wrappers.Remove(m_imp);
                m_imp = IntPtr.Zero;
            }
        }

        protected virtual void DeleteUnmanagedObject() { }
    }
}
