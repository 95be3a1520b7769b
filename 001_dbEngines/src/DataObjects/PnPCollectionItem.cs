/*
 * Provides an abstract base for collection items that carry a name and remember the container
 * holding them. The name starts as the given value or as an empty string, and the owner starts as
 * null.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Autodesk.ProcessPower.DataObjects
{
    [Serializable]
    public abstract class PnPCollectionItem : IPnPCollectionItem
    {
        string m_name;

        object m_owner;

        public PnPCollectionItem(string name)
        {
            m_owner = null;
            m_name = name;
        }

        public PnPCollectionItem()
        {
            this.m_owner = null;
            m_name = String.Empty;
        }

        public virtual string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
            }
        }

        /// <summary>
        /// Left out of XML serialization. The named collection sets it to itself when adding the
        /// item and back to null when removing it.
        /// </summary>
        [XmlIgnore()]
        public object Owner
        {
            get { return m_owner; }
            set
            {
                m_owner = value;
            }
        }
    }
}
