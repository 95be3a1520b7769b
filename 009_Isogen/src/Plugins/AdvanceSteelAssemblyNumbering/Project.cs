using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using System.IO;
using System.Xml;
using System.Text;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.Common;
using System.Management;

#pragma warning disable 618

namespace Autodesk.ProcessPower.ProjectManager
{    
    /// <summary>
    /// Manages a connection to a project database and project XML files. 
    ///  Project has two parts. 
    ///  <para> Part 1 : Project database, which stores project information.</para>
    ///                  <para>This database have two tables.One is PROJECTTABLE which save general project properties 
    ///                  such as PROJECTNAME. The other is DRAWINGSTABLE which stores all 
    ///                  drawing properties. </para>
    ///                  <para> Part 2 : Project XML file, which stores project catalog and 
    ///                  drawing prototypes. </para>
    /// </summary>
    public abstract partial class Project : XmlDocument
    {
#region ProjectTable

        // Project interface creates access to a project.
        /// <summary>
        /// Event for instant change of project rule objects property.
        /// </summary>
        public static event PnPObjectPropertyEventHandler ObjectPropertyEvent
        {
            add
            {
                s_objectPropertyEvent += value;
            }

            remove
            {
                s_objectPropertyEvent -= value;
            }
        }

        internal void FireObjectPropertyEvent(PnPObjectPropertyEventArgs args)
        {
             if (s_objectPropertyEvent != null) s_objectPropertyEvent(this, args);
        }

        internal RuleManager RuleManager
        {
            get
            {
                if (null == m_ruleManager) m_ruleManager = new RuleManager(this);
                
                return m_ruleManager;
            }
        }

        internal AcquisitionManager AcquisitionManager
        {
            get
            {
                if(null==m_acquisitionManager)
                    m_acquisitionManager=new AcquisitionManager(this);
                return m_acquisitionManager;
            }
        }
#endregion
#region project interface

        // Allows defining new project properties. The caller is responsible for backup and
        // restore logic (addin does the restore, so no backup is needed)
        /// <summary>
        /// This function adds a new custom project property. The custom propeties are those 
        /// fields that are defined at project creation time to custmomize the project. The 
        /// set of allowed custom properties restricted through the Xml template file. 
        /// </summary>
        /// <param name="prjprop">The ProjectProperty object that describes the new custom property</param> 
        /// <returns> true if sucessfull, otherwise false</returns>
        public bool AddProjectProperty(ProjectProperty prjprop)
        {
            try
            {
                CheckInitialized();
                PnPDatabase theDB = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(theDB, PROJECTTABLE);
                PnPTable theTable = theDB.Tables[PROJECTTABLE];

                // add a new column for 
                PnPColumn cNew = null;
                string sColName = MakeColumnNameFromProjectPropertyName(prjprop.Category, prjprop.Name);
                if (!theTable.Columns.Contains(sColName))
                {
                    cNew = new PnPColumn(sColName, typeof(string), PnPDatabase.MaxStringValueLength);
                    theTable.Columns.Add(cNew);
                    theTable.SetColumnAttribute(cNew.Name, "ProjectCategory", prjprop.Category);
                    theTable.SetColumnAttribute(cNew.Name, "ProjectProperty",prjprop.Name);
                    theTable.SetColumnAttribute(cNew.Name, PnPDatabase.DisplayNameAttribute, prjprop.DisplayName);
                    theTable.SetColumnAttribute(cNew.Name, "Description", prjprop.Description);

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }


        // Gets the sections of the ProjectXML for a specific category.
        /// <summary>
        /// This function returns a list of custom project properties defined for a specified category.
        /// </summary>
        /// <param name="catname"> The name of the Category for which to retrieve the project properties</param> 
        /// <returns> List of ProjectProperty objects.</returns>
        public List<ProjectProperty> GetProjectPropertyMetadata(string catname)
        {
            CheckInitialized();
            PnPDatabase theDB = DataLinksManager.GetPnPDatabase();
            CheckProjectTable(theDB, PROJECTTABLE);
            PnPTable theTable = theDB.Tables[PROJECTTABLE];

            List<ProjectProperty> pplist = new List<ProjectProperty>();
            foreach (PnPColumn col in theTable.Columns)
            {
                ProjectProperty pp = TableColumnToProjectProperty(col);
                if (string.Compare(pp.Category, catname, true) == 0) pplist.Add(pp);
            }
            return pplist;
        }


        /// <summary>
        /// This function returns the ProjectProperty by its name.
        /// </summary>
        /// <param name="catname">The name of the Category for which to retrieve the project properties</param> 
        /// <param name="propname">The name of the property to retrieve</param> 
        /// <returns> ProjectProperty object.</returns>
        public ProjectProperty GetProjectPropertyMetadata(string catname, string propname)
        {
            List<ProjectProperty> pplist = GetProjectPropertyMetadata(catname);
            foreach (ProjectProperty p in pplist)
            {
                if (string.Compare(propname, p.Name, true) == 0) return p;
            }
            return null;
        }

        /// <summary>
        /// Gets the specified project peoperty value from the database for the current version.
        /// </summary>
        /// <param name="prop">ProjectProperty object whose value should be retrieved</param>
        /// <returns>Property value stored in the database</returns>
        public string GetProjectPropertyValue(ProjectProperty prop) 
        {
            CheckInitialized();
            PnPRow theRow = ProjectRow;
            if (theRow == null) return string.Empty;
            
            string sColName = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);
            try
            {
                if (!theRow.IsNull(sColName))
                {
                    return ((string)theRow[sColName]);
                }
            }
            catch
            { // If any error occurs, just return empty string
            }
            return string.Empty;
        }

        /// <summary>
        /// This funciton Sets the specified project property value. 
        /// Use this method for property setting (rather than calling SetProjectPropertyValue 
        /// method directly) to trigger all registered rules.
        /// </summary>
        /// <param name="prop">ProjectProperty object whose value should be set.</param> 
        /// <param name="value">Property value to be set</param> 
        /// <returns>True if succeeded, false otherwise.</returns>
        public bool SetProjectPropertyValue(ProjectProperty prop, string value)
        {
            // if we try to set the value for category "General" with property name "Project" (which is PROJECTNAMECOLUMN)
            // or property name "Description" (which is PROJECTDESCRIPTIONCOLUMN),  we need to set the corresponding m_projName or
            //  m_projDescription too
            if ((string.Compare(prop.Category, GENERALCATEGORY, true) == 0) && (string.Compare(prop.Name, PROJECTNAMECOLUMN, true) == 0))
                m_projName = value;
            if ((string.Compare(prop.Category, GENERALCATEGORY, true) == 0) && (string.Compare(prop.Name, PROJECTDESCRIPTIONCOLUMN, true) == 0))                     
                m_projDescription = value;

            return(SetProjectPropertyValueV1(prop, value));
        }
        /// <summary>
        /// The SetProjectPropertyValue function sets the value associated with the projectproperty that matches the specified name.
        /// </summary>
        ///<param name="sCategoryName">
        /// The name of a project properties category.
        /// </param>
        /// <param name="sPropertyName">
        /// The name of a project properties.
        /// This property-name was earlier get with the help of the GetCategoryNames function.
        /// </param>
        /// <param name="sPropertyValue">
        /// The value to be set.
        /// </param>
        /// <returns>
        /// Returns true if successful; otherwise false.
        /// </returns>
        public bool SetProjectPropertyValue(string sCategoryName, string sPropertyName, string sPropertyValue)
        {
            ProjectProperty prjprop = new ProjectProperty(sCategoryName, sPropertyName);
            return (SetProjectPropertyValue(prjprop, sPropertyValue));
        }


        // Sets the specified project peoperty value to the database for the current version.
        private bool SetProjectPropertyValueV1(ProjectProperty prop, string value)
        {
            CheckInitialized();
            PnPRow theRow = ProjectRow;
            if (theRow == null) return false;

            string sColName = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);
            try
            {
                if (value == null)
                    theRow[sColName] = DBNull.Value;
                else
                    theRow[sColName] = value;

                return true;
            }
            catch
            {
            }
            return false;
        }

