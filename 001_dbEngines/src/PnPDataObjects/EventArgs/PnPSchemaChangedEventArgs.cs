namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	///    The PnPSchemaChangedEventArgs class provides the data for the 
	///    schema change event that occurs when a column property is changed, 
	///    new table or column is added or deleted or new relationship is added 
	///    or deleted.
	/// </summary>
	public class PnPSchemaChangedEventArgs
	{
		private PnPTable			m_table;
		private PnPColumn			m_column;
		private PnPRelationshipType	m_rtype;
		private PnPDatabaseAction	m_dbaction;
		private PnPTableAction		m_taction;

		// Database action event
		public PnPSchemaChangedEventArgs( PnPDatabaseAction dbaction, PnPTable tab )
		{
			m_table	  = tab;
			m_column  = null;
			m_dbaction = dbaction;
			m_taction = PnPTableAction.Nothing;
			m_rtype   = null;
		}

		// Table action event
		public PnPSchemaChangedEventArgs( PnPDatabaseAction dbaction,PnPTableAction taction,PnPTable tab,PnPColumn col )
		{
			m_table	  = tab;
			m_column  = col;
			m_dbaction = dbaction;
			m_taction = taction;
			m_rtype   = null;
		}

		// Relationship type action event
		public PnPSchemaChangedEventArgs( PnPDatabaseAction dbaction,PnPRelationshipType rtype )
		{
			m_table		= null;
			m_column	= null;
			m_dbaction  = dbaction;
			m_taction   = PnPTableAction.Nothing;
			m_rtype		= rtype;
		}

        /// <summary>
        /// This property gets the table for which the schema was changed. If the table is deleted, this is
        /// the table being deleted.
        /// </summary>
        public PnPTable Table
        {
            get
            {
                return m_table;
            }
        }

        /// <summary>
        /// This property gets the relationship type for which the change occurred. If the relationship action 
        /// register or unregister, this is the relationship being registered or unregistered.
        /// </summary>
        public PnPRelationshipType RelationshipType
        {
            get
            {
                return m_rtype;
            }
        }

        /// <summary>
        /// This property gets the column for which the change occurred. This is the column being added, 
        /// or deleted or altered.
        /// </summary>
        public PnPColumn Column
        {
            get
            {
                return m_column;
            }
        }

        /// <summary>
        /// This propery returns the database action that caused the event to fire. The actions are
        /// load sources and sinks and clear sources and sinks.
        /// </summary>
        public PnPDatabaseAction DatabaseAction
        {
            get
            {
                return m_dbaction;
            }
        }

        /// <summary>
        /// This property returns the table action that caused the event to fire. The action are table
        /// addition, deletion or alteration.
        /// </summary>
        public PnPTableAction TableAction
        {
            get
            {
                return m_taction;
            }
        }
	}

}
