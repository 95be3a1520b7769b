using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// This is deprecated class only for backward compatibility. 
    /// XDB are now saved along with part in PnPSqliteDatabase format
    /// </summary>
    [Serializable()]
    public class PnPXDbReferenceManager
    {
        // serializer for various classes in the library
        protected static XmlSerializer s_serializer = null;

        // xml datasource collection
        protected PnPXDbDatasourceCollection m_xdscoll;

        // xml data references
        protected PnPXDbReferenceCollection m_xrefcoll;

        // xml data project references
        protected PnPXDbProjectReferenceCollection m_xprjrefcoll;

        // flag indicates whether the XDb is being loaded from the new format
        protected bool m_bIsNewXDb = true;

        // database object
        protected PnPDatabase m_db;

        // project part name

        protected string m_prjPartName;

        // current project's project reference object
        protected PnPXDbProjectReference m_prjRef;

        internal PnPXDbReferenceManager(PnPDatabase db)
        {
            m_xdscoll = new PnPXDbDatasourceCollection(this);
            m_xrefcoll = new PnPXDbReferenceCollection(this);
            m_xprjrefcoll = new PnPXDbProjectReferenceCollection(this, db);
            m_prjRef = new PnPXDbProjectReference();
            m_db = db;
        }

        // just for serialization
        public PnPXDbReferenceManager()
        {
            m_xdscoll = new PnPXDbDatasourceCollection(this);
            m_xrefcoll = new PnPXDbReferenceCollection(this);
            m_xprjrefcoll = new PnPXDbProjectReferenceCollection(this);
            m_prjRef = new PnPXDbProjectReference();
            m_db = null;
        }

        // copy constructor

        public PnPXDbReferenceManager(PnPXDbReferenceManager mgr)
        {
            if (mgr == null)
            {
                m_xdscoll = new PnPXDbDatasourceCollection(this);
                m_xrefcoll = new PnPXDbReferenceCollection(this);
                m_xprjrefcoll = new PnPXDbProjectReferenceCollection(this);
                m_prjRef = new PnPXDbProjectReference();
                m_db = null;
                return;

            }

            m_bIsNewXDb = mgr.IsNewXDb;
            m_db = mgr.Database;

            // make a deep copy of xdsccoll

            m_xdscoll = new PnPXDbDatasourceCollection(this);
            if (mgr.Datasources != null && mgr.Datasources.Count > 0)
            {
                foreach (PnPXDbDatasource ds in mgr.Datasources)
                {
                    m_xdscoll.Add(ds);
                }
            }

            m_xrefcoll = new PnPXDbReferenceCollection(this);
            if (mgr.References != null && mgr.References.Count > 0)
            {
                foreach (PnPXDbReference xref in mgr.References)
                {
                    m_xrefcoll.Add(xref);
                }
            }

            // copy project reference 

            m_xprjrefcoll = new PnPXDbProjectReferenceCollection(this);
            if (mgr.ProjectReferences != null && mgr.ProjectReferences.Count > 0)
            {
                foreach (PnPXDbProjectReference prjRef in mgr.ProjectReferences)
                {
                    m_xprjrefcoll.Add(prjRef);
                }
            }

            m_prjRef = new PnPXDbProjectReference();
            if (mgr.ProjectReference != null)
            {
                m_prjRef = mgr.m_prjRef;
            }

            m_prjPartName = mgr.ProjectPart;
        }

        /// <summary>
        /// This flag indicates whether the XDb object is a new XDb or is this created
        /// by accesing an old XDb
        /// </summary>
        [XmlIgnore]
        public bool IsNewXDb
        {
            get
            {
                return m_bIsNewXDb;
            }
            set
            {
                m_bIsNewXDb = value;
            }
        }

        /// <summary>
        /// All projects have a database object associated with it
        /// This database object can be used to retrieve, add, update and delete records
        /// </summary>

        [XmlIgnore]
        public PnPDatabase Database
        {
            get
            {
                return m_db;
            }

            set
            {
                m_db = value;
                if (ProjectReference != null)
                {
                    ProjectReference.Database = value;
                }
            }
        }

        /// <summary>
        /// 
        /// A project part name. Note that it is the part name and not the 
        /// entire path. 
        /// 
        /// </summary>
        [XmlIgnore]
        public string ProjectPart
        {
            set
            {
                m_prjPartName = value;

                bool foundprjref = false;
                foreach (PnPXDbProjectReference prjRef in m_xprjrefcoll)
                {
                    if (string.Compare(prjRef.ProjectPart, m_prjPartName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        m_prjRef = prjRef;
                        foundprjref = true;
                        break;
                    }
                }

                if (!foundprjref)
                {
                    m_prjRef = new PnPXDbProjectReference(m_prjPartName);
                    m_prjRef.Database = m_db;
                    m_xprjrefcoll.Add(m_prjRef);
                }
            }

            get
            {
                return m_prjPartName;
            }


        }

        /// <summary>
        /// Project Reference object  for the current project
        /// which can be used to retrieved referenced rows
        /// The object is automatically updated to reflect the corrent
        /// project part name when the database gets a 
        /// pnpdatabase and projectpart name
        /// </summary>
        [XmlIgnore]
        public PnPXDbProjectReference ProjectReference
        {
            get
            {
                return m_prjRef;
            }
        }

        /// <summary>
        /// XDb Datasources
        /// </summary>
        public PnPXDbDatasourceCollection Datasources
        {
            get
            {
                return m_xdscoll;
            }
        }

        /// <summary>
        /// XDb References
        /// </summary>
        public PnPXDbReferenceCollection References
        {
            get
            {
                return m_xrefcoll;

            }
        }

        /// <summary>
        /// XDb project reference
        /// </summary>
        public PnPXDbProjectReferenceCollection ProjectReferences
        {
            get
            {
                return m_xprjrefcoll;
            }
        }

        /// <summary>
        /// Fill all references (along with their datasource information
        /// and colinfo)
        /// </summary>
        public void FillAllXReferences()
        {
            // load for current part

            if (m_bIsNewXDb)
            {
                if (ProjectReference != null)
                {
                    foreach (PnPXDbReference xref in ProjectReference.References)
                    {
                        xref.Fill();
                    }
                }
            }
            else
            {
                foreach (PnPXDbReference xref in References)
                {
                    xref.Fill();
                }
            }
        }

        /// <summary>
        /// Load referenced rows based on rowids and xref name
        /// </summary>
        /// <param name="rowids">row ids</param>
        /// <param name="xrefname">xref name</param>
        public void LoadReferencedRows(PnPRowIdArray rowids, String xrefname)
        {
            PnPXDbReference xref = ProjectReference.References[xrefname];

            if (m_bIsNewXDb==false)
            {
                xref = References[xrefname];
            }
            LoadReferencedRows(rowids, xref);
        }

        /// <summary>
        /// 
        /// Load referenced rows based on rows and xref name
        /// 
        /// </summary>
        /// <param name="rows">row array</param>
        /// <param name="xrefname">xref name</param>
        public void LoadReferencedRows(PnPRow[] rows, String xrefname)
        {
            PnPXDbReference xref = ProjectReference.References[xrefname];

            if (m_bIsNewXDb == false)
            {
                xref = References[xrefname];
            }
            LoadReferencedRows(rows, xref);
        }

        /// <summary>
        /// Load referenced rows based on reference object
        /// </summary>
        /// <param name="rowids">rowids</param>
        /// <param name="xref">xref object</param>
        public void LoadReferencedRows(PnPRowIdArray rowids, PnPXDbReference xref)
        {
            xref.LoadReferencedRows(rowids);
        }

        /// <summary>
        /// 
        /// Load referenced rows based on rows and reference object
        /// 
        /// </summary>
        /// <param name="rows">row array</param>
        /// <param name="xref">xref object</param>
        public void LoadReferencedRows(PnPRow[] rows, PnPXDbReference xref)
        {
            xref.LoadReferencedRows(rows);
        }

        /// <summary>
        /// This function writes to a file
        /// </summary>
        /// <param name="filename">file to write to</param>
        public void ToXmlFile(string filename)
        {
            StreamWriter stdw = new StreamWriter(filename);
            ToXmlStreamWriter(stdw);
            stdw.Close();
        }

        /// <summary>
        /// This function writes to a given stream
        /// </summary>
        /// <param name="stream">stream to write to</param>
        public void ToXmlStream(Stream stream)
        {
            StreamWriter stdw = new StreamWriter(stream);
            ToXmlStreamWriter(stdw);
            stdw.Close();
        }

        /// <summary>
        /// This function writes to a given stream writer
        /// writes to a given stream writer
        /// </summary>
        /// <param name="writer">stream writer to write to</param>
        public void ToXmlStreamWriter(StreamWriter writer)
        {
            if (s_serializer == null)
            {
                s_serializer = new XmlSerializer(typeof(PnPXDbReferenceManager));
            }

            s_serializer.Serialize(writer, this);

        }

        /// <summary>
        ///  This function loadua and creates a new xdimagessemanagr
        ///  object from a file
        /// </summary>
        /// <param name="filename">file to load from</param>
        /// <returns>return Xdb object</returns>
        public static PnPXDbReferenceManager FromXmlFile(string filename)
        {
            StreamReader stdr = new StreamReader(filename);
            PnPXDbReferenceManager xdbrefmgr = null;
            try
            {
                xdbrefmgr = FromXmlStreamReader(stdr);

            }
            finally
            {
                stdr.Close();
            }
            return xdbrefmgr;
        }

        /// <summary>
        ///  This function loadua and creates a new xdimagessemanagr
        ///  object from a stream  
        /// </summary>
        /// <param name="stream">stream to load from</param>
        /// <returns>return Xdb object</returns>

        public static PnPXDbReferenceManager FromXmlStream(Stream stream)
        {
            StreamReader stdr = new StreamReader(stream);
            PnPXDbReferenceManager xdbrefmgr = null;
            try
            {
                xdbrefmgr = FromXmlStreamReader(stdr);

            }
            finally
            {
                stdr.Close();
            }
            return xdbrefmgr;
        }

        /// <summary>
        /// This function loadua and creates a new xdimagessemanagr
        ///  object from a stream reader
        /// </summary>
        /// <param name="reader">streamreader to load from</param>
        /// <returns>return Xdb object</returns>
        public static PnPXDbReferenceManager FromXmlStreamReader(StreamReader reader)
        {

            if (s_serializer == null)
            {
                s_serializer = new XmlSerializer(typeof(PnPXDbReferenceManager));
            }
            return (PnPXDbReferenceManager)s_serializer.Deserialize(reader);
        }

        /// <summary>
        /// This function loadua an Xdb object from file
        ///  object from file and copies into current object
        /// </summary>
        /// <param name="filename">file name to load from</param>       
        public void LoadXmlFile(string filename)
        {
            StreamReader stdr = new StreamReader(filename);
            try
            {
                LoadXmlStreamReader(stdr);
            }
            finally
            {
                stdr.Close();
            }
        }

        /// <summary>
        /// This function loadua an Xdb object from a strea 
        ///  and copies into current object
        /// </summary>
        /// <param name="stream">stream to load from</param>       
        /// 
        public void LoadXmlStream(Stream stream)
        {
            StreamReader stdr = new StreamReader(stream);
            try
            {
                LoadXmlStreamReader(stdr);
            }
            finally
            {
                stdr.Close();
            }
        }

        /// <summary>
        /// This function loads an Xdb object from a streamreader
        ///  and copies into current object
        /// </summary>
        /// <param name="reader">streamreader to load from</param>       
        public void LoadXmlStreamReader(StreamReader reader)
        {
            PnPXDbReferenceManager xdbrefs = PnPXDbReferenceManager.FromXmlStreamReader(reader);

            // copy references, datasorces and prjrefs into this
            // object
            References.Clear();
            Datasources.Clear();
            ProjectReferences.Clear();

            foreach (PnPXDbDatasource xds in xdbrefs.Datasources)
            {
                Datasources.Add(xds);
            }

            foreach (PnPXDbReference xref in xdbrefs.References)
            {
                References.Add(xref);
            }

            foreach (PnPXDbProjectReference xprjref in xdbrefs.ProjectReferences)
            {
                ProjectReferences.Add(xprjref);
            }
        }
    }
}
