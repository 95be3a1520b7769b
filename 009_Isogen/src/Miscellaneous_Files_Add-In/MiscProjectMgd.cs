using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Xml.XPath;

using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class MiscProject : Project
    {
        #region Class Level Data

        //element variables
        private static string TAGREGISTRYNAME = "PnPTagRegistry";

        // check if child's elements exits
        private static string[] ProjectElements = new string[2]
        {
            "ProjectName[normalize-space(.) != \"\"]",
            "ProjectFiles"
         };
        #endregion

        #region Project Handling

        /// <summary>
        /// Create a new project from a template project
        /// </summary>
        /// <param name="sProjName">The project name</param>
        /// <param name="sProjDesc">The project description</param>
        /// <param name="sProjDir">The project directory</param>
        /// <param name="sDrawingDir">The drawing directory</param>
        /// <param name="tmpProj">The template project</param>
        /// <returns>The new project, or null if it could not be created</returns>
        public static MiscProject CreateProject(string sProjName, string sProjDesc,
            string sProjDir, string sDrawingDir, MiscProject tmpProj)
        {
            // Get file path as reference
            string schemaFile = tmpProj.ClassSchemaFile;
            string sourceFile = tmpProj.ProjectXmlFile;

            // copy the project to the specified directory
            try
            {
                // copy the xml file over 
                String fileNameWithExt = Path.GetFileName(sourceFile);
                String projectFile = Path.Combine(sProjDir, fileNameWithExt);
                File.Copy(sourceFile, projectFile, true);

                MiscProject proj = new MiscProject();

                try
                {
                    if (!proj.InitializeNewContent(projectFile))
                        return null;
                }
                catch (Exception)
                {
                    return null;
                }

                // added needed data to file
                proj.ProjectDirectory = sProjDir;
                proj.ProjectDwgDirectory = sDrawingDir;

                // read from ProjectForm
                proj.ProjectName = sProjName;
                proj.ProjectDescription = sProjDesc;

                proj.CreateDrawingsStorage();
                if (proj.Save())
                    return proj;
            }

            catch (Exception ex)
            {
                throw ex;
            }

            // If cancel, then return false
            return null;
        }

        #endregion

        #region Drawing File Handling

        /// <summary>
        /// Add a drawing file to a project
        /// </summary>
        /// <param name="sFile">The full filepath to the drawing file</param>
        /// <param name="sCategory">The category to assign the drawing</param>
        /// <param name="sTitle">The title to assign the drawing</param>
        /// <param name="FileAlreadyExists">If the file already exists</param>
        /// <returns>If the drawing was successfully added</returns>
        public bool AddPnPMiscFile(string sFile, string sCategory, string sTitle, ref bool FileAlreadyExists)
        {
            assertLatestXmlState();

            // fix file?  has to be new file because save as has already been performed
            if (!Isloaded())
                return false;

            XmlElement root = DocumentElement;

            string folderId = CreateFolder(sCategory);

            // check if the folder already exists
            XmlNode node = root.SelectSingleNode("PnPDrawingFiles");

            // if the folder doesn't exists don't do anything
            if (folderId != "-1")
            {
                node = node.SelectSingleNode("//Folder[@id='" + folderId + "']");
                // not a valid folder
                if (node == null)
                    return false;
            }

            // create the item node
            XmlNode newDrawingNode = CreateElement("MiscItem");

            // set the title
            if (string.IsNullOrEmpty(sTitle))
                sTitle = Path.GetFileNameWithoutExtension(sFile);

            // update the node attribute
            PnPProjectUtils.SetXmlAttributeValue(this, newDrawingNode, TITLECOLUMN, sTitle);
            // update XmlNode to include attributes
            String projdir = Path.GetDirectoryName(ProjectXmlFile);
            FileHelper.SetPathInXmlnode(this, projdir, ref newDrawingNode, sFile);

            // SET it as child of the folder node
            InsertChild(node, newDrawingNode, 0);

            return true;
        }

        /// <summary>
        /// Find a Drawing file in the list of project items
        /// </summary>
        /// <param name="items">The project items in which to search</param>
        /// <param name="str">The drawing file</param>
        /// <returns>The iternal drawing structure</returns>
        public PnpProjectMiscItem FindMiscFile(List<PnPProjectItem> items, string str)
        {
            PnpProjectMiscItem item = null;
            if (items == null)
                return null;

            foreach (PnPProjectItem projItem in items)
            {
                if (projItem.ItemType == PnPProjectItemType.Folder)
                {
                    PnPProjectFolder folderitem = (PnPProjectFolder)projItem;
                    item = FindMiscFile(folderitem.Children, str);
                    if (item != null)
                        break;
                }
                else if (projItem.ItemType == PnPProjectItemType.MiscFile)
                {
                    PnpProjectMiscItem drawingitem = (PnpProjectMiscItem)projItem;

                    if ((String.Compare(drawingitem.AbsoluteFileName, str, true) == 0) ||
                       (String.Compare(drawingitem.UniversalFileName, str, true) == 0) ||
                       (String.Compare(drawingitem.RelativeFileName, str, true) == 0))
                    {
                        item = drawingitem;
                        break;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Remove a swg file from the project
        /// </summary>
        /// <param name="sFile">The drawing file</param>
        /// <returns>if the drawing was successfully removed</returns>
        public bool RemovePnPMiscFile(string sFile)
        {
            PnpProjectMiscItem item = FindMiscFile(ProjectItems, sFile);
            if (item == null)
                return false;

            XmlNode node = item.Node;
            if (node != null)
                node.ParentNode.RemoveChild(node);
            return true;
        }

        public override string GetFingerprintGuid(string sFile, string sTitle, ref bool bSameFileAlreadyExists)
        {
            return GetFingerprintGuid(sFile, sTitle, "Misc", ref bSameFileAlreadyExists);
        }

        /// <summary>
        /// This function move an element to a new folder and a new Position
        /// </summary>
        /// <param name="sFile">The file</param>
        /// <param name="newparentguid">The new parent folder GUID.  If this is 
        /// the same as the existing, will move in the same parent</param>
        /// <param name="index">The index to insert a node</param>
        /// <returns>if the file was successfully moved</returns>
        public bool MoveProjectMiscItem(string sFile, string newparentguid, int index)
        {
            PnpProjectMiscItem item = FindMiscFile(ProjectItems, sFile);
            if (item == null)
                return false;

            PnPProjectItem newFolderItem = FindProjectItem(newparentguid);
            if (!(string.IsNullOrEmpty(newparentguid)) && (newFolderItem == null))
                return false;

            if ((newFolderItem != null) && (newFolderItem.ItemType != PnPProjectItemType.Folder))
                return false;

            XmlNode oldNode = item.Node;
            XmlNode newFolderNode = null;

            // new folder is root
            if (newFolderItem != null)
                newFolderNode = newFolderItem.Node;
            else
            {
                newFolderNode = DocumentElement.SelectSingleNode("PnPDrawingFiles");
                if (newFolderNode == null)
                {
                    newFolderNode = CreateElement("PnPDrawingFiles");
                    DocumentElement.AppendChild(newFolderNode);
                }
            }

            // copy node
            XmlNode newCopy = oldNode.Clone();

            // remove old node
            oldNode.ParentNode.RemoveChild(oldNode);

            InsertChild(newFolderNode, newCopy, index);

            return true;
        }

        #endregion

        #region Virtual members

        /// <summary>
        /// Check if all Xrefs on an SW file are legal (they are actually part of the project and can be accounted for)
        /// </summary>
        /// <returns></returns>
        public override bool AllXrefsAreLegal(String sFile)
        {
            //no xrefs
            return true;
        }

        /// <summary>
        /// Check if input XMLDocument has all elements A PnP Project should have
        /// </summary>
        /// <returns>true - yes, false - no</returns>
        public override bool HasAllProjectElements(XmlDocument doc)
        {
            bool bReturn = false;

            // must have all the elements
            foreach (string str in ProjectElements)
            {
                bReturn = (doc.DocumentElement.SelectSingleNode("//" + str) != null);
                if (!bReturn)
                    break;
            }

            return bReturn;
        }

        /// <summary>
        /// Query a tag registry name (SQL name)
        /// </summary>
        /// <param name="tabname">Table name taht the tag resides in</param>
        /// <param name="colname"></param>
        /// <returns>tag registry name</returns>
        public override string GetTagRegistryName(string tabname, string colname)
        {
            return TAGREGISTRYNAME;
        }

        /// <summary>
        /// Return a column that has tags in it, if a table has any tags
        /// </summary>
        /// <param name="tabname">The table to search for tags in</param>
        /// <returns>The column name or string.Empty</returns>
        public override string TagColumnNameForTable(string tabname)
        {
            return string.Empty;
        }

        /// <summary>
        /// Fired when a tag registry is added to the project (By loading a tag
        /// registry from a file system directory)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void TagRegistryEventHandler(object sender, TagRegistryEventArgs e)
        {
            // override the default behavior
        }

        #endregion
    }
}
