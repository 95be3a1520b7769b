/*
 * Keeps a named collection of import/export maps in step with the project's XML. There, each map
 * is listed as an ImportExportSettingFile element holding a name and a file path under
 * ImportExportSettingsDirectory. Add registers the entry in the project XML first and only then
 * adds the map and writes its file; Remove drops the XML entry and the map together. Refresh
 * reloads maps from the files the entries point to. The collection itself can also be written to
 * and read from XML with XmlSerializer, while all project XML work requires a loaded project.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.PlantInstance;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Serializable]
    public class PnPImportExportMapCollection : PnPGenericNamedCollection<PnPMap>
    {
        /// <summary>
        /// The project whose XML holds the setting entries; the parameterless constructor leaves it
        /// unset.
        /// </summary>
        private Project m_project;

        public PnPImportExportMapCollection(Project prj)
            : base()
        {
            m_project = prj;
        }

        /// <summary>
        /// XmlSerializer, used by FromXmlStreamReader, needs a public parameterless constructor;
        /// this one leaves the project unset.
        /// </summary>
        public PnPImportExportMapCollection()
            : base()
        {
        }

        #region Collection Methods

        public override void Add(PnPMap item)
        {
            // Nothing happens when the project is not loaded or an entry with the same name
            // already exists (compared ignoring case). In that case the map is neither added nor
            // written.
            if (AddSettingToProjectXml(item.Name, item.XmlFileName))
            {
                base.Add(item);
                try
                {
                    string directory = Path.Combine(m_project.ImportExportSettingsDirectory, item.XmlFileName);
                    item.ToXmlFile(directory);
                }
                catch (System.SystemException)
                {
                    // If writing the map file fails with a SystemException, Remove undoes both the
                    // project XML entry and the collection entry, so no entry is left pointing at
                    // an unwritten file.
                    Remove(item);
                }
            }
        }

        /// <summary>
        /// The project XML entry is removed whether or not the collection held the name, and the
        /// returned result reflects only the collection.
        /// </summary>
        public override bool Remove(string name)
        {
            RemoveSettingFromProjectXml(name);
            return base.Remove(name);
        }

        public override bool Remove(PnPMap item)
        {
            RemoveSettingFromProjectXml(item.Name);
            return base.Remove(item);
        }

        /// <summary>
        /// base.Add is used so that reloading writes neither project XML nor map files. A map is
        /// skipped when a map of the same name, as read from its file, is already present. An entry
        /// whose resolving or loading throws a SystemException is skipped silently.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            StringCollection settingCollection = GetSettingsFromProjectXml();
            foreach (string strSetting in settingCollection)
            {
                try
                {
                    string settingFile = GetResolvedSettingFromProjectXml(strSetting);
                    PnPMap setting = PnPMap.FromXmlFile(settingFile);
                    if (!Contains(setting.Name))
                    {
                        base.Add(setting);
                    }
                }
                catch (System.SystemException)
                {
                }
            }
        }
        #endregion

        #region Serialization Methods
        public void ToXmlFile(string filename)
        {
            StreamWriter sw = new StreamWriter(filename);
            ToXmlStreamWriter(sw);
            sw.Close();
        }

        public void ToXmlStream(Stream stream)
        {
            // The writer is not closed here, which leaves the caller's stream open.
            StreamWriter sw = new StreamWriter(stream);
            ToXmlStreamWriter(sw);
        }

        public void ToXmlStreamWriter(StreamWriter writer)
        {
            XmlSerializer xml = new XmlSerializer(typeof(PnPImportExportMapCollection));
            xml.Serialize(writer, this);
        }

        public static PnPImportExportMapCollection FromXmlFile(string filename)
        {
            StreamReader sr = new StreamReader(filename);
            PnPImportExportMapCollection obj = null;
            try
            {
                obj = FromXmlStreamReader(sr);
            }
            catch (Exception e)
            {
                // The reader is closed on both the success and failure paths, and on failure the
                // exception is passed on to the caller.
                sr.Close();
                throw e;
            }

            sr.Close();
            return obj;
        }

        public static PnPImportExportMapCollection FromXmlStream(Stream stream)
        {
            // Closing the StreamReader also closes the stream passed in, so the stream cannot be
            // reused after this call.
            StreamReader sr = new StreamReader(stream);
            PnPImportExportMapCollection obj = null;
            try
            {
                obj = FromXmlStreamReader(sr);
            }
            catch (Exception e)
            {
                sr.Close();
                throw e;
            }

            sr.Close();
            return obj;
        }

        public static PnPImportExportMapCollection FromXmlStreamReader(StreamReader reader)
        {
            XmlSerializer xml = new XmlSerializer(typeof(PnPImportExportMapCollection));
            return (PnPImportExportMapCollection)xml.Deserialize(reader);
        }
        #endregion

        #region ProjectXml handling methods

        private StringCollection GetSettingsFromProjectXml()
        {
            StringCollection settingCollection = new StringCollection();
            settingCollection.Clear();
            // An unloaded project gives an empty collection, so Refresh then loads nothing.
            if (m_project.Isloaded())
            {
                XmlNode settingsNode = m_project.SelectSingleNode("/Project/ImportExportSettingsFiles");
                if (settingsNode != null)
                {
                    if (settingsNode.HasChildNodes)
                    {
                        foreach (XmlNode node in settingsNode.ChildNodes)
                        {
                            // Each child's name attribute is read, so entry names come back in
                            // document order.
                            string strName = node.Attributes.GetNamedItem("name").Value;
                            settingCollection.Add(strName);
                        }
                    }
                }
            }
            return settingCollection;
        }

        private string GetResolvedSettingFromProjectXml(string name)
        {
            XmlNode setting = GetSettingNodeInProjectXml(name);
            if (setting != null)
            {
                // The path is first resolved relative to the project XML's folder. If no file
                // exists there, it is resolved relative to the AutoCAD application folder, and
                // that second result is returned even if it does not exist either. An unknown name
                // gives null.
                string directory = Path.GetDirectoryName(m_project.ProjectXmlFile);
                string resolvedSetting = FileHelper.ResolveFileName(directory, setting);
                if (!File.Exists(resolvedSetting))
                {
                    Autodesk.AutoCAD.Interop.AcadApplication acadApp =
                            (Autodesk.AutoCAD.Interop.AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                    resolvedSetting = FileHelper.ResolveFileName(acadApp.Path, setting);
                }

                return resolvedSetting;
            }
            return null;
        }

        private bool AddSettingToProjectXml(string name, string fileName)
        {
            if (m_project.Isloaded())
            {
                if (GetSettingNodeInProjectXml(name) == null)
                {
                    XmlNode element = m_project.SelectSingleNode("/Project/ImportExportSettingsFiles");
                    // The container element is created under the document element on the first
                    // add.
                    if (element == null)
                    {
                        element = m_project.CreateElement("ImportExportSettingsFiles");
                        m_project.DocumentElement.AppendChild(element);
                    }

                    //create node
                    XmlNode nodeSetting = m_project.CreateElement("ImportExportSettingFile");
                    XmlAttribute nameAttribute = m_project.CreateAttribute("name");
                    nameAttribute.Value = name;
                    nodeSetting.Attributes.Append(nameAttribute);
                    string directory = Path.GetDirectoryName(m_project.ProjectXmlFile);
                    string file = Path.Combine(m_project.ImportExportSettingsDirectory, fileName);
                    // FileHelper writes the map file's path into the new node, given the project
                    // folder as its base directory.
                    FileHelper.SetPathInXmlnode(m_project, directory, ref nodeSetting, file);

                    element.AppendChild(nodeSetting);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns whether an entry was found; the callers in this class ignore the result.
        /// </summary>
        private bool RemoveSettingFromProjectXml(string name)
        {
            XmlNode node = GetSettingNodeInProjectXml(name);
            if (node != null)
            {
                node.ParentNode.RemoveChild(node);
                return true;
            }
            return false;
        }

        XmlNode GetSettingNodeInProjectXml(string name)
        {
            if (m_project.Isloaded())
            {
                XmlNode settingsNode = m_project.SelectSingleNode("/Project/ImportExportSettingsFiles");
                if (settingsNode != null)
                {
                    if (settingsNode.HasChildNodes)
                    {
                        foreach (XmlNode node in settingsNode.ChildNodes)
                        {
                            string strName = node.Attributes.GetNamedItem("name").Value;
                            // Names match ignoring case, and the first matching entry is returned.
                            if (string.Compare(name, strName, true) == 0)
                            {
                                return node;
                            }
                        }
                    }
                }
            }
            return null;
        }

        #endregion ProjectXml handling methods
    }
}
