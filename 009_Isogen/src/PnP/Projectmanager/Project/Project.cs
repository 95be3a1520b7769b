/*
 * Reads and edits sections of the project XML document that this class extends, and keeps project
 * categories in a database table. The XML sections are typical items, the project and per-drawing
 * autogen counters, and per-drawing custom properties. Most XML methods call assertLatestXmlState,
 * check Isloaded, find a section by XPath and return false, null or an empty result as soon as a
 * node is missing. Name and key lookups in these sections use an XPath function s:equals, resolved
 * through the m_ctx context. The next-value methods add the increment to lastUsedValue, write the
 * sum back and save at once; the other edits change only the in-memory document. Category metadata
 * comes from rows of PROJECTCATEGORIESTABLE in CacheDatabase, and project properties are columns
 * of PROJECTTABLE.
 */
using System.Xml;
using Acad = Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using static Autodesk.ProcessPower.Common.AppStringTableReader;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Base class for project
    /// </summary>
    public abstract partial class Project : XmlDocument
    {

        #region static helpers

        // Check whether a given category type is valid or not.
        public static bool ValidateCategoryType(CategoryType type)
        {
            // Only eProject, eDrawing and ePickList pass; any other value, such as an integer cast
            // to CategoryType outside these three, returns false.
            if (CategoryType.eProject != type &&
                CategoryType.eDrawing != type &&
                CategoryType.ePickList != type)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps each of the three prompt types to the text of its member name; any other value
        /// returns an empty string instead of throwing.
        /// </summary>
        public static string GetWorkHistoryPromptTypeStringFromEnum(WorkHistoryPromptType type)
        {
            if (type == WorkHistoryPromptType.eFileOpen)
            {
                return "eFileOpen";
            }
            else if (type == WorkHistoryPromptType.eFileClose)
            {
                return "eFileClose";
            }
            else if (type == WorkHistoryPromptType.eNoAutoPrompt)
            {
                return "eNoAutoPrompt";
            }
            return string.Empty;
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Returns the section element that holds categories of the given type, looked up as a
        /// direct child of the document element: ProjectDetails, DrawingProperties or PickLists.
        /// The result is null when the type is invalid or the section is absent.
        /// </summary>
        XmlNode GetCategoryRootNode(CategoryType type)
        {
            XmlNode RootNode = null;

            if (!ValidateCategoryType(type))
            {
                return RootNode;
            }

            if (this == null)
            {
                return RootNode;
            }

            if (CategoryType.eProject == type)
            {
                RootNode = this.DocumentElement.SelectSingleNode("ProjectDetails");
            }
            else if (CategoryType.eDrawing == type)
            {
                RootNode = this.DocumentElement.SelectSingleNode("DrawingProperties");
            }
            else
            {
                // Only ePickList reaches this branch, because invalid types returned earlier.
                RootNode = this.DocumentElement.SelectSingleNode("PickLists");
            }

            return RootNode;
        }

        // Get a cateory node..return null if there is no such category
        XmlNode GetCategoryNode(CategoryType type, string sCategoryName)
        {
            // Finds the section with GetCategoryRootNode, then returns the first child of the
            // per-type element name (Category, DrawingCategory or PickList) whose name attribute
            // matches through s:equals. It returns null when either the section or the category is
            // missing.
            XmlNode RetVal = null;
            XmlNode RootNode = GetCategoryRootNode(type);
            if (RootNode == null)
            {
                return RetVal;
            }

            if (CategoryType.eProject == type)
            {
                // The category name is placed inside double quotes in the XPath text, so it is
                // passed to s:equals as a string literal.
                RetVal = RootNode.SelectSingleNode("Category[s:equals(@name, \"" + sCategoryName + "\")]", m_ctx);
            }
            else if (CategoryType.eDrawing == type)
            {
                RetVal = RootNode.SelectSingleNode("DrawingCategory[s:equals(@name, \"" + sCategoryName + "\")]", m_ctx);
            }
            else
            {
                RetVal = RootNode.SelectSingleNode("PickList[s:equals(@name, \"" + sCategoryName + "\")]", m_ctx);
            }

            return RetVal;
        }

        // Get a property node...'CategoryNode' must not be null
        XmlNode GetPropertyNode(CategoryType type, XmlNode CategoryNode, string sPropName)
        {
            // Does the same field lookup as the name-based overload below, but starts from a
            // category node the caller already holds. Project and drawing fields match on their
            // name attribute. Pick-list entries are Item elements matched on their value
            // attribute. A null CategoryNode returns null.
            XmlNode PropertyNode = null;

            if (CategoryNode == null)
            {
                return PropertyNode;
            }

            if (CategoryType.eProject == type)
            {
                PropertyNode = CategoryNode.SelectSingleNode("CategoryField[s:equals(@name, \"" + sPropName + "\")]", m_ctx);
            }
            else if (CategoryType.eDrawing == type)
            {
                PropertyNode = CategoryNode.SelectSingleNode("DrawingCategoryField[s:equals(@name, \"" + sPropName + "\")]", m_ctx);
            }

            // This is a separate if rather than an else-if. For eProject and eDrawing it does not
            // match, so the result of the branch above stands.
            if (CategoryType.ePickList == type)
            {
                PropertyNode = CategoryNode.SelectSingleNode("Item[s:equals(@value, \"" + sPropName + "\")]", m_ctx);
            }

            return PropertyNode;
        }

        // Get a node for a given category name and a given property name
        XmlNode GetPropertyNode(CategoryType type, string CategoryName, string PropertyName)
        {
            // Combines GetCategoryNode with the per-type field lookup. It returns null when the
            // category is missing, and also for an invalid type, because GetCategoryNode returns
            // null for that type.
            XmlNode PropertyNode = null;

            XmlNode CategoryNode = GetCategoryNode(type, CategoryName);
            if (CategoryNode == null)
            {
                return PropertyNode;
            }

            string PropNode = string.Empty;
            if (CategoryType.eProject == type)
            {
                PropertyNode = CategoryNode.SelectSingleNode("CategoryField[s:equals(@name, \"" + PropertyName + "\")]", m_ctx);
            }
            else if (CategoryType.eDrawing == type)
            {
                PropertyNode = CategoryNode.SelectSingleNode("DrawingCategoryField[s:equals(@name, \"" + PropertyName + "\")]", m_ctx);
            }

            if (CategoryType.ePickList == type)
            {
                PropertyNode = CategoryNode.SelectSingleNode("Item[s:equals(@value, \"" + PropertyName + "\")]", m_ctx);
            }

            return PropertyNode;
        }

        /// <summary>
        /// Reports whether a TypicalItem with the given key exists in the Typicals section. Returns
        /// false when the document is not loaded, has no Typicals section, or has no matching item.
        /// </summary>
        public bool IsTypicalKeyUsed(string sKey)
        {
            assertLatestXmlState();
            if (this.Isloaded() == false)
            {
                return false;
            }
            XmlElement root = this.DocumentElement;

            // "//Typicals" searches the whole document, not only the children of the root, and
            // takes the first match in document order.
            XmlNode rootTypicals = root.SelectSingleNode("//Typicals");

            //if we have no Typicals node then none of the Typicals are populated
            if (null == rootTypicals)
            {
                return false;
            }

            XmlNode TypicalNode = rootTypicals.SelectSingleNode("TypicalItem[s:equals(@key, \"" + sKey + "\")]", m_ctx);

            //no Typical node found containing the key, so key is not used
            if (null == TypicalNode)
            {
                return false;
            }

            //Typical node found containing the key
            //hence key is used
            return true;
        }

        /// <summary>
        /// A key counts as a typical key only when it is an item of the Instrument_Types pick list.
        /// The check goes through IsPropertyExists, which reads the Picklists collection rather
        /// than the XML nodes.
        /// </summary>
        public bool IsTypicalKey(string sKey)
        {
            assertLatestXmlState();
            return IsPropertyExists(CategoryType.ePickList, "Instrument_Types", sKey);
        }

        /// <summary>
        /// Uses the same lookup as IsTypicalKeyUsed, then wraps the matching TypicalItem node in a
        /// PnPProjectDrawing bound to this project. oDetailFile is null on every false return.
        /// </summary>
        public bool GetDetailDrawingFileForTypicalKey(string sKey, out PnPProjectDrawing oDetailFile)
        {
            assertLatestXmlState();
            oDetailFile = null;
            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;

            XmlNode rootTypicals = root.SelectSingleNode("//Typicals");

            //if we have no Typicals node then none of the Typicals are populated
            if (null == rootTypicals)
            {
                return false;
            }

            XmlNode TypicalNode = rootTypicals.SelectSingleNode("TypicalItem[s:equals(@key, \"" + sKey + "\")]", m_ctx);

            //no Typical node found containing the key, so the detail file was not found
            if (null == TypicalNode)
            {
                return false;
            }

            //Typical node found containing the key, but does it have a file node?
            oDetailFile = new PnPProjectDrawing(TypicalNode, this);

            return true;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Removes the first TypicalItem with the key. Nothing in this method saves the document,
        /// so the removal stays in memory until Save is called elsewhere.
        /// </summary>
        public bool RemoveTypcialItem(string sKey)
        {
            assertLatestXmlState();
            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;

            XmlNode rootTypicals = root.SelectSingleNode("//Typicals");

            //if we have no Typicals node then none of the Typicals are populated
            if (null == rootTypicals)
            {
                return false;
            }

            XmlNode TypicalNode = rootTypicals.SelectSingleNode("TypicalItem[s:equals(@key, \"" + sKey + "\")]", m_ctx);

            //no Typical node found containing the key, so it can't be deleted
            if (null == TypicalNode)
            {
                return false;
            }

            // RemoveChild on rootTypicals works because TypicalNode was selected as a direct child
            // of that node.
            rootTypicals.RemoveChild(TypicalNode);

            return true;
        }

        /// <summary>
        /// Adds a typical only when the key is in the Instrument_Types pick list and no TypicalItem
        /// uses it yet, so this method never creates a second item for a key. It does not call
        /// assertLatestXmlState itself; IsTypicalKey and IsTypicalKeyUsed do that before any node
        /// is touched.
        /// </summary>
        public bool AddTypcialItem(string sKey, string sDesc, string sDetailFile)
        {
            if (this.Isloaded() == false)
            {
                return false;
            }
            // Make sure sKey is in the Instrumental Types Pick List
            if (false == this.IsTypicalKey(sKey))
            {
                return false;
            }
            // Make sure sKey is not already used
            if (true == this.IsTypicalKeyUsed(sKey))
            {
                return false;
            }
            XmlElement root = this.DocumentElement;

            // An existing Typicals element anywhere in the document is reused. A new one is
            // appended directly under the document element.
            XmlNode TypicalRoot = root.SelectSingleNode("//Typicals");

            //if the Typicals node is missing we need to add it
            if (null == TypicalRoot)
            {
                XmlNode rootNode = null;
                rootNode = this.CreateElement("Typicals");
                TypicalRoot = root.AppendChild(rootNode);
            }

            //make sure we have a node to append to
            if (null == TypicalRoot)
            {
                return false;
            }

            XmlNode NewTypNode = null;
            NewTypNode = this.CreateElement("TypicalItem");
            
            XmlNode addedTypicalred = TypicalRoot.AppendChild(NewTypNode);
            
            if (null == addedTypicalred)
            {
                return false;
            }
            //add the list of attributes to the listItemnode
            XmlElement elm = (XmlElement)(addedTypicalred);
            // The key and description are stored as attributes. The detail file path is added by
            // FileHelper below.
            elm.SetAttribute("key", sKey);
            elm.SetAttribute("description", sDesc);

            // Path of detail file is relative to some XML.
            // If the given file path belongs to the same folder as the project xml,
            // we will store the relative path.
            // If the given file path is outside of the project xml, we will store the relative
            // path from the project xml to the given detail file.
            // If the given file path is already a relative path, we will simple set it as it is
            string sProjectPath = Path.GetDirectoryName(this.ProjectXmlFile);
            FileHelper.SetPathInXmlnode(this, sProjectPath, ref addedTypicalred, sDetailFile);

            return true;
        }

        /// <summary>
        /// Builds a Typical from the matching TypicalItem. Key and Description come from its
        /// attributes, and Detail is a PnPProjectDrawing over the same node. oTypical stays null on
        /// every false return.
        /// </summary>
        public bool GetTypical(string sKey, out Typical oTypical)
        {
            assertLatestXmlState();
            oTypical = null;

            if (this.Isloaded() == false)
            {
                return false;
            }
            XmlElement root = this.DocumentElement;
            XmlNode rootTypicals = root.SelectSingleNode("//Typicals");

            //if we have no Typicals node then none of the Typicals are populated
            if (null == rootTypicals)
            {
                return false;
            }

            XmlNode TypicalNode = rootTypicals.SelectSingleNode("TypicalItem[s:equals(@key, \"" + sKey + "\")]", m_ctx);

            //no Typical node found containing the key, so the detail file was not found
            if (null == TypicalNode)
            {
                return false;
            }

            //Typical node found containing the key, but does it have a file node?
            oTypical = new Typical();
            oTypical.Key = TypicalNode.Attributes.GetNamedItem("key").Value;
            oTypical.Description = TypicalNode.Attributes.GetNamedItem("description").Value;

            oTypical.Detail = new PnPProjectDrawing(TypicalNode, this);

            return true;
        }

        public bool IsCategoryExists(CategoryType type, string name)
        {
            // Dispatches on the type. Project categories use ProjectCategoryExists, which reads
            // the database and compares names case-insensitively. Drawing categories use
            // DrawingCategoryExists, and pick lists use the Picklists collection. Other type
            // values return false.
            switch (type)
            {
                case CategoryType.eProject:
                    return ProjectCategoryExists(name);
                case CategoryType.eDrawing:
                    return DrawingCategoryExists(name);
                case CategoryType.ePickList:
                    return Picklists.Contains(name);
            }
            return false;
        }

        /// <summary>
        /// For project and drawing types, it builds a temporary property object holding the
        /// category and the name, only to pass it to the existence check. For pick lists,
        /// CategoryName is the list name and PropertyName must be an entry in that list.
        /// </summary>
        public bool IsPropertyExists(CategoryType type, string CategoryName, string PropertyName)
        {
            switch (type)
            {
                case CategoryType.eProject:
                    ProjectProperty projProp = new ProjectProperty(CategoryName, PropertyName);
                    return IsProjectPropertyExist(projProp);
                case CategoryType.eDrawing:
                    DrawingProperty drawProp = new DrawingProperty(CategoryName, PropertyName);
                    return IsDrawingPropertyExist(drawProp);
                case CategoryType.ePickList:
                    bool exists = false;
                    if (Picklists.Contains(CategoryName))
                    {
                        exists = Picklists[CategoryName].Contains(PropertyName);
                    }
                    return exists;
            }

            
            return false;
        }

        /// <summary>
        /// The meaning of the out value depends on the type. Project properties give their stored
        /// value. Drawing properties give the metadata Description. Pick-list entries give the
        /// entry's Description. PropertyValue stays empty whenever the method returns false,
        /// including a project property that exists but whose value is null.
        /// </summary>
        public bool GetPropertyValue(CategoryType type, string CategoryName, string PropertyName, out string PropertyValue)
        {
            PropertyValue = string.Empty;
            switch (type)
            {
                case CategoryType.eProject:
                    ProjectProperty projProp = GetProjectPropertyMetadata(CategoryName, PropertyName);
                    if (projProp != null)
                    {
                        string projPropVal = GetProjectPropertyValue(projProp);
                        if (projPropVal != null)
                        {
                            PropertyValue = projPropVal;
                            return true;
                        }
                    }
                    break;
                case CategoryType.eDrawing:
                    DrawingProperty drawProp = GetDrawingPropertyMetadata(CategoryName, PropertyName);
                    if (drawProp != null)
                    {
                        PropertyValue = drawProp.Description;
                        return true;
                    }
                    break;
                case CategoryType.ePickList:
                    if (Picklists.Contains(CategoryName))
                    {
                        PnPPicklist picklist = Picklists[CategoryName];
                        if (picklist.Contains(PropertyName))
                        {
                            PropertyValue = picklist[PropertyName].Description;
                            return true;
                        }
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Turns an autogen item element into an AutogenProperty. A missing or empty displayName
        /// falls back to Key. Text found in the string table for the key, chosen by the parent
        /// element name, then replaces DisplayName and Description when it is non-empty. For
        /// example, key "X" with no displayName and no table entry ends with DisplayName "X".
        /// </summary>
        internal AutogenProperty XmlNodeToAutogenProperty(XmlNode node)
        {
            AutogenProperty prop = new AutogenProperty();
            prop.Key = PnPProjectUtils.GetXmlAttributeValue(node, "key");
            prop.Description = PnPProjectUtils.GetXmlAttributeValue(node, "description");
            prop.DisplayName = PnPProjectUtils.GetXmlAttributeValue(node, "displayName");
            if (string.IsNullOrEmpty(prop.DisplayName))
            {
                prop.DisplayName = prop.Key;
            }
            // temp is reused for both parses. LastUsed and Increment are assigned only when their
            // text parses, so unparsable or missing values keep the AutogenProperty defaults.
            int temp = 0;
            if (Int32.TryParse(PnPProjectUtils.GetXmlAttributeValue(node, "lastUsedValue"), out temp))
            {
                prop.LastUsed = temp;
            }

            if (Int32.TryParse(PnPProjectUtils.GetXmlAttributeValue(node, "increment"), out temp))
            {
                prop.Increment = temp;
            }

            StringTableType? displayNamesType = null;
            StringTableType? descriptionsType = null;


            // Only items under DrawingAutogen or ProjectAutogen are localized. Items under any
            // other parent keep their XML text.
            if (node.ParentNode.Name == "DrawingAutogen")
            {
                displayNamesType = StringTableType.DrawingAutogenDisplayNames;
                descriptionsType = StringTableType.DrawingAutogenDescriptions;
            } 
            else if (node.ParentNode.Name == "ProjectAutogen")
            {
                displayNamesType = StringTableType.ProjectAutogenDisplayNames;
                descriptionsType = StringTableType.ProjectAutogenDescriptions;
            }

            if (displayNamesType.HasValue)
            {
                string localizedName = null;
                if (m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(displayNamesType.Value, prop.Key, ref localizedName))
                {
                    if (!string.IsNullOrEmpty(localizedName))
                    {
                        prop.DisplayName = localizedName;
                    }
                }
            }

            if (descriptionsType.HasValue)
            {
                string localizedDescription = null;
                if (m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(descriptionsType.Value, prop.Key, ref localizedDescription))
                {
                    if (!string.IsNullOrEmpty(localizedDescription))
                    {
                        prop.Description = localizedDescription;
                    }
                }
            }

            
            return prop;
        }

        /// <summary>
        /// Reads the DrawingAutogen element directly under the Project root, not the per-drawing
        /// sections under File nodes that GetDrawingAutogenProperties reads. It returns an empty
        /// list, never null, when the document is not loaded or the section is missing.
        /// </summary>
        public List<AutogenProperty> GetProjectDrawingAutogenMetadata()
        {
            assertLatestXmlState();
            List<AutogenProperty> autogenList = new List<AutogenProperty>();
            if (this.Isloaded() == false)
            {
                return autogenList;
            }
            XmlElement root = this.DocumentElement;
            XmlNode projNode = root.SelectSingleNode("/Project/DrawingAutogen");

            if (null == projNode)
            {
                return autogenList;
            }

            XmlNodeList itemNodeList = projNode.SelectNodes("DrawingAutogenItem");
            foreach (XmlNode node in itemNodeList)
            {
                AutogenProperty prop = XmlNodeToAutogenProperty(node);
                autogenList.Add(prop);
            }

            return autogenList;

        }

        /// <summary>
        /// Returns null when the document is not loaded or has no ProjectAutogen element. It
        /// returns an empty array when that element has no AutogenItem children.
        /// </summary>
        public AutogenProperty[] GetProjectAutogenProperties()
        {
            assertLatestXmlState();

            if (this.Isloaded() == false)
            {
                return null;
            }
            XmlElement root = this.DocumentElement;
            XmlNode PropertiesNode = root.SelectSingleNode("//ProjectAutogen");

            if (null == PropertiesNode)
            {
                return null;
            }

            XmlNodeList itemNodelist = PropertiesNode.SelectNodes("AutogenItem");
            List<AutogenProperty> autogenList = new List<AutogenProperty>();
            foreach (XmlNode itemnode in itemNodelist)
            {

                autogenList.Add(XmlNodeToAutogenProperty(itemnode));
            }

            return autogenList.ToArray();
        }

        /// <summary>
        /// Inserts or updates an item. It finds the AutogenItem whose key attribute equals the
        /// given key, creating the section and the item when either is missing, then overwrites
        /// key, description, lastUsedValue and increment. An empty key is rejected before the load
        /// check. The document is not saved here.
        /// </summary>
        public bool SetProjectAutogenProperty(AutogenProperty autogenProperty)
        {
            assertLatestXmlState();

            if (string.IsNullOrEmpty(autogenProperty.Key))
            {
                return false;
            }

            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;
            XmlElement autogenParentNode = (XmlElement)root.SelectSingleNode("//ProjectAutogen");

            if (null == autogenParentNode)
            {
                autogenParentNode = this.CreateElement("ProjectAutogen");
                root.AppendChild(autogenParentNode);
            }

            // This lookup uses plain XPath equality on @key, not the s:equals function used by the
            // typical and category lookups.
            string sPath = string.Format("AutogenItem[@key=\"{0}\"]", autogenProperty.Key);

            XmlElement targetElement = (XmlElement)autogenParentNode.SelectSingleNode(sPath);

            if (null == targetElement)
            {
                targetElement = this.CreateElement("AutogenItem");
                autogenParentNode.AppendChild(targetElement);
            }

            if (null == targetElement)
            {
                return false;
            }

            PnPProjectUtils.SetXmlAttributeValue(this, targetElement, "key", autogenProperty.Key);
            PnPProjectUtils.SetXmlAttributeValue(this, targetElement, "description", autogenProperty.Description);
            PnPProjectUtils.SetXmlAttributeValue(this, targetElement, "lastUsedValue", autogenProperty.LastUsed.ToString());
            PnPProjectUtils.SetXmlAttributeValue(this, targetElement, "increment", autogenProperty.Increment);
            return true;
        }

        /// <summary>
        /// Deletes the AutogenItem with the key from the first ProjectAutogen section. Returns
        /// false for an empty key, an unloaded document, a missing section or a missing item. The
        /// document is not saved here.
        /// </summary>
        public bool RemoveProjectAutogenProperty(string sKey)
        {
            assertLatestXmlState();
            if (string.IsNullOrEmpty(sKey))
            {
                return false;
            }

            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;
            XmlElement autogenParentNode = (XmlElement)root.SelectSingleNode("//ProjectAutogen");

            if (null == autogenParentNode)
            {
                return false;
            }

            string sPath = string.Format("AutogenItem[@key=\"{0}\"]", sKey);

            XmlElement targetElement = (XmlElement)autogenParentNode.SelectSingleNode(sPath);

            if (null == targetElement)
            {
                return false;
            }

            if (null != targetElement.ParentNode)
            {
                targetElement.ParentNode.RemoveChild(targetElement);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the drawing through GetPnPDrawingFileNode and reads that file node's
        /// DrawingAutogen items. Every miss returns null, including a section with no
        /// DrawingAutogenItem children, so callers never get an empty array.
        /// </summary>
        public AutogenProperty[] GetDrawingAutogenProperties(string sDrawing)
        {
            assertLatestXmlState();

            if (this.Isloaded() == false)
            {
                return null;
            }
            XmlElement root = this.DocumentElement;

            XmlNode dwgNode;
            if (GetPnPDrawingFileNode(sDrawing, out dwgNode) == false)
            {
                return null;
            }

            XmlNode propertiesNode = dwgNode.SelectSingleNode("DrawingAutogen");
            if (propertiesNode == null)
            {
                return null;
            }

            // This is an early exit only. A section whose children are all other nodes still
            // passes this check and is stopped by the Count test below.
            if (propertiesNode.HasChildNodes == false)
            {
                return null;
            }

            XmlNodeList itemNodelist = null;
            itemNodelist = propertiesNode.SelectNodes("DrawingAutogenItem");
            if (itemNodelist.Count < 1)
            {
                return null;
            }
            List<AutogenProperty> autogenList = new List<AutogenProperty>();
            foreach (XmlNode itemnode in itemNodelist)
            {
                autogenList.Add(XmlNodeToAutogenProperty(itemnode));                
            }

            return autogenList.ToArray();
        }

        /// <summary>
        /// Collects the key attributes of the autogen items. With bProject true it reads
        /// AutogenItem elements under the first ProjectAutogen; otherwise it reads
        /// DrawingAutogenItem elements under the first DrawingAutogen anywhere in the document,
        /// whichever comes first in document order. Empty keys are skipped and duplicate keys are
        /// kept. strArray is never null, even when the method returns false.
        /// </summary>
        public bool GetAutogenPropertyKeys(bool bProject, out System.Collections.Specialized.StringCollection strArray)
        {
            assertLatestXmlState();

            strArray = new System.Collections.Specialized.StringCollection();
            if (this.Isloaded() == false)
            {
                return false;
            }
            XmlElement root = this.DocumentElement;

            XmlNode PropertiesNode = null;

            if (true == bProject)
            {
                PropertiesNode = root.SelectSingleNode("//ProjectAutogen");
            }
            else
            {
                PropertiesNode = root.SelectSingleNode("//DrawingAutogen");
            }

            if (null == PropertiesNode)
            {
                return false;
            }

            XmlNodeList itemNodelist = null;

            if (true == bProject)
            {
                itemNodelist = PropertiesNode.SelectNodes("AutogenItem");
            }
            else
            {
                itemNodelist = PropertiesNode.SelectNodes("DrawingAutogenItem");
            }
            if (itemNodelist == null)
            {
                return false;
            }
            string sAutogenKey;
            foreach (XmlNode itembasenode in itemNodelist)
            {
                sAutogenKey = itembasenode.Attributes.GetNamedItem("key").Value;
                if(!string.IsNullOrEmpty(sAutogenKey))
                    strArray.Add(sAutogenKey);
            }
            return true;
        }

        /// <summary>
        /// Reserves the next number for a drawing's autogen key: next = lastUsedValue + increment.
        /// The sum is written back as the new lastUsedValue and returned. With lastUsedValue 7 and
        /// increment 2, it returns 9 and stores 9. Text that does not parse counts as 0, so
        /// lastUsedValue "abc" with increment 1 gives 1.
        /// </summary>
        public bool GetDrawingAutogenNextValue(string sDrawing, string skey, out int nNextValue)
        {
            assertLatestXmlState();

            nNextValue = 0;
            int nLastUsed = 0;
            int nIncrement = 0;
            if (string.IsNullOrEmpty(sDrawing) == true || string.IsNullOrEmpty(skey) == true)
            {
                return false;
            }

            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;

            XmlNode dwgnode;

            if (GetPnPDrawingFileNode(sDrawing, out dwgnode) == false)
            {
                return false;
            }
            XmlNode PropertiesNode = dwgnode.SelectSingleNode("DrawingAutogen");

            if (null == PropertiesNode)
            {
                return false;
            }

            string spath = string.Format("DrawingAutogenItem[@key=\"{0}\"]",skey);

            XmlNode itemnode = PropertiesNode.SelectSingleNode(spath);

            if (null == itemnode)
            {
                return false;
            }

            Int32 nValue;

            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("lastUsedValue").Value, out nValue))
            {
                nLastUsed = nValue;
            }
            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("increment").Value, out nValue))
            {
                nIncrement = nValue;
            }
            nLastUsed += nIncrement;

            nNextValue = nLastUsed;
            //set the node last used to be the last used
            XmlElement elm = (XmlElement)itemnode;

            elm.SetAttribute("lastUsedValue", nLastUsed.ToString());

            // The document is saved before the value is returned, so the advanced counter is
            // persisted by the time the caller uses the number.
            this.Save();

            return true;
        }
        /// <summary>
        /// Read-only counterpart of GetDrawingAutogenNextValue. It does the same lookup and returns
        /// both numbers without advancing or saving. Both are 0 when the item is missing or the
        /// text does not parse.
        /// </summary>
        public bool GetDrawingAutogenPropertyValue(string sDrawing, string skey, out int nLastUsed, out int nIncrement)
        {
            assertLatestXmlState();

            nLastUsed = nIncrement = 0;
            if (string.IsNullOrEmpty(sDrawing) == true || string.IsNullOrEmpty(skey) == true)
            {
                return false;
            }

            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;

            XmlNode dwgnode;

            if (GetPnPDrawingFileNode(sDrawing, out dwgnode) == false)
            {
                return false;
            }
            XmlNode PropertiesNode = dwgnode.SelectSingleNode("DrawingAutogen");

            if (null == PropertiesNode)
            {
                return false;
            }

            string spath = string.Format("DrawingAutogenItem[@key=\"{0}\"]", skey);

            XmlNode itemnode = PropertiesNode.SelectSingleNode(spath);

            if (null == itemnode)
            {
                return false;
            }

            Int32 nValue;

            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("lastUsedValue").Value, out nValue))
            {
                nLastUsed = nValue;
            }
            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("increment").Value, out nValue))
            {
                nIncrement = nValue;
            }

            return true;
        }

        /// <summary>
        /// Replaces a drawing's whole DrawingAutogen section with the items in coll. The drawing is
        /// the File element whose id attribute matches dguid, anywhere under
        /// /Project/PnPDrawingFiles. Only key, lastUsedValue and increment are written, so a later
        /// read takes the display name and description from the string table or falls back to the
        /// key. It returns silently when the files section or the file is missing.
        /// </summary>
        public void SetDrawingAutogenProperties(string dguid, List<AutogenProperty> coll)
        {
            assertLatestXmlState();

            XmlNode pnpNode = this.DocumentElement.SelectSingleNode("/Project/PnPDrawingFiles");
            if (pnpNode == null)
            {
                return;
            }

            XmlNode fileNode = pnpNode.SelectSingleNode(string.Format("descendant::File[@id=\"{0}\"]", dguid));
            if (fileNode == null)
            {
                return;
            }

            // check if they already have autogen node and remove it if it does
            XmlNode autogenNode = fileNode.SelectSingleNode("DrawingAutogen");
            // The old section is removed first so the file holds a single DrawingAutogen element
            // with no stale items. An empty coll leaves an empty section, which
            // GetDrawingAutogenProperties then reports as null.
            if (autogenNode != null)
            {
                autogenNode.ParentNode.RemoveChild(autogenNode);
            }

            autogenNode = CreateElement("DrawingAutogen");
            fileNode.AppendChild(autogenNode);

            foreach (AutogenProperty prop in coll)
            {
                XmlNode node = CreateElement("DrawingAutogenItem");
                
                XmlAttribute attr = CreateAttribute("key");
                attr.InnerText = prop.Key;
                node.Attributes.Append(attr);
                
                attr = CreateAttribute("lastUsedValue");
                attr.InnerText = prop.LastUsed.ToString();
                node.Attributes.Append(attr);
                
                attr = CreateAttribute("increment");
                attr.InnerText = prop.Increment.ToString();
                node.Attributes.Append(attr);
                
                autogenNode.AppendChild(node);
            }
        }

        /// <summary>
        /// Project-level read of one AutogenItem's counters, without advancing or saving. Both
        /// outputs are 0 when the section or item is missing or the text does not parse.
        /// </summary>
        public bool GetProjectAutogenPropertyValue(string skey, out int nLastUsed, out int nIncrement)
        {
            assertLatestXmlState();
            nLastUsed = nIncrement = 0;
            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;
            XmlNode PropertiesNode = root.SelectSingleNode("//ProjectAutogen");

            if (null == PropertiesNode)
            {
                return false;
            }

            string spath = string.Format("AutogenItem[@key=\"{0}\"]", skey);

            XmlNode itemnode = PropertiesNode.SelectSingleNode(spath);

            if (null == itemnode)
            {
                return false;
            }

            Int32 nValue;

            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("lastUsedValue").Value, out nValue))
            {
                nLastUsed = nValue;
            }
            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("increment").Value, out nValue))
            {
                nIncrement = nValue;
            }

            return true;
        }

        /// <summary>
        /// Reserves the next project-level number for a key, using the same arithmetic and
        /// immediate save as GetDrawingAutogenNextValue. A key with no AutogenItem returns false;
        /// no item is created.
        /// </summary>
        public bool GetProjectAutogenNextValue(string skey, out int nNextValue)
        {
            assertLatestXmlState();

            nNextValue = 0;
            int nLastUsed = 0;
            int nIncrement = 0;
            if (this.Isloaded() == false)
            {
                return false;
            }

            XmlElement root = this.DocumentElement;
            XmlNode PropertiesNode = root.SelectSingleNode("//ProjectAutogen");

            if (null == PropertiesNode)
            {
                return false;
            }

            string spath = string.Format("AutogenItem[@key=\"{0}\"]", skey);

            XmlNode itemnode = PropertiesNode.SelectSingleNode(spath);

            if (null == itemnode)
            {
                return false;
            }

            Int32 nValue;

            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("lastUsedValue").Value, out nValue))
            {
                nLastUsed = nValue;
            }
            if (Int32.TryParse(itemnode.Attributes.GetNamedItem("increment").Value, out nValue))
            {
                nIncrement = nValue;
            }
            nLastUsed += nIncrement;

            nNextValue = nLastUsed;
            //set the node last used to be the last used
            XmlElement elm = (XmlElement)itemnode;

            elm.SetAttribute("lastUsedValue", nLastUsed.ToString());

            this.Save();

            return true;
        }

        #endregion

        #region Drawing Custom Properties

        /// <summary>
        /// Reads the DrawingCustomProperty items of a drawing's DrawingCustomProperties section.
        /// Like the autogen reader, it returns null for every miss and never returns an empty
        /// array.
        /// </summary>
        public DrawingCustomProperty[] GetDrawingCustomProperties(string sDrawing)
        {
            assertLatestXmlState();

            if (this.Isloaded() == false)
            {
                return null;
            }

            XmlElement root = this.DocumentElement;

            XmlNode dwgNode;
            if (GetPnPDrawingFileNode(sDrawing, out dwgNode) == false)
            {
                return null;
            }

            XmlNode propertiesNode = dwgNode.SelectSingleNode("DrawingCustomProperties");
            if (propertiesNode == null)
            {
                return null;
            }

            if (propertiesNode.HasChildNodes == false)
            {
                return null;
            }

            XmlNodeList itemNodelist = null;
            itemNodelist = propertiesNode.SelectNodes("DrawingCustomProperty");
            if (itemNodelist.Count < 1)
            {
                return null;
            }
            List<DrawingCustomProperty> props = new List<DrawingCustomProperty>();
            foreach (XmlNode itemnode in itemNodelist)
            {
                props.Add(XmlNodeToDrawingCustomProperty(itemnode));
            }

            return props.ToArray();
        }

        /// <summary>
        /// Replaces a drawing's DrawingCustomProperties section with the items in coll, found by
        /// the same id lookup as SetDrawingAutogenProperties. Only propName and propValue are
        /// written, so Description read back later depends on a description attribute this method
        /// never sets. It returns false when the files section or the file is missing. An empty
        /// coll leaves an empty section.
        /// </summary>
        public bool SetDrawingCustomProperties(string dguid, List<DrawingCustomProperty> coll)
        {
            assertLatestXmlState();

            XmlNode pnpNode = this.DocumentElement.SelectSingleNode("/Project/PnPDrawingFiles");
            if (pnpNode == null)
            {
                return false;
            }

            XmlNode fileNode = pnpNode.SelectSingleNode(string.Format("descendant::File[@id=\"{0}\"]", dguid));
            if (fileNode == null)
            {
                return false;
            }

            // check if they already have a custom properties node and remove it if it does
            XmlNode customPropsNode = fileNode.SelectSingleNode("DrawingCustomProperties");
            if (customPropsNode != null)
            {
                customPropsNode.ParentNode.RemoveChild(customPropsNode);
            }

            customPropsNode = CreateElement("DrawingCustomProperties");
            fileNode.AppendChild(customPropsNode);

            foreach (DrawingCustomProperty prop in coll)
            {
                XmlNode node = CreateElement("DrawingCustomProperty");

                XmlAttribute attr = CreateAttribute("propName");
                attr.InnerText = prop.Name;
                node.Attributes.Append(attr);

                attr = CreateAttribute("propValue");
                attr.InnerText = prop.Value;
                node.Attributes.Append(attr);

                customPropsNode.AppendChild(node);
            }

            return true;
        }

        /// <summary>
        /// Maps the propName, propValue and description attributes to Name, Value and Description.
        /// </summary>
        internal DrawingCustomProperty XmlNodeToDrawingCustomProperty(XmlNode node)
        {
            DrawingCustomProperty prop = new DrawingCustomProperty();
            prop.Name = PnPProjectUtils.GetXmlAttributeValue(node, "propName");
            prop.Value = PnPProjectUtils.GetXmlAttributeValue(node, "propValue");
            prop.Description = PnPProjectUtils.GetXmlAttributeValue(node, "description");
            return prop;
        }

        #endregion

        #region Project Property

        /// <summary>
        /// Builds category metadata from the rows of PROJECTCATEGORIESTABLE in CacheDatabase, not
        /// from the XML. Each display name is looked up in ProjectCategoryDisplayNames by the
        /// category name. When no text is found there, the row's DISPLAYNAME column is used
        /// instead. CheckInitialized and CheckProjectTable run before the table is indexed.
        /// </summary>
        public List<ProjectCategory> GetProjectCategoryMetadata()
        {
            CheckInitialized();
            List<ProjectCategory> categories = new List<ProjectCategory>();

            PnPDatabase pnpDb = CacheDatabase;

            CheckProjectTable(pnpDb, PROJECTCATEGORIESTABLE);

            PnPTable catsTable = pnpDb.Tables[PROJECTCATEGORIESTABLE];
            PnPRow[] rows = catsTable.Select();
            foreach (PnPRow row in rows)
            {
                string name = (string)row[CATEGORYNAME];
                string displayNames = string.Empty;
                m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(StringTableType.ProjectCategoryDisplayNames, name, ref displayNames);
                ProjectCategory cat = new ProjectCategory(name, string.IsNullOrEmpty(displayNames) ? (string)row[DISPLAYNAME] : displayNames);
                categories.Add(cat);
            }

            return categories;
        }

        /// <summary>
        /// Loads the whole category list only to test whether it has any entries.
        /// </summary>
        public bool HasProjectCategories()
        {
            List<ProjectCategory> categories = GetProjectCategoryMetadata();

            return categories.Count > 0;
        }

        /// <summary>
        /// Matches names ignoring case (string.Compare with ignoreCase true), so "Piping" and
        /// "PIPING" count as the same category. Each call reloads every row.
        /// </summary>
        public bool ProjectCategoryExists(string catname)
        {
            List<ProjectCategory> categories = GetProjectCategoryMetadata();
            foreach (ProjectCategory category in categories)
            {
                if (string.Compare(category.Name, catname, true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Appends a row with the category's name and display name, without checking for an
        /// existing category of the same name. It returns true even when the database is null or
        /// the table is missing and no row was added; it returns false only when an exception is
        /// thrown.
        /// </summary>
        public bool AddProjectCategory(ProjectCategory cat)
        {
            try
            {
                CheckInitialized();

                PnPDatabase pnpDb = CacheDatabase;

                CheckProjectTable(pnpDb, PROJECTCATEGORIESTABLE);

                if (pnpDb != null)
                {
                    if (pnpDb.Tables.Contains(PROJECTCATEGORIESTABLE))
                    {
                        PnPTable projCatsTable = pnpDb.Tables[PROJECTCATEGORIESTABLE];
                        PnPRow row = projCatsTable.NewRow();
                        row[CATEGORYNAME] = cat.Name;
                        row[DISPLAYNAME] = cat.DisplayName;

                        projCatsTable.Rows.Add(row);
                    }
                }

                return true;
            }
            catch (System.Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Removes every property of the category first, then deletes all rows whose CATEGORYNAME
        /// equals the category name. An exception returns false, and properties removed before it
        /// stay removed.
        /// </summary>
        public bool RemoveProjectCategory(ProjectCategory cat)
        {
            try
            {
                CheckInitialized();

                PnPDatabase pnpDb = CacheDatabase;

                CheckProjectTable(pnpDb, PROJECTCATEGORIESTABLE);

                // First remove all properties
                List<ProjectProperty> props = GetProjectPropertyMetadata(cat.Name);
                foreach (ProjectProperty prop in props)
                {
                    RemoveProjectProperty(prop);
                }

                PnPTable projCatsTable = pnpDb.Tables[PROJECTCATEGORIESTABLE];
                // ToSQLLiteral turns the name into a literal for the row filter expression, which
                // matches every row with that name.
                PnPRow[] rows = projCatsTable.Select(CATEGORYNAME + "=" + PnPDatabase.ToSQLLiteral(cat.Name));
                foreach (PnPRow row in rows)
                {
                    row.Delete();
                }

                return true;
            }
            catch (System.Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// A property exists exactly when GetProjectPropertyMetadata finds metadata for its
        /// category and name.
        /// </summary>
        public bool IsProjectPropertyExist(ProjectProperty prop)
        {
            return (GetProjectPropertyMetadata(prop.Category, prop.Name) != null);
        }
        /// <summary>
        /// Project properties are columns of PROJECTTABLE in the database from
        /// DataLinksManager.GetPnPDatabase, not from CacheDatabase as the category methods use. The
        /// column name comes from FindColumnNameByProjectPropertyName. It returns true only when
        /// that column existed and was removed; a missing column or an exception returns false.
        /// </summary>
        public bool RemoveProjectProperty(ProjectProperty prop)
        {
            try
            {
                CheckInitialized();

                PnPDatabase pnpDb = DataLinksManager.GetPnPDatabase();

                CheckProjectTable(pnpDb, PROJECTTABLE);

                PnPTable projTable = pnpDb.Tables[PROJECTTABLE];

                string columnName = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);

                if (projTable.Columns.Contains(columnName))
                {
                    projTable.Columns.Remove(columnName);
                    return true;
                }
            }
            catch(System.Exception)
            {
            }

            return false;
        }

        #endregion
    }
}
