using System;
using System.Collections.Generic;
using System.Windows.Forms;

// import namespace of user defined classes of Process Power
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager.SymbolPicklists;

// import third party namespaces
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Represents a symbol picklist in the PlantProject.
    /// </summary>
    /// <remarks>
    /// Adding or removing an item also updates the symbol rule of the project that
    /// has the name of this picklist. If the code needs to recognize symbol picklists
    /// use the Type property.
    /// </remarks>
    public class PnPSymbolPicklist : PnPPicklist
    {
		#region Constructor/Destructor
		protected PnPSymbolPicklist() 
		{
            // used internally, public constructor need the name for the symbol
		}
		#endregion

        #region Constructor/Destructor
        internal PnPSymbolPicklist(string strName)
            : base(strName)
        {
            Initialize(String.Empty, String.Empty, String.Empty);
        }

        internal PnPSymbolPicklist(string strClass, string strColumn, string strStyle)
            : base(PnPSymbolPicklistHelper.GetPicklistName(strClass, strColumn))
        {
            Initialize(strClass, strColumn, strStyle);
        }
        #endregion

        #region Public Methods and Properties
        private void Initialize(string strClass, string strColumn, string strStyle)
        {
            m_strClass = strClass;
            m_strColumn = strColumn;
            m_strStyle = strStyle;
            // PnPPnPPicklist types
            m_strType = Project.PicklistSymbol;
        }

        /// <summary>
        /// Gets or sets the class associated with this PnPSymbolPicklist. Symbol picklist 
        /// can be used as graphical pickers for probing blocks, line symbols etc.
        /// </summary>
        /// <remarks>
        /// Note that when a block is probed using that graphical probe, the probed block's class 
        /// is used to verify against this property.
        /// </remarks>
        public string Class
        {
            get
            {
                return m_strClass;
            }

            set
            {
                m_strClass = value;
            }
        }

        /// <summary>
        /// Gets or sets the column associated with this PnPSymbolPicklist. Symbol picklist 
        /// can be used as graphical pickers for probing blocks, line symbols etc.
        /// </summary>
        /// <remarks>
        /// Note that when a block is probed using that graphical probe, the probed block's column value
        /// is used to verify against this property.
        /// </remarks>
        public string Column
        {
            get
            {
                return m_strColumn;
            }

            set
            {
                m_strColumn = value;
            }
        }

        /// <summary>
        /// Gets or sets the style associated with this PnPSymbolPicklist. Symbol picklist 
        /// can be used as graphical pickers for probing blocks, line symbols etc.
        /// </summary>
        /// <remarks>
        /// Note that when a block is probed using that graphical probe, the probed block's style value
        /// is used to verify against this property.
        /// </remarks>
        public string Style
        {
            get
            {
                return m_strStyle;
            }

            set
            {
                m_strStyle = value;
            }
        }

        /// <summary>
        /// Adds a new PnPSymbolPicklistItem to our PnPSymbolPicklist.
        /// </summary>
        /// <param name="item">PnPPicklistItem instance, preferably PnPSymbolPicklistItem represent 
        /// the piclist item</param>
        public override void Add(PnPPicklistItem item)
        {
            PnPSymbolPicklistItem symitem = item as PnPSymbolPicklistItem;
            if (Project == null || symitem == null)
                throw new System.Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
            try
            {
                base.Add(item);
                if (Project.Rules.Contains(Name))
                {
                    PnPClassRule rule = Project.Rules[Name] as PnPClassRule;
                    PnPSwitch theSwitch = rule.Operator as PnPSwitch;
                    theSwitch.AddCase(new PnPCase(symitem.Value, new PnPAssignment(
                        new PnPObjectProperty(PnPObjectProperty.Styles, PnPObjectProperty.GraphicalStyle), new PnPLiteral(symitem.SymbolName))));
                }
                return;
            }
            catch 
            {
            }
            throw new System.Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
        }

        /// <summary>
        /// Adds a new PnPSymbolPicklistItem to our PnPSymbolPicklist.
        /// </summary>
        /// <param name="item">PnPSymbolPicklistItem instance represent 
        /// the piclist item</param>
        public void Add(PnPSymbolPicklistItem item)
        {
            Add((PnPPicklistItem)item);      
        }

        /// <summary>
        /// Adds a picklist item to our PnPSymbolPicklist.
        /// </summary>
        /// <param name="strValue">non-null picklist item value</param>
        /// <param name="strSymbolName">non-null picklist item symbol name</param>
        /// <exception cref="System.Exception">if the item to be added in null or if any other 
        /// exception is encountered</exception>
        /// 
        public override PnPPicklistItem Add(string strValue, string strSymbolName)
        {
            return Add(strValue, strSymbolName, false);
        }

        /// <summary>
        /// This method is used internally. Do not use this in your code.
        /// </summary>
        internal override PnPPicklistItem Add(string strValue, string strSymbolName, bool bSuppressStorage)
        {
            PnPSymbolPicklistItem item = new PnPSymbolPicklistItem(strValue, strSymbolName);
            if (bSuppressStorage == false)
                Add(item);
            else
            {
                m_items.Add(strValue, item);
                item.Owner = this;
            }
            return item;
        }
        #endregion

        #region Private Members
        protected string m_strClass;
        protected string m_strColumn;
        protected string m_strStyle;
        #endregion

        #region Interface for other .NET/COM ActiveX/Automation languages
        /// <summary>
        /// Removes the given picklist item from the picklist.
        /// </summary>
        /// <param name="item">non-null picklist item instance, usually retrieved from the same
        /// picklist using its indexer</param>
        /// <exception cref="System.Exception">if any exception is encountered</exception>
        public override bool Remove(PnPPicklistItem item)  // removes an element from the collection, returns false is not found
        {
            PnPSymbolPicklistItem symitem = item as PnPSymbolPicklistItem;
            if (Project == null || symitem == null)
                return false;
            // remove from picklist storage
            bool bRemoved = base.Remove(item);
            if (bRemoved && Project.Rules.Contains(Name))
            {
                PnPClassRule rule = Project.Rules[Name] as PnPClassRule;
                PnPSwitch theSwitch = rule.Operator as PnPSwitch;
                if (theSwitch.HasCase(symitem.Value))
                    theSwitch.RemoveCase(symitem.Value);
            }
            return bRemoved;
        }

        /// <summary>
        /// Removes the given PnPSymbolPicklistItem from the PnPSymbolPicklist.
        /// </summary>
        /// <param name="item">PnPSymbolPicklistItem instance, usually got by calling
        /// an indexer.</param>
        public bool Remove(PnPSymbolPicklistItem item)
        {
            return this.Remove((PnPPicklistItem)item);
        }

        new public PnPSymbolPicklistItem this[int index]
        {
            get { return (PnPSymbolPicklistItem)base[index]; }
        }

        new public PnPSymbolPicklistItem this[string strValue]
        {
            get { return (PnPSymbolPicklistItem)base[strValue]; }
        }
        #endregion
    }
}
