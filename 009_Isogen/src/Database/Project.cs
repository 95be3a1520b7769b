namespace Autodesk.ProcessPower.ProjectManager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Interop;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.ProcessPower.Common;
    using Autodesk.ProcessPower.DataLinks;
    using Autodesk.ProcessPower.DataObjects;

    /// <summary>
    /// Represent an abstract Project class.
    /// </summary>
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Moves an existing ProjectItem from one parent ProjectItem to another at the position
        /// specified by index. If existing ProjectItem is not found FALSE is returned. If
        /// new ProjectItem cannot be found FALSE is returned.
        /// </summary>
        /// <param name="itemguid">Unique identifier of the ProjectItem to be moved.</param>
        /// <param name="newparentguid">Unique identifier of the new parent ProjectItem.</param>
        /// <param name="index">Position within ChildNodes to insert the ProjectItem.</param>
        /// <returns>TRUE if ProjectItem was moved; otherwise FALSE.</returns>
        public bool MoveProjectItem(string itemguid, string newparentguid, int index)
        {
            PnPProjectItem projectItem = FindProjectItem(itemguid);
            if (projectItem == null)
            {
                return false;
            }

            PnPProjectItem newParentProjectItem = FindProjectItem(newparentguid);
            // An empty or null newparentguid means the top-level PnPDrawingFiles node. A non-empty
            // id that cannot be found fails the move instead of falling back to the top level.
            if (!string.IsNullOrEmpty(newparentguid) && newParentProjectItem == null)
            {
                return false;
            }

            // Only folders can take children, so moving under a drawing or any other item type
            // fails.
            if (newParentProjectItem != null && newParentProjectItem.ItemType != PnPProjectItemType.Folder)
            {
                return false;
            }

            XmlNode item = projectItem.Node;
            XmlNode parentnode = null;
            if (newParentProjectItem != null)
            {
                parentnode = newParentProjectItem.Node;
            }
            else
            {
                parentnode = DocumentElement.SelectSingleNode("PnPDrawingFiles");
                if (parentnode == null)
                {
                    // Created on demand so that a move to the top level also works in a project
                    // that has no drawings yet.
                    parentnode = CreateElement("PnPDrawingFiles");
                    DocumentElement.AppendChild(parentnode);
                }
            }

            // The node is copied before it is detached and the copy is inserted, so
            // projectItem.Node keeps pointing to the removed original.
            XmlNode clonedNode = item.Clone();
            item.ParentNode.RemoveChild(item);
            InsertChild(parentnode, clonedNode, index);
            return true;
        }

        /// <summary>
        /// Inserts a new XmlNode into an existing parent XmlNode.
        /// </summary>
        /// <param name="parentnode">Existing parent XmlNode.</param>
        /// <param name="newItem">New XmlNode that is to be placed in parent node's
        /// ChildNodes list.</param>
        /// <param name="index">Position within ChildNodes to insert the ProjectItem.</param>
        protected void InsertChild(XmlNode parentnode, XmlNode newItem, int index)
        {
            // The clone is a detached copy whose ChildNodes list is live. Each AppendChild of one
            // of its children into parentnode moves that child out of the clone, so the list
            // shrinks by one per pass and the loop ends when the clone is empty. Afterwards
            // parentnode holds copies of its former children, so any references held to the old
            // child nodes point to detached nodes.
            XmlNodeList childrenList = parentnode.Clone().ChildNodes;
            int itemCount = childrenList.Count;

            // since child nodes has their own parent node, remove. child nodes of parent node
            while (parentnode.HasChildNodes)
            {
                parentnode.RemoveChild(parentnode.ChildNodes[0]);
            }

            // With no existing children the index is ignored and newItem becomes the only child.
            if (childrenList.Count == 0)
            {
                parentnode.AppendChild(newItem);
                return;
            }
            else
            {
                int i = 0;
                bool inserted = false;
                // childrenList[0] is always the next remaining child, because the previous one was
                // moved out by AppendChild. The counter i records how many children have already
                // been placed. Example: children A, B, C with index 1 give A, newItem, B, C.
                while (childrenList.Count > 0)
                {
                    XmlNode criteriaChild = childrenList[0];
                    if (index == i && newItem != null)
                    {
                        parentnode.AppendChild(newItem);
                        inserted = true;
                    }

                    parentnode.AppendChild(criteriaChild);
                    i++;
                }

                // An index at or past the child count, or a negative index, never matches i, so
                // newItem goes last. Example: index 5 with three children gives A, B, C, newItem.
                if (newItem != null && !inserted)
                {
                    parentnode.AppendChild(newItem);
                }
            }
        }

        /// <summary>
        /// Removes PnPProjectDrawing from Project and DataLinksManager.
        /// Also frees up underlying Database.
        /// </summary>
        /// <param name="drawinguid">File id (unique).</param>
        /// <returns>TRUE if PnPProjectDrawing was removed; otherwise FALSE.</returns>
        public bool RemovePnPDrawingFile(string drawinguid)
        {
            PnPProjectDrawing dwgProjItem = GetDwgFile(drawinguid);
            if (dwgProjItem == null)
            {
                return false;
            }

            int drawingId = DataLinksManager.GetDrawingId(drawinguid);
            Database db = null;
            try
            {
                // A drawing that cannot be fetched is not an error here. db stays null, and the
                // handlers receive null.
                db = DataLinksManager.GetDrawing(drawingId);
            }
            catch
            {
            }

            // The removal event fires before anything is removed, so handlers still find the
            // drawing in DataLinksManager and in the project XML. If the removal below fails, the
            // handlers have already been called.
            if (m_DrawingToBeRemovedEvent != null)
            {
                m_DrawingToBeRemovedEvent(this, new DrawingToBeRemovedEventArgs(drawingId, db));
            }

            // fire AddOrRemoveDrwingEvent .
            if (s_AddOrRemoveDwgEvent != null)
            {
                string oType = string.Empty;

                // check for project type using implicite 'this' pointer and Subprojectpart instance
                string sProjPartType = OwnerPlantProject.ProjectPartName(this);
                // A PnIdProject is checked first, whatever its part name. Other parts match by
                // name, ignoring case. For any other part name oType stays empty and no add/remove
                // event is raised.
                if (this as PnIdProject != null)
                {
                    oType = "PnId";
                }
                else if (string.Compare(sProjPartType, "Piping", true) == 0)
                {
                    oType = "Piping";
                }
                else if (string.Compare(sProjPartType, "Ortho", true) == 0)
                {
                    oType = "Ortho";
                }
                else if (string.Compare(sProjPartType, "Iso", true) == 0)
                {
                    oType = "Iso";
                }

                if (!string.IsNullOrEmpty(oType))
                {
                    s_AddOrRemoveDwgEvent(
                        this, new AddOrRemoveDrawingEventArgs(drawinguid, oType, false));
                }
            }

            bool bRel = false;
            string sDir = Path.GetDirectoryName(dwgProjItem.OwnerProject.ProjectXmlFile);
            // The path has to be resolved while the File node is still in the document, because it
            // is read from that node.
            string sAbsPath = FileHelper.ResolveRelativeFileName(sDir, dwgProjItem.Node, ref bRel);
            // When DataLinksManager refuses the removal, the File node is kept and false is
            // returned.
            if (PnPProjectUtils.RemoveDrawingFromDataLinksManager(this, drawinguid, sAbsPath) == false)
            {
                return false;
            }

            XmlNode node = dwgProjItem.Node;
            if (node != null)
            {
                node.ParentNode.RemoveChild(node);
            }

            return true;
        }

        /// <summary>
        /// Event to inform plant about a drawing being removed from a subproject.
        /// Subscription through event handler method.
        /// </summary>
        public static event DrawingToBeRemovedEventHandler DrawingToBeRemovedEvent
        {
            add
            {
                m_DrawingToBeRemovedEvent += value;
            }

            remove
            {
                m_DrawingToBeRemovedEvent -= value;
            }
        }

        /// <summary>
        /// Returns false only when another file already holds this fingerprint. It returns true
        /// when no entry has it, or when the entry is the same file; in that case
        /// SameFileAlreadyExists is also set. The matching File node must carry fileName,
        /// relativeFileName and uncFileName attributes, because GetNamedItem returns null for a
        /// missing attribute and .Value would then throw.
        /// </summary>
        private bool IsFingerPrintUnique(
            string sFingerprintGuid, string sFile, ref bool SameFileAlreadyExists)
        {
            SameFileAlreadyExists = false;

            XmlNode nodeFiles = DocumentElement.SelectSingleNode("PnPDrawingFiles");
            if (nodeFiles == null)
            {
                return true;
            }

            // s:equals is an extension function resolved through the m_ctx context. The leading //
            // searches the whole document, not only nodeFiles.
            XmlNode nodeExist = nodeFiles.SelectSingleNode(
                "//File[s:equals(@id, \"" + sFingerprintGuid + "\")]", m_ctx);
            if (nodeExist == null)
            {
                return true;
            }

            string sTmpFile = nodeExist.Attributes.GetNamedItem("fileName").Value;
            // A differing bare file name counts as a different drawing no matter where it is
            // located.
            if (string.Compare(Path.GetFileName(sTmpFile), Path.GetFileName(sFile), true) != 0)
            {
                // both files do not have the same filename, special case where two different
                // dwgs have the same fingerprint guid caused by modifications in dwg fileheader
                return false;
            }

            string sCurrFile = nodeExist.Attributes.GetNamedItem("relativeFileName").Value;
            string sProjDir = Path.GetDirectoryName(m_strProjectXML);
            string sRelCurr = string.Empty;
            try
            {
                // If the relative path cannot be computed, sRelCurr stays empty. The condition
                // below excludes the empty case, so an empty stored relative name never matches by
                // accident.
                sRelCurr = FileHelper.RelativePathTo(sProjDir, sFile);
            }
            catch
            {
            }

            if (string.Compare(sCurrFile, sRelCurr, true) == 0 && sRelCurr != string.Empty)
            {
                SameFileAlreadyExists = true;
                return true;
            }

            if (string.Compare(sTmpFile, sFile, true) == 0)
            {
                SameFileAlreadyExists = true;
                return true;
            }

            // one of the file could still not have a sUncFileName, that's why only check
            // when it's available (and valid) otherwise return false. In case there are different
            // files with the same name, the fingerprint must be different then too - otherwise
            // the only way to check for different names is via relative filenames and/or
            // different file guid ... go figure.
            string sCurrUncFile = nodeExist.Attributes.GetNamedItem("uncFileName").Value;
            // An empty stored UNC name is never compared. When the relative path, the absolute
            // path and the UNC path all differ, the fingerprint counts as taken.
            if (!string.IsNullOrEmpty(sCurrUncFile)
                && string.Compare(sCurrUncFile, ShareCollection.PathToUnc(sFile), true) == 0)
            {
                SameFileAlreadyExists = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string in the base class. Project types that support fingerprinting
        /// override this method.
        /// </summary>
        public virtual string GetFingerprintGuid(
            string sFile, string sTitle, ref bool bSameFileAlreadyExists)
        {
            return string.Empty;
        }

        protected internal string GetFingerprintGuid(
            string sFile, string sTitle, string sProjectPartType, ref bool bSameFileAlreadyExists)
        {
            Editor ed = null;
            if (Application.DocumentManager.MdiActiveDocument != null)
            {
                ed = Application.DocumentManager.MdiActiveDocument.Editor;
            }

            bool bIsDxf = (sFile != null) ? sFile.ToLower().EndsWith(".dxf") : false;

            // first check open drawings if file is already open
            foreach (Document doc in Application.DocumentManager)
            {
                // Open documents are matched by full path, ignoring case. Read-only documents are
                // skipped, so such a file falls through to the on-disk branch below.
                if (!doc.IsReadOnly && (string.Compare(doc.Name, sFile, true) == 0))
                {
                    Database db = doc.Database;
                    string sFingerprintGuid = db.FingerprintGuid;
                    bool bFingerPrintSet = false;
                    // The fingerprint just read is always replaced by a fresh GUID in braced "B"
                    // form, so every call re-stamps the open drawing.
                    sFingerprintGuid = Guid.NewGuid().ToString("B");

                    // The document's database is changed from outside its own command context, so
                    // it has to be locked while the FingerprintGuid is written.
                    using (DocumentLock docLk = doc.LockDocument())
                    {
                        {
                            db.FingerprintGuid = sFingerprintGuid;
                        }
                    }

                    bFingerPrintSet = true;
                    // When the caller reports that the same file is already in the project, only
                    // the fingerprint is rewritten. The hint dictionary and the DataLinksManager
                    // registration are left as they are.
                    if (!bSameFileAlreadyExists)
                    {
                        using (DocumentLock docLk = doc.LockDocument())
                        {
                            Autodesk.AutoCAD.DatabaseServices.TransactionManager tm = db.TransactionManager;
                            using (Transaction myT = db.TransactionManager.StartTransaction())
                            {
                                // write FileFingerprintGUID to db before any process is
                                // writing to it (esp. Creating/Updating PipeLines where from/To
                                // connectors were not added successfully)
                                WriteHintToDictionary(
                                    myT, db, sFingerprintGuid, sFile, sProjectPartType);
                                PnPDrawingHintInfo drawInfo =
                                    new PnPDrawingHintInfo(myT, db);
                                drawInfo.LastWriteTime = sFingerprintGuid;
                                myT.Commit();
                            }

                            // Registration happens inside the document lock and after the
                            // transaction has committed, so the hint data written above is already
                            // in the database.
                            PnPProjectUtils.AddDrawingToDataLinksManager(this, db, sTitle, sFile);
                        }

                        bFingerPrintSet = true;
                    }

                    // bFingerPrintSet is always true at this point, so a save is always queued for
                    // an open drawing.
                    if (bFingerPrintSet)
                    {
                        // the open drawing is saved again through the command queue.
                        string cmd = string.Empty;
                        if (!bIsDxf)
                        {
                            cmd = "_.qsave\n";
                        }
                        else
                        {
                            // save as DXF without file dialog, then restore FILEDIA
                            short sOrig = (short)Application.GetSystemVariable("FILEDIA");
                            cmd =
                                "_.filedia\n0\n" + "_.qsave\n" + "DXF\n" + "\n" + "\n" + "Y\n" +
                                "_.filedia\n" + sOrig.ToString() + "\n";
                        }

                        // The save runs through the command queue when the command line is idle.
                        // The GUID is returned before the file on disk has been rewritten.
                        doc.SendStringToExecute(cmd, false, false, false);
                    }

                    return sFingerprintGuid;
                }
            }

            string sResult = string.Empty;

            // open file closed
            using (Database db = new Database(false, true))
            {
                try
                {
                    if (!bIsDxf)
                    {
                        // Other processes may keep the file open for reading and writing while it
                        // is loaded.
                        db.ReadDwgFile(sFile, FileShare.ReadWrite, true, null);
                    }
                    else
                    {
                        db.DxfIn(sFile, null);
                    }

                    string sFingerprintGuid = db.FingerprintGuid;
                    bool bFingerPrintSet = false;
                    sFingerprintGuid = Guid.NewGuid().ToString("B");

                    db.FingerprintGuid = sFingerprintGuid;
                    bFingerPrintSet = true;
                    // Same rule as for open drawings: a file already in the project gets only the
                    // new fingerprint.
                    if (!bSameFileAlreadyExists)
                    {
                        Autodesk.AutoCAD.DatabaseServices.TransactionManager tm = db.TransactionManager;
                        using (Transaction myT = db.TransactionManager.StartTransaction())
                        {
                            // write FileFingerprintGUID to db before any process is writing
                            // to it (esp. Creating/Updating PipeLines where from/To
                            // connectors were not added successfully)
                            WriteHintToDictionary(
                                myT, db, sFingerprintGuid, sFile, sProjectPartType);
                            PnPDrawingHintInfo drawInfo = new PnPDrawingHintInfo(myT, db);
                            drawInfo.LastWriteTime = sFingerprintGuid;
                            myT.Commit();
                        }

                        PnPProjectUtils.AddDrawingToDataLinksManager(this, db, sTitle, sFile);
                        bFingerPrintSet = true;
                    }

                    if (bFingerPrintSet)
                    {
                        // keep the original thumbnail when saving the database
                        db.RetainOriginalThumbnailBitmap = true;
                        if (!bIsDxf)
                        {
                            db.SaveAs(sFile, DwgVersion.AC1024);
                        }
                        else
                        {
                            // 16 is the DXF output precision in decimal places. DWG and DXF are
                            // both written in the AC1024 format.
                            db.DxfOut(sFile, 16, DwgVersion.AC1024);
                        }
                    }

                    sResult = sFingerprintGuid;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception e)
                {
                    // Without an active document there is no Editor, so the failure is not
                    // reported and only the empty result signals it.
                    if (ed != null)
                    {
                        if (e.ErrorStatus == ErrorStatus.FileNotFound)
                        {
                            ed.WriteMessage(LocalResources.IDS_ERR_FILE_NOT_FOUND, sFile);
                        }
                        else if (e.ErrorStatus == ErrorStatus.DwgNeedsRecovery)
                        {
                            ed.WriteMessage(
                                LocalResources.IDS_ERR_DWG_NEEDS_RECOVERY, sFile);
                        }
                        else
                        {
                            ed.WriteMessage(e.ToString());
                        }
                    }

                    sResult = string.Empty;
                }
            }

            return sResult;
        }

        /// <summary>
        /// Parses an xml node and tries to construct a PnIdDrawingHistoryEntry.
        /// </summary>
        /// <param name="node">Xml node with Drawing history entry.</param>
        /// <returns>New DrawingHistoryEntry object.</returns>
        private DrawingHistoryEntry DrawingHistoryEntryFromXmlNode(XmlNode node)
        {
            long iStartDate;
            long iEndDate;
            // Dates are stored as UTC tick counts. An attribute that cannot be parsed is replaced
            // by the current time rather than failing. Both attributes must be present, because
            // .Value on a missing attribute throws.
            if (!long.TryParse(node.Attributes.GetNamedItem("startdate").Value, out iStartDate))
            {
                iStartDate = DateTime.UtcNow.Ticks;
            }

            if (!long.TryParse(node.Attributes.GetNamedItem("enddate").Value, out iEndDate))
            {
                iEndDate = DateTime.UtcNow.Ticks;
            }

            // A DateTime built from ticks has an unspecified Kind, and ToLocalTime treats that as
            // UTC. This matches the UTC ticks written by AddDrawingHistoryEntry.
            DateTime startdate = new DateTime(iStartDate).ToLocalTime();
            DateTime enddate = new DateTime(iEndDate).ToLocalTime();

            string id = PnPProjectUtils.GetXmlAttributeValue(node, "id");
            string author = PnPProjectUtils.GetXmlAttributeValue(node, "author");
            string status = PnPProjectUtils.GetXmlAttributeValue(node, "status");
            string comments = node.InnerText;

            return new DrawingHistoryEntry(id, author, startdate, enddate, status, comments);
        }

        /// <summary>
        /// Checks if a status flag is used by at least one drawing history entry.
        /// </summary>
        /// <param name="status">Status flag.</param>
        /// <returns>True if used by at least one drawing, False if not used.</returns>
        public bool IsDrawingHistoryStatusInUse(string status)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            // Select all File nodes, these will contain all PnPDrawingHistoryEntry elements
            string xPath = "PnPDrawingFiles/File/DrawingHistory[@status='" + status + "']";
            XmlNodeList pnpDrawingHistoryNodes = DocumentElement.SelectNodes(xPath);

            return pnpDrawingHistoryNodes.Count > 0;
        }

        /// <summary>
        /// Gets all drawing history entries of a drawing.
        /// </summary>
        /// <param name="dwgguid">Id of the drawing.</param>
        /// <returns>List with drawing history entries. If nothing, empty list is returned.</returns>
        public List<DrawingHistoryEntry> GetDrawingHistoryEntries(string dwgguid)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            List<DrawingHistoryEntry> report = new List<DrawingHistoryEntry>();

            // Select the File Node
            XmlNode fileNode = DocumentElement.SelectSingleNode(
                "descendant::File[@id='" + dwgguid + "']");
            if (fileNode == null)
            {
                return report;
            }

            XmlNodeList dwgHistoryList = fileNode.SelectNodes("DrawingHistory");
            if (dwgHistoryList == null || dwgHistoryList.Count == 0)
            {
                return report;
            }

            foreach (XmlNode histnode in dwgHistoryList)
            {
                report.Add(DrawingHistoryEntryFromXmlNode(histnode));
            }

            return report;
        }

        /// <summary>
        /// Adds a drawing history entry to a given drawing.
        /// </summary>
        /// <param name="dwgguid">Id of the drawing.</param>
        /// <param name="dh">Reference to a DrawingHistoryEntry.</param>
        /// <returns>Id of the newly added drawing history entry, if successful.
        /// Null if something failed.</returns>
        public string AddDrawingHistoryEntry(string dwgguid, DrawingHistoryEntry dh)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            string sId = null;
            if (string.IsNullOrEmpty(dwgguid))
            {
                return null;
            }

            XmlNode nodeFiles = DocumentElement.SelectSingleNode("PnPDrawingFiles");
            if (nodeFiles == null)
            {
                return null;
            }

            // The lookup searches the whole document, so the entry is added to the matching File
            // element even when it sits inside a folder.
            XmlNode nodeFile = nodeFiles.SelectSingleNode(
                "//File[s:equals(@id, \"" + dwgguid + "\")]", m_ctx);
            if (nodeFile == null)
            {
                return null;
            }

            XmlNode nodeHist = CreateElement("DrawingHistory");
            nodeHist.InnerText = dh.Comments;
            nodeFile.AppendChild(nodeHist);
            XmlAttribute attr = CreateAttribute("id");
            // Every entry gets a new braced GUID as its id. That id is the key used later by the
            // Get, Update and Remove methods.
            sId = Guid.NewGuid().ToString("B");
            attr.Value = sId;
            nodeHist.Attributes.Append(attr);

            attr = CreateAttribute("author");
            attr.Value = dh.Author;
            nodeHist.Attributes.Append(attr);

            attr = CreateAttribute("startdate");
            // Stored as UTC ticks so the value is independent of the time zone of the machine that
            // reads it. Example: local noon in UTC+2 is stored as the ticks of 10:00 UTC.
            attr.Value = dh.StartDate.ToUniversalTime().Ticks                .ToString();
            nodeHist.Attributes.Append(attr);

            attr = CreateAttribute("enddate");
            attr.Value = dh.EndDate.ToUniversalTime().Ticks.ToString();
            nodeHist.Attributes.Append(attr);

            attr = CreateAttribute("status");
            attr.Value = dh.Status;
            nodeHist.Attributes.Append(attr);

            return sId;
        }

        /// <summary>
        /// Get a drawing history entry.
        /// </summary>
        /// <param name="idDHE">Id of Drawing history (if null, null is returned).</param>
        /// <returns>Drawing history entry or null; if not found.</returns>
        public DrawingHistoryEntry GetDrawingHistoryEntry(string idDHE)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (string.IsNullOrEmpty(idDHE))
            {
                return null;
            }

            XmlNode nodeHist = DocumentElement.SelectSingleNode(
                "//DrawingHistory[@id='" + idDHE + "']");
            if (nodeHist == null)
            {
                return null;
            }

            return DrawingHistoryEntryFromXmlNode(nodeHist);
        }

        /// <summary>
        /// Updates an existing drawing history entry.
        /// </summary>
        /// <param name="idDHE">Id of Drawing history (if null, nothing will be done).</param>
        /// <param name="dh">Drawing history entry.</param>
        public void UpdateDrawingHistoryEntry(string idDHE, DrawingHistoryEntry dh)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (string.IsNullOrEmpty(idDHE))
            {
                return;
            }

            XmlNode nodeHist = DocumentElement.SelectSingleNode(
                "//DrawingHistory[@id='" + idDHE + "']");
            if (nodeHist == null)
            {
                return;
            }

            // An empty comment leaves the existing text as it is. Dates equal to DateTime.MinValue
            // after conversion to UTC count as unset and are not written. Author and status are
            // always overwritten, even with null.
            if (!string.IsNullOrEmpty(dh.Comments))
            {
                nodeHist.InnerText = dh.Comments;
            }

            if (dh.EndDate.ToUniversalTime() != DateTime.MinValue)
            {
                PnPProjectUtils.SetXmlAttributeValue(
                    this, nodeHist, "enddate", dh.EndDate.ToUniversalTime().Ticks);
            }

            PnPProjectUtils.SetXmlAttributeValue(this, nodeHist, "author", dh.Author);
            if (dh.StartDate.ToUniversalTime() != DateTime.MinValue)
            {
                PnPProjectUtils.SetXmlAttributeValue(
                    this, nodeHist, "startdate", dh.StartDate.ToUniversalTime().Ticks);
            }

            PnPProjectUtils.SetXmlAttributeValue(this, nodeHist, "status", dh.Status);
        }

        /// <summary>
        /// Deletes a drawing history entry in project.
        /// </summary>
        /// <param name="idDHE">Id of Drawing history (if null; noting is done).</param>
        public void RemoveDrawingHistoryEntry(string idDHE)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (string.IsNullOrEmpty(idDHE))
            {
                return;
            }

            XmlNode nodeHist = DocumentElement.SelectSingleNode(
                "//DrawingHistory[@id='" + idDHE + "']");
            if (nodeHist != null)
            {
                nodeHist.ParentNode.RemoveChild(nodeHist);
            }
        }

        /// <summary>
        /// Gets the available drawing history statuses according
        /// to the project xml file.
        /// </summary>
        public List<DrawingHistoryStatus> DrawingHistoryStatuses
        {
            get { return GetDrawingHistoryStatusMetadata(); }
        }

        private List<DrawingHistoryStatus> GetDrawingHistoryStatusMetadata()
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            List<DrawingHistoryStatus> stati = new List<DrawingHistoryStatus>();
            XmlNode nodeStat = DocumentElement.SelectSingleNode("DrawingHistoryStatus");
            if (nodeStat == null)
            {
                return stati;
            }

            // The leading // searches the whole document, not just nodeStat. Items with empty text
            // are skipped.
            XmlNodeList nodeStatList = nodeStat.SelectNodes("//StatusItem");
            foreach (XmlNode node in nodeStatList)
            {
                string sId = node.InnerText;
                if (!string.IsNullOrEmpty(sId))
                {
                    string sTitle = null;
                    m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(
                        AppStringTableReader.StringTableType.eDrawingStatus, sId, ref sTitle);

                    // Falls back to the raw status id when the string table has no localized title
                    // for it.
                    DrawingHistoryStatus item = new DrawingHistoryStatus(
                        sId, string.IsNullOrEmpty(sTitle) ? sId : sTitle);
                    stati.Add(item);
                }
            }

            return stati;
        }

        /// <summary>
        /// Gets the available drawing history statuses according
        /// to the project xml file.
        /// </summary>
        [Obsolete("Use Project.DrawingHistoryStatuses property instead")]
        public StringCollection GetDrawingHistoryStatuses()
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            XmlNode nodeStat = DocumentElement.SelectSingleNode("DrawingHistoryStatus");
            StringCollection statusesList = new StringCollection();
            if (nodeStat != null)
            {
                XmlNodeList nodeStatList = nodeStat.SelectNodes("//StatusItem");
                foreach (XmlNode node in nodeStatList)
                {
                    // Unlike DrawingHistoryStatuses, empty items are kept and no localized titles
                    // are looked up.
                    statusesList.Add(node.InnerText);
                }
            }

            return statusesList;
        }

        /// <summary>
        /// Clears all drawing status metadata.
        /// </summary>
        public void ClearDrawingHistoryStatuses()
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            XmlNode nodeStat = DocumentElement.SelectSingleNode("DrawingHistoryStatus");

            if (nodeStat != null)
            {
                nodeStat.ParentNode.RemoveChild(nodeStat);
            }
        }

        /// <summary>
        /// Appends a StatusItem, creating the DrawingHistoryStatus container on first use.
        /// Duplicate status names are not checked.
        /// </summary>
        public void AddDrawingHistoryStatus(string stat)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            XmlNode nodeStat = DocumentElement.SelectSingleNode("DrawingHistoryStatus");

            if (nodeStat == null)
            {
                nodeStat = CreateElement("DrawingHistoryStatus");
                DocumentElement.AppendChild(nodeStat);
            }

            XmlNode nodeNext = CreateElement("StatusItem");
            nodeNext.InnerText = stat;
            nodeStat.AppendChild(nodeNext);
        }

        /// <summary>
        /// Creates a new folder in project.
        /// </summary>
        /// <param name="sCat">Should be in form of Folder1/Folder2/Folder3 ... FolderN.</param>
        /// <returns>ID of last created folder. If project is not loaded returns invalid id.</returns>
        public string CreateFolder(string sCat)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (!Isloaded())
            {
                // "-1" is the invalid id, returned both when the project is not loaded and when
                // sCat is blank. sCat must not be null, because Trim is called on it.
                return "-1";
            }

            XmlElement root = DocumentElement;
            XmlNode nodeFile = root.SelectSingleNode("PnPDrawingFiles");
            if (nodeFile == null)
            {
                nodeFile = CreateElement("PnPDrawingFiles");
                root.AppendChild(nodeFile);
            }

            // does category contain anything else than a white space
            sCat = sCat.Trim();
            if (sCat != String.Empty)
            {
                // has category several folder names
                string[] folderlist = sCat.Split(new char[] { '/', '\\' });

                string xpath = "Folder";
                string strId = String.Empty;
                for (int i = 0; i < folderlist.Length; i++)
                {
                     // Each level is looked up by name among the direct Folder children of the
                     // previous level only. Existing folders are reused and missing ones are
                     // created, so calling again with the same path creates nothing new. Example:
                     // with "A" present, "A/B" reuses A, creates B under A and returns B's id.
                     XmlNode nodeCategory =
                        nodeFile.SelectSingleNode(
                                xpath + "[s:equals(@name, \"" + folderlist[i] + "\")]", m_ctx);
                     if (nodeCategory == null)
                     {
                         nodeCategory = CreateElement("Folder");
                         XmlAttribute xmlattr = CreateAttribute("id");
                         strId = Guid.NewGuid().ToString("B");
                         xmlattr.Value = strId;
                         nodeCategory.Attributes.Append(xmlattr);

                         xmlattr = CreateAttribute("name");
                         xmlattr.Value = folderlist[i];
                         nodeCategory.Attributes.Append(xmlattr);

                         nodeFile.AppendChild(nodeCategory);
                     }

                     nodeFile = nodeCategory;
                }

                // The id of the deepest folder, whether it was just created or already existed.
                return nodeFile.Attributes.GetNamedItem("id").Value;
            }

            return "-1";
        }

        /// <summary>
        /// Updates a folder.
        /// </summary>
        /// <param name="fid">Folderid.</param>
        /// <param name="folder">PnPProjectFolder with new values for the folder.</param>
        public void UpdateFolder(string fid, PnPProjectFolder folder)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (!Isloaded())
            {
                return;
            }

            XmlNode dwgfolder = DocumentElement.SelectSingleNode("descendant::Folder[@id='" + fid + "']");
            if (dwgfolder != null)
            {
                PnPProjectUtils.SetXmlAttributeValue(this, dwgfolder, "name", folder.Name);
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "directoryName", folder.AbsoluteFolderPath);
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "relativeDirectoryName", folder.RelativeFolderPath);
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "uncDirectoryName", folder.UniversalFileName);
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "PromptForTemplate", folder.PromptForTemplate);

                // A folder also stores its template path in absolute, relative and UNC form, in
                // the same attribute names that File nodes use.
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "fileName", folder.TemplateFile);
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "relativeFileName", folder.TemplateRelativePath);
                PnPProjectUtils.SetXmlAttributeValue(
                    this, dwgfolder, "uncFileName", folder.TemplateUniversalPath);
            }
        }

        /// <summary>
        /// Removes a folder and all its childs.
        /// </summary>
        /// <param name="fid">Folderid.</param>
        public void RemoveFolder(string fid)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            XmlNode dwgfolder = DocumentElement.SelectSingleNode("descendant::Folder[@id='" + fid + "']");
            if (dwgfolder != null)
            {
                dwgfolder.ParentNode.RemoveChild(dwgfolder);
            }
        }

        /// <summary>
        /// Renames an existing folder.
        /// </summary>
        /// <param name="fid">Existing folder fid.</param>
        /// <param name="newname">New folder name.</param>
        public void RenameFolder(string fid, string newname)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            XmlNode dwgfolder = DocumentElement.SelectSingleNode("descendant::Folder[@id='" + fid + "']");
            if (dwgfolder != null)
            {
                // The folder must already have a name attribute; otherwise the indexer returns
                // null and this line throws.
                dwgfolder.Attributes["name"].InnerText = newname;
            }
        }

        /// <summary>
        /// Method to find project folder recursively.
        /// </summary>
        /// <param name="items">Project Items lists.</param>
        /// <param name="fguid">Folder structure.</param>
        /// <returns>Founded project folder else null.</returns>
        private PnPProjectFolder FindFolder(List<PnPProjectItem> items, string fguid)
        {
            // Depth-first search with a case-insensitive id comparison. The first match wins.
            // Items that are not folders are skipped, and their children are not searched.
            PnPProjectFolder answer = null;
            if (items == null)
            {
                return null;
            }

            foreach (PnPProjectItem item in items)
            {
                if (item.ItemType == PnPProjectItemType.Folder)
                {
                    PnPProjectFolder pf = (PnPProjectFolder)item;
                    if (string.Compare(pf.FolderGuid, fguid, true) != 0)
                    {
                        answer = FindFolder(pf.Children, fguid);
                    }
                    else
                    {
                        answer = pf;
                    }

                    if (answer != null)
                    {
                        break;
                    }
                }
            }

            return answer;
        }

        /// <summary>
        /// Gets the project folder.
        /// </summary>
        /// <param name="fguid">Directory structure guid.</param>
        /// <returns>Project folder.</returns>
        public PnPProjectFolder GetFolder(string fguid)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (!Isloaded())
            {
                return null;
            }

            return FindFolder(ProjectItems, fguid);
        }

        /// <summary>
        /// Extracts the project file.
        /// </summary>
        /// <param name="xPath">ProjectFiles xPath.</param>
        /// <returns>File string returns string.empty if it project is null.</returns>
        protected string getProjectFile(string xPath)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            // Without a project XML path there is no directory to resolve against, so an empty
            // string is returned.
            if (String.IsNullOrEmpty(m_strProjectXML))
            {
                return String.Empty;
            }

            string sDir = Path.GetDirectoryName(m_strProjectXML);
            return FileHelper.ResolveFileName(sDir, DocumentElement.SelectSingleNode(xPath));
        }

        /// <summary>
        /// Sets the project file.
        /// </summary>
        /// <param name="sFile">custom File.</param>
        /// <param name="value">Value to set.</param>
        protected void setProjectFile(string sFile, string value)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (Isloaded())
            {
                string sDir = Path.GetDirectoryName(m_strProjectXML);
                XmlNode nodeFile = null;

                // Both this lookup and the element lookup below use //, so a matching element
                // anywhere in the document is reused rather than one under ProjectFiles only. When
                // the project is not loaded, nothing is written. sFile must be a valid XML element
                // name, because it is used both in the XPath and in CreateElement.
                nodeFile = DocumentElement.SelectSingleNode("//ProjectFiles");
                if (nodeFile == null)
                {
                    nodeFile = CreateElement("ProjectFiles");
                    DocumentElement.AppendChild(nodeFile);
                }

                if (nodeFile != null)
                {
                    XmlNode nodex = nodeFile.SelectSingleNode("//" + sFile);
                    if (nodex == null)
                    {
                        nodex = CreateElement(sFile);
                        nodeFile.AppendChild(nodex);
                    }

                    FileHelper.SetPathInXmlnode(this, sDir, ref nodex, value);
                }
            }
        }

        /// <summary>
        /// Extracts the project directory.
        /// </summary>
        /// <param name="xPath">ProjectDirectory xPath.</param>
        /// <returns>Directory string returns string.empty if it project is null.</returns>
        protected string getProjectDirectory(string xPath)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            string sDir = Path.GetDirectoryName(m_strProjectXML);
            string s = FileHelper.ResolveDirectoryName(
                sDir, DocumentElement.SelectSingleNode(xPath));
            // An unresolved directory falls back to the folder that contains the project XML file.
            if (string.IsNullOrEmpty(s))
            {
                return sDir;
            }

            return s;
        }

        /// <summary>
        /// Sets the project directory.
        /// </summary>
        /// <param name="sFile">custom file.</param>
        /// <param name="value">value to set.</param>
        protected void setProjectDirectory(string sFile, string value)
        {
            // check if update is needed because Project XML file or any attached XML
            // file(s) have changed
            assertLatestXmlState();

            if (Isloaded())
            {
                string sDir = Path.GetDirectoryName(m_strProjectXML);
                XmlNode nodeDir = null;

                nodeDir = DocumentElement.SelectSingleNode("//ProjectDirectories");
                if (nodeDir == null)
                {
                    nodeDir = CreateElement("ProjectDirectories");
                    DocumentElement.AppendChild(nodeDir);
                }

                if (nodeDir != null)
                {
                    // As in setProjectFile, // searches the whole document for an existing element
                    // of this name.
                    XmlNode nodex = nodeDir.SelectSingleNode("//" + sFile);
                    if (nodex == null)
                    {
                        nodex = CreateElement(sFile);
                        nodeDir.AppendChild(nodex);
                    }

                    FileHelper.SetDirectoryInXmlnode(this, sDir, ref nodex, value);
                }
            }
        }

        #region Properties

        /// <summary>
        /// Gets or sets full path to the DataCache *.mdb file.
        /// </summary>
        public string SymbolAndStyleCacheFile
        {
            get { return getProjectFile("ProjectFiles/SymbolAndStyleCacheFile"); }
            set { setProjectFile("SymbolAndStyleCacheFile", value); }
        }

        /// <summary>
        /// Gets or sets full path to the legacy SP3D database file (=DataCache).
        /// </summary>
        public string DataCacheFile
        {
            get
            {
                string s = getProjectFile("ProjectFiles/DataCacheFile");

                // gracefully redirect old project file format to directory
                // where data and class schema cache equal except of the extension
                if (s == null)
                {
                    s = Path.ChangeExtension(ClassSchemaFile, "mdb");
                }

                return s;
            }

            set { setProjectFile("DataCacheFile", value); }
        }

        /// <summary>
        /// Gets or sets full path to the annotation styles *.dwg file.
        /// </summary>
        public string AnnotationStyleCacheFile
        {
            get { return getProjectFile("ProjectFiles/AnnotationStyleCacheFile"); }
            set { setProjectFile("AnnotationStyleCacheFile", value); }
        }

        /// <summary>
        /// Gets or sets full path to the xml schema file containing definitions for
        /// PnP classes, properties and relations.
        /// </summary>
        public string ClassSchemaFile
        {
            get { return getProjectFile("ProjectFiles/PnPSchemaFile"); }
            set { setProjectFile("PnPSchemaFile", value); }
        }

        /// <summary>
        /// Gets or sets full path to the xml data file containing definitions for PnP
        /// components (PnP class objects) and connections.
        /// </summary>
        public string ClassDataFile
        {
            get { return getProjectFile("ProjectFiles/PnPDataFile"); }
            set { setProjectFile("PnPDataFile", value); }
        }

        /// <summary>
        /// Gets or sets  full path to the DWT file.
        /// </summary>
        public string DwtTemplateFile
        {
            get { return getProjectFile("ProjectFiles/ProjectDwtTemplateFile"); }
            set { setProjectFile("ProjectDwtTemplateFile", value); }
        }

        /// <summary>
        /// Gets or sets full path to the DWF settings file.
        /// </summary>
        public string ProjectDwfSettingsFile
        {
            get { return getProjectFile("ProjectFiles/ProjectDwfSettingsFile"); }
            set { setProjectFile("ProjectDwfSettingsFile", value); }
        }

        /// <summary>
        /// Gets a value indicating whether Revision Clouds are supported.
        /// </summary>
        public virtual bool SupportRevisionClouds
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets full path to the substitution palettes settings file.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public string SubstitutionPalettesFile
        {
            get { return m_substPalettesFile; }
            set { m_substPalettesFile = value; }
        }

        /// <summary>
        /// Gets or sets full path to the directory containing all additional project files.
        /// </summary>
        public string ProjectDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ProjectDirectory"); }
            set { setProjectDirectory("ProjectDirectory", value); }
        }

        /// <summary>
        /// Gets or sets full path to the directory containing all dwg files belonging to the
        /// project.
        /// </summary>
        public string ProjectDwgDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ProjectDwgDirectory"); }
            set { setProjectDirectory("ProjectDwgDirectory", value); }
        }

        /// <summary>
        /// Gets or sets full path to the directory containing the symbol drawings, e.g. .sym files.
        /// Falls back to the SymbolLibrary value under the product's registry key.
        /// </summary>
        public string SymbolsDirectory
        {
            get
            {
                // check if update is needed because Project XML file or any
                // attached XML file(s) have changed
                assertLatestXmlState();

                string sDir = Path.GetDirectoryName(m_strProjectXML);
                string symLib = FileHelper.ResolveDirectoryName(
                    sDir, DocumentElement.SelectSingleNode(
                    "ProjectDirectories/SymbolsDirectory"));

                if (!String.IsNullOrEmpty(symLib))
                {
                    return symLib;
                }

                // when root path is not set the fall back to the first
                // symbol library path from the registry
                try
                {
                    string path = @"HKEY_CURRENT_USER\" + SystemObjects.DynamicLinker.ProductKey;
                    symLib = (string)Microsoft.Win32.Registry.GetValue(
                        path, "SymbolLibrary", "");
                }
                catch
                {
                }

                return symLib;
            }

            set { setProjectDirectory("SymbolsDirectory", value); }
        }

        /// <summary>
        /// Gets or sets full path to the directory containing all report query files (xml)
        /// either defined by user or shipped with product.
        /// </summary>
        public string ReportQueriesDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ReportQueriesDirectory"); }
            set { setProjectDirectory("ReportQueriesDirectory", value); }
        }

        /// <summary>
        /// Gets or sets full path to the directory containing all import/export settings files (xml).
        /// </summary>
        public string ImportExportSettingsDirectory
        {
            get
            {
                return getProjectDirectory("ProjectDirectories/ImportExportSettingsDirectory");
            }

            set { setProjectDirectory("ImportExportSettingsDirectory", value); }
        }

        /// <summary>
        /// Gets or sets full path to the directory containing all tool palette files (xml).
        /// </summary>
        public string ToolPaletteDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ToolPaletteDirectory"); }
            set { setProjectDirectory("ToolPaletteDirectory", value); }
        }

        /// <summary>
        /// Gets or sets name of tool palette group containing symbols inserted
        /// into P&ID drawings.
        /// </summary>
        public string ToolPaletteGroupNameForPnid
        {
            get
            {
                // The value is read lazily and cached. An empty cached value is read again on
                // every access, because empty is what marks the value as not yet loaded.
                if (string.IsNullOrEmpty(m_toolPaletteGroupNameForPnid))
                {
                    GetPropertyValue(
                        CategoryType.eProject, GENERALCATEGORY,
                        "ToolPaletteGroupName", out m_toolPaletteGroupNameForPnid);
                    return m_toolPaletteGroupNameForPnid;
                }
                else
                {
                    return m_toolPaletteGroupNameForPnid;
                }
            }

            set
            {
                // The setter writes the project property and the cache together, so the next get
                // returns value without reading it again.
                AddProperty(
                    CategoryType.eProject, GENERALCATEGORY, "ToolPaletteGroupName", value, true);
                m_toolPaletteGroupNameForPnid = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of tool palette group containing symbols inserted into
        /// Piping drawings.
        /// </summary>
        public string ToolPaletteGroupNameForPiping
        {
            get
            {
                if (string.IsNullOrEmpty(m_toolPaletteGroupNameForPiping))
                {
                    GetPropertyValue(
                        CategoryType.eProject,
                        GENERALCATEGORY, "ToolPaletteGroupNameForPiping", out m_toolPaletteGroupNameForPiping);
                    return m_toolPaletteGroupNameForPiping;
                }
                else
                {
                    return m_toolPaletteGroupNameForPiping;
                }
            }

            set
            {
                AddProperty(
                    CategoryType.eProject, GENERALCATEGORY,
                    "ToolPaletteGroupNameForPiping", value, true);
                m_toolPaletteGroupNameForPiping = value;
            }
        }

        /// <summary>
        /// Gets PnP data grid column persist object containing default column names and order.
        /// </summary>
        public PnPDataGridColumnPersist ProjectClassPropertyOrder
        {
            get { return m_projectDefaultColumnOrder; }
        }

        #endregion

        public static WorkHistoryPromptType GetWorkHistoryPromptTypeEnumFromString(string sType)
        {
            WorkHistoryPromptType retVal = WorkHistoryPromptType.eUnknown;

            if (string.IsNullOrEmpty(sType))
            {
                return retVal;
            }

            // Matches the enum member names without regard to case, for example "efileopen" gives
            // eFileOpen. Null, empty or unknown text gives eUnknown.
            if (string.Compare(sType, WorkHistoryPromptType.eFileOpen.ToString(), true) == 0)
            {
                retVal = WorkHistoryPromptType.eFileOpen;
            }
            else if (string.Compare(sType, WorkHistoryPromptType.eFileClose.ToString(), true) == 0)
            {
                retVal = WorkHistoryPromptType.eFileClose;
            }
            else if (string.Compare(sType, WorkHistoryPromptType.eNoAutoPrompt.ToString(), true) == 0)
            {
                retVal = WorkHistoryPromptType.eNoAutoPrompt;
            }

            return retVal;
        }

        public static bool ValidateWorkHistoryPromptType(WorkHistoryPromptType type)
        {
            // Only the three concrete prompt types are valid; eUnknown and any other value return
            // false.
            if (type != WorkHistoryPromptType.eFileOpen && type != WorkHistoryPromptType.eFileClose &&
                type != WorkHistoryPromptType.eNoAutoPrompt)
            {
                return false;
            }

            return true;
        }
    }
}
