/*
 * Wraps elements of a project XML document as project items (folders, drawings and miscellaneous
 * files) that share a base holding the element and its owning Project. Each node-based constructor
 * copies the element's attributes into string fields once, so the setters change only the wrapper
 * and not the XML. A folder's Children property walks its child elements on every call and builds
 * fresh wrappers by element name, which is how a caller descends the tree. Resolved paths are
 * worked out by FileHelper against the directory of the project XML file, with project-level
 * defaults for folders. Drawings compare equal by their id attribute.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using System.Xml;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Base object of a Project Item
    /// </summary>
    public abstract class PnPProjectItem
    {
        protected PnPProjectFolder m_folder;
        /// <summary>
        /// Owning project, handed on by Children to every wrapper it builds; the path-resolving
        /// members dereference it.
        /// </summary>
        protected Project m_project;
        /// <summary>
        /// Source XML element; it is null for items built with the parameterless constructor, and
        /// then Children returns an empty list.
        /// </summary>
        protected XmlNode m_node;
        protected string m_name;

        /// <summary>
        /// Constructor
        /// </summary>
        public PnPProjectItem()
        {
            m_node = null;
            m_project = null;
        }

        /// <summary>
        /// Used by the derived node constructors, which then read their attributes from m_node.
        /// </summary>
        internal PnPProjectItem(XmlNode node, Project prj)
        {
            m_node = node;
            m_project = prj;
        }

        /// <summary>
        /// Get name of a project item
        /// </summary>
        public abstract string Name { get; set; }

        /// <summary>
        /// Parent of this object
        /// </summary>
        public PnPProjectFolder Folder
        {
            get { return m_folder; }
        }

        /// <summary>
        /// The project to which this item belongs
        /// </summary>
        public Project OwnerProject
        {
            get { return m_project; }
        }

        /// <summary>
        /// The XML node from which this item was constructed. Null if 
        /// this item was not constructed from an XML node.
        /// </summary>
        internal XmlNode Node
        {
            get { return m_node; }
        }

        /// <summary>
        /// Returns what type of Project Item it is
        /// </summary>
        public abstract PnPProjectItemType ItemType{get;}
    }

    /// <summary>
    /// This class represents a special folder within the project. A folder
    /// contains drawings and sub-folders.
    /// </summary>
    public class PnPProjectFolder: PnPProjectItem
    {
        /// <summary>
        /// Filled from the folder element's "id", "directoryName", "relativeDirectoryName" and
        /// "uncDirectoryName" attributes.
        /// </summary>
        protected string m_guid;
        protected string m_abspath;
        protected string m_relpath;
        protected string m_uncpath;

        /// <summary>
        /// Template settings from the same element: "PromptForTemplate", "fileName",
        /// "relativeFileName" and "uncFileName".
        /// </summary>
        protected string m_promptfortemplate;
        protected string m_tempfile;
        protected string m_temprelfile;
        protected string m_tempuncfile;

        /// <summary>
        /// Leaves every string empty and the node and project null; ResolvedFolderPath and
        /// TemplatePath dereference OwnerProject, so they need a folder built from a node with a
        /// project.
        /// </summary>
        public PnPProjectFolder()
            : base()
        {
            m_name = string.Empty;
            m_guid = string.Empty;
            m_abspath = string.Empty;
            m_relpath = string.Empty;
            m_uncpath = string.Empty;

            m_promptfortemplate = string.Empty;
            m_tempfile = string.Empty;
            m_temprelfile = string.Empty;
            m_tempuncfile = string.Empty;
        }

        /// <summary>
        /// Every field is set to empty first, so a null node still leaves a folder with empty
        /// strings rather than nulls.
        /// </summary>
        internal PnPProjectFolder(XmlNode node, Project prj)
            : base(node, prj)
        {
            m_name = string.Empty;
            m_guid = string.Empty;
            m_abspath = string.Empty;
            m_relpath = string.Empty;
            m_uncpath = string.Empty;
            m_promptfortemplate = string.Empty;
            m_tempfile = string.Empty;
            m_temprelfile = string.Empty;
            m_tempuncfile = string.Empty;

            if( m_node != null)
            {

                // Folders take their name from the "name" attribute, while drawings and misc items
                // use "Title".
                m_name = PnPProjectUtils.GetXmlAttributeValue( m_node, "name");
                m_guid = PnPProjectUtils.GetXmlAttributeValue(m_node, "id");
                m_abspath = PnPProjectUtils.GetXmlAttributeValue(m_node, "directoryName");
                m_relpath = PnPProjectUtils.GetXmlAttributeValue(m_node, "relativeDirectoryName");
                m_uncpath = PnPProjectUtils.GetXmlAttributeValue(m_node, "uncDirectoryName");
                string tmp = PnPProjectUtils.GetXmlAttributeValue(m_node, "PromptForTemplate");
                // A missing or empty PromptForTemplate attribute becomes "0", whereas the
                // parameterless constructor leaves it empty.
                m_promptfortemplate = "0";
                if( !string.IsNullOrEmpty(tmp) )
                {
                    m_promptfortemplate = tmp;
                }
                m_tempfile = PnPProjectUtils.GetXmlAttributeValue(m_node, "fileName");
                m_temprelfile = PnPProjectUtils.GetXmlAttributeValue(m_node, "relativeFileName");
                m_tempuncfile = PnPProjectUtils.GetXmlAttributeValue(m_node, "uncFileName");
            }
        }

        /// <summary>
        /// Returns the items directly contained in this folder.
        /// </summary>
        public List<PnPProjectItem> Children
        {
            // A new list and new wrappers are built on each call, so field edits on returned items
            // are not kept between calls; drawings from two calls still match through their
            // guid-based Equals.
            get
            {
                List<PnPProjectItem> tmpList = new List<PnPProjectItem>();
                if (m_node != null)
                {
                    XmlNodeList nodes = m_node.ChildNodes;

                    for (int i = 0; i < nodes.Count; ++i)
                    {
                        XmlNode curNode = nodes[i];

                        PnPProjectItem curItem = null;
                        // Element names are matched case-sensitively: "File" yields a drawing,
                        // "Folder" a sub-folder and "MiscItem" a miscellaneous item, each given
                        // this folder's project.
                        if (string.Compare(curNode.Name, "File") == 0)
                        {
                            PnPProjectDrawing file = new PnPProjectDrawing(curNode, this.OwnerProject);
                            
                            curItem = file;
                        }
                        else if (string.Compare(curNode.Name, "Folder") == 0)
                        {
                            PnPProjectFolder folder = new PnPProjectFolder(curNode, this.OwnerProject);
                            curItem = folder;
                        }
                        else if (string.Compare(curNode.Name, "MiscItem") == 0)
                        {
                            PnpProjectMiscItem misc = new PnpProjectMiscItem(curNode, this.OwnerProject);
                            curItem = misc;
                        }

                        tmpList.Add(curItem);
                    }
                }
                return tmpList;
            }
        }//property Children

        public string FolderGuid
        {
            get { return m_guid; }
            set { m_guid = value; }
        }//property FolderGuid

        /// <summary>
        /// Return the folder as absolute path
        /// </summary>
        public string ResolvedFolderPath
        {
            get
            {
                // Relative directory names in the folder element are resolved against the
                // directory that holds the project XML file.
                string xmlFile = System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile);

                string resolved = FileHelper.ResolveDirectoryName(xmlFile, m_node);
                // A null or empty result from FileHelper falls back to the project's drawing
                // directory.
                if (string.IsNullOrEmpty(resolved))
                {
                    resolved = OwnerProject.ProjectDwgDirectory;
                }
                return resolved;
            }
        }

        /// <summary>
        /// Follows the same steps as ResolvedFolderPath but resolves the folder element's template
        /// file, falling back to the project's DWT template file.
        /// </summary>
        public string TemplatePath
        {
            get 
            {
                string xmlFile = System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile);

                string resolved = FileHelper.ResolveFileName(xmlFile, m_node);
                if (string.IsNullOrEmpty(resolved))
                {
                    resolved = OwnerProject.DwtTemplateFile;
                }
                return resolved;
            }
        }

        public string TemplateFile
        {
            get { return m_tempfile; }
            set { m_tempfile = value; }
        }

        public string TemplateRelativePath
        {
            get { return m_temprelfile; }
            set { m_temprelfile = value; }
        }

        public string TemplateUniversalPath
        {
            get { return m_tempuncfile; }
            set { m_tempuncfile = value; }
        }

        /// <summary>
        /// Raw attribute values as read from the element; they are neither resolved nor checked
        /// against the file system.
        /// </summary>
        public string AbsoluteFolderPath
        {
            get { return m_abspath; }
            set { m_abspath = value; }
        }

        public string RelativeFolderPath
        {
            get { return m_relpath; }
            set { m_relpath = value; }
        }

        /// <summary>
        /// Holds the folder element's "uncDirectoryName" attribute.
        /// </summary>
        public string UniversalFileName
        {
            get { return m_uncpath; }
            set { m_uncpath = value; }
        }

        public string PromptForTemplate
        {
            get { return m_promptfortemplate; }
            set { m_promptfortemplate = value;}
        }

        /// <summary>
        /// Returns Name of the node
        /// </summary>
        public override string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.Folder; }
        }

    }//class PnPProjectFolder

    /// <summary>
    /// This class encapsulates a drawing file.
    /// </summary>
    public class PnPProjectDrawing : PnPProjectItem
    {
        /// <summary>
        /// Taken from the drawing element's "id", "fileName", "relativeFileName" and "uncFileName"
        /// attributes.
        /// </summary>
        protected string m_guid;
        protected string m_abspath;
        protected string m_relpath;
        protected string m_uncpath;
        /// <summary>
        /// Filled in document order from child elements of the drawing node; each element is
        /// converted by the owning project.
        /// </summary>
        protected List<AutogenProperty> m_autogen;
        protected List<DrawingCustomProperty> m_customProperties; 

        /// <summary>
        /// Sets no fields, so the strings and both lists stay null.
        /// </summary>
        public PnPProjectDrawing()
            : base()
        {
        }

        internal PnPProjectDrawing(XmlNode node, Project prj)
            : base(node, prj)
        {
            m_name = string.Empty;
            m_guid = string.Empty;
            m_abspath = string.Empty;
            m_relpath = string.Empty;
            m_uncpath = string.Empty;
            m_autogen = new List<AutogenProperty>();
            m_customProperties=new List<DrawingCustomProperty>();
            

            if (m_node != null)
            {
                m_name = PnPProjectUtils.GetXmlAttributeValue(m_node, "Title");
                m_guid = PnPProjectUtils.GetXmlAttributeValue(m_node, "id");
                m_abspath = PnPProjectUtils.GetXmlAttributeValue(m_node, "fileName");
                m_relpath = PnPProjectUtils.GetXmlAttributeValue(m_node, "relativeFileName");
                m_uncpath = PnPProjectUtils.GetXmlAttributeValue(m_node, "uncFileName");
                // A relative XPath, so only DrawingAutogenItem elements under a direct
                // DrawingAutogen child are read.
                XmlNodeList lnodes = m_node.SelectNodes("DrawingAutogen/DrawingAutogenItem");
                if (lnodes != null)
                {
                    foreach (XmlNode xItem in lnodes)
                    {
                        // Conversion goes through OwnerProject, so a node with such children needs
                        // a non-null prj.
                        AutogenProperty prop = OwnerProject.XmlNodeToAutogenProperty(xItem);
                        m_autogen.Add(prop);
                    }
                }

                 // Custom properties are read the same way from
                 // DrawingCustomProperties/DrawingCustomProperty under this node.
                 lnodes = m_node.SelectNodes("DrawingCustomProperties/DrawingCustomProperty");
                if (lnodes != null)
                {
                    foreach (XmlNode xItem in lnodes)
                    {
                        DrawingCustomProperty prop = OwnerProject.XmlNodeToDrawingCustomProperty(xItem);
                        m_customProperties.Add(prop);
                    }
                }
            }
        }

        /// <summary>
        /// Title and Name both read and write m_name, which the node constructor fills from the
        /// "Title" attribute.
        /// </summary>
        public string Title
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }//property Title

        /// <summary>
        /// Returns Name of the node
        /// </summary>
        public override string Name
        {
            get { return this.Title; }
            set { this.Title = value; }
        }

        /// <summary>
        /// Absolute file name of the drawing.
        /// </summary>
        public string ResolvedFilePath
        {
            get 
            {
                // The existence flag is required by ResolveFileName, but its value is dropped
                // here; callers that need it call ResolveFileName directly.
                bool fileExists = true;
                return ResolveFileName( ref fileExists); 
            }
        }//property ResolvedFilePath

        public string AbsoluteFileName
        {
            get { return m_abspath; }
            set { m_abspath = value; }
        }//property AbsoluteFileName

        public string RelativeFileName
        {
            get { return m_relpath; }
            set { m_relpath = value; }
        }//property RelativeFileName

        public string UniversalFileName
        {
            get { return m_uncpath; }
            set { m_uncpath = value; }
        }//property UniversalFileName

        public string DrawingGuid
        {
            get { return m_guid; }
            set { m_guid = value; }
        }//property DrawingGuid

        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.DwgFile; }
        }

        /// <summary>
        /// Builds a new wrapper from the same node and project, so attributes and property lists
        /// are read again from the XML, and unsaved field changes on this instance are not carried
        /// over.
        /// </summary>
        public PnPProjectDrawing AsFile()
        {
            return new PnPProjectDrawing(m_node, m_project);
        }

        /// <summary>
        /// Returns the wrapper's own list, so adding or removing entries changes this instance's
        /// list.
        /// </summary>
        public List<AutogenProperty> AutogeneratedProperties
        {
            get { return m_autogen; }
        }

        public List<DrawingCustomProperty> DrawingCustomProperties
        {
            get { return m_customProperties; }
        }

        /// <summary>
        /// Overriding the Equals method so that projectDrawing objects can use it while searching
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality rests only on DrawingGuid, compared as an ordinal, case-sensitive string;
            // null or a non-drawing gives false. For example, two wrappers for the same File
            // element from separate Children calls compare equal.
            if ((object)obj == null)
            {
                return false;
            }
            PnPProjectDrawing PnPproDrawing = obj as PnPProjectDrawing;
            if ((object)PnPproDrawing == null)
            {
                return false;
            }
            return this.DrawingGuid.Equals(PnPproDrawing.DrawingGuid);
        }

        /// <summary>
        /// Typed overload that skips the type test but applies the same guid rule.
        /// </summary>
        public bool Equals(PnPProjectDrawing PnPProDrawing)
        {
            if ((object)PnPProDrawing == null)
            {
                return false;
            }
            return this.DrawingGuid.Equals(PnPProDrawing.DrawingGuid);
        }

        /// <summary>
        /// Overriding the GetHashCode since Equals is overridden
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // A non-empty guid yields the guid's string hash, so drawings that are equal by guid
            // hash alike; with no guid, the base object hash is used.
            if (!string.IsNullOrEmpty(this.DrawingGuid))
            {
                return this.DrawingGuid.GetHashCode();
            }
            return base.GetHashCode();
        }

        /// <summary>
        /// Resolving the file name to absolute path and 
        /// set flag saying if file exists
        /// </summary>
        /// <param name="fileExists"></param>
        /// <returns></returns>
        public string ResolveFileName( ref bool fileExists)
        {
            // Relative file names are resolved against the project XML file's directory, and the
            // ref flag is passed on to FileHelper.
            string projectPath = System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile);
            return FileHelper.ResolveFileName(projectPath, this.m_node, ref fileExists);
        }


    }//class PnPProjectDrawing

    public class PnpProjectMiscItem : PnPProjectItem
    {
        protected string m_guid;
        protected string m_abspath;
        protected string m_relpath;
        protected string m_uncpath;

        public PnpProjectMiscItem()
            : base()
        {
        }

        internal PnpProjectMiscItem(XmlNode node, Project prj)
            : base(node, prj)
        {
            m_name = string.Empty;
            m_guid = string.Empty;
            m_abspath = string.Empty;
            m_relpath = string.Empty;
            m_uncpath = string.Empty;

            if (m_node != null)
            {
                // As for drawings, the display name comes from the "Title" attribute.
                m_name = PnPProjectUtils.GetXmlAttributeValue(m_node, "Title");
                m_guid = PnPProjectUtils.GetXmlAttributeValue(m_node, "id");
                m_abspath = PnPProjectUtils.GetXmlAttributeValue(m_node, "fileName");
                m_relpath = PnPProjectUtils.GetXmlAttributeValue(m_node, "relativeFileName");
                m_uncpath = PnPProjectUtils.GetXmlAttributeValue(m_node, "uncFileName");
            }
        }

        public string Title
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }//property Title

        /// <summary>
        /// Returns Name of the node
        /// </summary>
        public override string Name
        {
            get { return this.Title; }
            set { this.Title = value; }
        }

        /// <summary>
        /// Absolute file name of the item.
        /// </summary>
        public string ResolvedFilePath
        {
            get
            {
                // Unlike drawings, this resolves through the FileHelper overload that takes no
                // existence flag.
                string projectPath = System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile);

                return FileHelper.ResolveFileName(projectPath, this.m_node);
            }
        }//property ResolvedFilePath

        public string AbsoluteFileName
        {
            get { return m_abspath; }
            set { m_abspath = value; }
        }//property AbsoluteFileName

        public string RelativeFileName
        {
            get { return m_relpath; }
            set { m_relpath = value; }
        }//property RelativeFileName

        public string UniversalFileName
        {
            get { return m_uncpath; }
            set { m_uncpath = value; }
        }//property UniversalFileName


        /// <summary>
        /// Holds the item element's "id" attribute.
        /// </summary>
        public string MiscItemGuid
        {
            get { return m_guid; }
            set { m_guid = value; }
        }//property MiscItemGuid


        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.MiscFile; }
        }

        /// <summary>
        /// Reads the same node into a new wrapper, so unsaved field changes on this instance are
        /// not carried over.
        /// </summary>
        public PnpProjectMiscItem AsFile()
        {
            return new PnpProjectMiscItem(m_node, m_project);
        }

    }//class PnpProjectMiscItem

}//namespace Autodesk.ProcessPower.ProjectManager
