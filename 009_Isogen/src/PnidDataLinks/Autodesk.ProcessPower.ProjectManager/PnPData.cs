using System;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Class that stores one Drawing History entry.
    /// </summary>
    public class DrawingHistoryEntry
    {
        private string m_strAuthor;
        private DateTime m_startdate;
        private DateTime m_enddate;
        private string m_strStatus;
        private string m_strComments;
        private string m_strID;

        /// <summary>
        /// Constructor
        /// </summary>
        public DrawingHistoryEntry()
        {
            this.m_strAuthor = null;
            this.m_startdate = new DateTime(0);
            this.m_enddate = new DateTime(0);
            this.m_strStatus = null;
            this.m_strComments = null;
            this.m_strID = string.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="author">Author Name</param>
        /// <param name="startdate">Start date</param>
        /// <param name="enddate">End date</param>
        /// <param name="status">Status</param>
        /// <param name="comments">Comments</param>
        public DrawingHistoryEntry(string author, DateTime startdate, DateTime enddate, string status, string comments)
        {
            this.m_strAuthor = author;
            this.m_startdate = startdate;
            this.m_enddate = enddate;
            this.m_strStatus = status;
            this.m_strComments = comments;
            this.m_strID = string.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="guid">Empty or a guid of the Drawing History entry</param>
        /// <param name="author">Author Name</param>
        /// <param name="startdate">Start date</param>
        /// <param name="enddate">End date</param>
        /// <param name="status">Status</param>
        /// <param name="comments">Comments</param>
        public DrawingHistoryEntry(string guid, string author, DateTime startdate, DateTime enddate, string status, string comments)
        {
            this.m_strAuthor = author;
            this.m_startdate = startdate;
            this.m_enddate = enddate;
            this.m_strStatus = status;
            this.m_strComments = comments;
            this.m_strID = guid;
        }

        /// <summary>
        /// Identifier of the Drawing History entry
        /// </summary>
        public string Id
        {
            get { return this.m_strID; }
            set { this.m_strID = value; }
        }

        /// <summary>
        /// Author of the drawing
        /// </summary>
        public string Author
        {
            get { return this.m_strAuthor; }
            set { this.m_strAuthor = value; }
        }

        /// <summary>
        /// Date and time when the drawing was started
        /// </summary>
        public DateTime StartDate
        {
            get { return this.m_startdate; }
            set { this.m_startdate = value; }
        }

        /// <summary>
        /// Date and time when the status was changed
        /// </summary>
        public DateTime EndDate
        {
            get { return this.m_enddate;}
            set { this.m_enddate = value; }
        }

        /// <summary>
        /// Drawing status
        /// </summary>
        public string Status
        {
            get { return this.m_strStatus;}
            set {this.m_strStatus = value;}
        }

        /// <summary>
        /// Comment to the drawing status
        /// </summary>
        public string Comments
        {
            get {return this.m_strComments;}
            set {this.m_strComments = value;}
        }
    }
}