        // Property name mapping.The property name mapping should not be changed for backward compatibility. However, if it is necessary to change, 
        // the existing projects are distroyed. An easy way to repair would be to relocate in the template database. 
        // The new template has a new mapping. 
        // This repairing will have the following consequences:
        //   1. The repaired database becomes uncommon with the templage database.
        //   2. The users may get confused with the database with the new properties and the properties are ordered differently.
    
        private string ProjectPropertyNameToTableName(string cat, string prop)
        {
            bool bNoCat = (string.Compare(GENERALCATEGORY, cat, true) == 0);

            string sColName;
            if (bNoCat)
            {
                sColName = prop;
            }
            else
            {
                sColName = cat + "_" + prop;
            }
            return sColName;
        }

    
        private string MakeColumnNameFromProjectPropertyName(string cat, string prop)
        {
            // First, make a candidate by simply concatenating them.
            string sColName = ProjectPropertyNameToTableName(cat, prop);
            PnPDatabase theDB = DataLinksManager.GetPnPDatabase();
            if (theDB != null && theDB.Tables.Contains(PROJECTTABLE))
            {
                PnPTable theTable = theDB.Tables[PROJECTTABLE];
                // add a new column for 
                if (theTable != null)
                {
                    // The column name should not exceed the max length.
                    if (sColName.Length > PnPDatabase.MaxColumnNameLength)
                        sColName = sColName.Substring(0, PnPDatabase.MaxColumnNameLength);

                    // if the column to be added exists, make a different name
                    int i = 1;
                    while (true == theTable.Columns.Contains(sColName))
                    {
                        if (sColName.Length + i.ToString().Length > PnPDatabase.MaxColumnNameLength)
                            sColName = sColName.Substring(0, PnPDatabase.MaxColumnNameLength - i.ToString().Length);
                        sColName = sColName + i;
                        ++i;
                    }
                }
            }
            return sColName;
        }

        private string FindColumnNameByProjectPropertyName(string cat, string prop)
        {
            PnPDatabase theDB = DataLinksManager.GetPnPDatabase();
            if (theDB != null && theDB.Tables.Contains(PROJECTTABLE))
            {
                PnPTable theTable = theDB.Tables[PROJECTTABLE];
                foreach (PnPColumn col in theTable.Columns)
                {
                    // loop through table to find the column corresponding to this project property.
                    string sCategory = theTable.GetColumnAttribute(col.Name, "ProjectCategory");
                    string sProperty = theTable.GetColumnAttribute(col.Name, "ProjectProperty");
                    if ((string.Compare(cat, sCategory, true) ==0) && (string.Compare(sProperty, prop, true) == 0))
                    {
                        return col.Name;
                    }
                }
            }
            // If we do not find it, return the predicted column name using the rule.
            return (ProjectPropertyNameToTableName(cat, prop));
 
        }

