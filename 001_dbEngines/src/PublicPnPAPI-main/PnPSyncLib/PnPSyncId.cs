using System;


namespace Autodesk.ProcessPower.DataObjects.Synchronization
{

    /// <summary>
    /// 
    /// This class represents a synchronization Id.  In addition 
    /// to a guid we also store the table name and an object type
    /// 
    /// </summary>

    public class PnPSyncId : IComparable<PnPSyncId>, IComparable, IEquatable<PnPSyncId>
    {
        /// <summary>
        /// table name of the sync id
        /// </summary>
        private string m_tablename;

        /// <summary>
        /// guid
        /// </summary>
        private Guid m_guid;

        /// <summary>
        /// object type
        /// </summary>
        private PnPSyncObjectType m_objType;

        /// <summary>
        /// protected default constructor
        /// </summary>
        protected PnPSyncId() { }

        /// <summary>
        /// 
        /// Creates a new sync id given name, type and guid
        /// 
        /// </summary>
        /// <param name="name">name of the object</param>
        /// <param name="type">type of the object</param>
        /// <param name="guid">guid of the object</param>

        public PnPSyncId(string name, PnPSyncObjectType type, Guid guid)
        {
            m_guid = guid;
            m_tablename = name;
            m_objType = type;
        }

        /// <summary>
        /// Implementation for icomparable for sorting
        /// </summary>
        /// <param name="other">other id</param>
        /// <returns>result of comparison</returns>
        public virtual int CompareTo(PnPSyncId other)
        {
            return m_guid.CompareTo(other.RawGuid);
        }

        int IComparable.CompareTo(object other)
        {
            return CompareTo((PnPSyncId)other);
        }

        /// <summary>
        /// Implementation for iequatable for equality
        /// </summary>
        /// <param name="other">the other id for comparison</param>
        /// <returns>true or false depending upon equality</returns>
        public virtual bool Equals(PnPSyncId other)
        {
            return m_guid.Equals(other.RawGuid);
        }

        /// <summary>
        /// the raw guid
        /// </summary>
        public Guid RawGuid
        {
            get
            {
                return m_guid;
            }
            set
            {
                m_guid = value;
            }
        }
        public string TableName
        {
            get
            {
                return m_tablename;
            }
        }
        public PnPSyncObjectType ObjectType
        {
            get
            {
                return m_objType;
            }
        }


    }
    /// <summary>
    /// 
    /// This sync id also holds the rowid in the database table
    /// 
    /// </summary>

    public class PnPSyncDbId : PnPSyncId
    {
        /// <summary>
        /// row id
        /// </summary>
        private int m_rowid;

        /// <summary>
        /// 
        /// Creates a database sync id with name, type, guid and row id
        /// 
        /// </summary>
        /// <param name="name">name of the object</param>
        /// <param name="type">type of the object</param>
        /// <param name="guid">guid of the object</param>
        /// <param name="rowid">rowid of the tuple</param>
        public PnPSyncDbId(string name, PnPSyncObjectType type, Guid guid, int rowid)
            : base(name, type, guid)
        {
            m_rowid = rowid;
        }

        /// <summary>
        /// the row id
        /// </summary>
        public int RowId
        {
            get
            {
                return m_rowid;
            }
        }

        #region IComparable<PnPSyncId> Members

        /// <summary>
        /// Implementation for icomparable for sorting
        /// </summary>
        /// <param name="other">other id</param>
        /// <returns>result of comparison</returns>
        public override int CompareTo(PnPSyncId other)
        {
            return base.CompareTo(other);
        }

        #endregion

        #region IEquatable<PnPSyncId> Members

        /// <summary>
        /// Implementation for iequatable for equality
        /// </summary>
        /// <param name="other">the other id for comparison</param>
        /// <returns>true or false depending upon equality</returns>
        public override bool Equals(PnPSyncId other)
        {
            return (this.CompareTo(other) == 0);
        }

        #endregion
    }

}
