using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Common;
using static Autodesk.ProcessPower.Common.AppStringTableReader;

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>
    /// Class to hold pertinent information about a part type.
    /// </summary>
    internal class PartDescriptor
    {
        #region Private member variables
        private PartsRepository m_rep;
        private PnPTable m_tab;
        private StringCollection m_propnames;
        private StringCollection m_portpropsnames;
        private StringCollection m_localpropnames;
        private StringCollection m_custompartsizepropnames;

        private Dictionary<string,PartProperty> m_props;
        private Dictionary<string, PartProperty> m_portprops;

        internal static string GeometryDomainProp = "ContentDomain";
        internal static string GeometryNameProp = "ContentGeometryTemplate";
        internal static string GeometryDefinitionProp = "ContentGeometryParamDefinition";
        internal static string PORTATTRIBUTENAME = "PORTNAME";
        internal static string DEFAULTVALUE = "DEFAULTVALUE";
        internal static string CHARLENGTH = "CHARLENGTH";
        internal static string ADDEDPROPERTY = "ADDEDPROPERTY";
        internal static string FamilyOrSizeAttr = "FamilyOrSize";
        internal static string ISHIDDENPROPERTY = "ISHIDDEN";
        internal static string ISREADONLYPROPERTY = "ISREADONLY";
        internal static string TRUEVALUE = "TRUE";
        #endregion Private member variables
        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="rep">The PartsRepository object which serves as a manager</param>
        internal PartDescriptor(PartsRepository rep)
        {
            // Common properties
            m_rep = rep;
            m_tab = null;
            m_propnames = new StringCollection();
            m_portpropsnames = new StringCollection();
            m_localpropnames = new StringCollection();
            m_custompartsizepropnames = new StringCollection();
            m_props = new Dictionary<string,PartProperty>(StringComparer.OrdinalIgnoreCase);
            m_portprops = new Dictionary<string, PartProperty>(StringComparer.OrdinalIgnoreCase);
        }
        #endregion Constructor
        #region Internal methods
        internal void Initialize(PnPTable tab)
        {
            m_propnames = new StringCollection();
            m_portpropsnames = new StringCollection();
            m_localpropnames = new StringCollection();
            m_custompartsizepropnames = new StringCollection();
            m_props = new Dictionary<string, PartProperty>(StringComparer.OrdinalIgnoreCase);
            m_portprops = new Dictionary<string, PartProperty>(StringComparer.OrdinalIgnoreCase);

            // Iterate through the properties of this part type
            foreach (PnPColumn col in tab.AllColumns)
            {
                if (!col.IsSystem                                                                   &&
                    PnPDatabase.CompareIdentifiers (col.Table.Name, PnPDatabase.PnPBase) != 0       &&
                    PnPDatabase.CompareIdentifiers(col.Name, GeometryDomainProp) != 0               &&
                    PnPDatabase.CompareIdentifiers(col.Name, GeometryNameProp) != 0                 &&
                    PnPDatabase.CompareIdentifiers(col.Name, GeometryDefinitionProp) != 0
                    )
                {
                    // Filter out only non-system columns - the table rowid columns will be treated
                    // as system columns.
                    if (String.IsNullOrEmpty(tab.GetColumnAttribute(col.Name,PORTATTRIBUTENAME)))
                    {
                        // This is a part property.
                        m_propnames.Add(col.Name);
                        if (PnPDatabase.CompareIdentifiers(col.Table.Name, tab.Name) == 0)
                        {
                            m_localpropnames.Add(col.Name);
                        }
                        if(!m_props.ContainsKey(col.Name))
                             m_props.Add(col.Name, PartPropertyFromColumn(col));
                    }
                    else
                    {
                        if(PnPDatabase.CompareIdentifiers(col.Name, "NominalDiameter") == 0 ||
                            PnPDatabase.CompareIdentifiers(col.Name, "NominalUnit") == 0)
                        {
                            m_propnames.Add(col.Name);
                            m_props.Add(col.Name, PartPropertyFromColumn(col));
                        }

                        // This is a port property.
                        m_portpropsnames.Add(col.Name);
                        if (!m_portprops.ContainsKey(col.Name))
                            m_portprops.Add(col.Name, PartPropertyFromColumn(col));
                    }

                    string addedProp = tab.GetColumnAttribute(col.Name, ADDEDPROPERTY);
                    string familyOrSize = tab.GetColumnAttribute(col.Name, FamilyOrSizeAttr);

                    if (!String.IsNullOrEmpty(addedProp) && ("ePartSizes" == familyOrSize))
                    {
                        m_custompartsizepropnames.Add(col.Name);
                    }                    
                }
            }

            m_tab = tab;
        }

        internal PnPTable Table
        {
            get { return m_tab; }
        }


        /// <summary>
        /// Return the names of all properties in the part type (local, derived, and inherited)
        /// </summary>
        internal StringCollection PropertyNames
        {
            get { return m_propnames; }
        }


        internal StringCollection LocalPropertyNames
        {
            get { return m_localpropnames; }
        }

        internal StringCollection CustomPartSizePropertyNames
        {
            get { return m_custompartsizepropnames; }
        }

        /// <summary>
        /// Return the names of the port properties
        /// </summary>
        /// <returns>The names of the port properties</returns>
        internal StringCollection PortPropertyNames
        {
            get { return m_portpropsnames; }
        }

        /// <summary>
        /// Convert a PnPColumn object to a PartProperty object
        /// </summary>
        /// <param name="col">The PnPColumn object</param>
        /// <returns>The PartProperty object corresponding to the PnPColumn object</returns>
        internal PartProperty PartPropertyFromColumn(PnPColumn col)
        {
            PnPTable tab = col.Table;
            object defval = DBNull.Value;
            string sval = tab.GetColumnAttribute(col.Name, DEFAULTVALUE);
            bool isaddedprop = false;
            if (!String.IsNullOrEmpty(sval))
            {
                defval = sval;
            }

            sval = tab.GetColumnAttribute(col.Name, CHARLENGTH);
            int len = 0;
            if (!String.IsNullOrEmpty(sval))
            {
                Int32.TryParse(sval, out len);
            }

            sval = tab.GetColumnAttribute(col.Name, ADDEDPROPERTY);
            if (!String.IsNullOrEmpty(sval))
            {
                isaddedprop = true;
            }

            sval = tab.GetColumnAttribute(col.Name, ISHIDDENPROPERTY);
            bool ishidden = false;
            if (!String.IsNullOrEmpty(sval) && String.Compare(sval, TRUEVALUE, StringComparison.OrdinalIgnoreCase) == 0)
            {
                ishidden = true;
            }

            sval = tab.GetColumnAttribute(col.Name, ISREADONLYPROPERTY);
            bool isreadonly = false;
            if (!String.IsNullOrEmpty(sval) && String.Compare(sval, TRUEVALUE, StringComparison.OrdinalIgnoreCase) == 0)
            {
                isreadonly = true;
            }

            string displayName = col.Name;
            if (isaddedprop)
            {
                sval = tab.GetColumnAttribute(col.Name, PnPDatabase.DisplayNameAttribute);
                if (!String.IsNullOrEmpty(sval))
                {
                    displayName = sval;
                }
            }

            PartProperty prop;

            if (m_rep.StringTable != null)
            {
                // Temporarily use the repository's callback while looking up
                // the localized display name.
                AppStringTableReader.BaseTablesCallback CurrentRepoCallback = m_rep.StringTable.RepoCallback;
                m_rep.StringTable.RepoCallback = (AppStringTableReader.BaseTablesCallback)m_rep.m_callback;

                string pname = String.Empty;
                if (m_rep.StringTable.FindLocalizedString(StringTableType.StringTableColumnNames,
                    tab.Name, col.Name, ref pname))
                {
                    displayName = pname;
                }

                m_rep.StringTable.RepoCallback = CurrentRepoCallback;
            }

            prop = new PartProperty(col.Name, col.ColumnType, len, defval, isaddedprop, ishidden,
                isreadonly, col.IsExpression, displayName);

            // Now add the special properties
            foreach (string name in tab.GetColumnAttributeNames(col.Name))
            {
                string propVal = tab.GetColumnAttribute(col.Name, name);
                prop.SetAttributeValue(name, propVal);
            }
            
            return prop;
        }

        /// <summary>
        /// Convert a PartProperty object to a PnPColumn object
        /// </summary>
        /// <param name="prop">The PartProperty object</param>
        /// <returns>The PnPColumn object corresponding to the PartProperty object</returns>
        internal PnPColumn PartPropertyToColumn(PartProperty prop)
        {
            if (prop.Length > PnPDatabase.MaxStringValueLength)
                throw new PartRepositoryException(ErrorStatus.PropertyLengthGtr255);

            return new PnPColumn(prop.Name, prop.Type, prop.Length);
        }

        /// <summary>
        /// Get a part property object given a property name
        /// </summary>
        /// <param name="propname">The property name</param>
        /// <param name="blocal">Whether the found object should be local</param>
        /// <returns>The PartProperty object, if any</returns>
        internal PartProperty GetPartProperty(string propname, bool blocal)
        {
            bool bExist = false;

            if (blocal)
                bExist = m_tab.Columns.Contains(propname);
            else
                bExist = m_tab.AllColumns.Contains(propname);

            if (bExist)
            {
                bExist = m_props.ContainsKey(propname);
            }

            if (bExist)
            {
                return m_props[propname];
            }
            return null;
        }

        /// <summary>
        /// Add a part property to the part represented by this descriptor.
        /// </summary>
        /// <param name="prop">The property to add</param>
        internal void AddPartProperty(PartProperty prop)
        {
            if (m_tab.AllColumns.Contains(prop.Name))
            {
                throw new PartRepositoryException(ErrorStatus.PropertyAlreadyDefined);
            }

            if (DerivedPropertyDefined(m_tab, prop.Name))
            {
                throw new PartRepositoryException(ErrorStatus.PropertyAlreadyDefinedInDerivedClass);
            }

            // Create the corresponding column and add it to the metadata
            PnPColumn col = PartPropertyToColumn(prop);
            m_tab.Columns.Add(col);
            // set the custompartsize flag
            string familyOrSize = prop.GetAttributeValue(FamilyOrSizeAttr);
            if (!String.IsNullOrEmpty(familyOrSize))
                m_tab.SetColumnAttribute(prop.Name, FamilyOrSizeAttr, familyOrSize);

            // Make sure to mark it as being added
            m_tab.SetColumnAttribute(prop.Name, ADDEDPROPERTY, "TRUE");

            // Save special values as attributes
            bool bNonDNullDefValue = false;
            if (prop.DefaultValue != null && prop.DefaultValue != DBNull.Value)
            {
                m_tab.SetColumnAttribute(prop.Name, DEFAULTVALUE, prop.DefaultValue.ToString());
                bNonDNullDefValue = true;
            }

            if (prop.Length > 0)
            {
                m_tab.SetColumnAttribute(prop.Name, CHARLENGTH, prop.Length.ToString());
            }

            if (!String.IsNullOrEmpty(prop.DisplayName) && prop.Name != prop.DisplayName)
            {
                // Save display name in attribute and update the string table.
                m_tab.SetColumnAttribute(prop.Name, PnPDatabase.DisplayNameAttribute, prop.DisplayName);
                if (m_rep.StringTable != null)
                {
                    m_rep.StringTable.SetLocalizedString(StringTableType.StringTableColumnNames,
                        m_tab.Name, prop.Name, prop.DisplayName);
                    m_rep.StringTableModified = true;
                }
            }

            if (bNonDNullDefValue)
            {
                // Update all the rows in the table to avoid NULLs in the column.  Also
                // turn off event firing since we don't want this loop to fire any events
                bool evfiring = m_rep.EnableEventFiring;
                m_rep.EnableEventFiring = false;
                try
                {
                    PnPRow[] rows = m_tab.Select();
                    foreach (PnPRow row in rows)
                    {
                        row[prop.Name] = prop.DefaultValue;
                    }
                }
                catch
                {
                }
                finally
                {
                    m_rep.EnableEventFiring = evfiring;
                }
            }

            // Make sure our internal data is up-to-date
            Initialize(m_tab);
        }

        /// <summary>
        /// Remove a part property from a part
        /// </summary>
        /// <param name="name">The name of the part property to remove</param>
        /// <remarks>
        /// This has the effect of removing all derived properties based on the specified
        /// property from derived part types.
        /// </remarks>
        /// <exception cref="PartRepositoryException">If the property does not exist
        /// or couldn't be removed</exception>
        internal void RemovePartProperty(string name)
        {
            // Be sure the property exists
            if (!m_tab.AllColumns.Contains(name))
            {
                throw new PartRepositoryException(ErrorStatus.PropertyDoesNotExist);
            }

            PnPColumn col = m_tab.AllColumns[name];

            // Remove the column from the table - this also removes the column
            // from derived tables and the applicable part properties.
            if (!col.Table.Columns.Remove(col))
            {
                throw new PartRepositoryException(ErrorStatus.FailedToRemoveProperty);
            }

            // Reset member data - this removes the property from the internal
            // part metadata as well.
            Initialize(m_tab);
        }

        /// <summary>
        /// Determines whether a part type already has the specified property defined,
        /// but not locally (e.g. defined in a derived type)
        /// </summary>
        /// <param name="tab">The PnPTable object</param>
        /// <param name="prop">The name of the property</param>
        /// <returns>true if the property has previously been defined, false otherwise.</returns>
        internal bool DerivedPropertyDefined(PnPTable tab, string prop)
        {
            PnPDatabase db = tab.Database;

            if (tab.Columns.Contains(prop))
                return true;

            // Since we don't have a scoping mechanism, we can apply the
            // limitation that property names are unique to a part type, its
            // base type, and all derived types recursively.
            foreach (string dt in tab.DerivedTables)
            {
                PnPTable derived = db.Tables[dt];
                if (DerivedPropertyDefined(derived, prop) == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a PartProperty object given a port property name
        /// </summary>
        /// <param name="propname">The port property name</param>
        /// <returns>The PartProperty object, if any</returns>
        internal PartProperty GetPortProperty(string propname)
        {
            bool bExist = false;

            bExist = m_tab.AllColumns.Contains (propname);

            if (bExist)
            {
                bExist = m_portprops.ContainsKey(propname);
            }

            if (bExist)
            {
                return m_portprops[propname];
            }
            return null;
        }

        #endregion internal methods
    }
}