        private ProjectProperty TableColumnToProjectProperty(PnPColumn col)
        {
            // first check the attributes for the category and property information.
            string cat = string.Empty;
            string prop = string.Empty;
            if (col.Table != null)
            {
                cat = col.Table.GetColumnAttribute(col.Name, "ProjectCategory");
                prop = col.Table.GetColumnAttribute(col.Name, "ProjectProperty");
            }

            // if that fails, then try to use the old ways
            if (string.IsNullOrEmpty(cat) && string.IsNullOrEmpty(prop))
            {
                string colName = col.Name;
                List<ProjectCategory> cats = GetProjectCategoryMetadata();
                foreach (ProjectCategory catetory in cats)
                {
                    cat = string.Empty;
                    prop = string.Empty;
                    int nPos = colName.IndexOf(catetory.Name, System.StringComparison.InvariantCultureIgnoreCase);
                    if (nPos >= 0)
                    {
                        if (catetory.Name.Length < col.Name.Length)
                        {
                            // The column name should be composed by category name, "_",
                            // and property's name at the 3rd position.
                            if (colName[catetory.Name.Length] == '_')
                            {   
                                cat = catetory.Name;
                                prop = colName.Substring(catetory.Name.Length + 1);
                                break;
                            }
                        }
                    }
                }
                // Category name empty means that there's no category strategy.
                // In this case, the property information is copied from PROJECTTABLE column name.
                if (string.IsNullOrEmpty(cat))
                {
                    cat = GENERALCATEGORY;
                    prop = colName;
                }
            }

            ProjectProperty theProperty = new ProjectProperty();
            theProperty.Name = prop;
            theProperty.Category = cat;
            theProperty.Description = String.Empty;
            string displayProp = String.Empty;
            if (m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(AppStringTableReader.StringTableType.eProject,
                                 prop, ref displayProp) == true && !string.IsNullOrEmpty(displayProp))
                theProperty.DisplayName = displayProp; //Pick it up from localized stringtableresx
            if (col.Table != null)
            {
                if (string.IsNullOrEmpty(theProperty.DisplayName))
                    theProperty.DisplayName = col.Table.GetColumnAttribute(col.Name, PnPDatabase.DisplayNameAttribute);
                theProperty.Description = col.Table.GetColumnAttribute(col.Name, "Description");
            }
            if (String.IsNullOrEmpty(theProperty.DisplayName)) 
                theProperty.DisplayName = prop; //incase unable to get it from resx or table use the actual property name
            return theProperty;
        }

        // obsolute but called by Exporter right now.
        // kept for backward compatibility.
        /// <summary>
        /// Obsolute but called by Exporter right now; kept for backward compatibility
        /// </summary>
        public bool HasDrawingPropertyCategories
        {
            get
            {
                List<DrawingCategory> listCat = GetDrawingCategoryMetadata();
                return (listCat != null && listCat.Count > 0);
            }
        }

        // Gets the DrawingProperty by the Category Name and property Name
        /// <summary>
        /// Returns the DrawingProperty object identified by the category and property name
        /// </summary>
        public DrawingProperty GetDrawingPropertyMetadata(string catname, string propname)
        {
            List<DrawingProperty> dplist = GetDrawingPropertyMetadata(catname);
            foreach (DrawingProperty p in dplist)
            {
                if (string.Compare(propname, p.Name, true) == 0) return p;
            }
            return null;
        }

        /// <summary>
        /// Retrievs the DrawingCategory objects for the project.
        /// </summary>
        public List<DrawingCategory> GetDrawingCategoryMetadata()
        {
            List<DrawingCategory> cats = new List<DrawingCategory>();
            PnPDatabase theDB = this.CacheDatabase;
            CheckProjectTable(theDB, DRAWINGCATEGORIESTABLE);

            PnPTable theTable = theDB.Tables[DRAWINGCATEGORIESTABLE];
            PnPRow[] theRows = theTable.Select();
            foreach (PnPRow row in theRows)
            {
                string strCategoryName = (string)row[CATEGORYNAME];
                string strCatDisplayName = string.Empty;
                m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(AppStringTableReader.StringTableType.eCategory, 
                    strCategoryName, ref strCatDisplayName);
                DrawingCategory cat = new DrawingCategory(strCategoryName, 
                   string.IsNullOrEmpty(strCatDisplayName) ? (string)row[DISPLAYNAME] : strCatDisplayName);
                cats.Add(cat);
            }
            return cats;
        }

        /// <summary>
        /// check if the drawing category given as the parameter exists 
        /// </summary>
        public bool DrawingCategoryExists(string catname)
        {
            List<DrawingCategory> dclist = GetDrawingCategoryMetadata();
            foreach (DrawingCategory c in dclist)
            {
                if (string.Compare(c.Name, catname, true) == 0) return true;
            }
            return false;
        }


