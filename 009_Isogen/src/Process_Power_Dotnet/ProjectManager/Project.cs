/*
 * Keeps a plant project's settings and drawing list inside the project's own XML document, and
 * checks drawings before they are added to that list. Validation rule flags are stored in one of
 * two layouts, chosen by whether a name is in a legacy name set. Validation triggers, the
 * work-history prompt and the annotation offset are attributes on fixed elements, and the zoom
 * factor is kept in the user registry. Drawings are read from the PnPDrawingFiles subtree, either
 * as a folder tree built by ProjectItems or by XPath. Most members call assertLatestXmlState and
 * then Isloaded before they touch DocumentElement, and writers create any missing parent elements
 * as they go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataLinks;
using Microsoft.Win32;
using System.Management;

namespace Autodesk.ProcessPower.ProjectManager
{
    using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
    using AcadDb = Autodesk.AutoCAD.DatabaseServices;
    using Base = Autodesk.AutoCAD.Runtime;

    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// SetReportErrorState
        /// </summary>
        [Obsolete("Use SetReportErrorStateString.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool SetReportErrorState(ReportErrorState enumReportError, bool bValue)
        {
            // Only these fifteen enum values are forwarded. Any other value returns false and
            // leaves the XML unchanged.
            switch (enumReportError)
            {
                case ReportErrorState.eAllEntities:
                case ReportErrorState.eAnnotation:
                case ReportErrorState.eApparentConnection:
                case ReportErrorState.eBlock:
                case ReportErrorState.eCircle:
                case ReportErrorState.eFlowDirectionConflict:
                case ReportErrorState.eLine:
                case ReportErrorState.eNonTerminatingLine:
                case ReportErrorState.eOrphanedAnnotation:
                case ReportErrorState.ePolyline:
                case ReportErrorState.eSizeMismatch:
                case ReportErrorState.eSpecMismatch:
                case ReportErrorState.eUnresolvedOffPageArrow:
                case ReportErrorState.eFlippedReducer: 
                case ReportErrorState.eNonReducingReducer:
	                // ToString gives the member name, for example "eLine". The string overload
	                // then decides from the legacy name sets where that name is stored.
	                return SetReportErrorStateString(enumReportError.ToString(), bValue);
                default:
                    return false;
            }
        }


        /// <summary>
        /// Writes one rule flag as lowercase "true" or "false". Legacy AutoCAD names become an
        /// attribute on ReportError/AutoCADObject, and legacy PnP names become an attribute on
        /// ReportError/PnPObject. Every other name gets a RuleGuid entry under EnabledRuleGuids,
        /// keyed by the name text. It returns true once the value is set, and false if the project
        /// isn't loaded.
        /// </summary>
        public bool SetReportErrorStateString(string name, bool bValue)
        {
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.

            // The check comes after the touch, so a reload triggered by assertLatestXmlState is
            // seen before anything is read or written.
            if (!Isloaded())
                return false;
            // ValidationSettings is created on first write, so reading before any write finds no
            // element.
            XmlNode node = DocumentElement.SelectSingleNode("ValidationSettings");
            if (node == null)
            {
                node = CreateElement("ValidationSettings");
                DocumentElement.AppendChild(node);
                if (node == null)
                    return false;
            }

            // The AutoCAD set is checked first, so a name in both sets is treated as an AutoCAD
            // name.
            bool isLegacyAcadObjectName = s_legacyAcadObjectRESNames.Contains(name);
            bool isLegacyPnPObjectName = !isLegacyAcadObjectName && s_legacyPnPObjectRESNames.Contains(name);

            // Only rules always saved to PnPProject Xml.
            if (!isLegacyAcadObjectName && !isLegacyPnPObjectName)
            {
                // <ValidationSettings> element
                //   <EnabledRuleGuids> element
                //     <RuleGuid> element
                //       <Guid>vala</Guid>
                //       <Enabled>true/false</Enabled>
                //     </RuleGuid>
                //   </EnabledRuleGuids>
                // </ValidationSettings>

                XmlNode enabledRuleGuidsNode = node.SelectSingleNode("EnabledRuleGuids");
                // The EnabledRuleGuids container is created lazily. Later writes reuse it, so
                // there is one container per ValidationSettings.
                if (enabledRuleGuidsNode == null)
                {
                    enabledRuleGuidsNode = CreateElement("EnabledRuleGuids");
                    if (enabledRuleGuidsNode == null)
                        return false;
                    node.AppendChild(enabledRuleGuidsNode);
                }

                // The XPath compares the Guid text to name exactly, case included. "ABC" and "abc"
                // therefore produce two separate RuleGuid entries, and the getter uses the same
                // case-sensitive match.
                XmlNode ruleGuidNode = enabledRuleGuidsNode.SelectSingleNode(string.Format("RuleGuid[Guid='{0}']", name));
                if (ruleGuidNode == null)
                {
                    // A new rule gets a RuleGuid with a Guid child holding the name. The Enabled
                    // child is added in the next block, so both exist before the value is written.
                    ruleGuidNode = CreateElement("RuleGuid");
                    if (ruleGuidNode == null)
                        return false;

                    XmlElement guidNode = CreateElement("Guid");
                    if (guidNode == null)
                        return false;
                    XmlText textNode = CreateTextNode(name);
                    if (textNode == null)
                        return false;
                    guidNode.AppendChild(textNode);
                    ruleGuidNode.AppendChild(guidNode);

                    enabledRuleGuidsNode.AppendChild(ruleGuidNode);
                }

                XmlNode enabledNode = ruleGuidNode.SelectSingleNode("Enabled");
                if (enabledNode == null)
                {
                    enabledNode = CreateElement("Enabled");
                    if (enabledNode == null)
                        return false;
                    // The "Undefined" placeholder only lives until the InnerText assignment below
                    // replaces it.
                    XmlText textNode = CreateTextNode("Undefined");
                    if (textNode == null)
                        return false;
                    enabledNode.AppendChild(textNode);
                    ruleGuidNode.AppendChild(enabledNode);
                }
                // Writing through InnerText replaces the text of an existing Enabled element
                // instead of adding a second one.
                enabledNode.InnerText = bValue ? "true" : "false";
                return true;
            }


            // else RES entity type rule or legacy Pnp/Acad object rule.

            // <ValidationSettings>
            //   <ReportError>
            //     <PnPObject .../>
            //     <AutoCADObject .../>
            //   </ReportError>
            // </ValidationSettings>

            XmlElement reportErrorNode = (XmlElement)node.SelectSingleNode("ReportError");
            // The legacy layout is rooted at a single ReportError element under
            // ValidationSettings.
            if (reportErrorNode == null)
            {
                reportErrorNode = CreateElement("ReportError");
                node.AppendChild(reportErrorNode);
                if (reportErrorNode == null)
                    return false;
            }

            // PnPObject and AutoCADObject are both made sure to exist before either attribute is
            // written. After any legacy write, ReportError therefore holds both children.
            XmlElement parentNode = reportErrorNode.SelectSingleNode("PnPObject") as XmlElement;
            if (parentNode == null)
            {
                parentNode = CreateElement("PnPObject");
                reportErrorNode.AppendChild(parentNode);
                if (parentNode == null)
                    return false;
            }

            XmlElement otherNode = reportErrorNode.SelectSingleNode("AutoCADObject") as XmlElement;
            if (otherNode == null)
            {
                otherNode = CreateElement("AutoCADObject");
                reportErrorNode.AppendChild(otherNode);
                if (otherNode == null)
                    return false;
            }
            // For example, a name in the AutoCAD set with bValue false is stored as name="false"
            // on AutoCADObject. A later write of the same name overwrites that attribute.
            string val = bValue ? "true" : "false";
            if (isLegacyAcadObjectName)
                otherNode.SetAttribute(name, val);
            else
                parentNode.SetAttribute(name, val);
            return true;
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [Obsolete("Use GetReportErrorStateString.")]
        public bool GetReportErrorState(ReportErrorState enumReportError)
        {
            // Same fifteen-value filter as the setter. Unlisted values read as false without
            // looking at the XML.
            switch (enumReportError)
            {
                case ReportErrorState.eAllEntities:
                case ReportErrorState.eAnnotation:
                case ReportErrorState.eApparentConnection:
                case ReportErrorState.eBlock:
                case ReportErrorState.eCircle:
                case ReportErrorState.eFlowDirectionConflict:
                case ReportErrorState.eLine:
                case ReportErrorState.eNonTerminatingLine:
                case ReportErrorState.eOrphanedAnnotation:
                case ReportErrorState.ePolyline:
                case ReportErrorState.eSizeMismatch:
                case ReportErrorState.eSpecMismatch:
                case ReportErrorState.eUnresolvedOffPageArrow:
                case ReportErrorState.eFlippedReducer:
                case ReportErrorState.eNonReducingReducer:
	                return GetReportErrorStateString(enumReportError.ToString());
                default:
                    return false;
            }
        }


        /// <summary>
        /// Reads one rule flag, with defaults that depend on where the rule is stored. A RuleGuid
        /// rule with no entry reads false. A legacy rule with no attribute reads true, but it reads
        /// false when ReportError or both of its children are missing. Any rule reads false when
        /// the project isn't loaded or ValidationSettings is absent.
        /// </summary>
        public bool GetReportErrorStateString(string name)
        {
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.

            if (!Isloaded())
                return false;
            XmlNode node = DocumentElement.SelectSingleNode("ValidationSettings");
            if (node == null)
                return false;

            // Most rules default to true value, PnPProjectDatabase will write false to xml file at proper time.
            // not available = true

            bool bValue = true;
            // Same classification as the setter, so reads look in the same place that writes use.
            bool isLegacyAcadObjectName = s_legacyAcadObjectRESNames.Contains(name);
            bool isLegacyPnPObjectName = !isLegacyAcadObjectName && s_legacyPnPObjectRESNames.Contains(name);

            // Only enable/disable rules.
            if (!isLegacyAcadObjectName && !isLegacyPnPObjectName)
            {
                // <ValidationSettings> element
                //   <EnabledRuleGuids> element
                //     <RuleGuid> element
                //       <Guid>valaue</Guid>
                //       <Enabled>true/false</Enabled>
                //     </RuleGuid>
                //   </EnabledRuleGuids>
                // </ValidationSettings>

                // EnabledGuids element.
                XmlNode enabledNode = node.SelectSingleNode(string.Format("EnabledRuleGuids/RuleGuid/Enabled[../Guid='{0}']", name));
                // The Enabled text is compared to "true" ignoring case, so "True" reads true. An
                // unmatched rule, or text such as "Undefined" or "1", reads false.
                bValue = (enabledNode != null) && StringComparer.InvariantCultureIgnoreCase.Equals("true", enabledNode.InnerText);
            }
            else
            {
                // Only entity type rules or legacy Pnp/Acad object rules
                XmlNode parentNode = node.SelectSingleNode("ReportError");
                // Without a ReportError element, legacy rules read false rather than taking the
                // default of true.
                if (parentNode == null)
                    return false;
                XmlElement pnpNode = parentNode.SelectSingleNode("PnPObject") as XmlElement;
                XmlElement otherNode = parentNode.SelectSingleNode("AutoCADObject") as XmlElement;
                if (pnpNode == null && otherNode == null)
                    return false;
                string strVal = string.Empty;
                // Each name is looked up only on its own element. A PnP name set on AutoCADObject
                // is never seen.
                if (isLegacyAcadObjectName)
                {
                    if (otherNode != null && otherNode.HasAttribute(name))
                        strVal = otherNode.Attributes.GetNamedItem(name).Value;
                }
                else if (pnpNode != null && pnpNode.HasAttribute(name))
                    strVal = pnpNode.Attributes.GetNamedItem(name).Value;
                // Only an explicit "false", in any case, gives false. An absent attribute, an
                // empty value, or something like "0" all read true.
                if (!string.IsNullOrEmpty(strVal) && (string.Compare(strVal, "false", true) == 0))
                    bValue = false;
                else
                    bValue = true;
            }
            return bValue;
        }

        /// <summary>
        /// GetValidationState
        /// </summary>
        public bool GetValidationState(ValidationState enumValState)
        {
            // Here the touch happens before the enum filter, so even an unlisted value touches the
            // XML before false is returned.
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.

            switch (enumValState)
            {
                case ValidationState.eArchiveProject:
                case ValidationState.eLoadProject:
                case ValidationState.ePlotPublish:
                case ValidationState.eRefreshProject:
                case ValidationState.eReport:
                    break;
                default:
                    return false;
            }

            if (!Isloaded())
                return false;
            XmlNode node = DocumentElement.SelectSingleNode("ValidationSettings");
            if (node == null)
                return false;

            XmlElement vs = node.SelectSingleNode("ValidationState") as XmlElement;
            if (vs == null)
                return false;

            // When the attribute is missing, report and plotPublish default to true and the other
            // three default to false. A missing ValidationSettings or ValidationState element has
            // already returned false for all five.
            bool bValue = false;
            string strValue = string.Empty;
            switch (enumValState)
            {
                case ValidationState.eArchiveProject:
                    if (vs.HasAttribute("archiveProject"))
                        strValue = vs.Attributes.GetNamedItem("archiveProject").Value;
                    break;
                case ValidationState.eReport:
                    if (vs.HasAttribute("report"))
                        strValue = vs.Attributes.GetNamedItem("report").Value;
                    else
                        bValue = true;
                    break;
                case ValidationState.eRefreshProject:
                    if (vs.HasAttribute("refreshProject"))
                        strValue = vs.Attributes.GetNamedItem("refreshProject").Value;
                    break;
                case ValidationState.eLoadProject:
                    if (vs.HasAttribute("loadProject"))
                        strValue = vs.Attributes.GetNamedItem("loadProject").Value;
                    break;
                case ValidationState.ePlotPublish:
                    if (vs.HasAttribute("plotPublish"))
                        strValue = vs.Attributes.GetNamedItem("plotPublish").Value;
                    else
                        bValue = true;
                    break;
                default:
                    break;
            }
            // Only a value equal to "true" ignoring case turns the result on. For report, an
            // attribute of "false" or "yes" reads false, because the true default applies only
            // when the attribute is absent.
            if (!string.IsNullOrEmpty(strValue) && (string.Compare(strValue, "true", true) == 0))
                bValue = true;
            return bValue;
        }

        /// <summary>
        /// Writes the attribute that GetValidationState reads for the same enum value. It creates
        /// ValidationSettings and ValidationState as needed and returns false for unlisted values
        /// or an unloaded project.
        /// </summary>
        public bool SetValidationState(ValidationState enumValState, bool bValue)
        {
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.

            switch (enumValState)
            {
                case ValidationState.eArchiveProject:
                case ValidationState.eLoadProject:
                case ValidationState.ePlotPublish:
                case ValidationState.eRefreshProject:
                case ValidationState.eReport:
                    break;
                default:
                    return false;
            }

            if (!Isloaded())
                return false;
            XmlNode node = DocumentElement.SelectSingleNode("ValidationSettings");
            if (node == null)
            {
                node = CreateElement("ValidationSettings");
                DocumentElement.AppendChild(node);
                if (node == null)
                    return false;
            }

            XmlElement vs = node.SelectSingleNode("ValidationState") as XmlElement;
            if (vs == null)
            {
                vs = CreateElement("ValidationState");
                node.AppendChild(vs);
                if (vs == null)
                    return false;
            }
            // Values are always written lowercase, which the getter's case-insensitive compare
            // accepts.
            string strVal = bValue ? "true" : "false";
            switch (enumValState)
            {
                case ValidationState.eArchiveProject:
                    vs.SetAttribute("archiveProject", strVal);
                    break;
                case ValidationState.eReport:
                    vs.SetAttribute("report", strVal);
                    break;
                case ValidationState.eRefreshProject:
                    vs.SetAttribute("refreshProject", strVal);
                    break;
                case ValidationState.eLoadProject:
                    vs.SetAttribute("loadProject", strVal);
                    break;
                case ValidationState.ePlotPublish:
                    vs.SetAttribute("plotPublish", strVal);
                    break;
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// InteractiveZoomFactor
        /// </summary>
        public static float InteractiveZoomFactor
        {
            // The registry value is read as a string. A non-string registry type makes the cast
            // throw, and the exception is swallowed, giving the 0.6 fallback. A missing value
            // returns the "" default, which also falls through to 0.6.
            get
            {
                try
                {
                    string zoomFactor = (string)(Registry.GetValue(sRegUserFixedProfile, "InteractiveZoomFactor", ""));
                    float zoomValue;
                    if (!string.IsNullOrEmpty(zoomFactor))
                        if (float.TryParse(zoomFactor, out zoomValue))
                        {
                            const float MIN_ZOOM = 0.0f;
                            const float MAX_ZOOM = 1.0f;
                            // The accepted range is 0 to 1, both ends included. A stored "1.5" is
                            // rewritten in the registry as "0.6" and 0.6 is returned. NaN compares
                            // below every number, so it fails the check too.
                            if (zoomValue.CompareTo(MIN_ZOOM) >= 0 && zoomValue.CompareTo(MAX_ZOOM) <= 0)
                                return zoomValue;
                            Registry.SetValue(sRegUserFixedProfile, "InteractiveZoomFactor", "0.6");
                        }
                }
                catch
                {
                }
                // Reached for a missing, unparsable, out-of-range or unreadable value. Only the
                // out-of-range case also rewrites the registry.
                return 0.6f;
            }
            set
            {
                const float MIN_ZOOM = 0.0f;
                const float MAX_ZOOM = 1.0f;
                // Out-of-range values are ignored with no error. Setting 1.5 leaves the stored
                // value unchanged.
                if (value.CompareTo(MIN_ZOOM) >= 0 && value.CompareTo(MAX_ZOOM) <= 0)
                    Registry.SetValue(sRegUserFixedProfile, "InteractiveZoomFactor", value.ToString());
            }
        }

        /// <summary>
        /// WorkHistoryPromptType
        /// </summary>
        public WorkHistoryPromptType WorkHistoryPromptType
        {
            // Returns eUnknown when the project isn't loaded, GeneralSettings is absent, or it has
            // no workHistory attribute. Otherwise the attribute text is converted by
            // GetWorkHistoryPromptTypeEnumFromString.
            get
            {
                assertLatestXmlState(); // 'Touch' the xml so the next access will reload the sometimes latest xml

                if (!Isloaded())
                    return WorkHistoryPromptType.eUnknown;

                XmlElement element = (XmlElement)(DocumentElement.SelectSingleNode("GeneralSettings"));
                if (null == element)
                    return WorkHistoryPromptType.eUnknown;

                if (element.HasAttribute("workHistory"))
                {
                    string str = element.Attributes.GetNamedItem("workHistory").Value;
                    return GetWorkHistoryPromptTypeEnumFromString(str);
                }

                return WorkHistoryPromptType.eUnknown;
            }
            // Values rejected by ValidateWorkHistoryPromptType are dropped without a write.
            // GeneralSettings is created under the root the first time a value is stored.
            set
            {
                assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.
                if (!Isloaded())
                    return;

                if (!ValidateWorkHistoryPromptType(value))
                    return;

                XmlElement element = (XmlElement)(DocumentElement.SelectSingleNode("GeneralSettings"));
                if (null == element)
                {
                    element = CreateElement("GeneralSettings");
                    DocumentElement.AppendChild(element);
                }

                element.SetAttribute("workHistory", GetWorkHistoryPromptTypeStringFromEnum(value));
            }
        }

        /// <summary>
        /// The absolute path expects the root element to be named Project. It is true as soon as
        /// one DrawingAutogenItem exists.
        /// </summary>
        public bool HasDefinedDrawingAutogenProperties
        {
            get
            {
                assertLatestXmlState();
                if (!Isloaded())
                    return false;

                string x = "/Project/DrawingAutogen/DrawingAutogenItem";
                XmlNodeList list = DocumentElement.SelectNodes(x);
                if (list == null)
                    return false;
                return (list.Count > 0);
            }
        }

        /// <summary>
        /// Defaults to 1.0 when the project isn't loaded or the attribute is absent. The getter
        /// reads /Project/GeneralSettings, while the setter uses //GeneralSettings, which takes the
        /// first GeneralSettings anywhere in the document.
        /// </summary>
        public float AnnotationOffsetDistance 
        {
            get
            {
                assertLatestXmlState();
                const float defaultOffset = 1.0f;
                float value = defaultOffset;
                if (Isloaded())
                {
                    XmlElement elGeneralSettings = (XmlElement)this.SelectSingleNode("/Project/GeneralSettings");
                    if (elGeneralSettings != null && elGeneralSettings.HasAttribute("annotationOffsetDistance"))
                    {
                        XmlAttribute attr = elGeneralSettings.Attributes["annotationOffsetDistance"];
                        // TryParse sets value to 0 on failure, so an unparsable attribute returns
                        // 0, not the 1.0 default. Parsing uses the current culture.
                        float.TryParse(attr.Value, out value);
                    }
                }
                return value;
            }
            set
            {
                assertLatestXmlState();
                if (Isloaded())
                {
                    XmlElement docElement = DocumentElement;
                    XmlElement elGeneralSettings = (XmlElement)docElement.SelectSingleNode("//GeneralSettings");
                    if (null == elGeneralSettings)
                    {
                        elGeneralSettings = CreateElement("GeneralSettings");
                        docElement.AppendChild(elGeneralSettings);
                    }
                    if (elGeneralSettings != null)
                    {
                        // value.ToString() formats with the current culture, matching the getter's
                        // TryParse.
                        elGeneralSettings.SetAttribute("annotationOffsetDistance", value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Find a PnPProjectItem object in a tree of PnPProjectItem objects.
        /// </summary>
        private PnPProjectItem FindProjectItem(List<PnPProjectItem> items, string guid)
        {
            // Depth-first search in list order that returns the first match. A folder matches on
            // FolderGuid and a drawing on DrawingGuid, both ignoring case. Items of any other type
            // are skipped.
            PnPProjectItem found = null;
            if (items == null)
                return null;
            foreach (PnPProjectItem item in items)
            {
                if (item.ItemType == PnPProjectItemType.Folder)
                {
                    PnPProjectFolder folder = (PnPProjectFolder)item;
                    // A non-matching folder is searched through its Children. The loop stops as
                    // soon as that subtree returns a match.
                    if (string.Compare(folder.FolderGuid, guid, true) != 0)
                        found = FindProjectItem(folder.Children, guid);
                    else
                        found = item;
                    if (found != null)
                        break;
                }
                else if (item.ItemType == PnPProjectItemType.DwgFile)
                {
                    PnPProjectDrawing pnpDrawing = (PnPProjectDrawing)item;
                    if (string.Compare(pnpDrawing.DrawingGuid, guid, true) == 0)
                    {
                        found = item;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// An empty or null guid returns null without searching. ProjectItems performs the XML
        /// touch.
        /// </summary>
        public PnPProjectItem FindProjectItem(string guid)
        {
            if (!Isloaded())
                return null;

            if (string.IsNullOrEmpty(guid))
                return null;

            return FindProjectItem(ProjectItems, guid);
        }

        /// <summary>
        /// List of PnPProjectItem objects.
        /// </summary>
        public List<PnPProjectItem> ProjectItems
        {
            // Each access builds a new PnPProjectFolder around PnPDrawingFiles and returns its
            // Children, so the tree reflects the XML at the time of the call. Without
            // PnPDrawingFiles it returns a new empty list.
            get
            {
                assertLatestXmlState(); // 'Touch' the xml so the next access will reload the sometimes latest xml.
                XmlNode rootNode = DocumentElement.SelectSingleNode("PnPDrawingFiles");
                if (rootNode == null)
                {
                    List<PnPProjectItem> list = new List<PnPProjectItem>();
                    return list;
                }
                PnPProjectFolder root = new PnPProjectFolder(rootNode, this);
                return root.Children;
            }
        }

        /// <summary>
        /// The handler list is static, so one subscription receives drawing additions from every
        /// Project instance. AddPnPDrawingFile raises it.
        /// </summary>
        public static event AddOrRemoveDrawingEventHandler AddOrRemoveDrawingEvent
        {
            add { s_AddOrRemoveDwgEvent += value; }
            remove { s_AddOrRemoveDwgEvent -= value; }
        }

        /// <summary>
        /// GetPnPDrawingFileNode
        /// </summary>
        private bool GetPnPDrawingFileNode(string str, out XmlNode nodeFile)
        {
            // Whether str parses as a Guid decides the lookup. A GUID matches File/@id; anything
            // else tries @fileName, then @uncFileName, then @relativeFileName, stopping at the
            // first hit. The matching uses the s:equals function resolved through m_ctx.
            nodeFile = null;
            if (!Isloaded())
                return false;
            XmlElement docElement = DocumentElement;
            XmlNode nodePnPDwgFiles = docElement.SelectSingleNode("PnPDrawingFiles");
            if (nodePnPDwgFiles == null)
                return false;
            bool bGuid = true;
            try
            {
                new Guid(str);
            }
            catch
            {
                bGuid = false;
            }
            if (bGuid)
                nodeFile = nodePnPDwgFiles.SelectSingleNode("//File[s:equals(@id, \"" + str + "\")]", m_ctx);
            else
            {
                nodeFile = nodePnPDwgFiles.SelectSingleNode("//File[s:equals(@fileName, \"" + str + "\")]", m_ctx);
                if (nodeFile == null)
                {
                    nodeFile = nodePnPDwgFiles.SelectSingleNode("//File[s:equals(@uncFileName, \"" + str + "\")]", m_ctx);
                    if (nodeFile == null)
                    {
                        nodeFile = nodePnPDwgFiles.SelectSingleNode("//File[s:equals(@relativeFileName, \"" + str + "\")]", m_ctx);
                    }
                }
            }
            return (null != nodeFile);
        }

        /// <summary>
        /// Recursive, first-match search over the drawing tree. With bGuid set, only DrawingGuid is
        /// compared. Otherwise str is compared to the absolute, universal and relative file names,
        /// each ignoring case.
        /// </summary>
        private PnPProjectDrawing FindDwgFile(List<PnPProjectItem> items, string str, bool bGuid)
        {
            PnPProjectDrawing found = null;
            if (items == null || string.IsNullOrEmpty(str))
                return null;

            foreach (PnPProjectItem item in items)
            {
                if (item.ItemType == PnPProjectItemType.Folder)
                {
                    PnPProjectFolder folder = (PnPProjectFolder)item;

                    found = FindDwgFile(folder.Children, str, bGuid);
                    if (found != null)
                        break;
                }
                else if (item.ItemType == PnPProjectItemType.DwgFile)
                {
                    PnPProjectDrawing pnpDrawing = (PnPProjectDrawing)item;

                    if (bGuid)
                    {
                        // In GUID mode a non-matching drawing is skipped without checking its file
                        // names.
                        if (string.Compare(pnpDrawing.DrawingGuid, str, true) != 0)
                            continue;

                        found = pnpDrawing;
                        break;
                    }

                    if (string.Compare(pnpDrawing.AbsoluteFileName, str, true) == 0 ||
                        string.Compare(pnpDrawing.UniversalFileName, str, true) == 0 ||
                        string.Compare(pnpDrawing.RelativeFileName, str, true) == 0)
                    {
                        found = pnpDrawing;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The Guid constructor only decides which comparison is made. Matching is still a
        /// case-insensitive string compare, so a GUID must be written in the same format as the
        /// stored DrawingGuid, for example without braces if it is stored without them.
        /// </summary>
        public PnPProjectDrawing GetDwgFile(string str)
        {
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.

            if (string.IsNullOrEmpty(str))
                return null;

            if (!Isloaded())
                return null;

            bool isGuid = true;

            try
            {
                new Guid(str);
            }
            catch
            {
                isGuid = false;
            }

            return FindDwgFile(ProjectItems, str, isGuid);
        }

        /// <summary>
        /// Flattens the tree depth-first into lst in document order, recursing into folders and
        /// skipping other item types.
        /// </summary>
        private void CollectDwgFiles(List<PnPProjectItem> src, List<PnPProjectDrawing> lst)
        {
            if (src == null)
                return;

            foreach (PnPProjectItem item in src)
            {
                if (item.ItemType == PnPProjectItemType.Folder)
                {
                    PnPProjectFolder folder = (PnPProjectFolder)item;
                    CollectDwgFiles(folder.Children, lst);
                }
                else if (item.ItemType == PnPProjectItemType.DwgFile)
                {
                    lst.Add((PnPProjectDrawing)item);
                }
            }
        }

        /// <summary>
        /// GetPnPDrawingFiles
        /// </summary>
        public List<PnPProjectDrawing> GetPnPDrawingFiles()
        {
            // Always returns a new list, which is empty when the project isn't loaded or has no
            // drawings.
            assertLatestXmlState(); // 'Touch' the xml so the next access will reload the sometimes latest xml.
            List<PnPProjectDrawing> lst = new List<PnPProjectDrawing>();
            if (!Isloaded())
                return lst;
            CollectDwgFiles(ProjectItems, lst);
            return lst;
        }

        /// <summary>
        /// GetDwgLastWriteTime
        /// </summary>
        public string GetDwgLastWriteTime(string sDwgGuid)
        {
            // Reads the LastWriteTime attribute of the File whose id matches sDwgGuid. It returns
            // "" for an empty guid, a missing PnPDrawingFiles element, or no matching File.
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.
            if (string.IsNullOrEmpty(sDwgGuid))
                return string.Empty;

            XmlNode node = DocumentElement.SelectSingleNode("PnPDrawingFiles");
            if (node == null)
                return string.Empty;

            node = node.SelectSingleNode("//File[s:equals(@id, \"" + sDwgGuid + "\")]", m_ctx);
            if (node == null)
                return string.Empty;

            return PnPProjectUtils.GetXmlAttributeValue(node, "LastWriteTime");
        }
        /// <summary>
        /// Stores sTimeGuid as the drawing's LastWriteTime. AddPnPDrawingFile seeds this attribute
        /// with the drawing's own GUID, and IsDrawingOutOfSync compares it as text.
        /// </summary>
        public bool UpdateDwgLastWriteTime(string sDwgGuid, string sTimeGuid)
        {
            assertLatestXmlState(); // 'Touch' the xml so the next access will reload the sometimes latest xml.
            if (string.IsNullOrEmpty(sDwgGuid) || string.IsNullOrEmpty(sTimeGuid))
                return false;

            XmlNode node = DocumentElement.SelectSingleNode("PnPDrawingFiles");
            if (node == null)
                return false;

            node = node.SelectSingleNode("//File[s:equals(@id, \"" + sDwgGuid + "\")]", m_ctx);
            if (node == null)
                return false;

            PnPProjectUtils.SetXmlAttributeValue(this, node, "LastWriteTime", sTimeGuid);
            return true;
        }

        /// <summary>
        /// Compares the LastWriteTime recorded in the project with the one stored inside the
        /// drawing. It returns false for an empty name, for a pnpDb whose Filename differs from
        /// sDwgName, or when no listed drawing matches.
        /// </summary>
        public bool IsDrawingOutOfSync(string sDwgName, AcadDb.Database pnpDb)
        {
            if (string.IsNullOrEmpty(sDwgName))
                return false;

            if (null != pnpDb && string.Compare(sDwgName, pnpDb.Filename, true) != 0)
                return false;

            bool bLocal = false;

            // DXF files are loaded with DxfIn and other files with ReadDwgFile when the database
            // has to be opened here.
            bool bDxf = sDwgName.ToLower().EndsWith(".dxf");

            List<PnPProjectDrawing> lstPnPDwgFiles = this.GetPnPDrawingFiles();

            foreach (PnPProjectDrawing pnpDwg in lstPnPDwgFiles)
            {
                // A drawing matches only if both its file name and its ResolvedFilePath equal
                // sDwgName, ignoring case.
                if ((string.Compare(Path.GetFileName(pnpDwg.AbsoluteFileName), Path.GetFileName(sDwgName), true) == 0) &&
                    (string.Compare(pnpDwg.ResolvedFilePath, sDwgName, true) == 0))
                {
                    string sCurDwgTime = GetDwgLastWriteTime(pnpDwg.DrawingGuid);
                    string sNewDwgTime = string.Empty;

                    // With no database passed in, the file is loaded into a new Database here.
                    // Only this locally created one is disposed below; a caller's database stays
                    // open.
                    if (null == pnpDb)
                    {
                        bLocal = true;
                        // set up PnP Database services
                        pnpDb = new AcadDb.Database(false, true);
                        if (!bDxf)
                            pnpDb.ReadDwgFile(sDwgName, System.IO.FileShare.Read, true, null);
                        else
                            pnpDb.DxfIn(sDwgName, null);
                    }

                    // The transaction is used only to read hint info and is disposed without
                    // Commit.
                    using (AcadDb.Transaction tr = pnpDb.TransactionManager.StartTransaction())
                    {
                        PnPDrawingHintInfo info = new PnPDrawingHintInfo(tr, pnpDb);
                        sNewDwgTime = info.LastWriteTime;
                    }

                    if (bLocal)
                        pnpDb.Dispose();

                    // Out of sync means at least one stamp is non-empty and the two differ
                    // ignoring case. Stored "A" with drawing "" gives true, both "" gives false,
                    // and "a" with "A" gives false.
                    return ((!string.IsNullOrEmpty(sCurDwgTime) || !string.IsNullOrEmpty(sNewDwgTime)) &&
                            (string.Compare(sNewDwgTime, sCurDwgTime, true) != 0));
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a display name from the drawing's General properties PnID and DWG_Title. PnID
        /// "P-101" with title "Feed" gives "P-101-Feed", and a title alone gives "Feed". With no
        /// title the file name of ResolvedFilePath without its extension is used, and PnID is
        /// ignored.
        /// </summary>
        public string ComposeDwgName(PnPProjectDrawing pnpDwg)
        {
            if (null == pnpDwg)
                return string.Empty;

            string strPnIDTag = string.Empty;
            string strTitle = string.Empty;

            // try to get the PnID Title stored in PnPDataLinks
            GetDrawingPropertyValue(pnpDwg.DrawingGuid,
                                    "General",
                                    "PnID",
                                    out strPnIDTag);

            GetDrawingPropertyValue(pnpDwg.DrawingGuid,
                                    "General",
                                    "DWG_Title",
                                    out strTitle);

            if (string.IsNullOrEmpty(strTitle))
                return Path.GetFileNameWithoutExtension(pnpDwg.ResolvedFilePath);

            if (!string.IsNullOrEmpty(strPnIDTag))
                return string.Format("{0}-{1}", strPnIDTag, strTitle);

            return strTitle;
        }

        /// <summary>
        /// AddPnPDrawingFile
        /// </summary>
        public string AddPnPDrawingFile(string sFile, string sCategory, string sTitle, int index, ref bool FileAlreadyExists, ref bool IllegalXrefs)
        {
            // Returns "" when the project isn't loaded. GetFingerprintGuid supplies the GUID and
            // sets FileAlreadyExists.
            assertLatestXmlState();		// 'Touch' the xml so the next access will reload the sometimes latest xml.

            if (!Isloaded())
                return "";

            string strGuid = string.Empty;
            strGuid = GetFingerprintGuid(sFile, sTitle, ref FileAlreadyExists);

            // An existing file returns its GUID without adding a node, and an empty GUID is
            // returned as is. IllegalXrefs is left as the caller passed it on these paths.
            if (FileAlreadyExists || string.IsNullOrEmpty(strGuid))
                return strGuid;

            // The xref check opens the file before anything is added, so a drawing with illegal
            // xrefs never reaches the XML.
            IllegalXrefs = !AllXrefsAreLegal(sFile);

            if (IllegalXrefs)
                return "";

            XmlElement docElement = DocumentElement;
            string str = "";

            // CreateFolder returns "-1" for placement directly under PnPDrawingFiles. Otherwise it
            // returns a folder id, which is searched for anywhere in the document; if no folder is
            // found, "" is returned and nothing is added.
            str = CreateFolder(sCategory);
            XmlNode drawNodeParent = docElement.SelectSingleNode("PnPDrawingFiles");
            if (str != "-1")
            {
                drawNodeParent = drawNodeParent.SelectSingleNode("//Folder[@id='" + str + "']");

                if (drawNodeParent == null)
                    return string.Empty;
            }

            // The new File gets its id, a Title, path attributes relative to the project XML's
            // folder, and a LastWriteTime seeded with the same GUID.
            XmlNode pnpNode = CreateElement("File");
            PnPProjectUtils.SetXmlAttributeValue(this, pnpNode, "id", strGuid);

            // set title
            if (string.IsNullOrEmpty(sTitle))
                sTitle = Path.GetFileNameWithoutExtension(sFile);
            PnPProjectUtils.SetXmlAttributeValue(this, pnpNode, "Title", sTitle);

            // set path
            string strPathPnPProject = Path.GetDirectoryName(m_strProjectXML);
            FileHelper.SetPathInXmlnode(this, strPathPnPProject, ref pnpNode, sFile);

            // set last write time
            PnPProjectUtils.SetXmlAttributeValue(this, pnpNode, "LastWriteTime", strGuid);
            // The node is placed among the parent's children at index by InsertChild.
            InsertChild(drawNodeParent, pnpNode, index);
            // The event is raised only when handlers exist and the part type resolves. PnIdProject
            // wins, otherwise the part name must be Piping, Ortho or Iso, ignoring case, and any
            // other name raises nothing.
            if (s_AddOrRemoveDwgEvent != null)
            {
                string strPartType = string.Empty;
                string strProjType = this.OwnerPlantProject.ProjectPartName(this);
                if (this is PnIdProject)
                    strPartType = "PnId";
                else if (string.Compare(strProjType, "Piping", true) == 0)
                    strPartType = "Piping";
                else if (string.Compare(strProjType, "Ortho", true) == 0)
                    strPartType = "Ortho";
                else if (string.Compare(strProjType, "Iso", true) == 0)
                    strPartType = "Iso";

                if (!string.IsNullOrEmpty(strPartType))
                    s_AddOrRemoveDwgEvent(this, new AddOrRemoveDrawingEventArgs(strGuid, strPartType, true));
            }
            return strGuid;
        }

        /// <summary>
        /// Walks the block table of db and checks every xref and overlay it references, recursing
        /// into each xref's own xrefs. bCrossPart only ever moves to true and so stays set, while
        /// bNonProject is recomputed per xref. The walk stops at the first illegal xref.
        /// </summary>
        protected bool NestedXRefsAreLegal(AcadDb.Database db, string sProjType, ref bool bNonProject, ref bool bCrossPart)
        {
            bool bLegal = true;
            AcadDb.Transaction tr = db.TransactionManager.StartTransaction();
            using (tr)
            {
                AcadDb.BlockTable blockTable = tr.GetObject(db.BlockTableId, AcadDb.OpenMode.ForRead, false) as AcadDb.BlockTable;
                foreach (AcadDb.ObjectId recordId in blockTable)
                {
                    AcadDb.BlockTableRecord blockTableRecord = tr.GetObject(recordId, AcadDb.OpenMode.ForRead, false) as AcadDb.BlockTableRecord;
                    if (blockTableRecord.IsFromExternalReference || blockTableRecord.IsFromOverlayReference)
                    {
                        // Path.Combine returns PathName unchanged when it is rooted, and otherwise
                        // resolves it against the host drawing's folder.
                        string sFile = Path.Combine(Path.GetDirectoryName(db.Filename), blockTableRecord.PathName);
                        // An xref whose file can't be found is skipped and counts as legal.
                        if (string.IsNullOrEmpty(sFile) || !File.Exists(sFile))
                        {
                            bLegal = true;
                            continue;
                        }
                        bool bDxf = (null == sFile) ? false : sFile.ToLower().EndsWith(".dxf");
                        // The xref database is disposed when the using block ends, including on
                        // break.
                        using (AcadDb.Database xdb = new AcadDb.Database(false, true))
                        {
                            try
                            {
                                if (bDxf)
                                    xdb.DxfIn(sFile, null);
                                else
                                    xdb.ReadDwgFile(sFile, System.IO.FileShare.ReadWrite, true, null);
                            }
                            catch (Base.Exception)
                            {
                                bLegal = true;
                                break;
                            }

                            bool bIsPnP = false;
                            string sGuid = xdb.FingerprintGuid;
                            // The xref's fingerprint is looked up in DataLinksManager. A drawing
                            // id of -1 feeds the non-project rule below.
                            int nDwgId = this.DataLinksManager.GetDrawingId(sGuid);
                            string sPrType = PnPProjectUtils.GetProjectPartTypeFromDrawingFile(xdb);
                            // An xref with no part type is cross-part when it has a version and
                            // the host isn't PnId; without a version it sets bIsPnP. A part type
                            // that differs from the host's, ignoring case, is cross-part.
                            if (string.IsNullOrEmpty(sPrType))
                            {
                                if (PnPProjectUtils.DoesDrawingHaveVersion(xdb))
                                {
                                    if (string.Compare(sProjType, "PnId", true) != 0)
                                        bCrossPart = true;
                                }
                                else
                                    bIsPnP = true;
                            }
                            else if (string.Compare(sPrType, sProjType, true) != 0)
                                bCrossPart = true;
                            // For a Piping host, bIsPnP or an id of -1 is non-project. For a PnId
                            // host, nothing is non-project. For other hosts, non-project needs
                            // both not bIsPnP and an id of -1. For example, a Piping host with a
                            // Piping xref of id 12 is legal, and the same host with a PnId xref is
                            // cross-part.
                            if (string.Compare(sProjType, "Piping", true) == 0)
                                bNonProject = bIsPnP || (-1 == nDwgId);
                            else if (string.Compare(sProjType, "PnId", true) == 0)
                                bNonProject = false;
                            else
                                bNonProject = !bIsPnP && (-1 == nDwgId);
                            bLegal = !bCrossPart && !bNonProject;
                            if (!bLegal)
                                break;
                            // The recursive call shares the same flags, so a violation deep in the
                            // xref chain is reported to the top caller.
                            bLegal = NestedXRefsAreLegal(xdb, sProjType, ref bNonProject, ref bCrossPart);
                            if (!bLegal)
                                break;
                        }
                    }
                }
            }
            return bLegal;
        }

        /// <summary>
        /// Maps this project to a part type the same way AddPnPDrawingFile does. If none of the
        /// names match, the type stays "" and any xref with a part type counts as cross-part.
        /// Unlike reads of nested xrefs, a failure to open sFile itself is not caught here.
        /// </summary>
        public virtual bool AllXrefsAreLegal(string sFile)
        {
            bool bLegal = true;

            string strCurProjType = string.Empty;

            string strProjType = this.OwnerPlantProject.ProjectPartName(this);

            if (this is PnIdProject)
                strCurProjType = "PnId";
            else if (string.Compare(strProjType, "Piping", true) == 0)
                strCurProjType = "Piping";
            else if (string.Compare(strProjType, "Ortho", true) == 0)
                strCurProjType = "Ortho";
            else if (string.Compare(strProjType, "Iso", true) == 0)
                strCurProjType = "Iso";

            bool bDxf = (null == sFile) ? false : sFile.ToLower().EndsWith(".dxf");
            using (AcadDb.Database xb = new AcadDb.Database(false, true))
            {
                if (bDxf)
                    xb.DxfIn(sFile, null);
                else
                    xb.ReadDwgFile(sFile, System.IO.FileShare.ReadWrite, true, null);

                // The flags start clear for each file, and only the combined legality result is
                // returned.
                bool bNonProject = false;
                bool bCrossPart = false;
                bLegal = NestedXRefsAreLegal(xb, strCurProjType, ref bNonProject, ref bCrossPart);
            }
            return bLegal;
        }
    }
}
