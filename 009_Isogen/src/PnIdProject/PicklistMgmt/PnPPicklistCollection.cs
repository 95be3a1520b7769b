using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

using Autodesk.ProcessPower.ProjectManager.SymbolPicklists;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Represents a collection of picklists represented by PnPPicklist.
    /// </summary>
    public class PnPPicklistCollection : 
        PnPGenericNamedCollection<PnPPicklist>
    {
        private Project m_owner;

        #region Constructor/Destructor
        private PnPPicklistCollection()
        {
            m_owner = null;
        }

        internal PnPPicklistCollection(Project owner)
        {
            m_owner = owner;
        }
        #endregion

        #region Public Methods and Properties
        /// <summary>
        /// Adds a non-symbol PnPPicklist to this collection. 
        /// </summary>
        /// <remarks>Use this method only with the PnPPicklist instances which have their type set to
        /// Picklist types as Project.PicklistRegular.</remarks>
        /// <param name="item">instance of a non-null PnPPicklist</param>
        /// <exception cref="System.Exception">if the item is of the wrong type (for example added
        /// a symbol picklist to the collection using this method) or if the PnPPicklist instance passed 
        /// doesn't have its name set. Any other exception also throws an exception of the same type.</exception>
        public override void Add(PnPPicklist item)
        {
            bool bisSymbolPicklist = PnPSymbolPicklistHelper.IsSymbolPicklist(item);
            bool bItemIsSymbolicPicklist = item is PnPSymbolPicklist;
            if (bisSymbolPicklist != bItemIsSymbolicPicklist || m_owner == null ||
                String.IsNullOrEmpty(item.Name))
            {
                throw new System.Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
            }
            int nRowId = -1;
            if (bItemIsSymbolicPicklist)
            {
                PnPSymbolPicklist symPicklist = (PnPSymbolPicklist)item;
                nRowId = m_owner.AddSymbolSelectPicklist(symPicklist.Class,symPicklist.Column,symPicklist.Style);
            }
            else
            {
                nRowId = m_owner.AddPicklist(item.Name, item.DisplayName, item.Type);
            }

            if (nRowId > -1)
            {
                item.RowId = nRowId;
                base.Add(item);
            }
            else
                throw new System.Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
        }

        /// <summary>
        /// Used internally - Do not use this method in your code.
        /// </summary>
        internal void Add(PnPPicklist item, bool bSuppressStorage)
        {
            if (bSuppressStorage == false)
                Add(item);
            else
                base.Add(item);
        }

        /// <summary>
        /// Creates a regular PnPPicklist and adds it to our PnPPicklistCollection.
        /// </summary>
        /// <param name="strName">name of the picklist</param>
        /// <param name="strDisplayName">display name of the picklist</param>
        public PnPPicklist Add(string strName, string strDisplayName)
        {
            PnPPicklist pl = new PnPPicklist(strName, strDisplayName, Project.PicklistRegular);
            Add(pl);
            return pl;
        }

        /// <summary>
        /// Creates a PnPSymbolPicklist and adds it to our collection.
        /// </summary>
        /// <param name="strClass">class of the PnPSymbolPicklist</param>
        /// <param name="strColumn">column of the PnPSymbolPicklist</param>
        /// <param name="strStyle">style of the PnPSymbolPicklist</param>
        public PnPSymbolPicklist Add(string strClass, string strColumn, string strStyle)
        {
            PnPSymbolPicklist pl = new PnPSymbolPicklist(strClass, strColumn, strStyle);
            Add(pl);
            return pl;
        }

        /// <summary>
        /// Removes the given item from the collection and the database.
        /// </summary>
        /// <param name="item">non-null PnPPicklist instance</param>
        public override bool Remove(PnPPicklist item)
        {
            bool bIsSymbolPicklist = PnPSymbolPicklistHelper.IsSymbolPicklist(item);
            bool bItemIsSymbolicPicklist = item is PnPSymbolPicklist;
            if (bIsSymbolPicklist != bItemIsSymbolicPicklist || m_owner == null)
                return false;
            bool bRemoved = m_owner.RemovePickList(item.Name);
            if (bRemoved)
            {
                // remove the rule if symbol rule
                if (bItemIsSymbolicPicklist && m_owner.Rules.Contains(item.Name))
                {
                    m_owner.Rules.Remove(item.Name);
                }
                bRemoved = base.Remove(item);
                item.RowId = -1;
            }
            return bRemoved;
        }

        /// <summary>
        /// Removes the PnPPicklist object identified by the string name from collection 
        /// and the physical database.
        /// </summary>
        /// <param name="strName">non-empty string picklist name</param>
        public override bool Remove(string strName)
        {
            bool bRemoved = false;
            try
            {
                PnPPicklist pl = this[strName];
                bRemoved = Remove(pl);
            }
            catch { }
            return bRemoved;       
        }

        /// <summary>
        /// Removes all the picklists from the collection and from the database.
        /// </summary>
        public override void Clear()
        {
            foreach (PnPPicklist pl in new System.Collections.Generic.List<PnPPicklist>(this))
            {
                Remove(pl);
            }
        }

        /// <summary>
        /// Returns the owner project for this PnPPicklistCollection.
        /// </summary>
        public Project Owner
        {
            get
            {
                return m_owner;
            }
        }
        #endregion
    }
}