        /// <summary>
        /// Creates a new drawing category in the project 
        /// </summary>
        ///<param name="cat">
        /// A DrawingCategory object  
        /// </param>
        /// <returns>Returns true if succeeds; returns false if fails</returns>
        public bool AddDrawingCategory(DrawingCategory cat)
        {
            try
            {
                PnPDatabase theDB = CacheDatabase;
                if (theDB != null)
                {
                    PnPTable theTable = theDB.Tables[DRAWINGCATEGORIESTABLE];
                    PnPRow theRow = theTable.NewRow();
                    theRow[CATEGORYNAME] = cat.Name;
                    theRow[DISPLAYNAME] = cat.DisplayName;
                    theTable.Rows.Add(theRow);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }


        // Remove a new drawing categories
        /// <summary>
        /// Removes the specified DrawingCategory object from the project 
        /// </summary>
        ///<returns>
        /// Returns true if succeeds; returns false if failed
        /// </returns>
        public bool RemoveDrawingCategory(DrawingCategory cat)
        {
            try
            {
                CheckInitialized();
                PnPDatabase theDB = CacheDatabase;
                CheckProjectTable(theDB, DRAWINGCATEGORIESTABLE);
                List<DrawingProperty> dplist = GetDrawingPropertyMetadata(cat.Name);
                foreach (DrawingProperty dp in dplist)
                {
                    RemoveDrawingProperty(dp);
                }
                PnPTable theTable = theDB.Tables[DRAWINGCATEGORIESTABLE];
                PnPRow[] theRows = theTable.Select((CATEGORYNAME + "=" + PnPDatabase.ToSQLLiteral(cat.Name)));
                foreach (PnPRow row in theRows)
                {
                    row.Delete();
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }



        // check if the drawing property given as the parameter exists in project
        /// <summary>
        /// Checks if the drawing property exists. 
        /// </summary>
        public bool IsDrawingPropertyExist(DrawingProperty prop)
        {
            return null != GetDrawingPropertyMetadata(prop.Category, prop.Name);
        }

        // Gets the sections of the ProjectXML for a specific category.
        /// <summary>
        /// Retrieves the DrawingProperties for a specific category
        /// </summary>
        public List<DrawingProperty> GetDrawingPropertyMetadata(string catname)
        {
            CheckInitialized();
            List<DrawingProperty> dplist = new List<DrawingProperty>();
            PnPDatabase theDB = DataLinksManager.GetPnPDatabase();
            CheckProjectTable(theDB, DRAWINGSTABLE);
            PnPTable theTable = theDB.Tables[DRAWINGSTABLE];
            foreach (PnPColumn col in theTable.Columns)
            {
                DrawingProperty dp = TableColumnToDrawingProperty(col);
                if (string.Compare(dp.Category, catname, true) == 0) dplist.Add(dp);
            }
            return dplist;
        }


        // Gets drawing properties of a specific drawing. (deprecated. Use the one with EA addin call)
        /// <summary>
        /// Retrievs drawing properties of a specific drawing in a specific category
        /// </summary>
        /// <param name="sDrawing">Drawing file name</param>
        /// <param name="sCategoryName">Name of the Category</param>
        /// <returns>List of KeyValue pairs containing drawing property name and corresponding value</returns>        
        public List<KeyValuePair<string, string>> GetDrawingProperties(string sDrawing, string sCategoryName)
        {
            List<KeyValuePair<string, string>> props = new List<KeyValuePair<string, string>>();
            if (false == this.Isloaded()) { return props; }
            try
            {

                CheckInitialized();
                PnPProjectDrawing theDrawing = GetDwgFile(sDrawing);
                if (null == theDrawing)
                {
                    return props;
                }

                DataLinksManager linksManager = this.DataLinksManager;
                int nDrawingId = linksManager.GetDrawingId(theDrawing.DrawingGuid);
                PnPDatabase theDB = linksManager.GetPnPDatabase();
                CheckProjectTable(theDB, DRAWINGSTABLE);
                PnPTable theTable = theDB.Tables[DRAWINGSTABLE];
                PnPRow theRow = theTable.Rows.Find(nDrawingId);
                if (null == theRow)
                {
                    return props;
                }
                foreach (PnPColumn col in theTable.Columns)
                {
                    DrawingProperty dp = TableColumnToDrawingProperty(col);
                    if (string.Compare(dp.Category, sCategoryName, true) == 0)
                    {
                        string value = (theRow.IsNull(col.Name) ? string.Empty : (string)(theRow[col.Name]));
                        props.Add(new KeyValuePair<string, string>(dp.Name, value));
                    }
                }
                return props;
            }
            catch (Exception)
            {
            }
            return props;
        }

        // Gets a drawing property value.        
        /// <summary>
        /// Retrievs drawing property value for the specific drawing
        /// </summary>
        /// <summary>
        /// This function gets the specified drawing property value. 
        /// </summary>
        /// <param name="sDrawing">Drawing file name</param>
        /// <param name="sCategoryName">Name of the Category</param>
        /// <param name="sPropertyName">Property name</param>
        /// <param name="sPropertyValue">If success, valid property value</param>
        /// <returns>True if successful, false otherwise</returns>
        /// <seealso cref="Project.GetProjectPropertyValue(ProjectProperty)"/>
        public bool GetDrawingPropertyValue(string sDrawing, string sCategoryName, string sPropertyName, out string sPropertyValue)
        {
            sPropertyValue = string.Empty;
            if (false == this.Isloaded()) { return false; }
            try
            {
                CheckInitialized();
                PnPProjectDrawing theDrawing = GetDwgFile(sDrawing);
                if (null == theDrawing)
                {
                    return false;
                }

                DataLinksManager linksManager = this.DataLinksManager;
                int nDrawingId = linksManager.GetDrawingId(theDrawing.DrawingGuid);
                PnPDatabase theDB = linksManager.GetPnPDatabase();
                CheckProjectTable(theDB, DRAWINGSTABLE);
                PnPTable theTable = theDB.Tables[DRAWINGSTABLE];
                string sColName = FindColumnNameByDrawingPropertyName(sCategoryName, sPropertyName);
                if (false == theTable.Columns.Contains(sColName))
                {
                    return false;
                }
                PnPRow theRow = theTable.Rows.Find(nDrawingId);
                if (null == theRow)
                {
                    return false;
                }
                sPropertyValue = (theRow.IsNull(sColName) ? string.Empty : (string)(theRow[sColName]));
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Sets drawing properties for the specif drawing and specific category
        /// </summary>
        /// <param name="sDwgFileName">Drawing file name</param>
        /// <param name="sCategory">Name of the Category</param>
        /// <param name="properties">List of KeyValue pairs containing drawing property name and corresponding value that needs to be updated</param>
        public void SetDrawingProperties(string sDwgFileName, string sCategory, List<KeyValuePair<string, string>> properties)
        {
            foreach (KeyValuePair<string, string> p in properties)
            {
                SetDrawingPropertyValue(sDwgFileName, sCategory, p.Key, p.Value);
            }
        }

        /// <summary>
        /// The <c>SetDrawingPropertyValue</c> function sets the value associated with
        /// the drawing property that matches the specified drawing, category and name.  
        /// </summary>
        /// <param name="sDrawing">
        /// The name of the drawing.  
        /// </param>
        /// <param name="sCategoryName">
        /// The name of a category.  
        /// </param>
        /// <param name="sPropertyName">
        /// The name of a drawing property.  
        /// </param>
        /// <param name="sPropertyValue">
        /// The value to be set.  
        /// </param>
        /// <returns>
        /// Returns true if successful; otherwise false.  
        /// </returns>
        public bool SetDrawingPropertyValue(string sDrawing, string sCategoryName, string sPropertyName, string sPropertyValue)
        {
            PnPProjectDrawing theDrawing = GetDwgFile(sDrawing);
            if (null == theDrawing)
            {
                return (false);
            }

            DataLinksManager linksManager = this.DataLinksManager;
            int nDrawingId = linksManager.GetDrawingId(theDrawing.DrawingGuid);
            StringCollection sourceList = new StringCollection();
            StringCollection valueList = new StringCollection();
            string sColName = FindColumnNameByDrawingPropertyName(sCategoryName, sPropertyName);
            sourceList.Add(sColName);
            valueList.Add(sPropertyValue);
            linksManager.SetDrawingProperties(nDrawingId, sourceList, valueList);

            XmlNode theXmlDrawingNode = null;
            if ((string.Compare(GENERALCATEGORY, sCategoryName, true) == 0)
                && (string.Compare(XMLDWGTITLE, sPropertyName, true) == 0) 
                && GetPnPDrawingFileNode(sDrawing, out theXmlDrawingNode))
            {
                PnPProjectUtils.SetXmlAttributeValue(this, theXmlDrawingNode,
                    "Title", sPropertyValue);
            }

            return (true);
        }

        // GetCategoryNames
        /// <summary>
        /// Retrievs the names of the category objects from the project.
        /// </summary>
        ///<param name="type">
        ///CategoryType:  A CategoryType describes the type of categories
        ///               which can be eProject, eDrawing, or ePickList 
        /// </param>
        /// <returns>
        /// Returns a list of category 
        /// </returns>
        public List<string> GetCategoryNames(CategoryType type)
        {
            List<string> sArray = new List<string>();
            switch (type)
            {
                case CategoryType.eProject:
                    {
                        List<ProjectCategory> pc = GetProjectCategoryMetadata();
                        if (null != pc)
                        {
                            foreach (ProjectCategory category in pc)
                            {
                                sArray.Add(category.Name);
                            }
                        }
                    }
                    break;
                case CategoryType.eDrawing:
                    {
                        List<DrawingCategory> dc = GetDrawingCategoryMetadata();
                        if (null != dc)
                        {
                            foreach (DrawingCategory category in dc)
                            {
                                sArray.Add(category.Name);
                            }
                        }
                    }
                    break;
                case CategoryType.ePickList:
                    {
                        PnPPicklistCollection Picklists=this.Picklists;
                        foreach (PnPPicklist picklist in Picklists)
                        {
                            sArray.Add(picklist.Name);
                        }
                    }
                    break;
            }
            return sArray;
        }
        // GetCategoryDetails
        /// <summary>
        /// Retrievs the category details.
        /// </summary>
        ///<param name="type">
        /// A CategoryType whose value can be eProject, eDrawing, or ePickList.      
        ///</param>
        ///<param name="sCategoryName">
        /// The name of a category.  
        ///</param>
        /// <returns>
        /// A ArrayList containing detail informaiton of this category. From the array list you can 
        /// get the name and its value/description for each project properties. For example,
        /// <code>
        ///  for (int i = 0; i + 1 < c.Count; i+=2)
        ///  {
        ///      MessageBox.Show((string)(c[i]));
        ///      MessageBox.Show((string)(c[i + 1 ]));
        ///  }
        /// </code>
        /// </returns>
        public List<KeyValuePair<string, string>> GetCategoryDetails(CategoryType type, string sCategoryName)
        {
            List<KeyValuePair<string, string>> sArray = new List<KeyValuePair<string, string>>();

            switch (type)
            {
                case CategoryType.eProject:
                    {
                        List<ProjectProperty> pps = GetProjectPropertyMetadata(sCategoryName);
                        if (null != pps)
                        {
                            foreach (ProjectProperty pp in pps)
                            {
                                string value = GetProjectPropertyValue(pp);
                                if (null == value) value = string.Empty;
                                sArray.Add(new KeyValuePair<string, string>(pp.Name, value));
                            }
                        }
                    }
                    break;
                case CategoryType.eDrawing:
                    {
                        List<DrawingProperty> dps = GetDrawingPropertyMetadata(sCategoryName);
                        if (null != dps)
                        {
                            foreach (DrawingProperty dp in dps)
                            {
                                sArray.Add(new KeyValuePair<string, string>(dp.Name, dp.Description));
                            }
                        }
                    }
                    break;
                case CategoryType.ePickList:
                    if (Picklists.Contains(sCategoryName))
                    {
                        PnPPicklist thePicklist = Picklists[sCategoryName];
                        foreach (PnPPicklistItem item in thePicklist)
                        {
                            sArray.Add(new KeyValuePair<string, string>(item.Value, item.Description));
                        }
                    }
                    break;
            }
            return sArray;

        }
        // AddCategory   
        /// <summary>
        /// Adds a category.
        /// </summary>
        ///<param name="type">
        /// A CatagoryType whose value can be eProject, eDrawing, or ePickList.        
        ///</param>
        ///<param name="sCategoryName">
        /// The name of a category.  
        ///</param>
        /// <param name="bReplaceExisting">
        /// If bReplaceExisting==false,don't replace existing Category.
        /// If bReplaceExisting==true, replace existing Category.
        /// </param>
        /// <returns>
        /// If succeed, return true.
        /// If fail, return false.
        /// </returns>
        public bool AddCategory(CategoryType type, string sCategoryName, bool bReplaceExisting)
        {
            if (IsCategoryExists(type, sCategoryName))
            {
                if (bReplaceExisting)
                {
                    if (false == RemoveCategory(type, sCategoryName))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            switch (type)
            {
                case CategoryType.eProject:
                    {
                        ProjectCategory pc = new ProjectCategory(sCategoryName, string.Empty);
                        return (AddProjectCategory(pc));
                    }
                case CategoryType.eDrawing:
                    {
                        DrawingCategory dc = new DrawingCategory(sCategoryName, string.Empty);
                        return (AddDrawingCategory(dc));
                    }
                case CategoryType.ePickList:
                    {
                        bool bRet = false;
                        try
                        {
                            Picklists.Add(sCategoryName, string.Empty);
                            bRet = true;
                        }
                        catch
                        {
                            //failed to add the category
                        }
                        return bRet;
                    }
                default:
                    return false;
            }
        }
        // RemoveCategory
        /// <summary>
        /// Removes a category specified by type and name.
        /// </summary>
        ///<param name="type">
        /// A CategoryType whose value can be eProject, eDrawing, or ePickList.        
        ///</param>
        ///<param name="sName">
        /// The name of a category.  
        ///</param>
        /// <returns>
        /// If succeed, return true.
        /// If fail, return false.
        /// </returns>
        public bool RemoveCategory(CategoryType type, string sName)
        {
            switch (type)
            {
                case CategoryType.eProject:
                    {
                        ProjectCategory pc = new ProjectCategory(sName, string.Empty);
                        return (RemoveProjectCategory(pc));
                    }
                case CategoryType.eDrawing:
                    {
                        DrawingCategory dc = new DrawingCategory(sName, string.Empty);
                        return (RemoveDrawingCategory(dc));
                    }
                case CategoryType.ePickList:
                    return (Picklists.Remove(sName));
                default:
                    return false;
            }
        }

        // AddProperty
        /// <summary>
        /// Adds a property.
        /// </summary>
        ///<param name="type">
        /// A CategoryType whose value can be eProject, eDrawing, or ePickList.        
        ///</param>
        ///<param name="sCategoryName">
        /// The name of a category.
        ///</param>
        ///<param name="sPropName">
        /// The name of a project property.
        /// This property-name was earlier get with the help of the GetCategoryNames function.
        ///</param>
        /// <param name="sValue">
        /// The value of a project property
        /// </param>
        /// <param name="bReplaceExisting">
        /// If the property to be added already exists,
        /// if bReplaceExisting==false, don't replace existing property
        /// if bReplaceExisting==true, replace existing Category
        /// </param>
        /// <returns>
        /// If succeed, return true.
        /// If fail, return false.
        /// </returns>
        public bool AddProperty(CategoryType type, string sCategoryName,
            string sPropName, string sValue, bool bReplaceExisting)
        {
            if (IsPropertyExists(type, sCategoryName, sPropName))
            {
                if (bReplaceExisting)
                {
                    if (false == RemoveProperty(type, sCategoryName, sPropName))
                    {
                        return false;
                    }
                }
                else return false;
            }
            switch (type)
            {
                case CategoryType.eProject:
                    {
                        ProjectProperty prjprop = new ProjectProperty(sCategoryName, sPropName);
                        return (AddProjectProperty(prjprop) && SetProjectPropertyValue(prjprop, sValue));
                    }
                case CategoryType.eDrawing:
                    {
                        DrawingProperty dp = new DrawingProperty(sCategoryName, sPropName,
                            string.Empty/*datatype*/, sValue);
                        return (AddDrawingProperty(dp));
                    }
                case CategoryType.ePickList:
                    {
                        bool bRet = false;
                        try
                        {
                            Picklists[sCategoryName].Add(sPropName, sValue);
                            bRet = true;
                        }
                        catch
                        {
                            // failed
                        }
                        return bRet;
                    }
                default:
                    return false;
            }
        }
        // RemoveProperty
        /// <summary>
        /// Removes a property.
        /// </summary>
        ///<param name="type">
        /// A CategoryType whose value can be eProject, eDrawing, or ePickList.        
        ///</param>
        ///<param name="sCategoryName">
        /// The name of a category.  
        ///</param>
        ///<param name="sPropName">
        /// The name of a project property.
        /// This property-name was earlier get with the help of the GetCategoryNames function.
        ///</param>
        /// <returns>
        /// If succeed, return true.
        /// If fail, return false.
        /// </returns>
        public bool RemoveProperty(CategoryType type, string sCategoryName, string sPropName)
        {
            switch (type)
            {
                case CategoryType.eProject:
                    {
                        ProjectProperty prjprop = new ProjectProperty(sCategoryName, sPropName);
                        return (RemoveProjectProperty(prjprop));
                    }
                case CategoryType.eDrawing:
                    {
                        DrawingProperty dp = new DrawingProperty(sCategoryName, sPropName);
                        return (RemoveDrawingProperty(dp));
                    }
                case CategoryType.ePickList:
                    {
                        bool bRet = false;
                        if (Picklists.Contains(sCategoryName))
                        {
                            bRet = Picklists[sCategoryName].Remove(sPropName);
                        }
                        return bRet;
                    }
                default:
                    return false;
            }
        }

#region Reports

   /// <summary>
        ///  Returns the list of report names for the project
        /// </summary>
        /// <returns>
        /// List of String containing report names
        /// </returns>
        public StringCollection GetReportNames()
        {
            assertLatestXmlState();
            StringCollection reports = new StringCollection();
            if (true == this.Isloaded())
            {
                XmlNode reportNode = this.SelectSingleNode("/Project/ReportQueryFiles");
                if (null != reportNode && true == reportNode.HasChildNodes)
                {
                    XmlNodeList nodeList = reportNode.ChildNodes;
                    foreach (XmlNode childNode in nodeList)
                    {
                        //add report name into an array list
                        XmlAttributeCollection attCol = childNode.Attributes;
                        reports.Add(attCol.GetNamedItem("name").Value);
                    }
                }
            }
            return reports;
        }
        /// <summary>
        ///  Gets the file name of the report file identified by its name
        /// </summary>
        /// <param name="name">
        /// Name of the report to operate on
        /// </param>
        /// <returns>
        /// Name only of the file, including extension , e.g. "Report.mdf" 
        /// </returns>
        public string GetReportFileName(string name)
        {
            XmlNode theXmlNode = FindReport(name);
            if (null != theXmlNode)
            {
                XmlAttributeCollection collection = theXmlNode.Attributes;
                return Path.GetFileName(collection.GetNamedItem("fileName").Value);
            }

            return null;
        }


        /// <summary>
        /// Gets the complete path name of the report file identified by its name
        /// </summary>
        /// <param name="name">
        /// Name of the report to operate on
        /// </param>
        /// <returns>
        /// Returns the complete file path with no wildcards.
        /// </returns>
        public string GetReportResolvedPathName(string name)
        {
            XmlNode theXmlNode = this.FindReport(name);
            if (null != theXmlNode)
            {
                string strProjectDir = Path.GetDirectoryName(m_strProjectXML);
                string resolvedName = FileHelper.ResolveFileName(strProjectDir, theXmlNode);
                if (false == File.Exists(resolvedName))
                {
                    AcadApplication acadApp = (AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                    strProjectDir = acadApp.Path;
                    
                    resolvedName = FileHelper.ResolveFileName(strProjectDir, theXmlNode);
                }
                return resolvedName;
            }

            return null;
        }

        // Returns true if report system(1) is set otherwise 0.
        /// <summary>
        ///  Gets the a flag whether the report is a system report identified by its name
        /// </summary>
        /// <param name="name">
        /// Name of the report to operate on
        /// </param>
        /// <returns>
        /// A boolean flag to inildcate if it is a system report. 
        /// System report cannot be deleted for a project
        /// </returns>
        public bool IsReportSystem(string name)
        {
            bool bSystem = false;
            XmlNode theXmlNode = FindReport(name);
            if (null != theXmlNode)
            {
                XmlAttributeCollection collection = theXmlNode.Attributes;
                if (0 == string.Compare("true", collection.GetNamedItem("isSystem").Value, true))
                {
                    bSystem = true;
                }
            }
            return bSystem;
        }

        // Adds a report to project XML file with system attribute -
        // Returns true if successful.
        /// <summary>
        ///  Add a report to the project
        /// </summary>
        /// <param name="name">
        /// Name of the report.
        /// </param>
        /// <param name="pathName">
        /// Path name of the report file. It is recommonded that the 
        /// path name is an absolute path name involving environment variable e.g.
        /// "%ADS4PNID_PROJECTS%\TaskForce\Report1.mdf"
        /// During runtime the reporting process resolves this path name and find the 
        /// associated report file in an puristed location.
        /// </param>
        /// <param name="bSystem">
        /// A boolean flag to inildcate if it is a system report. 
        /// System report cannot be deleted for a project
        /// </param>
        /// <returns>
        /// True if the operation is successful
        /// </returns>
        public bool AddReport(string name, string pathName, bool bSystem)
        {
            if (false == Isloaded()) { return false; }

            XmlNode theXmlNode = FindReport(name);
            if (null != theXmlNode) { return false; } // the report already exists, can't add it

            XmlNode reportNode = this.SelectSingleNode("/Project/ReportQueryFiles");
            if (null == reportNode) {return false; }

            theXmlNode = CreateElement("ReportFile");
            XmlAttribute attr = CreateAttribute("name");
            attr.Value = name;
            theXmlNode.Attributes.Append(attr); 
            
            // set the file name for this report
            string strProjectDir = Path.GetDirectoryName(m_strProjectXML);
            FileHelper.SetPathInXmlnode(this, strProjectDir, ref theXmlNode, pathName);

            attr = CreateAttribute("isSystem");
            attr.Value = bSystem ? "true" : "false";
            theXmlNode.Attributes.Append(attr);
            reportNode.AppendChild(theXmlNode);
            return true;
        }

        // Removes a report to project XML file -
        // Returns true if successful.
        /// <summary>
        ///  Remove a report from the project identified by its name
        /// </summary>
        /// <param name="name">
        /// Name of the report file to operate on
        /// </param>
        /// <returns>
        /// True if the operation is successful
        /// </returns>
        public bool EraseReport(string name)
        {
            XmlNode theXmlNode = this.FindReport(name);
            if (null != theXmlNode)
            {
                XmlNode parent = theXmlNode.ParentNode;
                parent.RemoveChild(theXmlNode);
                return true;
            }
            else
                return false;
        }

        // FindReport  
        /// <summary>
        ///  Finds a report from the project identified by its name
        /// </summary>
        /// <param name="name">
        /// Name of the report file to operate on
        /// </param>
        /// <returns>
        /// A proejct report object identified by its name
        /// </returns>
        public XmlNode FindReport(string name)
        {
            assertLatestXmlState();

            if (true == Isloaded())
            {
                XmlNode reportNode = this.SelectSingleNode("/Project/ReportQueryFiles");
                if (null != reportNode && true == reportNode.HasChildNodes)
                {
                    XmlNodeList nodeList = reportNode.ChildNodes;
                    foreach (XmlNode childNode in nodeList)
                    {
                        XmlAttributeCollection attCol = childNode.Attributes;
                        if (0 == string.Compare(name, attCol.GetNamedItem("name").Value, true))
                        {
                            return childNode;
                        }
                    }
                }
            }
            
            return null;
        }
#endregion
#endregion //Project Interface
#region Project Implementation
        public PnPTriggersCollection Triggers
        {
            get { return m_triggers; }
        }
        public PnPRulesCollection Rules
        {
            get { return m_rules; }
        }

        public bool IsProcessingRules
        {
            get{return RuleManager.RuleEngine.IsProcessing;}
        }

        private void RegisterCustomRule(Type ruletype)
        {
            PnPRulesCollection.EnlistRuleForSerialization(typeof(PnPPropertyAcquisitionRule));
        }

        private void SaveRules()
        {
            MemoryStream theStream = new MemoryStream();
            try
            {
                this.RuleManager.Purge();
                theStream = new MemoryStream();
                this.Rules.ToXmlStream(theStream);
                theStream.Position = 0;
                //Load the the Rule objects from the stream to a XmlDocument
                //This is required for the new rules to fit into the existing xml structure
                XmlDocument doc = new XmlDocument();
                doc.Load(theStream);
                theStream.Close();
                XmlNode root = doc.DocumentElement;
                //create a new element ProjectRule to append the xmltext of the rule objects. 
                XmlNode ruleElement = CreateElement(PROJECTRULES); 
                //Add the imported node as a child node to the ProjectRule node
                ruleElement.AppendChild(this.ImportNode(root, true));
                //locate the ProjectRule XML node in the project.xml file
                XmlNode ruleNode = DocumentElement.SelectSingleNode(PROJECTRULES);
                //if the node already exists replace it else append a new one
                if (null != ruleNode) ruleNode.ParentNode.ReplaceChild(ruleElement, ruleNode);
                else DocumentElement.AppendChild(ruleElement); 
            }
            catch (Exception)
            {
            }
            finally
            {
                theStream.Dispose();
            }
        }

        private void LoadRules()
        {
            try
            {
                XmlNode rules = DocumentElement.SelectSingleNode("ProjectRules//ArrayOfPnPRule");
                if (null != rules)
                {
                    string ruleContent = rules.InnerXml;
                    //create a memorystream for holding the rules.xml to make a stream from string
                    MemoryStream theRuleXmlStream=new MemoryStream();
                    //write the rule data to a new xmltextwritter
                    XmlTextWriter theRuleTextWriter = new XmlTextWriter(theRuleXmlStream,Encoding);
                    rules.WriteTo(theRuleTextWriter);
                    theRuleTextWriter.Flush();
                    theRuleXmlStream.Position = 0;
                    PnPRulesCollection pnpcol = PnPRulesCollection.FromXmlStream(theRuleXmlStream);
                    theRuleTextWriter.Close();
                    m_rules = pnpcol;
                }
    
                this.RuleManager.Initialize();
                this.AcquisitionManager.Initialize();
            }
            catch (Exception)
            {
            }
        }
#endregion  //Project Implementation
    }

}
#pragma warning restore 618
