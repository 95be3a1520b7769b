using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;
using Autodesk.ProcessPower.PartsRepository.Catalog;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Packaging;
using System.Text;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    /// <summary>
    /// This class provides a spec specific logic and behavior.
    /// </summary>
    public class PipePartSpecification : PartsRepository
    {
        /// <summary>
        /// Relationship ids and types identify each content part inside the package, and loading
        /// requires an exact match, so changing them makes existing packages load without that
        /// content.
        /// </summary>
        public static string PkgPlantBranchTable = "PlantBranchTable";
        public static string PkgPlantBranchTableType = "Plant/Specification/BranchTable";
        private static string BranchTableUri = @"content\branchtable.xml";
        public static string PkgPlantPartPriorities = "PlantPartPriorities";
        public static string PkgPlantPartPrioritiesType = "Plant/Specification/PartPriorities";
        private static string PartPrioritiesUri = @"content\PartUsePriorities.xml";
        public static string PkgPlantSpecNotes = "PlantSpecNotes";
        public static string PkgPlantSpecNotesType = "Plant/Specification/SpecNotes";
        private static string SpecNotesUri = @"content\SpecNotes.xml";
        public static string PkgPlantSpecSheetSettings = "PlantSpecSheetSettings";
        public static string PkgPlantSpecSheetSettingsType = "Plant/Specification/SpecSheetSettings";
        private static string SpecSheetSettingsUri = @"content\SpecSheetSettings.xml";
        public static string PkgPlantSpecContent = "PlantSpecContent";
        public static string PkgPlantSpecContentType = "Plant/Specification/Data";
        public static string DataFileExtension = "pspc";
        public static string PackageFileExtension = "pspx";
        public static string PropCatalogId = "CatalogId";
        //Component hints are cached per Plant repository instance, the pointer to the dictionary is passed to PnPQuery, PnPQryNodes
        private static int HintOrder = 1;
        private string m_packagefilename;
        private string m_datafile;

        private SpecBranchTable m_branchtab;
        private PartUsePriorities m_partpriorities;
        private SpecNotes m_specnotes;
        private SpecSheetSettings m_specsheetsettings;
        private FileStream m_lckfile;
        /// <summary>
        /// default construtor
        /// </summary>
        public PipePartSpecification()
        {
            // m_lckfile starts null, so a spec is read only until LockSpec succeeds. Each content
            // object is given a reference back to this spec.
            m_packagefilename = string.Empty;
            m_datafile = string.Empty;
            m_branchtab = new SpecBranchTable(this);
            m_partpriorities = new PartUsePriorities(this);
            m_specnotes = new SpecNotes(this);
            m_specsheetsettings = new SpecSheetSettings(this);
            m_lckfile = null;
        }

        /// <summary>
        /// Creates a new plant specification. 
        /// The specification is created by attaching a current database with appropriate set of 
        /// tables for storing plant specifications. Currently plan specification tables are
        /// PartsList, Components and Configuration. The PartsList table holds a database record per part in the specification.
        /// The Components tables holds component part information.
        /// A configuration tables holds schema version an specification filter query.
        /// 
        /// The database that is attached by this method is created by this method.
        /// The schema of this new database is a schema that is required for a plant specification.
        /// </summary>
        /// <param name="name">specification system name</param>
        /// <param name="dblink">specification database link</param>
        /// <param name="template">template database file name, may be empty string, specifies location of template database file used to create new database</param>
        /// <returns>plant specification</returns>
        public static PipePartSpecification CreateSpecification(string name, PnPDatabaseLink dblink, string template)
        {
            // No package file name is set here, so LockSpec derives its lock file name from an
            // empty string.
            PnPDatabase db = CreateRepositoryDatabase(name, dblink, template, typeof(PipePartSpecification));
            PipePartSpecification s = new PipePartSpecification();
            s.InitizeRepository(db, name, typeof(PipePartSpecification).ToString());
            s.LockSpec();
            return s;
        }

        /// <summary>
        /// Does not take the lock, because the package file name is not known yet. Callers set it,
        /// save the package and then lock.
        /// </summary>
        internal static PipePartSpecification CreateSpecificationData(string name, PnPDatabaseLink dblink, string template)
        {
            PnPDatabase db = CreateRepositoryDatabase(name, dblink, template, typeof(PipePartSpecification));
            PipePartSpecification s = new PipePartSpecification();
            s.InitizeRepository(db, name, typeof(PipePartSpecification).ToString());
            return s;
        }

        /// <summary>
        /// create package file based spec, path based on other specification file names, PSPC, LCK
        /// </summary>
        /// <param name="name"></param>
        /// <param name="packagefile"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public static PipePartSpecification CreateSpecificationPackage(string name, string packagefile, string template)
        {
            // The data file sits beside the package with the pspc extension and is opened through
            // the SQLite engine.
            PnPDatabaseLink dblink = new PnPDatabaseLink();
            dblink.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            string datafile = Path.ChangeExtension(packagefile, PipePartSpecification.DataFileExtension);
            dblink.Add("Data Source", datafile);
            PipePartSpecification s = PipePartSpecification.CreateSpecificationData(name, dblink, template);
            s.m_packagefilename = packagefile;
            s.m_datafile = datafile;
            // The package is created fresh, replacing any file of that name, and the lock is taken
            // only after the package exists.
            s.SavePackage(true);
            s.LockSpec();
            return s;
        }

        /// <summary>
        /// create package file based spec, path based on other specification file names, PSPC, LCK
        /// dblink is other specification database, template based on other specification
        /// </summary>
        /// <param name="name"></param>
        /// <param name="packagefile"></param>
        /// <param name="dblink"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public static PipePartSpecification CreateSpecificationPackage(string name, string packagefile, PnPDatabaseLink dblink, string template)
        {
            // The given dblink is used as it is; datafile is only what the package's data
            // relationship records.
            string datafile = Path.ChangeExtension(packagefile, PipePartSpecification.DataFileExtension);
            PipePartSpecification s = PipePartSpecification.CreateSpecificationData(name, dblink, template);
            s.m_packagefilename = packagefile;
            s.m_datafile = datafile;
            s.SavePackage(true);
            s.LockSpec();
            return s;
        }


        /// <summary>
        /// create package file based spec, path based on other specification file names, PSPC, LCK
        /// </summary>
        /// <param name="name"></param>
        /// <param name="packagefile"></param>
        /// <param name="s_spec"></param>
        /// <returns></returns>
        public static PipePartSpecification CreateCopy(string name, string packagefile, PipePartSpecification s_spec)
        {
            PnPDatabaseLink dblink = new PnPDatabaseLink();
            dblink.DatabaseEngine = PnPDatabase.SQLiteEngineClass;
            string datafile = Path.ChangeExtension(packagefile, PipePartSpecification.DataFileExtension);
            dblink.Add("Data Source", datafile);

            // The database is copied into the new data file first. The package contents are then
            // copied in memory and written to the new package.
            PnPDatabase db = PnPDatabase.CreateCopy(dblink, s_spec.Database);
            PipePartSpecification s = new PipePartSpecification();
            s.InitizeRepository(db, name, typeof(PipePartSpecification).ToString());

            s.CopyParts(s_spec);

            s.m_packagefilename = packagefile;
            s.m_datafile = datafile;
            s.SavePackage(true);
            s.LockSpec();
            return s;
        }

        private void CopyParts(PipePartSpecification s_spec)
        {
            m_branchtab.CopyFrom(s_spec.BranchTable);
            m_partpriorities.CopyFrom(s_spec.PartPriorities);
            m_specnotes.CopyFrom(s_spec.Notes);
            m_specsheetsettings.CopyFrom(s_spec.SpecSettings);
        }

        /// <summary>
        /// Opens an exising plant specification with read/write access to the specification. The specfile parameter is 
        /// the full path filename to the specification composite file which contains a spec database and located at the 
        /// same directory. 
        /// 
        /// There are two types of plant specification files: PSPC and PSPX.
        /// The PSPC is a database file that contains the plant specification data.
        /// The PSPX file is a composite file, it is a Package file. The Package file contains the spec data reference
        /// and the specification rules, the BranchTable, PartsPriorities, ... .
        /// The Package file is central to the structure and cohesion of a specification.
        /// A Package file is a zip file and its contents may be extracted by a zip program to view its contents directly.
        /// 
        /// If the specification is outside a catalog, then the specification file indicates its path relative to the database
        /// stored in the catalog. The physical path existing between the catalog database and the specification {catlog]/{specname}/{filename}
        /// which is used to calculate the relative location when the specification package file is saved.
        /// </summary>
        /// <param name="specfile"></param>
        /// <returns></returns>
        public static PipePartSpecification OpenSpecification(string specfile)
        {
            return OpenSpecification(specfile, true);
        }

        /// <summary>
        /// A failed lock does not throw; check IsReadOnly to learn whether the spec can be saved.
        /// </summary>
        public static PipePartSpecification OpenSpecification(string specfile, bool bReadWrite)
        {
            PipePartSpecification s = new PipePartSpecification();
            s.Load(specfile);
            if (bReadWrite)
                s.LockSpec();
            return s;
        }

        /// <summary>
        /// Detach database from repository and unlock.
        /// </summary>
        public override void Close()
        {
            // The database is detached before the lock file is released.
            base.Close();
            UnlockSpec();
        }

        /// <summary>
        /// When a spec package file is opened with non-read-only permissions, then the package is
        /// locked over a period of time that the package is opened.
        /// </summary>
        public bool IsReadOnly
        {
            // True whenever no lock file is held, including after Close and after a failed
            // LockSpec.
            get
            {
                //accessing the package file is read only, if the
                //spec lock is not present
                if (m_lckfile == null)
                    return true;    
                return false;
            }
        }

        /// <summary>
        /// Create spec lock associated with spec PSPX file, make the lock information spec independent
        /// for access. A read only spec may be exhanged with any spec, the contents of the new file may
        /// be reflected in the read only spec information.
        /// </summary>
        internal void LockSpec()
        {
            // The lock file sits next to the package with the extension lck, for example
            // specs\CS150.pspx gives specs\CS150.lck, so m_packagefilename must be set before this
            // call.
            string fname = m_packagefilename;
            try
            {
                string dir = Path.GetDirectoryName(fname);
                string name = Path.GetFileNameWithoutExtension(fname);
                // FileShare.None means a second opener, in this or another process, fails. That
                // failure, like any other here, including an empty package name, is swallowed and
                // leaves m_lckfile null, so the spec is read only.
                string lckfname = Path.Combine(dir, string.Format("{0}.{1}", name, "lck"));
                //deny all accesses to specification package file while it is open
                m_lckfile = File.Open(lckfname, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch
            {
                //ok, cannot modify specfile
            }
        }

        /// <summary>
        /// The handle is closed before the file is deleted, because the delete would fail while the
        /// exclusive handle is still open. Does nothing when no lock is held.
        /// </summary>
        internal void UnlockSpec()
        {
            if (m_lckfile != null)
            {
                string fname = m_lckfile.Name;
                m_lckfile.Close();
                m_lckfile.Dispose();
                File.Delete(fname);
                m_lckfile = null;
            }
        }

        /// <summary>
        /// Load the specification package, get the current database file name. The spec package may have been copied to another
        /// directory after the repository database was modified. Using the package specification the current database file can
        /// be determined.
        /// </summary>
        /// <param name="specfile"></param>
        internal void Load(string specfile)
        {
            m_datafile = string.Empty;
            Package package = null;
            // Any failure to open the package, whether the file is missing or is not a package, is
            // reported below as RepositoryDoesNotExist.
            try
            {
                package = Package.Open(specfile, FileMode.Open, FileAccess.Read);
            }
            catch
            {
            }
            if (package != null)
            {
                m_packagefilename = specfile;
                try
                {
                    LoadBranchTablePart(package);
                    LoadPartUsePrioritiesPart(package);
                    LoadSpecNotesPart(package);
                    LoadSpecSheetSettingsPart(package);
                    LoadDataPart(package);
                }
                finally
                {
                    package.Close();
                }
            }
            else
            {
                throw new PartRepositoryException(ErrorStatus.RepositoryDoesNotExist); //specification does not exist
            }
            // The parts are read while the package is open; the data file it names is opened only
            // after the package is closed. m_datafile stays empty when the package has no
            // PlantSpecContent relationship.
            OpenRepository(m_datafile);
            this.Database.CacheAlways = true;
        }

        /// <summary>
        /// Make the plant specification contents persistent, there are three main parts as well as the data file part. This function will
        /// build all three parts.
        /// </summary>
        /// <param name="bCreate"></param>
        private void SavePackage(bool bCreate)
        {
            // With bCreate true the package is created or overwritten; with false it must already
            // exist. The four content parts are written before the data relationship.
            FileMode fm = FileMode.Open;
            if (bCreate)
                fm = FileMode.Create;
            using (Package package = Package.Open(m_packagefilename, fm)) //caller request modification
            {
                SaveBranchTablePart(package);
                SavePartUsePrioritiesPart(package);
                SaveSpecNotesPart(package);
                SaveSpecSheetSettingsPart(package);
                SaveDataPart(package);
            }
        }

        /// <summary>
        /// OpenOrCreate creates an empty package if the file is missing. Parts not found in it
        /// leave the in-memory objects unchanged.
        /// </summary>
        private void LoadPackage()
        {
            using (Package package = Package.Open(m_packagefilename, FileMode.OpenOrCreate)) //caller request create and load
            {
                LoadBranchTablePart(package);
                LoadPartUsePrioritiesPart(package);
                LoadSpecNotesPart(package);
                LoadSpecSheetSettingsPart(package);
                LoadDataPart(package);
            }
        }

        private void SavePackagePart(Package package, string name, string type, string uri, SpecificationPackagePart ppart)
        {
            // The old part is deleted first because CreatePart fails when the URI is already in
            // use; likewise the relationship id is freed before it is reused. The XML is written
            // to memory and rewound to position 0 before copying, otherwise nothing would be
            // copied.
            Uri constructedUri = PackUriHelper.CreatePartUri(new Uri(uri, UriKind.Relative));

            // make sure any previous part instance is removed from the package
            package.DeletePart(constructedUri);

            PackagePart part = package.CreatePart(constructedUri, "text/xml", CompressionOption.NotCompressed);
            using (MemoryStream stream = new MemoryStream())
            {
                ppart.ToStream(stream);
                stream.Position = 0;
                CopyStream(stream, part.GetStream());
            }

            // change relationship anyway, just in case the content
            // part was created by a different generator
            package.DeleteRelationship(name);
            package.CreateRelationship(part.Uri, TargetMode.Internal, type, name);
        }

        private void LoadPackagePart(Package package, string name, string type, string uri, SpecificationPackagePart ppart)
        {
            // Event firing is off while a part is read, so filling the objects records no
            // operations. The previous setting is restored even when reading throws.
            bool eventFiring = this.EnableEventFiring;
            this.EnableEventFiring = false;
            try
            {
                PackagePart part = GetSpecPackagePart(package, name, type);
                if (part != null)
                {
                    ppart.FromStream(part.GetStream());
                }
            }
            finally
            {
                this.EnableEventFiring = eventFiring;
            }
        }

        private void SaveBranchTablePart(Package package)
        {
            SavePackagePart(package, PkgPlantBranchTable, PkgPlantBranchTableType, BranchTableUri, m_branchtab);
        }

        private void SavePartUsePrioritiesPart(Package package)
        {
            SavePackagePart(package, PkgPlantPartPriorities, PkgPlantPartPrioritiesType, PartPrioritiesUri, m_partpriorities);
        }

        private void SaveSpecNotesPart(Package package)
        {
            SavePackagePart(package, PkgPlantSpecNotes, PkgPlantSpecNotesType, SpecNotesUri, m_specnotes);
        }

        private void SaveSpecSheetSettingsPart(Package package)
        {
            SavePackagePart(package, PkgPlantSpecSheetSettings, PkgPlantSpecSheetSettingsType, SpecSheetSettingsUri, m_specsheetsettings);
        }

        private void SaveDataPart(Package package)
        {
            // Only the file name is stored as an external target, so the package names its data
            // file relative to its own location and the two files can be moved together.
            Uri fileurl = new Uri(Path.GetFileName(m_datafile), UriKind.RelativeOrAbsolute);
            // delete any deplicate relationship data
            package.DeleteRelationship(PkgPlantSpecContent);
            // create new spec data relationship
            package.CreateRelationship(fileurl, TargetMode.External, PkgPlantSpecContentType, PkgPlantSpecContent);
        }

        private void LoadBranchTablePart(Package package)
        {
            LoadPackagePart(package, PkgPlantBranchTable, PkgPlantBranchTableType, BranchTableUri, m_branchtab);
        }

        private void LoadPartUsePrioritiesPart(Package package)
        {
            LoadPackagePart(package, PkgPlantPartPriorities, PkgPlantPartPrioritiesType, PartPrioritiesUri, m_partpriorities);
        }

        private void LoadSpecNotesPart(Package package)
        {
            LoadPackagePart(package, PkgPlantSpecNotes, PkgPlantSpecNotesType, SpecNotesUri, m_specnotes);
        }

        private void LoadSpecSheetSettingsPart(Package package)
        {
            LoadPackagePart(package, PkgPlantSpecSheetSettings, PkgPlantSpecSheetSettingsType, SpecSheetSettingsUri, m_specsheetsettings);
        }

        private void LoadDataPart(Package package)
        {
            //link the data file to the part, this might not work if there is more than one relationship with the same name
            //which can occur when a specification file is copied and we attempt to load part of it for our modifications
            //get the relationship and check that it has the correct type, read it
            //get the URL and resolve it to the source file
            bool eventFiring = this.EnableEventFiring;
            this.EnableEventFiring = false;
            // Without a PlantSpecContent relationship m_datafile is left as the caller set it,
            // which is empty when called from Load.
            try
            {
                // simple way to ensure spec cannot be loaded unless package contains a PlantSpecContent relationship
                if (!package.RelationshipExists(PkgPlantSpecContent))
                    return;
                // A relationship of the wrong type falls back to the package path with the pspc
                // extension.
                PackageRelationship relation = package.GetRelationship(PkgPlantSpecContent);
                if (relation != null && string.Compare(relation.RelationshipType, PkgPlantSpecContentType, StringComparison.Ordinal) == 0)
                {
                    Uri sourceDataUri = relation.TargetUri;
                    m_datafile = ResolveDataUri(sourceDataUri);
                }
                if (string.IsNullOrEmpty(m_datafile))
                    m_datafile = Path.ChangeExtension(m_packagefilename, PipePartSpecification.DataFileExtension);
            }
            finally
            {
                this.EnableEventFiring = eventFiring;
            }
        }

        /// <summary>
        /// The data file is taken beside the package with the pspc extension, for example
        /// specs\CS150.pspx gives the full path of specs\CS150.pspc.
        /// </summary>
        private string ResolveDataUri(Uri datauri)
        {
            string relPath = datauri.OriginalString;
            return Path.ChangeExtension(Path.GetFullPath(m_packagefilename), PipePartSpecification.DataFileExtension);
            
        }

        /// <summary>
        /// Returns the part only when a relationship with id relid exists, its type equals reltype
        /// exactly (ordinal, case sensitive), and its target, resolved from the package root, is
        /// present. Otherwise it returns null, and the loading object keeps its current content.
        /// </summary>
        internal PackagePart GetSpecPackagePart(Package package, string relid, string reltype)
        {
            Uri u = null;
            if (!package.RelationshipExists(relid))
                return null;
            PackageRelationship relation = package.GetRelationship(relid);
            if (relation != null && string.Compare(relation.RelationshipType, reltype, StringComparison.Ordinal) == 0)
            {
                Uri sourcePartUri = relation.TargetUri;
                u = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relation.TargetUri);
                if (package.PartExists(u))
                    return package.GetPart(u);
            }
            return null;
        }

        /// <summary>
        /// When operating on the spec data, the caller must update the parts specification database, this function provides a entry point for this
        /// </summary>
        internal void SaveBranchTable()
        {
            // Opens with OpenOrCreate and rewrites only the branch table part, leaving the other
            // parts in place.
            using (Package package = Package.Open(m_packagefilename, FileMode.OpenOrCreate)) //caller request create and load
            {
                SaveBranchTablePart(package);
            }
        }

        /// <summary>
        /// The Load methods swallow any failure, such as a missing or locked package, and keep the
        /// current in-memory content. The Save methods let failures through.
        /// </summary>
        internal void LoadBranchTable()
        {
            try
            {
                using (Package package = Package.Open(m_packagefilename, FileMode.Open, FileAccess.Read))
                {
                    LoadBranchTablePart(package);
                }
            }
            catch
            {
            }
        }

        internal void SavePartUsePriorities()
        {
            using (Package package = Package.Open(m_packagefilename, FileMode.OpenOrCreate)) //caller request create and load
            {
                SavePartUsePrioritiesPart(package);
            }
        }

        internal void LoadPartUsePriorities()
        {
            try
            {

                using (Package package = Package.Open(m_packagefilename, FileMode.Open, FileAccess.Read))
                {
                    LoadPartUsePrioritiesPart(package);
                }
            }
            catch
            {
            }
        }

        internal void SaveSpecNotes()
        {
            using (Package package = Package.Open(m_packagefilename, FileMode.OpenOrCreate)) //caller request create and load
            {
                SaveSpecNotesPart(package);
            }
        }

        internal void LoadSpecNotes()
        {
            try
            {
                using (Package package = Package.Open(m_packagefilename, FileMode.Open, FileAccess.Read))
                {
                    LoadSpecNotesPart(package);
                }
            }
            catch
            {
            }
        }

        internal void SaveSpecSheetSettings()
        {
            using (Package package = Package.Open(m_packagefilename, FileMode.OpenOrCreate)) //caller request create and load
            {
                SaveSpecSheetSettingsPart(package);
            }
        }

        internal void LoadSpecSheetSettings()
        {
            try
            {
                using (Package package = Package.Open(m_packagefilename, FileMode.Open, FileAccess.Read))
                {
                    LoadSpecSheetSettingsPart(package);
                }
            }
            catch
            {
            }
        }

        public void LoadXPackagePart(string name, string type, string uri, SpecificationPackagePart ppart)
        {
            using (Package package = Package.Open(m_packagefilename, FileMode.Open, FileAccess.Read))
            {
                LoadPackagePart(package, name, type, uri, ppart);
            }
        }

        public void SaveXPackagePart(string name, string type, string uri, SpecificationPackagePart ppart)
        {
            using (Package package = Package.Open(m_packagefilename, FileMode.OpenOrCreate)) //caller request create and load
            {
                SavePackagePart(package, name, type, uri, ppart);
            }
        }

        internal override void AttachDatabase(PnPDatabase db)
        {
            base.AttachDatabase(db);
        }

        internal override Part CreatePart(PnPRow row)
        {
            return new SpecPart(this, row);
        }

        internal override Part CreatePart(int rowid)
        {
            return new SpecPart(this, rowid);
        }

        public SpecPart NewPartFromCatalogPart(CatalogPart catpart)
        {
            SpecPart part = (SpecPart)NewPart(catpart.PartType);
            // Standard bolt length parts get no CatalogId.
            if (part.PartType != PartsRepository.StandardBoltLength)
                part.CatalogId = catpart.Repository.Name;
            CopyPart(part, catpart);
            return part;
        }

        public static void SetActuatorProperties(Part Valve, Part Actuator, Part ValveBody)
        {
            // The valve takes the actuator's own family name, family guid and part guid as its
            // actuator family name, family id and part size id. The long description is rewritten
            // only when a valve body is given.
            Valve[ActuatorType] = Actuator[ActuatorType];
            Valve[OperatorType] = Actuator[OperatorType];
            Valve[ActuatorHeight] = Actuator[ActuatorHeight];
            Valve[ActuatorWidth] = Actuator[ActuatorWidth];
            Valve[ControlValve] = Actuator[ControlValve];
            Valve[ActuatorFamilyName] = Actuator[PartFamilyName];
            Valve[ActuatorFamilyId] = Actuator[PartFamilyGuid];
            Valve[ActuatorPartSizeId] = Actuator[PartGuid];
            if (ValveBody != null)
            {
                PipePartSpecification.UpdateValveLongDesc(Valve,
                    Convert.ToString(ValveBody[PartsRepository.LongDescription]),
                    Convert.ToString(Actuator["ShortDescription"]),
                    Convert.ToString(Actuator[PartsRepository.ActuatorWidth]),
                    Convert.ToString(Actuator[PartsRepository.ActuatorHeight]));
            }
        }

        /// <summary>
        /// Replaces everything from the actuator entry of the comma separated long description
        /// onwards. The entry is found by removing spaces from each entry and comparing, case
        /// ignored, with the valve's ActuatorType. Example: "GATE VALVE,150 LB, HAND WHEEL,RF" with
        /// ActuatorType "HandWheel", short description "Gear Op", height 12 and width 8 gives "GATE
        /// VALVE,150 LB, Gear Op, H=12, W=8". When no entry matches, the description is left as it
        /// is.
        /// </summary>
        public static void UpdateValveLongDesc(Part Valve, string ValveBodyLongDesc, string ActuatorType, string ActuatorWidth, string ActuatorHeight)
        {
            if (Valve != null)
            {
                string act_type = Valve[PartsRepository.ActuatorType].ToString();

                string[] aAttributeValues = Valve[PartsRepository.LongDescription].ToString().Split(',');

                int nActuatorIndex = -1;
                for (int i = 0; i < aAttributeValues.Length; i++)
                    if (aAttributeValues[i].Replace(" ", string.Empty).ToLower() == act_type.ToLower())
                    {
                        nActuatorIndex = i;
                        break;
                    }

                if (nActuatorIndex < 0)
                    return;

                Valve[PartsRepository.LongDescription] =
                    string.Join(",", aAttributeValues, 0, nActuatorIndex) + ", " + ActuatorType +
                    ", H=" + ActuatorHeight + ", W=" + ActuatorWidth;
            }
        }

        /// <summary>
        /// Builds a spec valve from a catalog valve body and an optional actuator and adds it. It
        /// also brings over the actuator map entries and actuator parts that the body family needs.
        /// body must be a ValveBody part and actuator, when given, a ValveActuator part; a null
        /// body throws NullReferenceException.
        /// </summary>
        public SpecPart CreateValveFromValveBobyActuator(CatalogPart body, CatalogPart actuator)
        {
            if (body == null)
                throw new NullReferenceException();
            if (PnPDatabase.CompareIdentifiers(body.PartType, PartsRepository.ValveBody) != 0)
                throw new PartRepositoryException(ErrorStatus.MustBeValveBody);
            if ((actuator != null) &&
                (PnPDatabase.CompareIdentifiers(actuator.PartType, PartsRepository.ValveActuator) != 0))
            {
                throw new PartRepositoryException(ErrorStatus.MustBeValveActuator);
            }

            bool ac = AutoAccept;
            try
            {
                // AutoAccept is off while the valve, map rows and actuators are added, so they are
                // committed together by one AcceptChanges at the end, and only if auto-accept was
                // on. The previous setting is restored in finally.
                AutoAccept = false;
                PartsRepository pr_body = body.Repository;

                SpecPart valve;

                valve = (SpecPart)this.NewPart(PartsRepository.Valve);

                Guid BodyFamilyGuid = (Guid)body[PartsRepository.PartFamilyGuid];

                valve.CatalogId = pr_body.Name;
                CopyPart(valve, body);

                valve[PartsRepository.ValveBodyFamilyId] = BodyFamilyGuid;
                valve[PartsRepository.ValveBodyPartSizeId] = body[PartsRepository.PartGuid];

                string PartGuid = null;
                //combine body && actutator
                if (actuator != null)
                {
                    SetActuatorProperties(valve, actuator, body);
                    // With an actuator, the valve id is combined from the body part size id and
                    // the actuator family id. Without one, the valve gets a new random id on every
                    // call.
                    PartGuid = Helpers.CombineGuids(body[PartsRepository.PartGuid].ToString(), actuator[PartsRepository.PartFamilyGuid].ToString());
                }
                else
                {
                    PartGuid = System.Guid.NewGuid().ToString();
                }
                valve[PartsRepository.PartGuid] = PartGuid;
                // When the valve has more than one port, the first port carries the same PartGuid
                // as the valve.
                if (valve.Ports.Count > 1)
                    valve.Ports[0][PartsRepository.PartGuid] = PartGuid;
                this.AddPart(valve);
                Dictionary<System.Guid, ValveActuatorMapEntry> actuators_filter_map = new Dictionary<Guid,ValveActuatorMapEntry>();
                Dictionary<System.Guid, bool> new_actuators_filter_map = new Dictionary<Guid,bool>();

                ValveActuatorMapEntry[] Actuators1 = pr_body.SelectValveActuatorMapEntries(BodyFamilyGuid);
                ValveActuatorMapEntry[] Actuators2 = this.SelectValveActuatorMapEntries(BodyFamilyGuid);

                PnPTable ValveActuatorMapTable = GetPartTable(PartsRepository.ValveActuatorMapTable);

                // Map entries for the body family are copied from the body's catalog unless the
                // spec already holds one with the same actuator size record id and body family id.
                // The actuator size ids of copied entries are collected once each.
                foreach (ValveActuatorMapEntry ent1 in Actuators1)
                {
                    bool found = false;
                    foreach (ValveActuatorMapEntry ent2 in Actuators2)
                    {
                        if (ent2.ActuatorSizeRecordId.CompareTo(ent1.ActuatorSizeRecordId) == 0)
                        {
                            if (ent2.ValveBodyFamilyId.CompareTo(ent1.ValveBodyFamilyId) == 0)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        PnPRow row = ValveActuatorMapTable.NewRow();
                        row[PartsRepository.ValvePartFamilyId] = ent1.ValveBodyFamilyId;
                        row[PartsRepository.ActuatorPartSizeId] = ent1.ActuatorSizeRecordId;
                        row["NominalUnit"] = ent1.NdFrom.Units;
                        row[PartsRepository.ValveNominalDiameterFrom] = ent1.NdFrom.Value;
                        row[PartsRepository.ValveNominalDiameterTo] = ent1.NdTo.Value;
                        ValveActuatorMapTable.Rows.Add(row);
                        if (!new_actuators_filter_map.ContainsKey(ent1.ActuatorSizeRecordId))
                            new_actuators_filter_map.Add(ent1.ActuatorSizeRecordId, false);
                    }
                }

                // Actuator size record ids are matched against PartGuid, so they identify actuator
                // parts. Ids already present as actuators in this spec are dropped here, and only
                // the rest are fetched from the catalog below.
                if (new_actuators_filter_map.Count > 0)
                {
                    string str = MakeFamilyIdFilter(new_actuators_filter_map);
                    PartQueryResults res = this.SelectParts(PartsRepository.ValveActuator, str);
                    Part part;
                    while ((part = res.NextPart()) != null)
                    {
                        Guid id = (Guid)part[PartsRepository.PartGuid];
                        if (new_actuators_filter_map.ContainsKey(id))
                            new_actuators_filter_map.Remove(id);
                    }
                }

                if (new_actuators_filter_map.Count > 0)
                {
                    string str = MakeFamilyIdFilter(new_actuators_filter_map);
                    PartQueryResults res = pr_body.SelectParts(PartsRepository.ValveActuator, str);
                    CatalogPart cp;
                    while ((cp = res.NextPart() as CatalogPart) != null)
                    {
                        SpecPart newpart = this.NewPartFromCatalogPart(cp);
                        // Setting CatalogPartFamilyId makes AddPart register the actuator family
                        // in the part use priorities.
                        newpart["CatalogPartFamilyId"] = newpart.PartFamilyID;
                        this.AddPart(newpart);
                    }
                }

                if (ac)
                    AcceptChanges();
                return valve;
            }
            catch
            {
                throw;
            }
            finally
            {
                AutoAccept = ac;
            }
        }

        public override void AddPart(Part part)
        {
            base.AddPart(part);
            string str = null;
            // Only parts carrying a nonempty CatalogPartFamilyId reach the priorities update. The
            // property may be absent on some part types, hence the Contains check.
            if (part.PropertyNames.Contains("CatalogPartFamilyId"))
                str = part["CatalogPartFamilyId"].ToString();
            if (!string.IsNullOrEmpty(str))
            {
                this.UpdatePartUsePriority(part);
            }
        }

        public void UpdatePartUsePriority(Part part)
        {
            string PartClass = part.PartType;
            NominalDiameter nd = part.NominalDiameter;
            string PartFamilyId = part.PartFamilyID;
            string PartFamilyName = part[PartsRepository.PartFamilyName].ToString();

            PartUsePriorityCollection PartUsePrOld = this.PartPriorities.PartUsePriorites;
            // Nothing is done when no priority list exists yet for this part type and nominal
            // diameter. A family already in the list is not added twice; a new one goes to the end
            // of the use order.
            if (PartUsePrOld.Contains(PartClass, nd))
            {
                PartTypeUsePriority PartTypePrOld = PartUsePrOld[PartClass, nd];

                bool found = false;
                foreach (SpecPartReference PartFamilyRef in PartTypePrOld.PartFamilyUseOrder)
                {
                    if (PartFamilyRef.PartFamilyId == PartFamilyId)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // The Modified event is fired before the family reference is added, so the
                    // recorded state is the list as it was before this change.
                    this.FirePartUsePrioritiesOperationOccurred(PartUsePrioritiesOperationID.Modified, PartTypePrOld);
                    SpecPartReference PartFamilyRef = new SpecPartReference(PartClass, PartFamilyName, PartFamilyId);
                    PartTypePrOld.PartFamilyUseOrder.Add(PartFamilyRef);
                }
            }
        }

        /// <summary>
        /// Builds "&lt;PartGuid&gt; in (a,b,c)" with one SQL literal per key and a comma before
        /// every key except the first. An empty map would give "in ()", so callers only call this
        /// with at least one key.
        /// </summary>
        private string MakeFamilyIdFilter(Dictionary<System.Guid, bool> map)
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.Append(PartsRepository.PartGuid); sb.Append(" in (");
            bool first = false;
            foreach (Guid id in map.Keys)
            {
                if (first) sb.Append(",");
                sb.Append(PnPDatabase.ToSQLLiteral(id));
                first = true;
            }
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Copies properties present on both parts, skipping any this repository does not know for
        /// the target type and any that are expressions. A property that fails to copy is skipped
        /// silently.
        /// </summary>
        private void CopyPart(Part part, Part src)
        {
            foreach (string s in src.PropertyNames)
            {
                try
                {
                    if (part.PropertyNames.Contains(s))
                    {
                        PartProperty prop = GetPartProperty(part.PartType, s, false);
                        if (prop == null)
                            continue;
                        if (prop.IsExpression)
                            continue;
                        part[s] = src[s];
                    }
                }
                catch
                {
                }
            }
            //the following porperties are copied only when we are creating
            //a pipe specification, the properties are inappropriate for
            //standard bolt lengths and prefix bolts which are expressions
            //on nominal diameters
            if (part.PartType != PartsRepository.StandardBoltLength)
            {
                // Each source port becomes a new port that receives the properties both ports
                // share; a failing property is skipped.
                part.Geometry.Domain = src.Geometry.Domain;
                part.Geometry.Name = src.Geometry.Name;
                part.Geometry.Definition = src.Geometry.Definition;
                part.Version = src.Version;

                foreach (Port p in src.Ports)
                {
                    Port prt = part.NewPort(p.Name);
                    foreach (string s in p.PropertyNames)
                    {
                        if (prt.PropertyNames.Contains(s))
                        {
                            try
                            {
                                prt[s] = p[s];
                            }
                            catch
                            {
                            }
                        }
                    }
                    part.Ports.Add(prt);
                }
            }
        }

        public StringCollection ReferencedCatalogs
        {
            get
            {
                // Grouping by CatalogId returns each catalog name once, and null ids are skipped.
                // A failing query is swallowed and yields the names read so far, possibly none.
                StringCollection catalogs = new StringCollection();

                PnPTableQuerySpecification ts =
                    new PnPTableQuerySpecification(PartsRepository.EngineeringItemsTableName);

                StringCollection a = new StringCollection();
                a.Add(PipePartSpecification.PropCatalogId);
                StringCollection groupby = new StringCollection();
                groupby.Add(PipePartSpecification.PropCatalogId);
                PnPQueryDefinition q = new PnPQueryDefinition(a, ts, null, groupby, null);

                PnPQuery pq = null;
                PnPQueryResults results = null;
                try
                {
                    pq = new PnPQuery(this.Database, q);
                    pq.Prepare();
                    results = pq.Execute();
                    while (results.Next())
                    {
                        PnPRow r = results.CurrentRow;
                        if (!r.IsNull(PipePartSpecification.PropCatalogId))
                            catalogs.Add((string)r[PipePartSpecification.PropCatalogId]);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (results != null)
                        results.Dispose();
                    if (pq != null)
                        pq.Dispose();
                }
                return catalogs;
            }
        }

        /// <summary>
        /// Splits valves of the given catalog in two. Rows with a ValveBodyPartSizeId go to the
        /// returned array and to partSizeIdFilter; rows with only a PartGuid go to res2, which must
        /// not be null, and to partSizeIdFilter2; rows with neither are skipped. Each filter lists
        /// every guid once, as in "&lt;PartGuid&gt; in (a,b)". A filter is empty when no guid was
        /// found or the Valve table is absent.
        /// </summary>
        public PnPRowIdArray SelectValveIdsByCatalogName(string catalog, out string partSizeIdFilter, PnPRowIdArray res2, out string partSizeIdFilter2)
        {
            partSizeIdFilter = string.Empty;
            partSizeIdFilter2 = string.Empty;
            PnPRowIdArray rowchain = new PnPRowIdArray();
            try
            {
                if (!Database.Tables.Contains(PartsRepository.Valve))
                    return rowchain;
                PnPTable table = Database.Tables[PartsRepository.Valve];
                string filter3 = string.Format("{0}={1}", PipePartSpecification.PropCatalogId, PnPDatabase.ToSQLLiteral(catalog));
                PnPRow[] res = table.Select(filter3, null, false);
                bool first = false;
                bool first2 = false;
                Dictionary<Guid, int> partGuids = new Dictionary<Guid,int>();
                Dictionary<Guid, int> partGuids2 = new Dictionary<Guid,int>();
                partSizeIdFilter = string.Format("{0} in (", PartsRepository.PartGuid);
                partSizeIdFilter2 = string.Format("{0} in (", PartsRepository.PartGuid);
                foreach (PnPRow r in res)
                {
                    if (!r.IsNull(PartsRepository.ValveBodyPartSizeId))
                    {
                        Guid guid = (Guid)r[PartsRepository.ValveBodyPartSizeId];
                        if (!partGuids.ContainsKey(guid))
                        {
                            if (first)
                                partSizeIdFilter += ",";
                            first = true;
                            partSizeIdFilter += string.Format("{0}", PnPDatabase.ToSQLLiteral(guid));
                            partGuids.Add(guid , 0);
                        }
                        rowchain.AddLast(r.RowId);
                    }
                    else
                        if (!r.IsNull(PartsRepository.PartGuid))
                        {
                            Guid guid = (Guid)r[PartsRepository.PartGuid];
                            if (!partGuids2.ContainsKey(guid))
                            {
                                if (first2)
                                    partSizeIdFilter2 += ",";
                                first2 = true;
                                partSizeIdFilter2 += string.Format("{0}", PnPDatabase.ToSQLLiteral(guid));
                                partGuids2.Add(guid, 0);
                            }
                            res2.AddLast(r.RowId);
                        }

                }
                if (!first)
                    partSizeIdFilter = string.Empty;
                else
                    partSizeIdFilter += ")";
                if (!first2)
                    partSizeIdFilter2 = string.Empty;
                else
                    partSizeIdFilter2 += ")";
            }
            finally
            {
                Database.ReleaseRows(rowchain);
            }
            return rowchain;
        }

        /// <summary>
        /// Every row of the catalog is returned, but only non-null PartGuids go into the filter,
        /// once each. The filter is empty when none was found or the table is absent.
        /// </summary>
        public PnPRowIdArray SelectPartIdsByCatalogName(string partType, string catalog, out string partSizeIdFilter)
        {
            partSizeIdFilter = string.Empty;
            PnPRowIdArray rowchain = new PnPRowIdArray();
            try
            {
                if (!Database.Tables.Contains(partType))
                    return rowchain;
                PnPTable table = Database.Tables[partType];
                string filter3 = string.Format("{0}={1}", PipePartSpecification.PropCatalogId, PnPDatabase.ToSQLLiteral(catalog));
                PnPRow[] res = table.Select(filter3, null, false);
                bool first = false;
                Dictionary<Guid, int> partGuids = new Dictionary<Guid, int>();
                foreach (PnPRow r in res)
                {
                    if (string.IsNullOrEmpty(partSizeIdFilter))
                        partSizeIdFilter += string.Format("{0} in (", PartsRepository.PartGuid);
                    if (!r.IsNull(PartsRepository.PartGuid))
                    {
                        Guid guid = (Guid)r[PartsRepository.PartGuid];
                        if (!partGuids.ContainsKey(guid))
                        {
                            if (first)
                                partSizeIdFilter += ",";
                            first = true;
                            partSizeIdFilter += string.Format("{0}", PnPDatabase.ToSQLLiteral(guid));
                            partGuids.Add(guid, 0);
                        }
                    }
                    rowchain.AddLast(r.RowId);
                }
                if (!first)
                    partSizeIdFilter = string.Empty;
                else
                    partSizeIdFilter += ")";
            }
            finally
            {
                Database.ReleaseRows(rowchain);
            }
            return rowchain;
        }

        public SpecBranchTable BranchTable
        {
            get { return m_branchtab; }
        }

        public PartUsePriorities PartPriorities
        {
            get { return m_partpriorities; }
        }

        public SpecNotes Notes
        {
            get { return m_specnotes; }
        }

        public SpecSheetSettings SpecSettings
        {
            get { return m_specsheetsettings; }
        }


        /// <summary>
        /// A spec without the lock refuses to save. The package is written before the database is
        /// committed, so a failed package write leaves database changes uncommitted.
        /// </summary>
        public override void AcceptChanges()
        {
            if (IsReadOnly)
                throw new PartRepositoryException(ErrorStatus.ReadOnlySpecification);

            SavePackage(false);
            base.AcceptChanges();
        }



        /// <summary>
        /// Database changes are rolled back, and the branch table, priorities, notes and sheet
        /// settings are read again from the package on disk, dropping in-memory edits.
        /// </summary>
        public override void RejectChanges()
        {
            Database.RejectChanges();
            LoadPackage();
        }

        /// <summary>
        /// Returns query result to a part query complying with a selection filter. The
        /// plant class Select selection involves the PartsList and Components for the selection
        /// The Bind method is used to substitute PartsList and Components names for the 'filter'
        /// name. Since Components and Parts List may not even exist at the moment of filter
        /// query we need to "dummy" up a filter that selects the bound result from the join of
        /// PartsList and Components by a Master Class ---- .
        /// </summary>
        /// <param name="partclass"></param>
        /// <param name="filter"></param>
        /// <param name="portfilter"></param>
        /// <param name="rowids"></param>
        /// <returns></returns>
        public override PartQueryResults SelectParts(string partclass, string filter, string portfilter, PnPRowIdArray rowids, List<PnPSortItem> orderBy)
        {
            PartQueryResults res = null;
            PartsFilter pf = null;
            try
            {
                pf = new PartsFilter(this, partclass, filter, portfilter, orderBy);
                // The HintOrder hint set to false makes SelectPartRows skip its own sort, so rows
                // are ordered only once, below, rather than once per filter and again here.
                pf.SetHint(HintOrder, false);//turn off sorting in parts filter
                pf.Prepare();
                res = pf.Execute(rowids);
            }
            finally
            {
                if (pf != null)
                    pf.Dispose();
            }
            //the spec select sorts on the cache, if no sorting for query use the deafult
            //spec sorting
            if (orderBy != null)
                return res;
            //filter expressions imply a nominal diameter
            PartQueryResultsSingle sqr = res as PartQueryResultsSingle;
            // Only single-table results can be reordered. Any other result kind, and any query
            // with an explicit orderBy, is returned in the order the filter produced.
            if (sqr == null)
                return res;
            System.Collections.ArrayList rows = new System.Collections.ArrayList();
            Part p;
            while ((p = sqr.NextPart()) != null)
            {
                PnPRow pr = p.Row;
                rows.Add(pr);
            }
            
            PnPRow[] specBody = (PnPRow[])rows.ToArray(typeof(PnPRow));
            // Rows are passed to SortSpecQueryResults with hasND true, so the sort uses the
            // nominal diameter of the first row without checking that all rows share it. Valve
            // actuator map rows keep the order the filter returned.
            if (PipePartSpecification.ValveActuatorMapTable != partclass)
            {
                specBody = SortSpecQueryResults(partclass, specBody, true);
            }
            sqr.Dispose();
            return new PartQueryResultsSingle(specBody, null, null, this);
        }

        //
        //internal method called by pp query (PnPQryArithmetic)PerformQuery returns
        //to get the results of executing a select filter
        //
        internal override PartQueryResults SelectParts(PnPSelectFilter sfilter, PnPRowIdArray rids)
        {
            return new PartQueryResultsSingle(this.SelectPartRows(sfilter, rids, null), null, null, this);
        }

        //
        //internal method to do the same as SelectParts(PnPSelectFilter, PnPRowIdArray) returns an array of rows
        //this is to cache all the query 
        internal override PnPRow[] SelectPartRows(PnPSelectFilter sfilter, PnPRowIdArray rids, Dictionary<int, object> hints)
        {
            PnPQryNode select = sfilter.Expression;
            string table = sfilter.Table.Name;

            bool bHasND = false;
            if (select != null)
                bHasND = HasNDExpression(select);
            object o = null;
            bool fOrder = true;
            // A missing hint, or a value that is not a bool, leaves fOrder true, so results are
            // sorted unless a caller explicitly turns sorting off.
            if (hints != null)
                hints.TryGetValue(PipePartSpecification.HintOrder, out o);
            if (o != null)
            {
                try
                {
                    fOrder = (bool)o;
                }
                catch
                {
                }
            }
            PnPRow[] res;
            res = sfilter.Execute(rids, false);
            //
            // the following if statement tends to create invalidstateexceptions for extended cataloggs, 
            //
            //core problem appears to be assymetry between the query result cached on the engitems virtual table, and the
            //cached on the specification: the queryresult on the catalog is not cached and sorted - as one might expect
            //it is cached on the sfilter - but it is cached.  Let it be.
            if (sfilter.OrderBy == null && fOrder)
            {
                // An explicit ORDER BY on the filter always takes precedence over the spec
                // priority sort.
                res = SortSpecQueryResults(table, res, bHasND);
            }
            return res;
        }

        /// <summary>
        /// Orders rows by the part use priorities for this part type and nominal diameter. Arrays
        /// with zero or one row come back unchanged. When hasND is false the rows are scanned
        /// first: priorities must exist for the first row's diameter and every other row must have
        /// that same diameter, otherwise no priority sort is done. Rows that are not priority
        /// sorted are sorted by row id.
        /// </summary>
        private PnPRow[] SortSpecQueryResults(string parttype, PnPRow[] res, bool hasND)
        {
            if (res != null && (res.Length > 1))
            {
                bool DidSort = false;
                if (!hasND)
                {
                    hasND = true;
                    NominalDiameter first = new NominalDiameter();
                    for (int i = 0; i < res.Length; i++)
                    {
                        NominalDiameter nd = new NominalDiameter(res[i]);
                        if (i == 0)
                        {
                            if (!this.PartPriorities.PartUsePriorites.Contains(parttype, nd))
                            {
                                hasND = false;
                                break;
                            }
                            first = nd;
                        }
                        else if (nd.CompareTo(first) != 0)
                        {
                            hasND = false;
                            break;
                        }
                    }
                }
                if (hasND)
                {
                    NominalDiameter nd = new NominalDiameter(res[0]);
                    if (this.PartPriorities.PartUsePriorites.Contains(parttype, nd))
                    {
                        // Sort reorders the given array in place, so res itself now holds the
                        // priority order.
                        this.PartPriorities.PartUsePriorites[parttype, nd].Sort(res);
                        DidSort = true;
                    }
                }
                //
                //for a metric valve spec without a metric priorities caused grief with import row ids being ignored
                //here is a fall back sort to fix this 
                if (!DidSort)
                {
                    // The fallback gives a fixed row id order whenever no priority list applies,
                    // for example rows of mixed diameters or a diameter with no priorities.
                    ArrayList al = new ArrayList();
                    foreach (PnPRow r in res)
                        al.Add(r);
                    al.Sort(RowIdComparer.Default);
                    res = (PnPRow[])al.ToArray(typeof(PnPRow));

                }                        
            }
            return res;
        }

        /// <summary>
        /// Returns true only when the tree, through AND nodes alone, holds an equality between
        /// NominalDiameter and a node whose type lies from eQryUMinus to eQryDiv in EQryNodeType.
        /// This depends on the order of that enum. OR and any other node type give false.
        /// </summary>
        private bool HasNDExpression(PnPQryNode n)
        {
            bool hasND = false;
            if (n.Type() == EQryNodeType.eQryAnd)
            {
                PnPQryAnd and = (PnPQryAnd)n;
                PnPQryNode left = and.Left;
                hasND = HasNDExpression(left);
                if (!hasND)
                {
                    PnPQryNode right = and.Right;
                    hasND = HasNDExpression(right);
                }
            }
            else if (n.Type() == EQryNodeType.eQryEq)
            {
                PnPQryEq eq = (PnPQryEq)n;
                PnPQryNode left = eq.Left;
                PnPQryNode right = eq.Right;
                PnPQryObjectRef objectref = null;
                PnPQryNode expr = null;
                if (left.Type() == EQryNodeType.eQryObjectRef)
                {
                    objectref = (PnPQryObjectRef)left;
                    expr = right;
                }
                if (objectref == null)
                {
                    if (right.Type() == EQryNodeType.eQryObjectRef)
                    {
                        objectref = (PnPQryObjectRef)right;
                        expr = left;
                    }
                }

                if (objectref != null)
                {
                    if (objectref.Name.Name.Equals(new PnPIdent(PartsRepository.NominalDiameter)))
                    {
                        if (expr.Type() >= EQryNodeType.eQryUMinus && expr.Type() <= EQryNodeType.eQryDiv)
                            hasND = true;
                    }
                }
            }
            return hasND;
        }

        private static void CopyStream(Stream source, Stream target)
        {
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            // Copies in 4096 byte chunks until Read returns 0. Neither stream is closed here.
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        public override RepositoryOperationOccurredEventArgs RevertOperation(byte[] buffer)
        {
            // The buffer is UTF-8 JSON. It is read first only to get the operation code. Database
            // operations are reverted generically; anything else is parsed again as a spec
            // operation and reverted by SpecOperationSerializer.
            RepositoryOperationSerializer rbuff = JsonConvert.DeserializeObject<RepositoryOperationSerializer>(Encoding.UTF8.GetString(buffer));
            if (rbuff.OperationCode == RepositoryOperationOccurredEventArgs.DatabaseOp)
            {
                rbuff.DBRevertOperations(rbuff.Info, this);
                return new RepositoryOperationOccurredEventArgs(rbuff.OperationCode, buffer, null);
            }
            SpecOperationSerializer sos = JsonConvert.DeserializeObject<SpecOperationSerializer>(Encoding.UTF8.GetString(buffer));
            sos.DBRevertOperations(sos.Info, this);
            return new PipeSpecOperationOccurredEventArgs(rbuff.OperationCode, buffer, null);
        }
    
        internal void FireSpecificationOperationOccurred(short opcode, object obj)
        {
            // When events are off nothing is serialized, so callers may fire freely while loading.
            if (!this.IsFiringEvents) return;
            // Cycles in the object graph are dropped instead of failing serialization. The object
            // is serialized at the moment of firing, so its state at that moment is what gets
            // recorded.
            string json = JsonConvert.SerializeObject(new SpecOperationSerializer(opcode, obj),
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            byte[] buff = Encoding.UTF8.GetBytes(json);
            this.FireOperationOccurred(new PipeSpecOperationOccurredEventArgs(opcode, buff, obj));
        }

        internal void FireNotesOperationOccurred(short opcode, GroupNote notes)
        {
            this.FireSpecificationOperationOccurred(opcode, notes);
        }

        internal void FireBranchTableOperationOccurred(short opcode, BranchTableItem item)
        {
            this.FireSpecificationOperationOccurred(opcode, item);
        }

        internal void FirePartUsePrioritiesOperationOccurred(short opcode, PartTypeUsePriority item)
        {
            this.FireSpecificationOperationOccurred(opcode, item);
        }

        internal void FireAliasNameOperationOccurred(short opcode, AliasName item)
        {
            this.FireSpecificationOperationOccurred(opcode, item);
        }
    }
}
