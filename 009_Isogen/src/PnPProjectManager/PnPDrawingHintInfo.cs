/*
 * Stores and reads per-drawing project hints as single-text Xrecords in an AutoCAD drawing
 * database, under a dictionary chain that starts at the named objects dictionary. The version hint
 * sits directly in the root "Autodesk_PNP" dictionary, and every other hint sits in the
 * "PNP_PROJECTMGR" dictionary below it. Getters open the chain read-only without creating anything
 * and return String.Empty when any link or key is missing. Setters create missing dictionaries and
 * records on demand. All object access goes through the transaction given to the constructor, so
 * it must stay active across calls, and the caller decides whether the changes are committed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Hidden from IntelliSense and designer property grids; instances are built around an open
    /// transaction and its database.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public class PnPDrawingHintInfo
    {
        /// <summary>
        /// Database whose named objects dictionary anchors the hint dictionaries.
        /// </summary>
        private Database m_db;
        /// <summary>
        /// Used for every GetObject and AddNewlyCreatedDBObject call; objects opened through it are
        /// only valid while it is active.
        /// </summary>
        private Transaction m_tr;

        /// <summary>
        /// Key of the version Xrecord, kept in the root dictionary rather than the project manager
        /// dictionary, so neither removal method clears it.
        /// </summary>
        static string kVersion = "PNP_VERSION";

        //Drawing root dictionary name
        static string kRootDictName = "Autodesk_PNP";
        /// <summary>
        /// Child of the root dictionary that holds all project hint Xrecords.
        /// </summary>
        static string kPrjMgrDictName = "PNP_PROJECTMGR";

        /// <summary>
        /// These keys name Xrecords inside the project manager dictionary, each holding one text
        /// value.
        /// </summary>
        static string kFileGuid = "FileGuid";
        static string kFilePath = "FilePath";
        static string kFileType = "FileType";
        static string kProjectXml = "ProjectXML";
        static string kPlantProjectXml = "PlantProjectXML";
        static string kTimeStamp = "TimeStamp";
        static string kUnitType = "UnitType";
        static string kLastWriteTime = "LastWriteTime";


        /// <summary>
        /// Private, so the class cannot be built without the transaction and database that every
        /// member needs.
        /// </summary>
        PnPDrawingHintInfo()
        {}

        public PnPDrawingHintInfo(Transaction tr, Database db)
        {
            m_tr = tr;
            m_db = db;
        }

        public string Version
        {
            get
            {
                // Opened read-only and without creating, so reading the version of a drawing that
                // never had hints leaves the database unchanged.
                DBDictionary rootDict = GetRootDict(OpenMode.ForRead, false);

                string version = String.Empty;

                if(rootDict != null)
                {
                    version = GetHintValue(rootDict, kVersion);
                }
                return version;
            }//get
            set
            {
                // Creates "Autodesk_PNP" if needed; the record itself is then created or
                // overwritten by SetHintValue.
                DBDictionary rootDict = GetRootDict(OpenMode.ForWrite, true);

                SetHintValue(rootDict, kVersion, value);
            }
        }//property Version


        public string FileGuid
        {
            get
            {
                // Reading never creates dictionaries, so a drawing without a project manager
                // dictionary yields String.Empty, the same result as a hint stored as an empty
                // string.
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kFileGuid);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                // Passing true builds the whole chain of root dictionary, project manager
                // dictionary and Xrecord on the first set in a fresh drawing.
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kFileGuid, value);
            }
        }//property FileGuid


        public string FilePath
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kFilePath);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kFilePath, value);
            }
        }//property FilePath

        public string ProjectXML
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kProjectXml);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kProjectXml, value);
            }
        }//property ProjectXML


        public string PlantProjectXML
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kPlantProjectXml);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kPlantProjectXml, value);
            }
        }//property PlantProjectXML

        public string FileType
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kFileType);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kFileType, value);
            }
        }//property FileType

        public string UnitType
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kUnitType);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kUnitType, value);
            }
        }//property UnitType

        public string LastWriteTime
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kLastWriteTime);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kLastWriteTime, value);
            }
        }//property LastWriteTime


        /// <summary>
        /// TimeStamp, like LastWriteTime, is kept as plain text; no parsing or format check is done
        /// on either.
        /// </summary>
        public string TimeStamp
        {
            get
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForRead, false);

                if (projDict != null)
                {
                    return GetHintValue(projDict, kTimeStamp);
                }
                else
                {
                    return String.Empty;
                }
            }//get
            set
            {
                DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, true);

                SetHintValue(projDict, kTimeStamp, value);
            }
        }//property Timestamp

        /// <summary>
        /// Clears the project link hints but keeps FileType and UnitType, which RemoveProjectHints
        /// also removes; it returns false when the project manager dictionary does not exist, and
        /// nothing is created in that case.
        /// </summary>
        public bool UpdateHint_OnDrawingRemovedFromProject()
        {
            // Opened for write because RemoveHint edits the dictionary; false keeps it from being
            // created only to be emptied.
            DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, false);
            if (projDict != null)
            {
                RemoveHint(projDict, kFileGuid);
                RemoveHint(projDict, kFilePath);
                RemoveHint(projDict, kProjectXml);
                RemoveHint(projDict, kPlantProjectXml);
                RemoveHint(projDict, kTimeStamp);
                RemoveHint(projDict, kLastWriteTime);                
            }
            // True means the dictionary was found, even if none of the keys were in it.
            return projDict != null;
        }

        /// <summary>
        /// Removes all eight project hints; the now-empty project manager dictionary and the
        /// version hint in the root dictionary remain.
        /// </summary>
        public bool RemoveProjectHints()
        {
            DBDictionary projDict = GetProjectDict(OpenMode.ForWrite, false);
            if (projDict != null)
            {
                RemoveHint(projDict, kFileGuid);
                RemoveHint(projDict, kFilePath);
                RemoveHint(projDict, kProjectXml);
                RemoveHint(projDict, kPlantProjectXml);
                RemoveHint(projDict, kFileType);
                RemoveHint(projDict, kTimeStamp);                
                RemoveHint(projDict, kUnitType);
                RemoveHint(projDict, kLastWriteTime);
            }
            return projDict != null;
        }

        /// <summary>
        /// retrieve the root dictionary in the named object dictionary
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="createIfNotFound"></param>
        /// <returns></returns>
        private DBDictionary GetRootDict(OpenMode mode, bool createIfNotFound)
        {
            // The named objects dictionary is opened for read and upgraded only when a child must
            // be added to it.
            DBDictionary rootDict = (DBDictionary)m_tr.GetObject(m_db.NamedObjectsDictionaryId, OpenMode.ForRead);

            DBDictionary PnPDict = null;

            if (!rootDict.Contains(kRootDictName))
            {
                // When the dictionary is missing and createIfNotFound is false, null is returned,
                // so callers must check for it.
                if (createIfNotFound)
                {
                    //upgrade the root DBdictionary to write
                    rootDict.UpgradeOpen();

                    //Create the root dictionary if not found and create is true
                    PnPDict = new DBDictionary();

                    // SetAt adds the new dictionary to the database under its parent;
                    // AddNewlyCreatedDBObject then ties it to the transaction so it is committed
                    // or discarded with it.
                    rootDict.SetAt(kRootDictName, PnPDict);

                    m_tr.AddNewlyCreatedDBObject(PnPDict, true);
                }
            }
            else
            {
                //Get the existing dictionary
                ObjectId objId = rootDict.GetAt(kRootDictName);

                // mode only affects this branch; a newly created dictionary is already
                // write-enabled whatever mode was asked for.
                PnPDict = (DBDictionary)m_tr.GetObject(objId, mode);

            }
            return PnPDict;
        }

        /// <summary>
        /// Get the project dictionary, optionally creating it if it doesn't exist
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="createIfNotFound"></param>
        /// <returns></returns>
        private DBDictionary GetProjectDict(OpenMode mode, bool createIfNotFound)
        {
            // With createIfNotFound true, the root may come back newly created and therefore
            // already writable despite the ForRead request.
            DBDictionary rootDict = GetRootDict(OpenMode.ForRead, createIfNotFound);

            // When createIfNotFound is true, GetRootDict always returns a dictionary, so rootDict
            // is non-null past this check.
            if (rootDict == null && createIfNotFound == false)
            {
                return null;
            }

            DBDictionary projDict = null;

            if (!rootDict.Contains(kPrjMgrDictName))
            {
                if (createIfNotFound)
                {
                    //upgrade the root DBdictionary to write
                    if (!rootDict.IsWriteEnabled) rootDict.UpgradeOpen();

                    projDict = new DBDictionary();

                    rootDict.SetAt(kPrjMgrDictName, projDict);

                    m_tr.AddNewlyCreatedDBObject(projDict, true);
                }//if
            }
            else
            {
                //Project manager dictionary
                ObjectId objId = rootDict.GetAt(kPrjMgrDictName);

                // As in GetRootDict, mode applies only when the dictionary already exists.
                projDict = (DBDictionary)m_tr.GetObject(objId, mode);
            }//if else

            return projDict;
        }//method GetProjectDict

        /// <summary>
        /// Returns String.Empty when the key is absent; otherwise, returns the first TypedValue of
        /// the Xrecord as a string, which is the text written by SetHintValue.
        /// </summary>
        private string GetHintValue(DBDictionary dict, string key)
        {
            string outValue = String.Empty;

            if (dict.Contains(key))
            {
                ObjectId recordId = dict.GetAt(key);

                Xrecord hintRec = (Xrecord)m_tr.GetObject(recordId, OpenMode.ForRead);

                ResultBuffer resb = hintRec.Data;

                // Only the first value is read; SetHintValue always writes exactly one.
                TypedValue[] values = resb.AsArray();

                //We need not check value count because it Xrecord is written
                //with key and value
                outValue = (values[0].Value).ToString();
            }//if

            return outValue;
        }

        /// <summary>
        /// Reuses the Xrecord under the key, opened for write, or adds a new one to the dictionary
        /// and the transaction; either way its whole data is replaced by one text value. Adding a
        /// key needs the dictionary to be open for write, which the callers ensure by asking for
        /// ForWrite.
        /// </summary>
        private void SetHintValue(DBDictionary dict, string key, string value)
        {
            Xrecord hintRecord = null;

            if (!dict.Contains(key))
            {
                hintRecord = new Xrecord();

                dict.SetAt(key, hintRecord);

                m_tr.AddNewlyCreatedDBObject(hintRecord, true);
            }
            else
            {
                //key value found, get the existing object and set the value
                ObjectId objId = dict.GetAt(key);

                hintRecord = (Xrecord)m_tr.GetObject(objId, OpenMode.ForWrite);
            }

            // DxfCode.Text is converted to an int because the TypedValue constructor takes an
            // integer type code; assigning Data drops any earlier values.
            hintRecord.Data = new ResultBuffer(
                new TypedValue(Convert.ToInt32(DxfCode.Text), value));
        }

        /// <summary>
        /// Absent keys are skipped, so repeated removals are harmless; the dictionary must be open
        /// for write.
        /// </summary>
        private void RemoveHint(DBDictionary dict, string key)
        {
            if (dict.Contains(key))
            {
                dict.Remove(key);
            }
        }

    }//class PnPDrawingHintInfo
}//namespace Autodesk.ProcessPower.ProjectManager
