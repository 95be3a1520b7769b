/*
 * Holds the metadata for one part property: its name, optional display name, value type, length,
 * default value, flags for added, hidden, read-only and expression, and a map of string
 * attributes. The public constructors mark the property as added and leave the other flags off,
 * while the internal constructor takes every flag from the caller. Most members are plain
 * accessors over the fields.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>
    /// This class encapsulates a part property
    /// </summary>
    public class PartProperty
    {
        #region private variables
        private string m_name;
        private string m_displayName;
        private Type m_type;
        private int m_length;
        private object m_defaultValue;
        private bool m_added;
        private bool m_hidden;
        private bool m_onlyread;
        private bool m_isexpression;
        /// <summary>
        /// When a constructor builds this map, attribute names are compared ignoring case. The
        /// six-argument constructor instead keeps the caller's dictionary, so later
        /// SetAttributeValue calls write into that same object and its own comparer applies.
        /// </summary>
        private Dictionary<string, string> m_attrs = null;
        #endregion

        #region Constructor(s)
        /// <summary>
        /// Yields an unnamed string property of length 255 with a DBNull default that is not marked
        /// as added.
        /// </summary>
        public PartProperty()
        {
            m_name = String.Empty;
            m_type = typeof(string);
            m_length = 255;
            m_defaultValue = System.DBNull.Value;
            m_added = false;
            m_hidden = false;
            m_onlyread = false;
            m_displayName = String.Empty;
            m_isexpression = false;
            m_attrs = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Unlike the parameterless constructor, this marks the property as added. The display name
        /// stays empty, so DisplayName reports the name until one is set.
        /// </summary>
        public PartProperty(string name, Type type, int len, object defaultVal)
        {
            m_name = name;
            m_type = type;
            m_length = len;
            m_defaultValue = defaultVal;
            m_added = true;
            m_hidden = false;
            m_onlyread = false;
            m_displayName = String.Empty;
            m_isexpression = false;
            m_attrs = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        }
        public PartProperty(string name, Type type, int len, object defaultVal, string dispName,
            Dictionary<string, string> attrs)
        {
            m_name = name;
            m_type = type;
            m_length = len;
            m_defaultValue = defaultVal;
            m_added = true;
            m_hidden = false;
            m_onlyread = false;
            m_displayName = dispName;
            m_isexpression = false;
            m_attrs = attrs;
        }
        /// <summary>
        /// Every flag is supplied here, so a property can be rebuilt from stored column metadata
        /// without IsAdded being forced to true.
        /// </summary>
        internal PartProperty(string name, Type type, int len, object defaultVal,
            bool added, bool hidden, bool onlyread, bool isexpression, string dispName)
        {
            m_name = name;
            m_type = type;
            m_length = len;
            m_defaultValue = defaultVal;
            m_added = added;
            m_hidden = hidden;
            m_onlyread = onlyread;
            m_displayName = dispName;
            m_isexpression = isexpression;
            m_attrs = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        #region Properties
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        public string DisplayName
        {
            // A null or empty display name falls back to m_name. For a property named "Size" with
            // no display name this returns "Size", and setting the display name to empty restores
            // that fallback.
            get
            {
                if (String.IsNullOrEmpty(m_displayName))
                    return m_name;

                return m_displayName;
            }
            set
            {
                m_displayName = value;
            }
        }
        public Type Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public int Length
        {
            get { return m_length; }
            set { m_length = value; }
        }
        public object DefaultValue
        {
            get { return m_defaultValue; }
            set { m_defaultValue = value; }
        }
        public bool IsAdded
        {
            get { return m_added; }
            set { m_added = value; }
        }
        public bool IsHidden
        {
            get { return m_hidden; }
            set { m_hidden = value; }
        }
        public bool IsReadOnly
        {
            get { return m_onlyread; }
            set { m_onlyread = value; }
        }
        public bool IsExpression
        {
            get { return m_isexpression; }
            set { m_isexpression = value; }
        }
        public string GetAttributeValue(string attrname)
        {
            string val;
            // Returns null for an attribute that was never set rather than throwing, so callers
            // can test the result with String.IsNullOrEmpty.
            if (m_attrs.TryGetValue(attrname, out val))
                return val;
            return null;
        }
        internal void SetAttributeValue(string attrname, string val)
        {
            // Uses the indexer, so an existing value for the same name is overwritten instead of
            // raising a duplicate-key error as Dictionary.Add would.
            m_attrs[attrname] = val;
        }
        #endregion
    }
}
