/*
 * Decides whether an AutoCAD drawing belongs to the current plant project, reads and writes the
 * project hint data stored inside drawings, and detaches drawings from a project. Membership
 * checks load each project part's XML file and look for a File entry by the drawing's fingerprint
 * GUID, then confirm it by relative path, absolute path or UNC path; MiscItem entries are matched
 * by file name alone. Drawings are reached through GetDatabase, which reuses the database of an
 * open document or reads the file into a new Database that callers dispose only when it was not
 * already open. Hint data is read and written inside transactions through PnPDrawingHintInfo and
 * the project's WriteHintToDictionary, and open documents are locked before they are changed.
 * Helpers also map version codes to year strings and round-trip enumerable objects through XML
 * serialization.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.SchemaConverter;

//LocalResourceManager used to manage error conditions.
using ldt = Autodesk.ProcessPower.ProjectManager.LocalResources;

namespace Autodesk.ProcessPower.ProjectManager
{
    #region PnPProjectUtils

    /// <summary>
    /// This class provides helper methods to check whether drawings belong to a project, to convert versions as strings,
    /// and to access drawing databases and project files.
    /// </summary>
	[EditorBrowsable(EditorBrowsableState.Always),Browsable(false)]
	public class PnPProjectUtils
	{
        /// <summary>
        /// Project file version codes, kept as strings; GetProjectNameVersionString turns "0"
        /// through "3" into year strings and throws for anything else, and the current code is "3".
        /// </summary>
        public static string PRJ_VERSION_0 = "0";
        public static string PRJ_VERSION_1 = "1";
        public static string PRJ_VERSION_2 = "2";
        public static string PRJ_VERSION_3 = "3";
        public static string PRJ_VERSION_CURRENT = PRJ_VERSION_3;

        /// <summary>
        /// Drawing version codes; IsDwgVersionRequireMigration treats "0", "1" and "2" as needing
        /// migration, and IsDwgVersionNewerThanCurrent compares a code as a string against the
        /// current "3".
        /// </summary>
        public static string DWG_VERSION_0 = "0";
        public static string DWG_VERSION_1 = "1";
        public static string DWG_VERSION_2 = "2";
        public static string DWG_VERSION_3 = "3";
        public static string DWG_VERSION_CURRENT = DWG_VERSION_3;

		public static string DWGHIST_UNASSIGNED = "<Unassigned>";

        #region P/Invoke
        /// <summary>
        /// Native entry point in the host executable that posts a command string to the AutoCAD
        /// command line; RemoveDrawingFromDataLinksManager uses it to queue a DXF save while the
        /// application is busy.
        /// </summary>
        [DllImport("acad.exe", EntryPoint = "?acedPostCommand@@YAHPB_W@Z", CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)]
        static extern internal int acedPostCommand(
            string strCommand);
        #endregion

        #region Version Conversion
      
        /// <summary>
        /// Exact string matches only: "0" gives "2007", "1" gives "2008", "2" gives "2009", "3"
        /// gives "2010". Null, padded or unknown codes such as " 3" or "4" match none of the
        /// branches and reach the ArgumentException.
        /// </summary>
        public static string GetProjectNameVersionString(string sPrjVersion)
        {
            if(string.Compare(sPrjVersion,PnPProjectUtils.PRJ_VERSION_0) == 0)
            {
                return "2007";
            }
            if (string.Compare(sPrjVersion, PnPProjectUtils.PRJ_VERSION_1) == 0)
            {
                return "2008";
            }
            if (string.Compare(sPrjVersion, PnPProjectUtils.PRJ_VERSION_2) == 0)
            {
                return "2009";
            }
            if (string.Compare(sPrjVersion, PnPProjectUtils.PRJ_VERSION_3) == 0)
            {
                return "2010";
            }
            throw new ArgumentException("Version not recognizable.");
        }

        #endregion

        #region Project Property Validation

        #region Document in Project

        /// <summary>        
        /// Return the PnIdProject instance for current drawing. Return value is null, if current drawing is not PnId,Piping, Ortho, or ISO 
        /// </summary>
        /// <returns></returns>
        public static Project GetProjectPartForCurrentDocument()
        {
            // Picks the project part named by the active document's hint FileType and falls back
            // to the "PnId" part when the type is empty or names no part. Returns null when there
            // is no current project, and any exception thrown during the lookup is swallowed,
            // leaving whatever part had been found so far.
            Project prjPart = null;
            try
            {
                if (PlantApplication.CurrentProject != null)
                {
                    string sDocType = PnPProjectUtils.GetActiveDocumentType();
                    if (string.IsNullOrEmpty(sDocType) == false)
                    {
                        prjPart = PlantApplication.ProjectPart(sDocType);
                    }
                    if (prjPart == null)
                    {
                        // Reached both for drawings without a hint type and for types that
                        // PlantApplication.ProjectPart does not resolve, so untyped drawings are
                        // treated as P&ID drawings.
                        prjPart = PlantApplication.ProjectPart("PnId");
                    }
                }
            }
            catch { }            
            return prjPart;
        }

        /// <summary>
        /// Checks whether the dwg of Document.Database belongs to the current project
        /// </summary>
        /// <param name="oDoc"></param>
        /// <param name="sOtherProject"></param>
        /// <returns></returns>
        public static DwgProject DoesDocumentBelongToCurrentProject(Document oDoc, out string sOtherProject)
        {
            // sOtherProject is only filled by the second scan below; every other outcome leaves it
            // empty.
            sOtherProject = "";
            string sTabName = oDoc.Name;
            // A drawing that was never saved has a Name with no folder, so its file name equals
            // the whole name. Example: "Drawing1.dwg" returns eDwgNotSaved, while "C:\P\A.dwg"
            // does not, because its file name "A.dwg" differs from the full path.
            if (string.Compare(Path.GetFileName(oDoc.Name), sTabName, true) == 0) //new tab
            {
                return DwgProject.eDwgNotSaved;
            }
            PlantProject prj = PlantApplication.CurrentProject;
            if (prj == null)
            {
                return DwgProject.eDwgNotInProject;
            }
            DwgProject projectStatus;
            string sPartName;
            // The lock covers both scans because DoesProjectContainDrawing reads the database
            // fingerprint and DoesDrawingBelongToOtherProject opens a transaction on
            // oDoc.Database.
            using (oDoc.LockDocument())
            {
                // First scan: every part is tested against its own XML file. The first eOk is
                // turned into a part-specific status, and an eDwgGUIDMatch (GUID listed but at a
                // different path) also ends the scan at once, so later parts are not tried after
                // such a partial match.
                foreach (Project ppart in prj.ProjectParts)
                {
                    //start with eDwgNotInProject...continuing to loop thru all project parts
                    projectStatus = DwgProject.eDwgNotInProject;
                    if (ppart != null)
                    {
                        if (ppart is MiscProject)
                        {
                            // Misc parts are matched by path only; any result other than eOk_Misc
                            // lets the loop move on to the next part.
                            projectStatus = DoesMiscProjectContainDrawing(ppart.ProjectXmlFile, oDoc.Name);
                            if (projectStatus == DwgProject.eOk_Misc)
                            {
                                return projectStatus;
                            }
                        }
                        else
                        {
                            projectStatus = DoesProjectContainDrawing(ppart.ProjectXmlFile, oDoc.Name, oDoc.Database.FingerprintGuid);
                            if (projectStatus == DwgProject.eOk) //we found it?
                            {
                                // The part type is decided by class for P&ID parts and by
                                // case-insensitive part name otherwise; a name other than Piping,
                                // Ortho or Iso still reports eOk_PnID.
                                sPartName = ppart.OwnerPlantProject.ProjectPartName(ppart);
                                if (ppart is PnIdProject)
                                {
                                    return DwgProject.eOk_PnID;
                                }
                                else if (string.Compare(sPartName, "Piping", true) == 0)
                                {
                                    return DwgProject.eOK_Piping;
                                }
                                else if (string.Compare(sPartName, "Ortho", true) == 0)
                                {
                                    return DwgProject.eOk_Ortho;
                                }
                                else if (string.Compare(sPartName, "Iso", true) == 0)
                                {
                                    return DwgProject.eOk_Iso;
                                }
                                return DwgProject.eOk_PnID;
                            }
                            else if (projectStatus == DwgProject.eDwgGUIDMatch)
                            {
                                return DwgProject.eDwgGUIDMatch;
                            }
                        }
						// else try next project part
                    }
                }
                // Second scan, reached only when no part listed the drawing: the hint stored
                // inside the drawing is read to see whether it names a different project file that
                // does list the drawing.
                foreach (Project ppart in prj.ProjectParts)
                {
                    if (ppart != null)
                    {
                        // The open document's own database is passed in, so this overload never
                        // reads the file from disk again.
                        if (DoesDrawingBelongToOtherProject(ppart, oDoc.Name, oDoc.Database, out sOtherProject) == true)
                        {
                            //we found it, and a matching project exists...
                            return DwgProject.eDwgInOtherProject;
                        }
                    }
                }
            }
            // Neither this project's parts nor a project named in the drawing's hint claims the
            // drawing.
            return DwgProject.eDwgNotInProject;
        }

        /// <summary>
        /// Checks whether the dwg of the active document belongs to the current project
        /// </summary>
        /// <param name="sOtherProject"></param>
        /// <returns></returns>
        public static DwgProject DoesCurrentDwgBelongtoCurrentProject(out string sOtherProject)
        {
            // Active-document wrapper: with no active document it reports eNoDocument; otherwise
            // the full check runs on that document.
            sOtherProject = "";
            Document adoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (adoc == null)
            {
                return DwgProject.eNoDocument;
            }
            return DoesDocumentBelongToCurrentProject(adoc,out sOtherProject);
        }

        /// <summary>
        /// Checks whether the drawing is included in the Project document
        /// </summary>
        /// <param name="projPath"></param>
        /// <param name="dwgPath"></param>
        /// <param name="dwgGUID"></param>
        /// <returns></returns>
        public static DwgProject DoesProjectContainDrawing(string projPath, string dwgPath, string dwgGUID) 
        {
            // All three inputs are required; a missing value, an unreadable or malformed project
            // file, or a file without PnPDrawingFiles under its root all give eDwgNoMatch rather
            // than an exception.
            if (string.IsNullOrEmpty(projPath) || string.IsNullOrEmpty(dwgPath) || string.IsNullOrEmpty(dwgGUID))
            {
                return DwgProject.eDwgNoMatch;
            }
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(projPath);
			}
			catch
			{
                return DwgProject.eDwgNoMatch;
			}
			
            // The "s" prefix is registered so that the XPath below can call the equals function
            // supplied through CustomContext.
            CustomContext ctx = new CustomContext((NameTable)doc.NameTable);
			ctx.AddNamespace("s", "Autodesk.ProcessPower");
            // PnPDrawingFiles must be a direct child of the document element for the file to be
            // considered valid.
            XmlNode filesNode = doc.DocumentElement.SelectSingleNode("PnPDrawingFiles");
            if (filesNode == null) // xml file is not good
            {
                return DwgProject.eDwgNoMatch;
            }
			// The query begins with "//", so it searches the whole document rather than only under
			// filesNode; the GUID is placed inside a double-quoted XPath literal.
			XmlNode fileNode = filesNode.SelectSingleNode("//File[s:equals(@id, \"" + dwgGUID + "\")]",ctx);
            if (fileNode != null) //dwg guid match
            {
                // The fileName attribute is read without a null check, so a File entry that
                // matches by id is expected to carry it, as well as relativeFileName and
                // uncFileName below.
                XmlAttribute xattr = fileNode.Attributes.GetNamedItem("fileName") as XmlAttribute;
                string xVal = xattr.Value;
                // Only the file name parts are compared here, ignoring case. Example: stored
                // "C:\P\A.dwg" against "D:\Q\B.dwg" gives eDwgGUIDMatch, while "D:\X\a.dwg" passes
                // on to the path checks.
                if (string.Compare(Path.GetFileName(xVal), Path.GetFileName(dwgPath), true) != 0) //filename must match
                {
                    return DwgProject.eDwgGUIDMatch;
                }
                XmlAttribute xRelativeFileNameAttr = fileNode.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
                string sRelativeFileNameXML = xRelativeFileNameAttr.Value;
                string sProjectFolder = Path.GetDirectoryName(projPath);
                string sRelativeFileName = "";
                // The drawing path is made relative to the folder holding the project XML; if
                // FileHelper throws, the value stays empty and the empty-string guard below keeps
                // it from counting as a match.
                try
                {
                    sRelativeFileName = FileHelper.RelativePathTo(sProjectFolder, dwgPath);
                }
                catch
                {
                }

                // Three acceptance tests run in order, all ignoring case: stored relative path,
                // stored absolute path, then stored UNC path. The first one that succeeds returns
                // eOk, so a moved project folder can still match through its relative path.
                if (string.Compare(sRelativeFileNameXML, sRelativeFileName, true) == 0 && sRelativeFileName != "")
                {
                    // relative file name matches
                    return DwgProject.eOk;
                }

                if (string.Compare(xVal, dwgPath, true) == 0)
                {
                    return DwgProject.eOk;
                }
                //check UNC name
                XmlAttribute xUncFileNameAttr = fileNode.Attributes.GetNamedItem("uncFileName") as XmlAttribute;
                string xUncFileName = xUncFileNameAttr.Value;
                if (string.IsNullOrEmpty(xUncFileName) == false)
                {
                    // Only tried when the entry stores a UNC name; the local drawing path is
                    // converted by ShareCollection.PathToUnc and compared with it.
                    string unc = ShareCollection.PathToUnc(dwgPath);

                    if (string.Compare(xUncFileName, unc, true) == 0)
                    {
                        return DwgProject.eOk;
                    }
                }
            }
            // Reached when the GUID was listed but none of the path tests passed, which callers
            // treat differently from a drawing that is not listed at all.
            if (fileNode != null) //id match is bad
            {
                return DwgProject.eDwgGUIDMatch;
            }
            return DwgProject.eDwgNoMatch;
        }

        /// <summary>
        /// Checks whether the drawing is included in the Project document
        /// </summary>
        /// <param name="projPath"></param>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static DwgProject DoesMiscProjectContainDrawing(string projPath, string dwgPath)
        {
            // Misc items carry no GUID, so the lookup is by fileName equal to dwgPath, followed by
            // the same relative, absolute and UNC checks; the only results are eOk_Misc and
            // eDwgNoMatch, never eDwgGUIDMatch.
            if (string.IsNullOrEmpty(projPath) || string.IsNullOrEmpty(dwgPath))
            {
                return DwgProject.eDwgNoMatch;
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(projPath);
            }
            catch
            {
                return DwgProject.eDwgNoMatch;
            }

            XmlNode filesNode = doc.DocumentElement.SelectSingleNode("PnPDrawingFiles");
            if (filesNode == null) // xml file is not good
            {
                return DwgProject.eDwgNoMatch;
            }
            CustomContext ctx = new CustomContext((NameTable)doc.NameTable);
            ctx.AddNamespace("s", "Autodesk.ProcessPower");
            // The drawing path is spliced into a double-quoted XPath literal, and the leading "//"
            // searches the whole document for MiscItem elements.
            XmlNode fileNode = filesNode.SelectSingleNode("//MiscItem[s:equals(@fileName, \"" + dwgPath +
                "\")]", ctx);
            if (fileNode != null) //file name match
            {
                XmlAttribute xFileNameAttr = fileNode.Attributes.GetNamedItem("fileName") as XmlAttribute;
                string xFileName = xFileNameAttr.Value;

                XmlAttribute xRelativeFileNameAttr = fileNode.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
                string sRelativeFileNameXML = xRelativeFileNameAttr.Value;
                string sProjectFolder = Path.GetDirectoryName(projPath);
                string sRelativeFileName = "";
                try
                {
                    sRelativeFileName = FileHelper.RelativePathTo(sProjectFolder, dwgPath);
                }
                catch
                {
                }

                if (string.Compare(sRelativeFileNameXML, sRelativeFileName, true) == 0 && sRelativeFileName != "")
                {
                    // relative file name matches
                    return DwgProject.eOk_Misc;
                }
                if (string.Compare(xFileName, dwgPath, true) == 0)
                {
                    return DwgProject.eOk_Misc;
                }
                //check UNC name
                XmlAttribute xUncFileNameAttr = fileNode.Attributes.GetNamedItem("uncFileName") as XmlAttribute;
                string xUncFileName = xUncFileNameAttr.Value;
                if (string.IsNullOrEmpty(xUncFileName) == false)
                {
                    string unc = ShareCollection.PathToUnc(dwgPath);

                    if (string.Compare(xUncFileName, unc, true) == 0)
                    {
                        return DwgProject.eOk_Misc;
                    }
                }
            }
            return DwgProject.eDwgNoMatch;
        }
        #endregion

        #region Project Property Cracker for drawing file

        /// <summary>
        /// Given a drawing path, obtain the type (All, Piping..) of drawing.
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <returns>Return String.Empty if fail</returns>
        public static string GetProjectPartTypeFromDrawingFile(string dwgPath)
        {
            // Opens the drawing through GetDatabase, reads the type through the Database overload,
            // and disposes the database only when this call opened it; an unreadable file yields a
            // null database and therefore an empty result.
            string sPptType = String.Empty;
            if (string.IsNullOrEmpty(dwgPath))
            {
                return sPptType;
            }
            bool openAlready;
            Database db = PnPProjectUtils.GetDatabase(dwgPath, out openAlready);
            sPptType = GetProjectPartTypeFromDrawingFile(db);
            if (!openAlready && db != null)
            {
                db.Dispose();
            }
            return sPptType;
        }

        /// <summary>
        /// Return true if current document is a temporary dwg created by ortho after user press Ok and before it converts it into real dwg
        /// </summary>
        /// <returns></returns>
        public static bool DoesCurrentDwgIsTempOrthoDwg()
        {
            // True only when the active document's full name equals the Ortho part's drawing
            // folder joined with "Orthographic View Selection.dwg", ignoring case; no document, an
            // empty name or no Ortho part gives false.
            Document adoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (adoc == null || string.IsNullOrEmpty(adoc.Name) == true)
            {
                return false;
            }
            Project prj = PlantApplication.ProjectPart("Ortho");
            if (prj == null)
            {
                return false;
            }
            string sDwgFolder = prj.ProjectDwgDirectory;
            string sTempDwgPath = sDwgFolder + "\\Orthographic View Selection.dwg";
            if (string.Compare(adoc.Name, sTempDwgPath, true) == 0) //we found it?
            {
                return true;
            }
            return false;
        }


		/// <summary>
		/// Given a database db, obtain the type (All, Piping..) of drawing.
		/// </summary>
		/// <param name="db"></param>
		/// <returns>Return String.Empty if fail</returns>
        public static string GetProjectPartTypeFromDrawingFile(Database db)
        {
            // The hint is read inside a transaction that is never committed; disposing it ends the
            // read without writing anything to the database.
            string sPptType = String.Empty;
			if (db == null)
			{
				return sPptType;
			}

			using (Transaction trans = db.TransactionManager.StartTransaction())
			{
                PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);

                sPptType = info.FileType;
            }            
            return sPptType;
        }

        /// <summary>
        /// Return whether drawing db is created or modified by policy
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static bool DoesDrawingHaveVersion(string dwgPath)
        {
            // Path overload: an unreadable file gives false, and a database opened here is
            // disposed after the check while one owned by an open document is left alone.
            bool bVersion = false;
            bool openAlready = false;
            Database db = PnPProjectUtils.GetDatabase(dwgPath, out openAlready);
            if (db == null)
            {
                return false;
            }
            bVersion = DoesDrawingHaveVersion(db);
            if (openAlready == false)
            {
                db.Dispose();
            }
            return bVersion;
        }

        /// <summary>
        /// Return whether drawing db is created or modified by policy.
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool DoesDrawingHaveVersion(Database db)
        {
            // A drawing counts as versioned when its hint carries any non-empty Version value; a
            // null database gives false.
            bool bVersion = false;
            if (db == null)
            {
                return false;
            }
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);
                if (string.IsNullOrEmpty(info.Version) == false)
                {
                    bVersion = true;
                }
            }
            return bVersion;
        }

        /// <summary>
        /// Return true if db belongs to Other Project. Return the other project file in sProject.
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="dwgPath"></param>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public static bool DoesDrawingBelongToOtherProject(Project prj, string dwgPath, out string sProject)
        {
            // Path overload: opens the drawing through GetDatabase, delegates to the Database
            // overload, and disposes the database only when this call opened it.
            sProject = "";
            if (string.IsNullOrEmpty(dwgPath))
            {
                return false;
            }
            bool openAlready;

            Database db = PnPProjectUtils.GetDatabase(dwgPath, out openAlready);
            bool bOther = DoesDrawingBelongToOtherProject(prj, dwgPath, db, out sProject);
            if (openAlready == false && db != null) 
            {
                db.Dispose();
            }
            return bOther;
        }

        /// <summary>
        /// Return true if db belongs to Other Project. 
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="dwgPath"></param>
        /// <param name="db"></param>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public static bool DoesDrawingBelongToOtherProject(Project prj, string dwgPath, Database db, out string sProject)
        {
            // Compares the part XML path stored in the drawing's hint with prj.ProjectXmlFile,
            // ignoring case. When they differ, sProject receives the stored plant-project XML, or
            // the stored part XML if that is empty, even if the method then returns false.
            sProject = string.Empty;
            if (string.IsNullOrEmpty(dwgPath) || db == null || prj == null)
            {
                return false;
            }
			
			using (Transaction trans = db.TransactionManager.StartTransaction())
			{
                PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);
                string sPlantProject = info.PlantProjectXML;
                string sProjectPart = info.ProjectXML;
                if (string.Compare(sProjectPart, prj.ProjectXmlFile, true) != 0)
                {
                    if (string.IsNullOrEmpty(sPlantProject) == false)
                    {
                        sProject = sPlantProject;
                    }
                    else
                    {
                        sProject = sProjectPart;
                    }
                    // Returns true only when the other project's part file lists the drawing with
                    // a full eOk match; a GUID-only match there or a missing file gives false. A
                    // hint naming prj itself falls through to false.
                    return (PnPProjectUtils.DoesProjectContainDrawing(sProjectPart, dwgPath, db.FingerprintGuid) == DwgProject.eOk);                    
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if a given DWG title exist in a given project. 
        /// </summary>
        /// <param name="prj">Project to search</param>
        /// <param name="sDwgTitle">Drawing title to search for</param>
        /// <param name="sFileName">receives exact FileName in case found in project</param>
        /// <returns>Return TRUE if found</returns>
        public static bool DoesDwgTitleExistInProject(Project prj, string sDwgTitle, out string sFileName)
        {
            // Compares the title with each File entry's fileName stripped of folder and extension,
            // ignoring case, and stops at the first match. Example: "P-101" matches
            // "C:\P\p-101.dwg" and sFileName becomes that stored path. A null project, empty
            // title, missing XML document or an exception during the search gives false.
            bool bFound = false;
            sFileName = string.Empty;
            if (prj == null || string.IsNullOrEmpty(sDwgTitle))
            {
                return bFound;
            }
            XmlDocument doc = prj.ProjectXmlDocument;
            if (doc == null)
            {
                return bFound;
            }
            try
            {
                // The absolute path only finds entries when the document element is named Project.
                XmlNodeList fileNodes = doc.DocumentElement.SelectNodes("/Project/PnPDrawingFiles/File");
                if (fileNodes != null)
                {
                    foreach (XmlNode fileNode in fileNodes)
                    {
                        XmlNode fileTitle = fileNode.Attributes.GetNamedItem("Title");
                        XmlAttribute xattrfile = fileNode.Attributes.GetNamedItem("fileName") as XmlAttribute;
                        XmlNode id = fileNode.Attributes.GetNamedItem("id");
                        if (xattrfile != null)
                        {
                            string sTestFile = Path.GetFileNameWithoutExtension(xattrfile.Value);

                            if (string.Compare(sDwgTitle, sTestFile, true) == 0)
                            {
                                if (xattrfile != null)
                                {
                                    sFileName = xattrfile.Value;
                                }
                                bFound = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                bFound = false;
            }
            return bFound;
        }
        #endregion

        #endregion

        #region Project Load/UnLoad
        /// <summary>
        /// Reload project.Return true if we are able to reload??
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static bool FullLoadContent(Project p)
        {
            // Thin wrapper over Project.Reload; the project must not be null and the result is
            // whatever Reload reports.
            return p.Reload();
        }

        /// <summary>
        /// Reload project.Return true if we are able to reload??
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static bool InitialiseProjectContent(Project p)
        {
            // Re-initializes the project content from the project's own XML file path.
            return p.InitializeNewContent(p.ProjectXmlFile);
        }

        #endregion

        #region Database/Document Utilities
        /// <summary>
        /// Return Database for an autocad dwg file 
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <param name="isOpen">True if drawing is already open</param>
        /// <returns></returns>
        public static Database GetDatabase(string dwgPath,out bool isOpen)
        {
            // Defaults to FileShare.Read, so other processes may keep reading the file while it is
            // loaded.
            return GetDatabase(dwgPath, FileShare.Read, out isOpen);
        }

        /// <summary>
        /// Return Database for an autocad dwg file 
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <param name="isOpen">True if drawing is already open</param>
        /// <returns></returns>
        public static Database GetDatabase(string dwgPath, FileShare fileShare, out bool isOpen)
        {
            // Ownership rule: when isOpen comes back true the database belongs to an open document
            // and must not be disposed; when it is false the caller owns the new database and must
            // dispose it. An empty path or a failed read returns null with isOpen false.
            isOpen = false;
            Database db = null;
            if (string.IsNullOrEmpty(dwgPath))
            {
                return db;
            }

            DocumentCollection Docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // Open documents are matched by full name, ignoring case, so an open drawing is never
            // loaded a second time from disk.
            foreach (Document d in Docs)
            {
                if (string.Compare(d.Name, dwgPath, true) == 0) // we found it
                {
                    db = d.Database;
                    isOpen = true;
                    return db;
                }
            }
            // A ".dxf" extension in any case selects the DXF reader; every other path is read as a
            // DWG file.
            bool readDxf = dwgPath.ToLower().EndsWith(".dxf");

            // The database starts empty and is not attached to any document, so it can be filled
            // from the file.
            db = new Database(false, true);
            try
            {
                if (readDxf)
                {
                    db.DxfIn(dwgPath, null);
                }
                else
                {
                    // The caller's share mode is passed through, code-page conversion is allowed
                    // and no password is supplied.
                    db.ReadDwgFile(dwgPath, fileShare, true, null);
                }
            }
            catch
            {
                db = null;
            }
            return db;
        }

        /// <summary>
        /// Returns false if the file can be opened for read/write, or if it is open in an editable
        /// document, which is then returned in doc. Otherwise returns true.
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
		public static bool IsDrawingReadOnly(string sFile, out Document doc)
        {
            // Three outcomes: the file opens for read/write (false, doc null); it is locked but
            // open in an editable document (false, doc set); otherwise true. A missing file or
            // denied access also fails the open and, with no matching document, returns true.
            doc = null;
            bool rdonly = false;
			try
			{
				using (FileStream stream = new FileStream(sFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					rdonly = false;
				}
			}
			catch
			{
				rdonly = true;
			}
			if (rdonly == false) // it can be written
			{
				return false;
			}
			
			DocumentCollection Docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
			foreach (Document d in Docs)
			{
				// A read-only document with the same name does not count, so the scan continues
				// and can end in true.
				if (string.Compare(d.Name, sFile, true) == 0 ) // we found it
				{
					if (d.IsReadOnly == false) // it is edit mode
                    {
                        doc = d;
						return false;
                    }
				}
			}

			return true;
        }

        #endregion

        #region Drawing Utilities
        /// <summary>
        /// Retrieves drawing version from drawing file. Returns the current version if the drawing has none.
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static string GetDwgVersion(string dwgPath)
        {
            // Returns null when the drawing cannot be read; a drawing whose hint has no version is
            // reported as the current version "3". The database is disposed only when this call
            // opened it.
            bool openAlready;
            Database db = PnPProjectUtils.GetDatabase(dwgPath, out openAlready);
            if (db == null)
            {
                return null;
            }
            string sVersion = string.Empty;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);
                sVersion = info.Version;
                if (string.IsNullOrEmpty(sVersion))
                {
                    sVersion = PnPProjectUtils.DWG_VERSION_CURRENT;
                }
            }

            if (!openAlready)
            {
                db.Dispose();
            }

            return sVersion;
        }

		/// <summary>
		/// Exact matches only: "0", "1" and "2" require migration, while "3", null and any other
		/// string do not.
		/// </summary>
		public static bool IsDwgVersionRequireMigration(string version)
		{
            return version != null && (version == PnPProjectUtils.DWG_VERSION_2 || version == PnPProjectUtils.DWG_VERSION_1 || version == PnPProjectUtils.DWG_VERSION_0);
		}

        /// <summary>
        /// String comparison against "3", not numeric: "4" is newer and returns true, "3" returns
        /// false, and null returns false.
        /// </summary>
        public static bool IsDwgVersionNewerThanCurrent(string version)
		{
            return version != null && string.Compare(version, PnPProjectUtils.DWG_VERSION_CURRENT) > 0;
		}
        #endregion
		
        #region Version Conversion
        /// <summary>
        /// Notes: internal format is version 0, 1, 2, 3
        /// </summary>
        /// <param name="sDwgVersion"></param>
        /// <returns></returns>
        public static string GetDrawingVersionString(string sDwgVersion)
        {
            // Uses the project version constants for the comparison; they hold the same "0" to "3"
            // codes as the drawing constants, so the mapping is "2007" through "2010" and anything
            // else throws.
            if (string.Compare(sDwgVersion, PnPProjectUtils.PRJ_VERSION_0) == 0)
            {
                return "2007";
            }
            if (string.Compare(sDwgVersion, PnPProjectUtils.PRJ_VERSION_1) == 0)
            {
                return "2008";
            }
            if (string.Compare(sDwgVersion, PnPProjectUtils.PRJ_VERSION_2) == 0)
            {
                return "2009";
            }
            if (string.Compare(sDwgVersion, PnPProjectUtils.PRJ_VERSION_3) == 0)
            {
                return "2010";
            }
            throw new ArgumentException("Version not recognizable.");
        }
        #endregion
        #region PInP Writer

        /// <summary>
        /// Update and save a drawing with new project name and xml.
        /// If dwg is open in the editor, takes a lock on it.
        /// Will try to save via command for the AutoCAD.
        /// If dwg is not open, it will use Database.SaveAs.
        /// </summary>
        /// <param name="pdwg"></param>
        /// <returns></returns>
        public static bool UpdatePPHint(Project prj, PnPProjectDrawing pdwg)
        {
            // Writes the project hint into a drawing and saves it. A closed writable file is read
            // into a side database, updated and saved in place; an open editable document is
            // locked, updated and given a queued quick save. Returns false for a missing GUID, an
            // unresolved path or a file that is read-only with no editable document open.
            DocumentCollection Docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // get the absolute file name
            string filePath = "";
            if (string.IsNullOrEmpty(pdwg.DrawingGuid))
            {
                return false;
            }
            filePath = pdwg.ResolvedFilePath;
            if (string.IsNullOrEmpty(filePath))
            { 
                return false;
            }

            Document adoc = null;
            // IsDrawingReadOnly returns false in two cases, and adoc tells them apart: null means
            // the file is free to be rewritten directly, non-null means it must be changed through
            // its open document.
            if (IsDrawingReadOnly(filePath, out adoc) == true) //it is read only or edit mode yet not found
            {
                return false;
            }
            bool bOpen = false;
            if (adoc != null) // the drawing is open already
            {
                bOpen = true;
            }
			bool retVal = false;
			string sProjectPartType = string.Empty;
			// The type string stored in the hint comes from the part class or part name; a part
			// name other than Piping, Ortho or Iso leaves it empty.
			string sProjectPartName = prj.OwnerPlantProject.ProjectPartName(prj);

            if (prj is PnIdProject)
			{
				sProjectPartType = "PnId";
			}
			else if (string.Compare(sProjectPartName, "Piping", true) == 0)
			{
				sProjectPartType = "Piping";
			}
			else if (string.Compare(sProjectPartName, "Ortho", true) == 0)
			{
				sProjectPartType = "Ortho";
			}
			else if (string.Compare(sProjectPartName, "Iso", true) == 0)
			{
				sProjectPartType = "Iso";
			}

            // Closed drawing: the file is read with ReadWrite sharing so that SaveAs can write
            // back to the same path.
            if (bOpen == false)
            {
                // read the file using database
                using (Database dw = new Database(false, true))
                {
                    try
                    {
                        // load partial for the drawing            
                        dw.ReadDwgFile(filePath, FileShare.ReadWrite, true, null);
                        Autodesk.AutoCAD.DatabaseServices.TransactionManager trans_mgr = dw.TransactionManager;

                        // write the hints to drawing
                        using (Transaction trans = dw.TransactionManager.StartTransaction())
                        {
							// The transaction is committed and the file rewritten only when
							// WriteHintToDictionary reports success; otherwise the transaction is
							// disposed uncommitted and the file is left as it was.
							retVal = prj.WriteHintToDictionary(trans, dw, pdwg.DrawingGuid, pdwg.AbsoluteFileName, sProjectPartType);
                            if (retVal == true)
                            {
                                trans.Commit();
                                // Keeps the drawing's existing preview image instead of
                                // regenerating it during the save.
                                dw.RetainOriginalThumbnailBitmap = true;
                                dw.SaveAs(filePath, DwgVersion.AC1024);
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception e)
                    {
                        retVal = false;
                        // Only AutoCAD runtime exceptions are caught here. The message goes to the
                        // active document's editor, and only when at least one document is open; a
                        // missing file uses the localized not-found text formatted with the path.
                        if (Docs.Count > 0)
                        {
                            Editor acEd = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
                            if (e.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound)
                            {
                                acEd.WriteMessage(ldt.IDS_ERR_FILE_NOT_FOUND, filePath);
                            }
                            else
                            {
                                acEd.WriteMessage(e.ToString());
                            }
                        }
                    }
                }
            }
            else // the drawing is already open and edit mode
            {
                // lock the document and try to update the drawing
                Database db = adoc.Database;
                // A document lock is needed to change the database of an open document from
                // outside a command; the hint is written inside a transaction opened under that
                // lock.
                using (DocumentLock doclock = adoc.LockDocument())
                {
                    // start transaction 
                    Transaction trans = db.TransactionManager.StartTransaction();
                    using (trans)
                    {
                        // write the Voyager data to drawing like project , drawing version and drawing GUID
                        retVal = prj.WriteHintToDictionary(trans, db, pdwg.DrawingGuid, pdwg.AbsoluteFileName, sProjectPartType);
                        if (retVal == true)
                        {
                            trans.Commit();
                        }

                        // save the drawing by sendstringtoexecute command
                        if (retVal == true)
                        {
                            // The save is queued, not run: "_.qsave" executes after this method
                            // returns, so true means the hint was committed and the save was
                            // requested, not that the file is already written.
                            adoc.SendStringToExecute("_.qsave\n", true, false, false);
                        }
                    }
                }
            }
            return retVal;
        }        
        #endregion

        #region Document Utilities
        /// <summary>
        /// Obtain the type (All, Piping..) of the active document.
        /// </summary>
        /// <returns>Return String.Empty if fail</returns>
        public static string GetActiveDocumentType()
        {
            // Returns an empty string when there is no active document.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            return PnPProjectUtils.GetDocumentProjectPartType(doc);
        }

        public static string GetDocumentProjectPartType(Document doc)
        {
            // Null documents give an empty string; otherwise the hint's FileType is read inside a
            // transaction that is never committed.
            if (doc == null)
            {
                return string.Empty;
            }

            string sPptType = String.Empty;
            Database db = doc.Database;
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);
                sPptType = info.FileType;
            }
            return sPptType;

        }

        #endregion

        #region Utility Xml methods

        /// <summary>
		/// Performs serialization to object given node as source. Return null if error
		/// </summary>
		/// <param name="elem"></param>
		/// <returns>Returns propagated table or null if error</returns>
		internal static T XmlNodeToEnumerableObject<T>(XmlElement elem) where T: class, System.Collections.IEnumerable
		{
			// Null elements or elements without a name give null. Otherwise the element is written
			// to memory and deserialized as T, and any failure, including a schema mismatch, is
			// swallowed and also returns null.
			if (elem == null || string.IsNullOrEmpty(elem.Name) == true)
			{
                return default(T);
			}
			
            T t = default(T);
			MemoryStream stream = null;
			try
			{
                // first create an Xml text writer as in memory stream with encoding in the dcfx hdr
                Encoding enc = Encoding.UTF8;
                XmlDeclaration xmlDeclaration = null;
                if (elem.OwnerDocument != null)
				{
                    // The encoding is taken from the owner document's declaration only when that
                    // declaration is its first child; an empty or unknown encoding name makes
                    // GetEncoding throw, which is ignored, leaving UTF-8.
                    xmlDeclaration = elem.OwnerDocument.FirstChild as XmlDeclaration;
				}
				
                if (xmlDeclaration != null)
				{
					try
					{
						enc = Encoding.GetEncoding(xmlDeclaration.Encoding);
					}
					catch
					{
					}
				}
				stream = new MemoryStream();
				XmlTextWriter writer = new XmlTextWriter(stream,enc);
                elem.WriteTo(writer);
                // Flush pushes the buffered text into the stream before it is rewound; the writer
                // itself is never closed, so the stream stays usable.
                writer.Flush();

				// reset position of stream to start
				stream.Position = 0;
				// now do the deserialization as of the root type
				XmlRootAttribute root = new XmlRootAttribute(elem.Name);
                // The root override makes the serializer accept the element's actual name. Without
                // it a List<string> would be expected under "ArrayOfString", and an element named
                // "Tables" would fail to deserialize.
                XmlSerializer serializer = new XmlSerializer(typeof(T), root);
                t = serializer.Deserialize(stream) as T;
				stream.Close();
			}
			catch (System.Exception)
			{
			}
			finally
			{
				// Closing a MemoryStream that is already closed does nothing, so this is harmless
				// after the close inside the try.
				if (stream != null) { stream.Close(); }
			}
			return t;
		}

        /// <summary>
        /// Inverse of XmlNodeToEnumerableObject: serializes the object's runtime type under a root
        /// named elemName, loads the result into a new XmlDocument and returns its root, or null on
        /// a null input or any failure.
        /// </summary>
        internal static XmlElement EnumerableObjectToXmlElement(System.Collections.IEnumerable enumObject, string elemName)
		{
            XmlElement retElem = null;
			if (enumObject == null)
			{
				return retElem;
			}
			
			MemoryStream stream = null;
			try
			{
				XmlRootAttribute root = new XmlRootAttribute(elemName);
				stream = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(enumObject.GetType(), root);
                serializer.Serialize(stream, enumObject);
				stream.Position = 0;
				XmlDocument doc = new XmlDocument();
				doc.Load(stream);
				retElem = doc.DocumentElement;
                if (retElem != null)
                {
                    // Drops every attribute the serializer put on the root, such as its namespace
                    // declarations. The element still belongs to the temporary document, so
                    // callers must import it before adding it to another document.
                    retElem.RemoveAllAttributes();
                }
            }
            catch (System.Exception)
			{
			}
			finally
			{
				if (stream != null) { stream.Close(); }
			}

			return retElem;
        }

        /// <summary>
        /// Perform search to find an attribute with the given name in a given node.
        /// </summary>		
        /// <param name="node"></param>
        /// <param name="attname"></param>
        /// <returns></returns>
        internal static string GetXmlAttributeValue(XmlNode node, string attname)
        {
            // Null node and missing attribute both return an empty string, so callers cannot tell
            // a missing attribute from an empty one.
            if (node == null)
            {
                return string.Empty;
            }
            XmlAttribute attr = node.Attributes[attname];
            if (attr == null)
            {
                return string.Empty;
            }
            return attr.Value;
        }

        /// <summary>
        /// Set attribute value of a given node
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <param name="ovalue"></param>
        internal static void SetXmlAttributeValue(XmlDocument doc, XmlNode node, string name, object ovalue)
        {
            // Null values and values whose text is empty are skipped, so this cannot clear or
            // blank an attribute. An existing attribute is updated in place; a new one is created
            // through doc, which must be the node's owner document for the append to succeed.
            if (ovalue == null) 
            {
                return;
            }
            string sValue = ovalue.ToString();
            if(string.IsNullOrEmpty(sValue)==true)
            {
                return;
            }

            // set the value to xml
            XmlNode Node = node.Attributes.GetNamedItem(name);
            if(Node!=null)
            {
                Node.Value = sValue;
            }
            else
            {
                XmlAttribute attr = doc.CreateAttribute(name);
                attr.Value = sValue;
                node.Attributes.Append(attr);
            }

            return;

        }

		#endregion

		#region Class Schema Functions

		/// <summary>
		/// Add to db the class schema in file schemaPath.
		/// </summary>
		/// <param name="schemaPath"></param>
		/// <param name="db"></param>
		/// <returns></returns>
		public static bool ReloadClassSchema(string schemaPath, PnPDatabase db)
		{
            // Chooses the loader by extension, ignoring case: ".xsd" goes through the schema
            // converter, ".dcfx" copies tables derived from the PnPBase table of a temporary
            // database into db. No extension, any other extension or an exception gives false.
            bool retval = false;
			string sExt = Path.GetExtension(schemaPath);
			if (string.IsNullOrEmpty(sExt) == true)
			{
                return false;
			}

			try
			{
                if (string.Compare(".xsd", sExt, true) == 0)
                {
                    retval = PnIdSchemaConverter.CreateCacheSchema(schemaPath, string.Empty, db, false);
                }
                else if (string.Compare(".dcfx", sExt, true) == 0)
                {
                    // The temporary database read from the dcfx file is closed once its derived
                    // tables have been added to db.
                    PnPDatabase db2 = Project.GetPnPDatabaseFromDcfx(schemaPath);
                    if (db2 != null)
                    {
                        if (db2.Tables.Contains(PnPDatabase.PnPBase) == true)
                        {
                            PnPTable baseTable = db2.Tables[PnPDatabase.PnPBase];
                            if (baseTable != null)
                            {
                                Project.AddDerivedTables(db, db2, baseTable);
                                retval = true;
                            }
                            db2.Close();
                        }
                    }
                }
            }
			catch(System.Exception)
			{
				retval = false;
			}
			return retval;
		}

		/// <summary>
		/// Save class schema in db into dcfx file in filepath.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="db"></param>
		/// <returns></returns>
		public static bool SaveClassSchema(string filePath, PnPDatabase db)
		{
			// True unless Project.CreateDcfx throws; any exception is turned into false.
			bool retval = false;
			try
			{
                Project.CreateDcfx(filePath, db, true);
				retval = true;
			}
			catch(System.Exception)
			{
				retval = false;
			}
			return retval;
		}

		#endregion

		#region Manage AutoCAD Drawing
        /// <summary>
        /// Remove the drawing dwgPath from its project file, and also from the
        /// current drawing. It will prepare the file for deletion. Note this only
        /// detach a dwg from the project. the project will not be deleted.
        /// Only works for Project type eq to this project
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static bool RemoveDrawing(string dwgPath)
        {
            // The project part comes from the active document's type, not from dwgPath, so removal
            // only affects that part's XML and only when it is loaded. The drawing must be
            // readable and carry a fingerprint GUID, which is kept for the fallback search.
            bool retval = false; 
            string DocType = PnPProjectUtils.GetActiveDocumentType();
            Project prj = PlantApplication.ProjectPart(DocType);
            if (prj == null || prj.Isloaded() == false)
            {
                return false;
            }
            // get the database
            bool openAlready = false;
            string guid;
            Database db = PnPProjectUtils.GetDatabase(dwgPath, out openAlready);
            if (db != null && string.IsNullOrEmpty(db.FingerprintGuid) == false)
            {
                guid = db.FingerprintGuid;
                if (openAlready == false)
                {
                    db.Dispose();
                }
            }
            else
            {
                return false; 
            }
     
            XmlDocument doc = prj.ProjectXmlDocument;

			XmlNodeList filenodes = doc.DocumentElement.SelectNodes("/Project/PnPDrawingFiles/File");
			if (filenodes != null)
			{
                // First pass by path: every File entry whose fileName equals dwgPath after
                // trimming and lowercasing is removed, and each one is also taken out of the data
                // links manager and has its hint cleared.
                foreach (XmlNode filenode in filenodes)
                {
                    XmlAttribute xFileNameAttr = filenode.Attributes.GetNamedItem("fileName") as XmlAttribute;
                    XmlAttribute xFileGuidAttr = filenode.Attributes.GetNamedItem("id") as XmlAttribute;

                    if ((xFileNameAttr != null && string.IsNullOrEmpty(xFileNameAttr.Value) == false) &&
                        xFileGuidAttr != null && string.IsNullOrEmpty(xFileGuidAttr.Value) == false)
                    {
                        if (xFileNameAttr.Value.Trim().ToLower() == dwgPath.Trim().ToLower())
                        {
                            // remove this one
                            RemoveDrawingFromDataLinksManager(prj, xFileGuidAttr.Value, dwgPath);
                            filenode.ParentNode.RemoveChild(filenode);
                            retval = true;
                        }
                    }
                }
			}
            // do up search again by guid
            if (retval == false)
            {
                // Fallback by GUID, used only when no path matched, for drawings whose stored path
                // differs from dwgPath; only the first File with that id is removed.
                XmlNode filenode = doc.DocumentElement.SelectSingleNode("descendant::File[@id='" + guid + "']");
                if (filenode != null)
                {
                    // remove this one
                    RemoveDrawingFromDataLinksManager(prj, guid, dwgPath);
                    filenode.ParentNode.RemoveChild(filenode);
                    retval = true;
                }
            }

            if (retval == true)
            {
                // The edited XML is written to the project file and the project reloaded so that
                // the in-memory state matches the saved file.
                doc.Save(prj.ProjectXmlFile);
                prj.Reload();
            }

            return retval;
        }
        #endregion

		#region Manage APIs for DataLinksManager
		/// <summary>
        /// Add a drawing to DataLinksManager for the given project
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="db"></param>
        /// <param name="sTitle"></param>
        /// <param name="sFile"></param>
		internal static bool AddDrawingToDataLinksManager(Project prj,Database db, string sTitle, string sFile)
        {
            // Registers the drawing, then writes its title, path and file name into the drawing
            // properties. Undo recording is switched off before registration and switched back on
            // after success or in the catch block, which returns false.
            try
            {
                if (prj == null || prj.Isloaded() == false)
                {
                    return false;
                }
                db.DisableUndoRecording(true);

                DataLinksManager dlm = prj.DataLinksManager;
                if (dlm == null)
                {
                    return false;
                }

                if (dlm != null)
                {
                    dlm.AddDrawing(db, sFile, true);
                    // The new row is looked up by fingerprint GUID; -1 means it was not found, in
                    // which case no properties are written but the method still returns true.
                    int id = dlm.GetDrawingId(db.FingerprintGuid);
                    if (id != -1)
                    {
                        string sParsedTitle = null;
                        // An empty title falls back to the file name without extension. Example:
                        // "C:\P\A-100.dwg" gives title "A-100" and drawing name "A-100.dwg".
                        if (string.IsNullOrEmpty(sTitle))
                        {
                            sParsedTitle = Path.GetFileNameWithoutExtension(sFile);
                        }
                        else
                        {
                            sParsedTitle = sTitle;
                        }

                        StringCollection names = new StringCollection();

                        StringCollection values = new StringCollection();

                        names.Add(Project.TITLECOLUMN);

                        values.Add(sParsedTitle);

                        names.Add(Project.PATHCOLUMN);

                        values.Add(sFile);

                        names.Add(Project.DWGNAMECOLUMN);

                        values.Add(Path.GetFileName(sFile));

                        // names and values are parallel collections, so each column name must be
                        // added in the same order as its value; AcceptChanges then commits the
                        // edits for that drawing id.
                        dlm.SetDrawingProperties(id, names, values);

                        dlm.AcceptChanges(id);
                    }
                }
            }
            catch
            {
                db.DisableUndoRecording(false);
                return false;
            }
            db.DisableUndoRecording(false);
 			return true;
        }
       
        /// <summary>
        /// Remove a drawing from drawingsManager for the given project
        /// </summary>
		public static bool RemoveDrawingFromDataLinksManager(Project prj, string sGuid, string sFile)
        {
            // Two paths: a drawing open in an editable document is changed through that document
            // and saved there, otherwise the entry is removed and the file on disk is rewritten
            // with its hint cleared. A missing or unloaded project, no data links manager or any
            // exception gives false.
            try
            {
                if (prj == null || prj.Isloaded() == false)
                {
                    return false;
                }
                DataLinksManager dlm = prj.DataLinksManager;
                if(dlm==null)
                {
                    return false;
                }

                // Decided once from the extension, ignoring case, and used to choose both the
                // reader and the save format; a null path counts as DWG.
                bool isDxf = sFile != null && sFile.ToLower().EndsWith(".dxf");

                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
                {
                    // Read-only documents and documents without a fingerprint are skipped, so a
                    // drawing open read-only is handled by the closed-file path below.
                    if (d.IsReadOnly)
                    {
                        continue;
                    }
                    Database db = d.Database;
                    if (db == null || string.IsNullOrEmpty(db.FingerprintGuid) == true)
                    {
                        continue;
                    }

                    if (string.Compare(d.Name, sFile, true) == 0)
                    {
                        bool ret = false;

                        DocumentLock doclock = d.LockDocument();

                        using (doclock)
                        {
                            dlm.RemoveDrawing(sGuid);
                            // Success is set once the data-links removal returns; the hint update
                            // and the save that follow do not change the returned value.
                            ret = true;

                            using (Transaction trans = db.TransactionManager.StartTransaction())
                            {
                                // write the Voyager data to drawing like project , drawing version and drawing GUID
                                PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);
                                if (info.UpdateHint_OnDrawingRemovedFromProject() == true)
                                {
                                    trans.Commit();
                                }
                            }


                            // The save runs only when the COM document reports unsaved changes,
                            // for example after the hint was cleared and committed.
                            AcadDocument adoc = d.AcadDocument as AcadDocument;
                            if (adoc != null)
                            {
                                if (!adoc.Saved)
                                {
                                    if (!isDxf)
                                    {
                                        adoc.Save();
                                    }

                                    else
                                    {
                                        //Because the app is busy at this time,
                                        //post the save as dxf command to the editor
                                        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = d;
                                        short sysInteractive = (short)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("FILEDIA");
                                        if (sysInteractive != 0)
                                        {
                                            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("FILEDIA", 0);
                                        }
                                        // The command is followed by the fixed answer sequence
                                        // shown, one line per prompt.
                                        acedPostCommand("_.DXFOUT" + "\n" + "\n" +
                                            "16\n" + "Y\n");
                                        if (sysInteractive != 0)
                                        {
                                            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("FILEDIA", sysInteractive);
                                        }
                                    }
                                }
                            }
                        }
                        // Returns at the first matching open document without checking further
                        // documents or touching the file on disk.
                        return ret;
                    }
                }

                // Closed-drawing path: the data-links entry is removed first, so it stays removed
                // even if the file update below fails.
                dlm.RemoveDrawing(sGuid);

                // prepare to open the dwg file
                if (File.Exists(sFile) == false)
                {
                    // A file that no longer exists has no hint to clear, so removal from the data
                    // links manager alone counts as success.
                    return true;
                }
                // open the file and write the null project 

                using (Database db = new Database(false, true))
                {
                    try
                    {
                        if (isDxf)
                        {
                            db.DxfIn(sFile, null);
                        }
                        else
                        {
                            // ReadWrite sharing lets the same path be overwritten by the save
                            // below.
                            db.ReadDwgFile(sFile, FileShare.ReadWrite, true, null);
                        }

                        // open a transaction to write the data
                        using (Transaction trans = db.TransactionManager.StartTransaction())
                        {
                            // write the Voyager data to drawing like project , drawing version and drawing GUID
                            PnPDrawingHintInfo info = new PnPDrawingHintInfo(trans, db);

                            // The drawing is committed and saved only when clearing the hint
                            // changed something; otherwise the file on disk is left untouched.
                            if (info.UpdateHint_OnDrawingRemovedFromProject() == true)
                            {
                                trans.Commit();
                                // save the drawing now
                                db.RetainOriginalThumbnailBitmap = true;
                                // The file is written back in the format it was read in, DXF or
                                // DWG, to the same path.
                                if (isDxf)
                                {
                                    db.DxfOut(sFile, 16, DwgVersion.AC1024);
                                }
                                else
                                {
                                    db.SaveAs(sFile, DwgVersion.AC1024);
                                }

                            }
                        }
                    }
                    catch
                    {
                        // Read or save failures give false, while the data-links removal done
                        // above is kept.
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
		
		#endregion
	}
    #endregion
}
