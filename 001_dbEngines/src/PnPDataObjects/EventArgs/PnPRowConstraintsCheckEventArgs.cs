using System;


namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	///    The PnPRowConstraintsCheckEventArgs provides the data for the event that validates 
	///    a row after the row is edited or changed.
	/// </summary>
	public class PnPRowConstraintsCheckEventArgs
	{
		/// <summary>
		///    Creates an instance of PnPRowConstraintsCheckEventArgs with 
		///    the specified row and action. 
		/// </summary>
		/// <param name="row">
		///    The PnPRow that has been newly added or modified.
		/// </param>
		/// <param name="action">
		///    A PnPRowAction enumeration value that indicates whether the row has been
		///    added or changed.
		/// </param>
		public PnPRowConstraintsCheckEventArgs( PnPRow row, PnPRowAction action )
		{
			m_row		 = row;
			m_action	 = action;
			m_bCancel	 = false;
		}


		private PnPRow				m_row;
		private PnPRowAction		m_action;
		private bool				m_bCancel;


        /// <summary>
        /// This property returns the row that needs to be checked for validity. The row is
        /// newly added or modified.
        /// </summary>
        public PnPRow Row
        {
            get
            {
                return m_row;
            }
        }

        /// <summary>
        /// This property returns the PnPRowAction value that describes whether the row has 
        /// been newly added or modified.
        /// </summary>
        public PnPRowAction Action
        {
            get
            {
                return m_action;
            }
        }

        /// <summary>
        /// This property returns the Cancel property of the class. Cancel is set to 
        /// false by default. When the event recipient sets this property to true, 
        /// it indicates that checks on the row failed and as a result the owning
        /// database ignores this particular row change.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return m_bCancel;
            }
            set
            {
                m_bCancel = value;
            }
        }

	}

}
