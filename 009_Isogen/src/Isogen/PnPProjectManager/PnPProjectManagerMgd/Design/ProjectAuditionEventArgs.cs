/*
 * Mutable event data describing one audit result. It records the object type and name concerned,
 * an audit state, a drawing status, a row count, optional wrapped DataLinks audition args and any
 * extra object. Every field starts at a default and is changed through its setter.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
    public class PnPProjectAuditionEventArgs
    {
        private Autodesk.ProcessPower.DataLinks.AuditionEventArgs m_dlmargs = null;
        private string m_drawing = string.Empty;
        private int m_rowsCount = 0;
        private PnPAuditObjectType m_type = PnPAuditObjectType.eDrawing;
        private PnPAuditState m_state = PnPAuditState.None;
        private DrawingAuditStatus m_dwgStatus = DrawingAuditStatus.eDrawingIsValid;
        private object m_object = null;

        /// <summary>
        /// Resets the same defaults the field initializers already give; RowsCount is not touched
        /// and keeps its initializer value of 0.
        /// </summary>
        public PnPProjectAuditionEventArgs()
        {
            m_dlmargs = null;
            m_drawing = string.Empty;
            m_type = PnPAuditObjectType.eDrawing;
            m_state = PnPAuditState.None;
            m_dwgStatus = DrawingAuditStatus.eDrawingIsValid;
            m_object = null;
        }

        /// <summary>
        /// Wraps DataLinks audition args. ObjectType and RowsCount are not assigned here, so they
        /// keep eDrawing and 0 from the field initializers.
        /// </summary>
        internal PnPProjectAuditionEventArgs(Autodesk.ProcessPower.DataLinks.AuditionEventArgs dlmargs)
        {
            m_dlmargs = dlmargs;
            m_drawing = string.Empty;
            m_state = PnPAuditState.None;
            m_dwgStatus = DrawingAuditStatus.eDrawingIsValid;
            m_object = null;
        }

        public PnPAuditState State
        {
            get { return m_state; }
            set { m_state = value; }
        }

        public PnPAuditObjectType ObjectType
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public string Name
        {
            get { return m_drawing; }
            set { m_drawing = value; }
        }

        public int RowsCount
        {
            get
            {
                return m_rowsCount;
            }
            set
            {
                m_rowsCount = value;
            }
        }

        public Autodesk.ProcessPower.DataLinks.AuditionEventArgs DataLinkManagerArgs
        {
            get { return m_dlmargs; }
            set { m_dlmargs = value; }
        }

        public DrawingAuditStatus DrawingStatus
        {
            get { return m_dwgStatus; }
            set { m_dwgStatus = value; }
        }

        public object CustomObjectValue
        {
            get { return m_object; }
            set { m_object = value; }
        }
    }
}
