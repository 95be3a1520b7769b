/*
 * Holds per-object paint settings in two forms. PaintColorInfo pairs an AutoCAD Color with a
 * transparency value. SerializeColorInfo carries the same kind of data as a color string, a
 * transparency and a long handle, which are plain fields that .NET serialization can write.
 * ColorInfos wraps a list of the serializable entries. Both disposable types use the Dispose(bool)
 * pattern.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.ProcessPower.PnIDOverrule
{
    public class PaintColorInfo : IDisposable
    {
        /// <summary>
        /// Starts as null, so anyone reading PaintColor must allow for no color having been set.
        /// </summary>
        private Autodesk.AutoCAD.Colors.Color m_color;
        /// <summary>
        /// Starts at 0.0 and is stored as given, with no range check here.
        /// </summary>
        private double m_transparency;

        public PaintColorInfo()
        {
            m_color = null;
            m_transparency = 0.0;
        }

        private void ReleaseResources()
        {
        }

        public Autodesk.AutoCAD.Colors.Color PaintColor
        {
            get { return m_color; }
            set { m_color = value; }
        }

        public double Transparency
        {
            get { return m_transparency; }
            set { m_transparency = value; }
        }

        /// <summary>
        /// Cleanup runs only when disposing is true, that is, when called from Dispose(); a
        /// subclass can override this to add its own work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal, the runtime is told not to run a finalizer for this object.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Only a string, a double and a long are kept, so the object holds no Color instance.
    /// </summary>
    [Serializable]
    public class SerializeColorInfo : IDisposable
    {
        private string m_strColor;
        private double m_transparency;
        /// <summary>
        /// Starts at 0 and is stored as a long rather than as an ObjectId.
        /// </summary>
        private long m_handle;

        public SerializeColorInfo()
        {
            m_strColor = null;
            m_handle = 0;
            m_transparency = 0.0;

        }

        private void ReleaseResources()
        {
        }

        public String ColorString
        {
            get { return m_strColor; }
            set { m_strColor = value; }
        }

        public long Handle
        {
            get { return m_handle; }
            set { m_handle = value; }
        }

        public double Transparency
        {
            get { return m_transparency; }
            set { m_transparency = value; }

        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    [Serializable]
    public class ColorInfos
    {
        /// <summary>
        /// Not created by this class, so PaintColors returns null until a list is assigned.
        /// </summary>
        private System.Collections.Generic.List<SerializeColorInfo> m_colors;

        public System.Collections.Generic.List<SerializeColorInfo> PaintColors
        {
            get { return m_colors; }
            set { m_colors = value; }
        }
    }
}
