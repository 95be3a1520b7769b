// Stand-in for the AutoCAD host (Autodesk.AutoCAD.DatabaseServices.Database): a drawing database kept in
// memory (named objects dictionary with dictionaries and xrecords, block table, fingerprint GUID), read
// from and saved to an xml file of this stand-in's own (not the DWG/DXF format) that keeps each object's handle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        AC1024 = 29
    }

    public class Database : DisposableWrapper
    {
        private static long s_lastId;
        private readonly Dictionary<ObjectId, DBObject> m_objects = new Dictionary<ObjectId, DBObject>();
        private readonly Dictionary<long, ObjectId> m_handles = new Dictionary<long, ObjectId>();
        private long m_handseed;
        private ObjectId m_nodId;
        private ObjectId m_blockTableId;

        /// <summary>
        /// Both arguments are ignored. In AutoCAD, buildDefaultDrawing set to true fills in default
        /// symbol table records, but here the block table starts empty.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            Clear();
        }

        public string Filename { get; private set; } = string.Empty;
        public string FingerprintGuid { get; set; }
        /// <summary>
        /// Only stored; nothing in this stub reads it.
        /// </summary>
        public bool RetainOriginalThumbnailBitmap { get; set; }
        public ObjectId NamedObjectsDictionaryId => m_nodId;
        public ObjectId BlockTableId => m_blockTableId;
        public TransactionManager TransactionManager { get; }

        /// <summary>
        /// Does nothing here, whereas AutoCAD turns undo recording off or on.
        /// </summary>
        public void DisableUndoRecording(bool disable) { }

        /// <summary>
        /// The mode, allowCPConversion and password arguments are ignored. A file that is not
        /// well-formed xml, or whose root is not Drawing, throws DwgNeedsRecovery.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
                throw new Runtime.Exception(ErrorStatus.FileNotFound);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(fileName);
            }
            catch (XmlException)
            {
                throw new Runtime.Exception(ErrorStatus.DwgNeedsRecovery);
            }
            if (doc.DocumentElement.Name != "Drawing")
                throw new Runtime.Exception(ErrorStatus.DwgNeedsRecovery);
            Clear();
            FingerprintGuid = doc.DocumentElement.GetAttribute("fingerprintGuid");
            XmlElement nod = doc.DocumentElement["Dictionary"];
            if (nod != null)
                ReadDictionary(nod, (DBDictionary)GetObject(m_nodId));
            XmlElement blocks = doc.DocumentElement["BlockTable"];
            if (blocks != null)
            {
                BlockTable bt = (BlockTable)GetObject(m_blockTableId);
                foreach (XmlElement b in blocks.SelectNodes("Block"))
                {
                    BlockTableRecord btr = new BlockTableRecord();
                    AddObject(btr, b);
                    btr.Name = b.GetAttribute("name");
                    btr.PathName = b.GetAttribute("pathName");
                    btr.IsFromExternalReference = b.GetAttribute("xref") == "true";
                    btr.IsFromOverlayReference = b.GetAttribute("overlay") == "true";
                    bt.Add(btr);
                }
            }
            m_handseed = Math.Max(m_handseed, long.Parse(doc.DocumentElement.GetAttribute("handseed")));
            Filename = fileName;
        }

        /// <summary>
        /// The log file name is ignored, and the file is read as this stub's xml rather than as
        /// DXF.
        /// </summary>
        public void DxfIn(string fileName, string logFilename) { ReadDwgFile(fileName, FileShare.Read, true, null); }

        /// <summary>
        /// Does nothing in this stub.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// The version is ignored; AutoCAD writes DWG in the version given.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Drawing");
            doc.AppendChild(root);
            root.SetAttribute("fingerprintGuid", FingerprintGuid ?? string.Empty);
            root.SetAttribute("handseed", m_handseed.ToString());
            root.AppendChild(WriteDictionary(doc, (DBDictionary)GetObject(m_nodId)));
            XmlElement blocks = doc.CreateElement("BlockTable");
            root.AppendChild(blocks);
            foreach (ObjectId id in (BlockTable)GetObject(m_blockTableId))
            {
                BlockTableRecord btr = (BlockTableRecord)GetObject(id);
                XmlElement b = doc.CreateElement("Block");
                b.SetAttribute("handle", btr.Handle.Value.ToString());
                b.SetAttribute("name", btr.Name ?? string.Empty);
                b.SetAttribute("pathName", btr.PathName ?? string.Empty);
                b.SetAttribute("xref", btr.IsFromExternalReference ? "true" : "false");
                b.SetAttribute("overlay", btr.IsFromOverlayReference ? "true" : "false");
                blocks.AppendChild(b);
            }
            doc.Save(fileName);
            Filename = fileName;
        }

        /// <summary>
        /// Precision and version are ignored, and the output is the same xml that SaveAs writes,
        /// not DXF.
        /// </summary>
        public void DxfOut(string fileName, int precision, DwgVersion dwgVer) { SaveAs(fileName, dwgVer); }

        protected override void DeleteUnmanagedObject()
        {
            m_objects.Clear();
            m_handles.Clear();
        }

        internal bool Holds(ObjectId id) => m_objects.ContainsKey(id);

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            if (m_handles.TryGetValue(handle.Value, out id))
                return true;
            id = ObjectId.Null;
            return false;
        }

        // A new object takes the next handle that its drawing has not used; ObjectIds are numbered across all drawings.
        internal ObjectId AddObject(DBObject obj) => AddObject(obj, ++m_handseed);

        private ObjectId AddObject(DBObject obj, XmlElement saved) => AddObject(obj, long.Parse(saved.GetAttribute("handle")));

        private ObjectId AddObject(DBObject obj, long handle)
        {
            ObjectId id = new ObjectId(new IntPtr(Interlocked.Increment(ref s_lastId)));
            obj.Attach(this, id, new Handle(handle));
            m_objects[id] = obj;
            m_handles[handle] = id;
            m_handseed = Math.Max(m_handseed, handle);
            return id;
        }

        internal DBObject GetObject(ObjectId id)
        {
            DBObject obj;
            if (!m_objects.TryGetValue(id, out obj))
                throw new Runtime.Exception(ErrorStatus.WasErased);
            return obj;
        }

        private void Clear()
        {
            m_objects.Clear();
            m_handles.Clear();
            m_handseed = 0;
            FingerprintGuid = Guid.NewGuid().ToString("B");
            m_nodId = AddObject(new DBDictionary());
            m_blockTableId = AddObject(new BlockTable());
        }

        private void ReadDictionary(XmlElement elem, DBDictionary dict)
        {
            foreach (XmlElement entry in elem.ChildNodes.OfType<XmlElement>())
            {
                if (entry.Name == "Dictionary")
                {
                    DBDictionary sub = new DBDictionary();
                    AddObject(sub, entry);
                    dict.SetAt(entry.GetAttribute("key"), sub);
                    ReadDictionary(entry, sub);
                }
                else if (entry.Name == "Xrecord")
                {
                    List<TypedValue> values = new List<TypedValue>();
                    foreach (XmlElement v in entry.SelectNodes("Value"))
                        values.Add(new TypedValue(int.Parse(v.GetAttribute("code")), v.InnerText));
                    Xrecord rec = new Xrecord();
                    AddObject(rec, entry);
                    rec.Data = new ResultBuffer(values.ToArray());
                    dict.SetAt(entry.GetAttribute("key"), rec);
                }
            }
        }

        private XmlElement WriteDictionary(XmlDocument doc, DBDictionary dict)
        {
            XmlElement elem = doc.CreateElement("Dictionary");
            foreach (KeyValuePair<string, ObjectId> entry in dict.Entries)
            {
                DBObject obj = GetObject(entry.Value);
                XmlElement child;
                if (obj is DBDictionary)
                {
                    child = WriteDictionary(doc, (DBDictionary)obj);
                }
                else
                {
                    child = doc.CreateElement("Xrecord");
                    ResultBuffer data = ((Xrecord)obj).Data;
                    foreach (TypedValue tv in data == null ? new TypedValue[0] : data.AsArray())
                    {
                        XmlElement v = doc.CreateElement("Value");
                        v.SetAttribute("code", tv.TypeCode.ToString());
                        v.InnerText = Convert.ToString(tv.Value, System.Globalization.CultureInfo.InvariantCulture);
                        child.AppendChild(v);
                    }
                }
                child.SetAttribute("key", entry.Key);
                child.SetAttribute("handle", obj.Handle.Value.ToString());
                elem.AppendChild(child);
            }
            return elem;
        }
    }
}
