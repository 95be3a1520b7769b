/*
 * Creates and maintains a project's metadata in two stores: the PnP database behind the
 * DataLinksManager, and the XML of the project document itself. For a new project,
 * CreateProjectMetadataInDataCache builds the base tables, and CopyProperties then fills them from
 * another project. CopyProperties indexes those tables directly, so they must already exist.
 * Drawing properties are columns of the drawings table, tagged with category and property
 * attributes; the name-mapping helpers convert between that pair and a column name, and the add,
 * update and remove methods go through them. Version and history status live in the XML, and the
 * data links manager is created lazily once.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataLinks;
using System.Collections.Specialized;
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using System.IO;
using Autodesk.ProcessPower.ProjectManager;
using System.Resources;
using System.Windows.Forms;
using Autodesk.ProcessPower.ProjectManager.Migration;
using System.Management;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Project is the abstract base class of ProjectMD and ProjectFile.
    /// Project is inherited from XmlDocument. It also contains a DataLinksManager object.
    /// </summary>
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// This function is called when creating a new project. It will create a new schema 
        /// and insert the default values into the project database.
        /// </summary>
        protected void CreateProjectMetadataInDataCache()
        {
            // Every table built here is given the database's PnPBase table as its parent; all
            // string columns are capped at 255 characters.
            PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();

            PnPTable pnpBaseTable = prjDb.Tables[PnPDatabase.PnPBase];

            // create the project category table
            PnPTable tProjectCategory = new PnPTable(PROJECTCATEGORIESTABLE, pnpBaseTable, false);
            PnPColumn cProjectCatCName = new PnPColumn(CATEGORYNAME, typeof(string), 255);
            tProjectCategory.Columns.Add(cProjectCatCName);
            PnPColumn cProjectCatDName = new PnPColumn(DISPLAYNAME, typeof(string), 255);
            tProjectCategory.Columns.Add(cProjectCatDName);
            prjDb.Tables.Add(tProjectCategory);
            // Seeds the one built-in category row; the five properties below all name this
            // category.
            PnPRow rProjectCat = tProjectCategory.NewRow();
            rProjectCat[CATEGORYNAME] = GENERALCATEGORY;
            rProjectCat[DISPLAYNAME] = LocalResources.IDS_GENERAL_CATEGORY_DISPLAY_NAME;
            tProjectCategory.Rows.Add(rProjectCat);

            // create the project table
            PnPTable tProject = new PnPTable(PROJECTTABLE, pnpBaseTable, false);
            // The project table is created with no columns of its own; each AddProjectProperty
            // call below registers one general-category property with an empty default value.
            prjDb.Tables.Add(tProject);

            ProjectProperty propertyName = new ProjectProperty(GENERALCATEGORY, PROJECTNAMECOLUMN, LocalResources.IDS_ROJECT_NAME_DISPLAY_NAME, string.Empty);
            AddProjectProperty(propertyName);

            ProjectProperty propertyDesc = new ProjectProperty(GENERALCATEGORY, PROJECTDESCRIPTIONCOLUMN, LocalResources.IDS_PROJECT_DESCRIPTION_DISPLAY_NAME, string.Empty);
            AddProjectProperty(propertyDesc);

            ProjectProperty propertyNumber = new ProjectProperty(GENERALCATEGORY, PROJECTNUMBERCOLUMN, LocalResources.IDS_PROJECT_NUMBER_DISPLAY_NAME, string.Empty);
            AddProjectProperty(propertyNumber);

            ProjectProperty propertyVersion = new ProjectProperty(GENERALCATEGORY, PROJECTVERSIONCOLUMN, LocalResources.IDS_PROJECT_VERSION_DISPLAY_NAME, string.Empty);
            AddProjectProperty(propertyVersion);

            ProjectProperty propertyStandard = new ProjectProperty(GENERALCATEGORY, PROJECTSTANDARDCOLUMN, LocalResources.IDS_PROJECT_STANDARD_DISPLAY_NAME, string.Empty);
            AddProjectProperty(propertyStandard);

            // The single project record is inserted only after all five properties are registered,
            // and its RowId is kept in m_prjId as the project's own row id.
            PnPRow row = tProject.NewRow();
            tProject.Rows.Add(row);
            m_prjId = row.RowId;


            // create the drawing category table
            PnPTable tDrawingCategory = new PnPTable(DRAWINGCATEGORIESTABLE, pnpBaseTable, false);

            // Drawing categories get the same name and display-name columns as project categories,
            // but no seed row is added here.
            PnPColumn cDrawingCatCName = new PnPColumn(CATEGORYNAME, typeof(string), 255);
            tDrawingCategory.Columns.Add(cDrawingCatCName);

            PnPColumn cDrawingCatDName = new PnPColumn(DISPLAYNAME, typeof(string), 255);
            tDrawingCategory.Columns.Add(cDrawingCatDName);

            prjDb.Tables.Add(tDrawingCategory);

            // Pick list tables

            // create the Picklist table
            PnPTable tPicklist = new PnPTable(PICKLISTTABLE, pnpBaseTable, false);

            // Each picklist is described by a name, a display name and a type string.
            PnPColumn cPlname = new PnPColumn(PICKLISTNAMECOLUMN, typeof(string), 255);
            tPicklist.Columns.Add(cPlname);

            PnPColumn cPldisp = new PnPColumn(PICKLISTDISPLAYNAMECOLUMN, typeof(string), 255);
            tPicklist.Columns.Add(cPldisp);

            PnPColumn cPltype = new PnPColumn(PICKLISTTYPECOLUMN, typeof(string), 255);
            tPicklist.Columns.Add(cPltype);

            prjDb.Tables.Add(tPicklist);

            // Create the PicklistValues table
            PnPTable tPicklistValues = new PnPTable(PICKLISTVALUESTABLE, pnpBaseTable, false);

            // Each value row points to its owning picklist through the integer PICKLISTIDCOLUMN;
            // CopyProperties fills it with the picklist row's RowId.
            PnPColumn cValue = new PnPColumn(PICKLISTVALUECOLUMN, typeof(string), 255);
            tPicklistValues.Columns.Add(cValue);

            PnPColumn cPLID = new PnPColumn(PICKLISTIDCOLUMN, typeof(int), -1);
            tPicklistValues.Columns.Add(cPLID);

            PnPColumn cValueDesc = new PnPColumn(PICKLISTVALUEDESCRIPTIONCOLUMN, typeof(string), 255);
            tPicklistValues.Columns.Add(cValueDesc);

            prjDb.Tables.Add(tPicklistValues);

            // project variables table
            PnPTable tProjectVariables = new PnPTable(PROJECTVARIABLESTABLE, pnpBaseTable, false);

            // Project variables are plain name/value string pairs.
            PnPColumn cProjectVariablesName = new PnPColumn(PROJECTVARIABLESNAMECOLUMN, typeof(string), 255);
            tProjectVariables.Columns.Add(cProjectVariablesName);

            PnPColumn cProjectVariablesValue = new PnPColumn(PROJECTVARIABLESVALUECOLUMN, typeof(string), 255);
            tProjectVariables.Columns.Add(cProjectVariablesValue);

            prjDb.Tables.Add(tProjectVariables);

            //autoref annotation format table
            PnPTable tAnnotationFormats = new PnPTable(ANNOTATIONFORMATSTABLE, pnpBaseTable, false);

            // Annotation formats and tag number formats use the same three column names (name,
            // format value, class name) but live in two separate tables.
            PnPColumn cTagFormatName = new PnPColumn(TAGFORMATSNAMECOLUMN, typeof(string), 255);
            tAnnotationFormats.Columns.Add(cTagFormatName);

            PnPColumn cTagFormatFormat = new PnPColumn(TAGFORMATSVALUECOLUMN, typeof(string), 255);
            tAnnotationFormats.Columns.Add(cTagFormatFormat);

            PnPColumn cTagFormatClassName = new PnPColumn(TAGFORMATSCLASSNAMECOLUMN, typeof(string), 255);
            tAnnotationFormats.Columns.Add(cTagFormatClassName);

            prjDb.Tables.Add(tAnnotationFormats);

            //tagnumber format table
            PnPTable tTagNumberFormats = new PnPTable(TAGFORMATSTABLE, pnpBaseTable, false);

            PnPColumn cTagNumberFormatName = new PnPColumn(TAGFORMATSNAMECOLUMN, typeof(string), 255);
            tTagNumberFormats.Columns.Add(cTagNumberFormatName);

            PnPColumn cTagNumberFormatFormat = new PnPColumn(TAGFORMATSVALUECOLUMN, typeof(string), 255);
            tTagNumberFormats.Columns.Add(cTagNumberFormatFormat);

            PnPColumn cTagNumberFormatClassName = new PnPColumn(TAGFORMATSCLASSNAMECOLUMN, typeof(string), 255);
            tTagNumberFormats.Columns.Add(cTagNumberFormatClassName);

            prjDb.Tables.Add(tTagNumberFormats);
        }

        /// <summary>
        /// This function is called when creating a new project that inherits from an existing project.
        /// It will copy the schema definition and inserts data from the parent project to the child project.
        /// </summary>
        protected void CopyProperties(Project prj)
        {
            // Works on this project's tables, which must already exist; every value is read from
            // prj, the source project passed in.
            PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();
            PnPTable tProjectCategory = prjDb.Tables[PROJECTCATEGORIESTABLE];

            // project property categories
            List<ProjectCategory> ctgList = prj.GetProjectCategoryMetadata();
            foreach (ProjectCategory ctg in ctgList)
            {
                // create the project category data
                List<ProjectProperty> thisContainsProperties = new List<ProjectProperty>();
                // The category name is quoted with ToSQLLiteral before it goes into the select
                // filter, so names containing quotes still match as literals.
                PnPRow[] row = tProjectCategory.Select(CATEGORYNAME + "=" + PnPDatabase.ToSQLLiteral(ctg.Name));
                if (row == null || row.Length == 0) // means this category doesn't exist in the child project yet.
                {
                    PnPRow newRow = tProjectCategory.NewRow();
                    newRow[CATEGORYNAME] = ctg.Name;
                    newRow[DISPLAYNAME] = ctg.DisplayName;
                    tProjectCategory.Rows.Add(newRow);
                }
                else // if the category already exists (platform project), should call GetProjectPropertyMetadata to initialize thisContainsProperties;
                {
                    thisContainsProperties = GetProjectPropertyMetadata(ctg.Name);
                }

                // project property info
                List<ProjectProperty> containsProperties = prj.GetProjectPropertyMetadata(ctg.Name);
                // Each source property is matched against the existing ones by name, ignoring
                // case. For a newly created category thisContainsProperties is still empty, so
                // every property of that category is added.
                foreach (ProjectProperty property in containsProperties)
                {
                    bool exist = false;
                    foreach (ProjectProperty child in thisContainsProperties)
                    {
                        if (string.Compare(property.Name, child.Name, true) == 0)
                        {
                            exist = true;
                            break;
                        }
                    }
                    if (!exist)
                    {
                        AddProjectProperty(property);
                    }
                    string propValue = null;
                    // A value is copied only when the source reports success and the value is
                    // non-empty; empty source values leave the child's value unchanged.
                    if (prj.GetPropertyValue(CategoryType.eProject, ctg.Name, property.Name, out propValue) && !string.IsNullOrEmpty(propValue))
                    {
                        // use ProjectPropertyV1 technique to avoid firing ProjectPropertyChanged events.
                        SetProjectPropertyValueV1(property, propValue);
                    }
                }
            }

            // drawing categories and properties
            List<PnPProjectDrawing> dwgList = GetPnPDrawingFiles();
            // dwgList holds this project's drawings, not the source project's; the category rows
            // are matched by name just like project categories.
            PnPTable tDrawingCategory = prjDb.Tables[DRAWINGCATEGORIESTABLE];
            List<DrawingCategory> drawingCatList = prj.GetDrawingCategoryMetadata();
            foreach (DrawingCategory ctg in drawingCatList)
            {
                // create the drawing category data
                List<DrawingProperty> thisContainsDwgProperties = new List<DrawingProperty>();
                PnPRow[] row = tDrawingCategory.Select(CATEGORYNAME + "=" + PnPDatabase.ToSQLLiteral(ctg.Name));
                if (row == null || row.Length == 0) // create the category if it doesn't exist in the current project
                {
                    PnPRow newRow = tDrawingCategory.NewRow();
                    newRow[CATEGORYNAME] = ctg.Name;
                    newRow[DISPLAYNAME] = ctg.DisplayName;
                    tDrawingCategory.Rows.Add(newRow);
                }
                // Unlike the project-category branch above, this reads the existing drawing
                // properties whether or not the category row was just created.
                thisContainsDwgProperties = GetDrawingPropertyMetadata(ctg.Name);
                // drawing property info
                List<DrawingProperty> containsProperties = prj.GetDrawingPropertyMetadata(ctg.Name);
                foreach (DrawingProperty property in containsProperties)
                {
                    bool exist = false;
                    foreach (DrawingProperty child in thisContainsDwgProperties)
                    {
                        if (string.Compare(property.Name, child.Name, true) == 0)
                        {
                            exist = true;
                            break;
                        }
                    }
                    if (!exist)
                    {
                        AddDrawingProperty(property);
                        foreach (PnPProjectDrawing pnpDrawing in dwgList)
                        {
                            string value;
                            if (GetDrawingPropertyValue(pnpDrawing.DrawingGuid, ctg.Name, property.Name, out value) && !string.IsNullOrEmpty(value))
                            {
                                SetDrawingPropertyValue(pnpDrawing.DrawingGuid, ctg.Name, property.Name, value);
                            }
                        }
                    }
                    else
                    {
                        // For a property that already exists, only its display name and
                        // description are refreshed from the source (see UpdateDrawingProperty).
                        UpdateDrawingProperty(property);
                    }
                }
            }


            // Projetc pick lists
            PnPTable tPicklist = prjDb.Tables[PICKLISTTABLE];

            PnPTable tPicklistValues = prjDb.Tables[PICKLISTVALUESTABLE];

            PnPPicklistCollection prjPicklist = prj.Picklists;
            // Picklists are matched by name. A picklist that already exists in this project is
            // left untouched, and the source's items are not merged into it.
            foreach (PnPPicklist pleach in prjPicklist)
            {
                // create the Picklist data
                PnPRow[] plrow = tPicklist.Select(PICKLISTNAMECOLUMN + "=" + PnPDatabase.ToSQLLiteral(pleach.Name));
                if (plrow == null || plrow.Length == 0) // create the picklist if it doesn't exist in the current project
                {
                    PnPRow newRow = tPicklist.NewRow();
                    newRow[PICKLISTNAMECOLUMN] = pleach.Name;
                    newRow[PICKLISTTYPECOLUMN] = pleach.Type;
                    newRow[PICKLISTDISPLAYNAMECOLUMN] = pleach.DisplayName;
                    tPicklist.Rows.Add(newRow);

                    // Get the Picklists Row Id for this project for Picklist Values
                    int plId = newRow.RowId;
                    
                    // Each item row stores plId, the RowId of the picklist row just added. This is
                    // what links the values to their picklist in PICKLISTVALUESTABLE.
                    foreach (PnPPicklistItem pli in pleach)
                    {
                        PnPRow plvrow = tPicklistValues.NewRow();

                        plvrow[PICKLISTVALUEDESCRIPTIONCOLUMN] = pli.Description;
                        plvrow[PICKLISTVALUECOLUMN] = pli.Value;
                        plvrow[PICKLISTIDCOLUMN] = plId;

                        tPicklistValues.Rows.Add(plvrow);
                    }
                }
            }

            // copy project variable tables and annotation formats
            PnPTables tables = prj.DataLinksManager.GetPnPDatabase().Tables;
            // Copy project variables
            if (tables.Contains(PROJECTVARIABLESTABLE))
            {
                // The Contains check skips a source that lacks this table. Rows are appended
                // without a duplicate check, so existing variables with the same name stay
                // alongside the copies.
                PnPTable pTable = tables[PROJECTVARIABLESTABLE];
                PnPTable compTable = prjDb.Tables[PROJECTVARIABLESTABLE];
                foreach (PnPRow pRow in pTable.Select())
                {
                    PnPRow newRow = compTable.NewRow();
                    newRow[PROJECTVARIABLESNAMECOLUMN] = pRow[PROJECTVARIABLESNAMECOLUMN];
                    newRow[PROJECTVARIABLESVALUECOLUMN] = pRow[PROJECTVARIABLESVALUECOLUMN];
                    compTable.Rows.Add(newRow);
                }
            }

            // Copy auto reference annotation formats
            tables = prj.DataLinksManager.GetPnPDatabase().Tables;
            // Same row-by-row append as for project variables, guarded by the same table-existence
            // check on the source.
            if (tables.Contains(ANNOTATIONFORMATSTABLE))
            {
                PnPTable pTable = tables[ANNOTATIONFORMATSTABLE];
                PnPTable compTable = prjDb.Tables[ANNOTATIONFORMATSTABLE];
                foreach (PnPRow pRow in pTable.Select())
                {
                    PnPRow newRow = compTable.NewRow();
                    newRow[TAGFORMATSNAMECOLUMN] = pRow[TAGFORMATSNAMECOLUMN];
                    newRow[TAGFORMATSVALUECOLUMN] = pRow[TAGFORMATSVALUECOLUMN];
                    newRow[TAGFORMATSCLASSNAMECOLUMN] = pRow[TAGFORMATSCLASSNAMECOLUMN];
                    compTable.Rows.Add(newRow);
                }
            }

            // Copy tag number formats.
            tables = prj.DataLinksManager.GetPnPDatabase().Tables;
            // Same pattern again for tag number formats; the source's tables are fetched anew
            // before each of the three copies.
            if (tables.Contains(TAGFORMATSTABLE))
            {
                PnPTable pTable = tables[TAGFORMATSTABLE];
                PnPTable compTable = prjDb.Tables[TAGFORMATSTABLE];
                foreach (PnPRow pRow in pTable.Select())
                {
                    PnPRow newRow = compTable.NewRow();
                    newRow[TAGFORMATSNAMECOLUMN] = pRow[TAGFORMATSNAMECOLUMN];
                    newRow[TAGFORMATSVALUECOLUMN] = pRow[TAGFORMATSVALUECOLUMN];
                    newRow[TAGFORMATSCLASSNAMECOLUMN] = pRow[TAGFORMATSCLASSNAMECOLUMN];
                    compTable.Rows.Add(newRow);
                }
            }
        }

        /// <summary>
        /// This function copy all tag registry definition from an existing project to the current project.
        /// Note that it requires the current project has already initialized (i.e. all tables are created).
        /// </summary>
        internal void CopyTagRegistryDefinitions(Project tmpProj)
        {
            // The tag registry calls need this project's tables to be set up already, so the
            // method throws through CheckInitialized if they are not.
            CheckInitialized();

            DataLinksManager tmpProjDLM = tmpProj.DataLinksManager;
            DataLinksManager dlm = this.DataLinksManager;
            StringCollection tagRegistries = tmpProjDLM.TagRegistryNames;

            // Each registry is created and then gets the same enlisted (key, value) column pairs
            // as in the source. A failure in one registry is swallowed, which may leave that
            // registry partly built, and the loop moves on to the next.
            foreach (string tag in tagRegistries)
            {
                try
                {
                    dlm.CreateTagRegistry(tag);
                    List<KeyValuePair<string, string>> list = tmpProjDLM.GetTagEnlistedColumns(tag);
                    foreach (KeyValuePair<string, string> item in list)
                    {
                        dlm.EnlistColumnInTagRegistry(tag, item.Key, item.Value);
                    }
                }
                catch
                {
                }
            }

            // All registry changes are committed together once the loop ends, before
            // InitializeTagRegistry reads them back.
            dlm.AcceptChanges();

            // Now initialize the tag registry (add tagNbr and tagSeq property if Tag Registry is not empty)
            InitializeTagRegistry();
        }

        /// <summary>
        /// This function adds the drawing history status node to the current project.
        /// This function is only called when creating a new project. It will not be called when 
        /// opening an existing project.
        /// </summary>
        public void CreateHistoryStatus()
        {
            //if the project has history status, simply return
            XmlNode drawingHistoryStatusNode = DocumentElement.SelectSingleNode("DrawingHistoryStatus");
            // Returns early if the node exists, so calling this again never duplicates the status
            // list.
            if (drawingHistoryStatusNode != null)
            {
                return;
            }

            // Nine default statuses, appended below as StatusItem children in this order.
            string[] statusItems = {"<Unassigned>",
                                      "In progress",
                                      "For review",
                                      "Revision 1",
                                      "Revision 2",
                                      "Revision 3",
                                      "Revision 4",
                                      "Final",
                                      "Archive"};

            drawingHistoryStatusNode = CreateElement("DrawingHistoryStatus");
            DocumentElement.AppendChild(drawingHistoryStatusNode);

            for (int j = 0; j < statusItems.Length; j++)
            {
                XmlNode itemNode = CreateElement("StatusItem");
                itemNode.InnerText = statusItems[j];
                drawingHistoryStatusNode.AppendChild(itemNode);
            }
        }

        /// <summary>
        /// Maps a (category, property) pair to its base column name. In the general category
        /// (matched ignoring case) the property name is used as is, except that the title property
        /// maps to TITLECOLUMN. Any other category gives "category_property", e.g. ("Custom",
        /// "Area") gives "Custom_Area".
        /// </summary>
        string DrawingPropertyNameToTableName(string cat, string prop)
        {
            bool bGeneral = string.Compare(GENERALCATEGORY, cat, true) == 0;
            string tbName;
            if (bGeneral)
            {
                if (PnPDatabase.CompareIdentifiers(prop, XMLDWGTITLE) == 0)
                {
                    tbName = TITLECOLUMN;
                }
                else
                {
                    tbName = prop;
                }
            }
            else
            {
                tbName = cat + "_" + prop;
            }
            return tbName;
        }

        /// <summary>
        /// Makes a new, unused column name. The base name is first cut to MaxColumnNameLength, then
        /// digits are appended until the name is free. The suffixes add up: if "Custom_Area" and
        /// "Custom_Area1" are both taken, the next tries are "Custom_Area12" and then
        /// "Custom_Area123".
        /// </summary>
        string MakeColumnNameFromDrawingPropertyName(string cat, string prop)
        {
            string name = DrawingPropertyNameToTableName(cat, prop);

            PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();
            // With no database or no drawings table, the base name is returned without truncation
            // or uniqueness checks.
            if (prjDb != null && prjDb.Tables.Contains(DRAWINGSTABLE))
            {
                PnPTable table = prjDb.Tables[DRAWINGSTABLE];
                if (name.Length > PnPDatabase.MaxColumnNameLength)
                {
                    name = name.Substring(0, PnPDatabase.MaxColumnNameLength);
                }
                int i = 1;
                while (table.Columns.Contains(name))
                {
                    // If adding the counter's digits would pass the limit, the name is trimmed
                    // first so that the result is exactly MaxColumnNameLength long.
                    if (name.Length + i.ToString().Length > PnPDatabase.MaxColumnNameLength)
                    {
                        name = name.Substring(0, PnPDatabase.MaxColumnNameLength - i.ToString().Length);
                    }
                    name = name + i;
                    ++i;
                }
            }

            return name;
        }

        /// <summary>
        /// Looks up the column of an existing property. It first scans the drawings table for a
        /// column whose DrawingCategory and DrawingProperty attributes match, ignoring case; this
        /// finds columns whose names were truncated or suffixed.
        /// </summary>
        string FindColumnNameByDrawingPropertyName(string cat, string prop)
        {
            PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();
            if (prjDb != null && prjDb.Tables.Contains(DRAWINGSTABLE))
            {
                PnPTable table = prjDb.Tables[DRAWINGSTABLE];
                foreach (PnPColumn col in table.Columns)
                {
                    string strDwgCat = table.GetColumnAttribute(col.Name, "DrawingCategory");
                    string strProp = table.GetColumnAttribute(col.Name, "DrawingProperty");
                    if (string.Compare(cat, strDwgCat, true) == 0 && string.Compare(prop, strProp, true) == 0)
                    {
                        return col.Name;
                    }
                }
            }
            // Without an attribute match, it falls back to the same base naming as
            // DrawingPropertyNameToTableName, with no truncation or suffix.
            bool bGeneral = string.Compare(GENERALCATEGORY, cat, true) == 0;
            string tbName;
            if (bGeneral)
            {
                if (PnPDatabase.CompareIdentifiers(prop, XMLDWGTITLE) == 0)
                {
                    tbName = TITLECOLUMN;
                }
                else
                {
                    tbName = prop;
                }
            }
            else
            {
                tbName = cat + "_" + prop;
            }
            return tbName;
        }

        /// <summary>
        /// Builds a DrawingProperty from a drawings-table column, reversing the name mapping above:
        /// attributes first, then parsing the column name, then the general category as the
        /// default.
        /// </summary>
        DrawingProperty TableColumnToDrawingProperty(PnPColumn col)
        {
            /* the property informations are stored in DataCache in the following form:
             * ProductionDrawings  
             *         \ Column1 
             *                    \ DrawingCategory = value1 
             *                    \ DrawingProperty = value2
             *                    \ DisplayName = value3
             *         \ Column2 
             *                    \ DrawingCategory = value4
             *                    \ DrawingProperty = value5
             *                    \ DisplayName = value6  
             *                    ... 
             * The combination of (DrawingCategory, DrawingProperty) consists of the unique key
             * for a drawing property
             */

            string cat = string.Empty;
            string prop = string.Empty;
            // A column not attached to a table has no attributes to read, so it goes straight to
            // the name-based fallbacks.
            if (col.Table != null)
            {
                cat = col.Table.GetColumnAttribute(col.Name, "DrawingCategory");
                prop = col.Table.GetColumnAttribute(col.Name, "DrawingProperty");
            }
            // Tries each known drawing category against the column name. A category matches when
            // the name contains it and the character just after the category's length is '_'; e.g.
            // "Custom_Area" with category "Custom" gives ("Custom", "Area"). cat and prop are
            // reset on every pass, so they stay empty if nothing matches.
            if (string.IsNullOrEmpty(cat) && string.IsNullOrEmpty(prop)) // no attribute found
            {
                //try find the Category name from property name
                string tName = col.Name;
                List<DrawingCategory> catList = GetDrawingCategoryMetadata();
                foreach(DrawingCategory drawingCat in catList)
                {
                    cat = string.Empty;
                    prop = string.Empty;
                    int i = tName.IndexOf(drawingCat.Name,StringComparison.InvariantCultureIgnoreCase);
                    if(i>= 0 && (drawingCat.Name.Length < tName.Length ) && (tName[drawingCat.Name.Length] == '_'))
                    {
                        cat = drawingCat.Name;
                        prop = tName.Substring(drawingCat.Name.Length+1);
                        break;
                    }
                }
            }
            // A column with no category becomes a general property named after the column;
            // TITLECOLUMN maps back to XMLDWGTITLE, the inverse of the mapping used when naming
            // columns.
            if (string.IsNullOrEmpty(cat)) // no attribute found
            {
                // assume it is general category
                cat = GENERALCATEGORY;
                prop = col.Name;
                if (PnPDatabase.CompareIdentifiers(prop, TITLECOLUMN) == 0)
                {
                    prop = XMLDWGTITLE;
                }
            }
            DrawingProperty dwgprop = new DrawingProperty();
            dwgprop.Name = prop;
            dwgprop.Category = cat;
            dwgprop.Description = "";
            string displayname = string.Empty;
            // The display name is chosen in order: the localized string table entry, then the
            // column's DisplayName attribute, then the raw property name.
            if (m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(AppStringTableReader.StringTableType.Drawings, cat, prop, ref displayname) && !string.IsNullOrEmpty(displayname))
            {
                dwgprop.DisplayName = displayname;
            }

            if (col.Table != null)
            {
                if (string.IsNullOrEmpty(dwgprop.DisplayName))
                {
                    dwgprop.DisplayName = col.Table.GetColumnAttribute(col.Name, PnPDatabase.DisplayNameAttribute);
                }
                // When the column has a table, the Description attribute replaces the empty
                // default description set above.
                dwgprop.Description = col.Table.GetColumnAttribute(col.Name, "Description");
            }
            if (string.IsNullOrEmpty(dwgprop.DisplayName))
            {
                dwgprop.DisplayName = prop;
            }
            return dwgprop;
        }

        /// <summary>
        /// AddDrawingProperty
        /// </summary>
        /// <remarks>
        /// </remarks>
        public bool AddDrawingProperty(DrawingProperty dwgprop)
        {
            // Returns true only when a new column was created. Any exception, including those from
            // CheckInitialized and CheckProjectTable, is swallowed and gives false.
            try
            {
                CheckInitialized();

                PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(prjDb, DRAWINGSTABLE);
                PnPTable tDrawings = prjDb.Tables[DRAWINGSTABLE];
                PnPColumn c = null;
                // The new name is made unique against the drawings table, so a truncated or
                // suffixed name can differ from the property name.
                string colName = MakeColumnNameFromDrawingPropertyName(dwgprop.Category, dwgprop.Name);
                bool found = tDrawings.Columns.Contains(colName);
                if (!found)
                {
                    c = new PnPColumn(colName, typeof(string), 255);
                    tDrawings.Columns.Add(c);

                    // These attributes record the category and property name on the column, which
                    // is how FindColumnNameByDrawingPropertyName and TableColumnToDrawingProperty
                    // later recover the pair, whatever the column is called.
                    tDrawings.SetColumnAttribute(c.Name, "DrawingCategory", dwgprop.Category);
                    tDrawings.SetColumnAttribute(c.Name, "DrawingProperty", dwgprop.Name);
                    tDrawings.SetColumnAttribute(c.Name, PnPDatabase.DisplayNameAttribute, dwgprop.DisplayName);
                    tDrawings.SetColumnAttribute(c.Name, "Description", dwgprop.Description);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// UpdateDrawingProperty
        /// </summary>
        /// <remarks>
        /// </remarks>
        public bool UpdateDrawingProperty(DrawingProperty dwgprop)
        {
            // Only the display name and description change; the column name and its
            // category/property identity stay as they are. Returns false when no column is found
            // or any step throws.
            try
            {
                CheckInitialized();

                PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(prjDb, DRAWINGSTABLE);
                PnPTable tDrawings = prjDb.Tables[DRAWINGSTABLE];
                PnPColumn c = null;
                string colName = FindColumnNameByDrawingPropertyName(dwgprop.Category, dwgprop.Name);
                bool found = tDrawings.Columns.Contains(colName);
                if (found)
                {
                    c = tDrawings.Columns[colName];
                    tDrawings.SetColumnAttribute(c.Name, PnPDatabase.DisplayNameAttribute, dwgprop.DisplayName);
                    tDrawings.SetColumnAttribute(c.Name, "Description", dwgprop.Description);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// RemoveDrawingProperty
        /// </summary>
        /// <remarks>
        /// </remarks>
        public bool RemoveDrawingProperty(DrawingProperty dwgprop)
        {
            // Dropping the column also drops that property's value for every drawing row. Returns
            // false when no column matches or on any exception.
            try
            {
                CheckInitialized();

                PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(prjDb, DRAWINGSTABLE);
                PnPTable tDrawings = prjDb.Tables[DRAWINGSTABLE];
                string colName = FindColumnNameByDrawingPropertyName(dwgprop.Category, dwgprop.Name);
                if (tDrawings.Columns.Contains(colName))
                {
                    tDrawings.Columns.Remove(colName);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        #region "Version"
        /// <summary>
        /// Version
        /// </summary>
        /// <remarks>
        /// </remarks>
        public string Version
        {
            // Reading the version can change the document: when the node is missing, it is created
            // with the initial version and appended before its text is returned.
            get
            {
                XmlNode node = DocumentElement.SelectSingleNode("ProjectVersion");
                if (node == null)
                {
                    node = CreateElement("ProjectVersion");
                    node.InnerText = PnPProjectMigrationHelper.VERSION_0;       // inintial version is "0.0"
                    DocumentElement.AppendChild(node);
                }
                return node.InnerText;
            }
        }

        /// <summary>
        /// Writes the version into the XML node, creating the node if needed, and then tries to
        /// mirror it into the project's version property.
        /// </summary>
        protected void SetVersion(string ver)
        {
            XmlNode node = DocumentElement.SelectSingleNode("ProjectVersion");
            if (node == null)
            {
                node = CreateElement("ProjectVersion");
                DocumentElement.AppendChild(node);
            }
            node.InnerText = ver;

            // A failure to set the project property is ignored, so the XML version is updated even
            // if the database side cannot be written.
            try
            {
                ProjectProperty property = new ProjectProperty(GENERALCATEGORY, PROJECTVERSIONCOLUMN);
                SetProjectPropertyValue(property, ver);
            }
            catch { }
        }
        #endregion

        public bool ReadOnly
        {
            get
            {
                return m_bReadOnly;
            }
        }

        public bool SchemaOrPssReadOnly
        {
            get
            {
                return m_bSchemaOrPssReadOnly;
            }
        }

        void InitializeDataLinksManager()
        {
            // Runs only while no manager exists; after one has been created, later calls do
            // nothing.
            if (m_dataLinkManager == null)
            {
                string cacheFile = this.DataCacheFile;
                if (string.IsNullOrEmpty(cacheFile))
                {
                    // With no cache file path, the method returns and leaves the manager null.
                    return; // this should not happen.
                }
                string dataCacheExt = Path.GetExtension(cacheFile);
                // A ".dcfx" cache, matched ignoring case, is first handed to
                // InitializeDataLinksManagerFromDcfx.
                if (string.Compare(dataCacheExt, ".dcfx", true) == 0)
                {
                    this.InitializeDataLinksManagerFromDcfx(cacheFile);
                }

                // For any other extension, or when the .dcfx path did not produce a manager, the
                // manager is opened directly from the cache file.
                if (m_dataLinkManager == null)
                {
                    m_dataLinkManager = DataLinksManager.GetManager(cacheFile);
                }

                // Tables are refreshed before the tag registry is initialized, and both run only
                // once a manager has been assigned.
                RefreshProjectTables();

                InitializeTagRegistry();
            }
        }
    }
}
