using System;
using System.Linq;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.IO.Packaging;
using System.Resources;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;
using Newtonsoft.Json;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.PartsRepository
{
   /// <summary>
   /// Open creates the concrete class named in the descriptor's Type column through a parameterless
   /// instance constructor found by reflection (public or non-public), so every derived repository
   /// type needs such a constructor.
   /// </summary>
   public class PartsRepository : IDisposable
   {
      // basic database structure
      // Row: RepositoryDescriptor
      #region Properties and methods
      internal  const    string        DataCacheRelationshipID = "DataCacheFile";
      internal  const    string        DataCacheRelationshipType = "http://schemas.autodesk.com/opc/2006/Project/DataCache";

      /// <summary>
      /// Names of the single-row descriptor table and its columns; the Type column holds the full
      /// CLR type name that Open resolves with Type.GetType and CreateRepositoryDatabase compares
      /// against the requested type.
      /// </summary>
      internal  const string RepositoryDescriptorTableName = "RepositoryDescriptor";
      internal  const string RepositoryDescriptorName = "Name";
      internal  const string RepositoryDescriptorID   = "RepositoryID";
      internal  const string RepositoryDescriptorDescription = "Description";
      internal  const string RepositoryDescriptorType = "Type";
      internal  const string RepositoryDescriptorContentType = "ContentType";
      internal  const string RepositoryVersion = "Version";
      internal  const string RepositoryOriginalVersion = "OriginalVersion";
      /// <summary>
      /// Holds each row's class name; SelectPartsGroupByPartClassAndFaimlyId filters on it and
      /// GetAvailablePartTypes lists its distinct values. PartCategory values are returned
      /// lowercased by GetAvailablePartCategories.
      /// </summary>
      internal  const string PnPClassName      = "PnPClassName";
      internal  const string PartCategory      = "PartCategory";

      /// <summary>
      /// AddDatabaseEventHandler hooks expression-column events on these tables: EngineeringItems
      /// and PipeRunComponent receive Size, TOP and BOP, and PipeBendGroup receives the aggregated
      /// bend group values.
      /// </summary>
      public    const string EngineeringItemsTableName = "EngineeringItems";
      public    const string PipeRunComponentTableName = "PipeRunComponent";
      public    const string FastenersTableName = "Fasteners";
      public    const string PipeBendGroupTableName = "PipeBendGroup";


      /// <summary>
      /// Columns whose values are calculated when requested rather than read from storage: Size by
      /// MakeSizeString, TOP and BOP from Position Z and MatchingPipeOd, CutLength as a sum over
      /// the parts of a bend group.
      /// </summary>
      public    const string SizePropertyName    = "Size";
      public    const string TOPPropertyName     = "TOP";
      public    const string BOPPropertyName     = "BOP";
      public    const string CutLengthPropertyName = "CutLength";
      /// <summary>
      /// Relationship and role names used to walk from a PipeBendGroup row (group role) to its
      /// member part rows (part role) with FindRelatedRows.
      /// </summary>
      public    const string PipeBendGroupRelationship = "PipeBendGroupRelationship";
      public    const string PipeBendGroupRole  = "PipeBendGroup";
      public    const string PipeBendPartRole   = "Part";
      /// <summary>
      /// Table holding port rows; CommitPort adds rows here and FindPortRowBySizeId searches it.
      /// </summary>
      internal  const string PortTableName        = "Port";
      internal  const string PortNameProperty    = "PortName";

      // basic part definition, that is, part properties
      public    const string PartFamilyName      = "PartFamilyLongDesc";
      /// <summary>
      /// SizeRecordId identifies both parts and ports: FindPart(Guid) and FindPortRowBySizeId
      /// search on it, and NewPart with new port identity writes fresh values into it.
      /// </summary>
      public    const string PartFamilyGuid      = "PartFamilyId";
      public    const string PartGuid            = "SizeRecordId";
      /// <summary>
      /// Together these two columns form a nominal diameter; NominalDiameterFilter matches them
      /// against a value and its alternative.
      /// </summary>
      public    const string NominalDiameter     = "NominalDiameter";
      public    const string NominalUnit         = "NominalUnit";
      public    const string EndCondition        = "EndType";
      /// <summary>
      /// IsReducingPart first checks whether a class derives from this class name before scanning
      /// the parts' ports.
      /// </summary>
      public    const string Reducer             = "Reducer";
      public    const string BoltSet             = "BoltSet";
      /// <summary>
      /// Columns of the StandardBoltLength table; a NULL BoltCompatibleStd or BoltSize marks a
      /// generic entry, which the lookups below match with IS NULL instead of a bound value.
      /// </summary>
      public    const string StandardBoltLength  = "StandardBoltLength";
      public    const string BoltCompatibleStd   = "BoltCompatibleStd";
      public    const string BoltSize            = "BoltSize";
      public    const string StandardLength      = "StandardLength";
      public    const string LengthUnit          = "LengthUnit";
      public    const string UnitMetric          = "Metric";
      public    const string UnitImperial        = "Imperial";
      public    const string UnitDefaultDesc     = "Default";


      /// <summary>
      /// Weight is summed for bend groups and also weights the COG average in
      /// CalculateBendGroupColumnValueCOG.
      /// </summary>
      public    const string Weight               = "Weight";
      public    const string WeightUnit            = "WeightUnit";
      public    const string LinearWeight         = "LinearWeight";
      public    const string LinearWeightUnit     = "LinearWeightUnit";
      public    const string WeightUnitMetric     = "KG";
      public    const string WeightUnitImperial   = "LB";
      public    const string LinearWeightUnitMetric = "KG/M";
      public    const string LinearWeightUnitImperial = "LB/FT";




      // basic port definitions
      public    const string PartPortRelationship= "PartPort";
      public    const string PartRole            = "Part";
      public    const string PortRole            = "Port";
      public    const string RelNameProperty     = "Name";

      // valve actuator map table
      public    const string ValveActuatorMapTable  = "ValveActuatorMap";
      public    const string ValvePartFamilyId   = "ValvePartFamilyId";
      public    const string ActuatorPartSizeId  = "ActuatorPartSizeId";
      public    const string MapNominalUnits     = "NominalUnit";
      public    const string ValveNominalDiameterFrom = "ValveNominalDiameterFrom";
      public    const string ValveNominalDiameterTo = "ValveNominalDiameterTo";

      // valve part-related
      public    const string Valve               = "Valve";
      public    const string ValveBody           = "ValveBody";
      public    const string ValveActuator       = "ValveActuator";
      public    const string ValveBodyType       = "ValveBodyType";
      public    const string ValveAlignment      = "ValveAlignment";
      public    const string LongDescription     = "PartSizeLongDesc";
      public    const string ValveBodyFamilyId   = "ValveBodyFamilyId";
      public    const string ValveBodyPartSizeId = "ValveBodyPartSizeId";
      public    const string ActuatorType        = "ActuatorType";
      public    const string OperatorType        = "OperatorType";
      public    const string ActuatorHeight      = "ActuatorHeight";
      public    const string ActuatorWidth       = "ActuatorWidth";
      public    const string ControlValve        = "ControlValve";
      public    const string ActuatorFamilyName  = "ActuatorFamilyName";
      public    const string ActuatorFamilyId    = "ActuatorFamilyId";
      

      /// <summary>
      /// NewPart(string) stamps this version on each part it creates, whereas NewPart(Part, ...)
      /// copies the source part's version instead.
      /// </summary>
      public    const string CURRENT_VERSION     = "4_0";

      /// <summary>
      /// Starts unbound: Database throws ObjectDisposedException until a database is set, and m_rid
      /// of -1 makes RepositoryDescriptorRow throw until a descriptor is recorded. Every cache
      /// keyed by class name ignores case, and m_callback stays null until StringTable is assigned.
      /// </summary>
      internal PartsRepository()
      {
         m_rid = -1;
         m_db = null;
         m_stringTable = null;
         m_stringTableModified = false;
         m_bAttached = false;
         m_partdesc = new Dictionary<string, PartDescriptor>(StringComparer.OrdinalIgnoreCase);
         m_bAutoAccept = true;
         m_ndfilters = new Dictionary<string, PnPSelectFilter>(StringComparer.OrdinalIgnoreCase);
         m_pffilters = new Dictionary<string, PnPSelectFilter>(StringComparer.OrdinalIgnoreCase);
         m_pfndfilters = new Dictionary<string, PnPSelectFilter>(StringComparer.OrdinalIgnoreCase);
         m_pfidfilters = new Dictionary<string, PnPSelectFilter>(StringComparer.OrdinalIgnoreCase);
         m_pfidndfilters = new Dictionary<string, PnPSelectFilter>(StringComparer.OrdinalIgnoreCase);
         m_eiguidfilters = null;
         // With Undefined units, NDToTargetDisplayString shows every nominal diameter in its
         // stored units.
         m_ndunits = Units.Undefined;
         m_sizemap = new Dictionary<int, string>();
         m_portIndex = new Dictionary<Guid, int>();
      }

      /// <summary>
      /// Close the repository and release resources. it's an alias for Close() method.
      /// </summary>
      public virtual void Dispose()
      {
         Close();
      }

      /// <summary>
      /// Opens the template either as a .dcfx package, reading the database from the part targeted
      /// by the DataCache relationship, or directly as a database file. It then checks that the
      /// first descriptor row names exactly reptype.FullName and copies the database to dblink. The
      /// template is closed once the check and copy are done, and a failed check throws
      /// InvalidDatabaseTemplate.
      /// </summary>
      internal  static  PnPDatabase CreateRepositoryDatabase(string name, PnPDatabaseLink dblink, string template, Type reptype)
      {
         var    ext = Path.GetExtension(template);
         PnPDatabase db = null;
         
         // The extension comparison ignores case, so a file ending in ".DCFX" also takes the
         // package path.
         if (string.Compare(ext, ".dcfx", StringComparison.OrdinalIgnoreCase) == 0)
         {
            using (var package = Package.Open(template, FileMode.Open, FileAccess.Read))
            {
               PackagePart    dbpart = null;
               Uri dburi = null;
               var rel = package.GetRelationship(DataCacheRelationshipID);
               if (rel != null && string.Compare(rel.RelationshipType, DataCacheRelationshipType, StringComparison.Ordinal) == 0)
               {
                  // The relationship target is relative; resolving it against the package root "/"
                  // gives the absolute part URI that GetPart expects.
                  dburi = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
                  dbpart = package.GetPart(dburi);

                     // The database is opened from the part stream while the package is still open
                     // inside the using block.
                     db = PnPDatabase.Open(template, dbpart.GetStream());
               }
            }
         }
         else
         {
         db = PnPDatabase.Open(template);
         }
         // Each check only clears valid, and every later step tests it, so a missing table, an
         // empty descriptor or a wrong type all end in the same exception below.
         bool   valid = true;
         if (!db.Tables.Contains(RepositoryDescriptorTableName))
            valid = false;
         PnPRow[]     rows = null;
         if (valid)
            rows = db.Tables[RepositoryDescriptorTableName].Select(null, null, true);
         
         if (rows == null || rows.Length == 0)
            valid = false;

         if (valid)
         {
            var         row = rows[0];
            string type = row[RepositoryDescriptorType] as string;
            // Ordinal, exact comparison with FullName: a NULL Type column, a differently cased
            // name or any text beyond the full name rejects the template.
            if (row.IsNull(RepositoryDescriptorType) || string.Compare(type, reptype.FullName, StringComparison.Ordinal) != 0)
               valid = false;
         }
         
         PnPDatabase   rv = null;
         // The template database is closed in finally, so it is released even when CreateCopy
         // throws. A copy is attempted only for a valid template.
         try
         {
            if (valid)
               rv = PnPDatabase.CreateCopy(dblink, db);
         }
         finally
         {
            db.Close();
         }

         if (!valid)
            throw new PartRepositoryException(ErrorStatus.InvalidDatabaseTemplate);

         return rv;
      }

      /// <summary>
      /// Opens a repository file, resolves the Type column of the first descriptor row to a CLR
      /// type, invokes that type's parameterless constructor and attaches the database to the new
      /// instance. Any exception closes and disposes the database before being rethrown, so a
      /// failed open does not leave the file held.
      /// </summary>
      public  static  PartsRepository Open(string filename)
      {
         PnPDatabase          db = PnPDatabase.Open(filename);
         try
         {
            if (!db.Tables.Contains(RepositoryDescriptorTableName))
               throw new PartRepositoryException(ErrorStatus.DatabaseNotPartRepository);
            
            PnPRow[]         rows = db.Tables[RepositoryDescriptorTableName].Select(null, null, false);
            if (rows == null || rows.Length < 1)
               throw new PartRepositoryException(ErrorStatus.MissingRepositoryDescriptor);

            var   row = rows[0];
            Type  rtype = System.Type.GetType((string) row[RepositoryDescriptorType]);
            // Type.GetType returns null for a name it cannot resolve, which is reported as
            // WrongRepositoryType rather than as a null reference.
            if (rtype == null)
               throw new PartRepositoryException(ErrorStatus.WrongRepositoryType);
            var   objctor = rtype.GetConstructor(   BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, 
                                                    null, 
                                                    System.Type.EmptyTypes, null);
            if (objctor == null)
               throw new PartRepositoryException(ErrorStatus.WrongRepositoryType);

            // If the resolved type does not derive from PartsRepository, this cast throws
            // InvalidCastException; the catch below still closes the database.
            PartsRepository   rv = (PartsRepository)objctor.Invoke(null);
            rv.AttachDatabase(db);

            return rv;
         }
         catch (Exception)
         {
            db.Close();
            db.Dispose();
            throw;
         }
      }

      /// <summary>
      /// Wraps a database that the caller keeps owning: m_bAttached stops Close from closing it and
      /// makes RepositoryDescriptorRow return null, so Name, ID, Description and the other
      /// descriptor properties yield empty strings and their setters do nothing. bCheckDescriptor
      /// only verifies that a descriptor row exists and records its id.
      /// </summary>
      public  static  PartsRepository AttachedRepository(PnPDatabase db, bool bCheckDescriptor)
      {
         PartsRepository  rv = new PartsRepository();

         rv.Database = db;

         if (bCheckDescriptor)
         {
            var         dscTable = rv.RepositoryDescriptorTable;
            if (dscTable != null)
            {
               PnPRow[]   rows = dscTable.Select(null, null, false);
               if (rows == null || rows.Length < 1)
                  throw new PartRepositoryException(ErrorStatus.MissingRepositoryDescriptor);

               rv.m_rid = rows[0].RowId;
            }
            else
               throw new PartRepositoryException(ErrorStatus.MissingRepositoryDescriptor);
         }
         
         // The flag is set only after the optional descriptor check, so a throw above leaves no
         // event handlers hooked on the caller's database.
         rv.m_bAttached = true;
         rv.AddDatabaseEventHandler();

         return rv;
      }

      /// <summary>
      /// Unlike Open, this keeps the instance's own class and does not consult the descriptor's
      /// Type column.
      /// </summary>
      internal  void OpenRepository(string filename)
      {
         PnPDatabase     db = PnPDatabase.Open(filename);
         
         AttachDatabase(db);

        db.Tables[PnPDatabase.PnPBase].Select(null, null, true);   // load 'PnPBase' table all rows so as rowid greater than maximum. 
         // m_rid will be found already
      }

      /// <summary>
      /// Takes ownership of db: m_bAttached stays false, so Close will close it. Database must be
      /// assigned first because RepositoryDescriptorTable reads through it. The descriptor row id
      /// must be recorded before any descriptor property is used, and event handlers are hooked
      /// last, only after the descriptor row is found.
      /// </summary>
      internal virtual void AttachDatabase(PnPDatabase db)
      {
         Database = db;
         var rows = RepositoryDescriptorTable.
                        Select(null, null, false);
         if (rows == null || rows.Length < 1)
            throw new PartRepositoryException(ErrorStatus.MissingRepositoryDescriptor);

         m_rid = rows[0].RowId;

         AddDatabaseEventHandler();
      }

      /* string table */
      public    AppStringTableReader    StringTable
      {
         get { return m_stringTable; }
         // Clears the modified flag without saving, so edits pending on a previously assigned
         // table are no longer saved by AcceptChanges. A new callback bound to this repository is
         // created on every assignment.
         set 
         {
            m_stringTable = value;
            StringTableModified = false;
            m_partdesc.Clear(); // clear all descriptors as language aspects were changed
            m_callback = new BaseTablesCallbackImp(this);
         }
      }

      /// <summary>
      /// AcceptChanges saves and RejectChanges cancels the string tables only while this is true,
      /// and both then reset it; only code inside the assembly can set it.
      /// </summary>
      public  bool   StringTableModified
      {
         get { return m_stringTableModified; }
         internal set { m_stringTableModified = value; }
      }

      /// <summary>
      /// Every query path uses this factory to wrap a row. Any exception from the Part constructor
      /// is swallowed and null is returned, so callers must check for null; it is virtual so
      /// derived repositories can return their own Part types.
      /// </summary>
      internal  virtual Part CreatePart(PnPRow row)
      {
         try
         {
            return new Part(this, row);
         }
         catch (Exception)
         {
         }
         return null;
      }

      /// <summary>
      /// Same contract as the row overload, but the Part is built from a row id.
      /// </summary>
      internal virtual Part CreatePart(int rowid)
      {
         try
         {
            return new Part(this, rowid);
         }
         catch (Exception)
         {
         }

         return null;
      }

      /// <summary>
      /// Disposes the cached prepared filters, unhooks the database handlers and closes the
      /// database only when this instance owns it, not when it came from AttachedRepository.
      /// Afterwards Database throws ObjectDisposedException and the descriptor properties throw
      /// because m_rid is back to -1.
      /// </summary>
      public virtual  void Close()
      {
         DisposeFilters(m_ndfilters);
         DisposeFilters(m_pffilters);
         DisposeFilters(m_pfndfilters);
         DisposeFilters(m_pfidfilters);
         DisposeFilters(m_pfidfilters);
         DisposeFilters(m_pfidndfilters);
         if (m_findport != null)
            m_findport.Dispose();
         if (m_eiguidfilters != null)
            m_eiguidfilters.Dispose();
         if (m_vamapfilter != null)
            m_vamapfilter.Dispose();
         m_eiguidfilters = null;
         // Handlers must be removed before m_db is cleared, because RemoveDatabaseEventHandler
         // does nothing once m_db is null.
         RemoveDatabaseEventHandler();
         if (!m_bAttached && m_db != null)
            m_db.Close();
         m_db = null;
         m_rid = -1;
      }

      /// <summary>
      /// Each filter is disposed and the dictionary cleared, so later lookups prepare new filters
      /// instead of reusing disposed ones.
      /// </summary>
      void DisposeFilters(Dictionary<string, PnPSelectFilter> filters )
      {
         foreach (var filter in filters)
            filter.Value.Dispose();
         filters.Clear();
      }

      /* basic repository parameters */
      public  string    Name
      {
         // Reads the descriptor row. For an attached repository the row is null, so the getter
         // returns an empty string and the setter does nothing; unlike Description, setting Name
         // does not commit even when AutoAccept is on.
         get 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return string.Empty;

            return (string)row[RepositoryDescriptorName];
         }
         set 
         {
            var row = RepositoryDescriptorRow;
            if (row != null)
               row[RepositoryDescriptorName] = value;

         }
      }

      /// <summary>
      /// Read-only here; InitizeRepository writes a new GUID into it in brace format ("B").
      /// </summary>
      public  string    ID
      {
         get 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return string.Empty;

            if (!row.IsNull(RepositoryDescriptorID)) 
               return (string)row[RepositoryDescriptorID];

            return string.Empty;
         }
      }

      /// <summary>
      /// When AutoAccept is on, the setter commits only the descriptor row through AcceptChanges
      /// with a one-element row id array. Otherwise the change waits for AcceptChanges or
      /// RejectChanges.
      /// </summary>
      public  string    Description
      {
         get 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return string.Empty;

            if (!row.IsNull(RepositoryDescriptorDescription))
               return (string)row[RepositoryDescriptorDescription];

            return string.Empty;
         }
         set 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return;
            row[RepositoryDescriptorDescription] = value;
            if (AutoAccept)
            {
               var rowids = new PnPRowIdArray();
               rowids.AddLast(row.RowId);
               Database.AcceptChanges(rowids);
            }
         }
      }

      /// <summary>
      /// The full type name that Open resolves by reflection and that CreateRepositoryDatabase
      /// compares against.
      /// </summary>
      public  string    Type
      {
         get 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return string.Empty;

            if (!row.IsNull(RepositoryDescriptorType))
               return (string)row[RepositoryDescriptorType];

            return string.Empty;
         }
      }
      /// <summary>
      /// Same read and commit pattern as Description, applied to the ContentType column.
      /// </summary>
      public  string    ContentType
      {
         get 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return string.Empty;

            if (!row.IsNull(RepositoryDescriptorContentType))
               return (string)row[RepositoryDescriptorContentType];

            return string.Empty;
         }
         set 
         {
            var row = RepositoryDescriptorRow;
            if (row == null)
               return;
            row[RepositoryDescriptorContentType] = value;
            if (AutoAccept)
            {
               var rowids = new PnPRowIdArray();
               rowids.AddLast(row.RowId);
               Database.AcceptChanges(rowids);
            }
         }
      }

      /// <summary>
      /// Both properties go through GetVersion/SetVersion, which swallow exceptions: a descriptor
      /// without the column reads as an empty string, and writing to it is silently ignored.
      /// </summary>
      public  string    Version
      {
         get {return GetVersion(RepositoryVersion);}
         set {SetVersion(RepositoryVersion, value);}
      }

      public  string OriginalVersion
      {
         get { return GetVersion(RepositoryOriginalVersion); }
         set { SetVersion(RepositoryOriginalVersion, value); }
      }

      /// <summary>
      /// A NULL column, a null row (attached repository) and any read error all give an empty
      /// string.
      /// </summary>
      string GetVersion(string what)
      {
         var row = RepositoryDescriptorRow;
         if (row == null)
            return string.Empty;

         try {
            if (!row.IsNull(what))
               return (string)row[what];
         }
         catch {}
         
         return string.Empty;
      }

      /// <summary>
      /// The assignment and the optional single-row commit share one try block, so a failed commit
      /// is also silent.
      /// </summary>
      void SetVersion(string what, string val)
      {
         var row = RepositoryDescriptorRow;
         if (row == null)
            return;
         try {
         row[what] = val;
         if (AutoAccept)
         {
            var rowids = new PnPRowIdArray();
            rowids.AddLast(row.RowId);
            Database.AcceptChanges(rowids);
         }
         } catch {}
      }

      /// <summary>
      /// Target units for the size strings that MakeSizeString builds through
      /// NDToTargetDisplayString. Changing the value clears the cached size strings so they are
      /// rebuilt in the new units; assigning the current value keeps the cache.
      /// </summary>
      public    Units  SizeUnits
      {
         get { return m_ndunits; }
         set 
         { 
            if (value != m_ndunits)
            { 
               m_ndunits = value;
               m_sizemap.Clear(); // invalidate size map
            }
         }
      }


      /* actions */
      public virtual void AcceptChanges()
      {
         Database.AcceptChanges();
         if (StringTable != null && StringTableModified)
         {
            StringTable.SaveStringTables();
            StringTableModified = false;
         }
      }
      /// <summary>
      /// Rolls back the database and cancels string edits if any. When the database reports a
      /// Rejected persist action, databasePersistActionOccurred also releases the prepared filters.
      /// </summary>
      public virtual void RejectChanges()
      {
         Database.RejectChanges();
         if (StringTable != null && StringTableModified)
         {
            StringTable.CancelStringTablesEdit();
            StringTableModified = false;
         }
      }

      /// <summary>
      /// Turning the flag on immediately commits everything pending, including string tables.
      /// Turning it off only stops the per-property commits in Description, ContentType and the
      /// version setters.
      /// </summary>
      public   bool           AutoAccept
      {
         get { return m_bAutoAccept; }
         set 
         { 
            m_bAutoAccept = value; 
            if (m_bAutoAccept)
               AcceptChanges();        
         }
      }
      /// <summary>
      /// Adds the port's detached row to the Port table and commits only that row. It then copies
      /// the row id the database assigned into PortId and detaches the row from the Port object, so
      /// later reads go through the stored id.
      /// </summary>
      public       void        CommitPort(Port port)
      {
         // add to port table
         GetPortTable().Rows.Add(port.Row);
         int rowid = port.Row.RowId;
         PnPRowIdArray rowids = new PnPRowIdArray();
         rowids.AddLast(rowid);
         m_db.AcceptChanges(rowids);
         port.PortId = rowid;
         port.Row = null;
      }

      /// <summary>
      /// Creates an unsaved row of the given class, wraps it in a Part, fills each non-expression
      /// property with its descriptor default (a failing property is skipped) and stamps
      /// CURRENT_VERSION. The part reaches the table only through AddPart; null is returned if Part
      /// construction fails.
      /// </summary>
      public Part NewPart(string partclass)
      {
         var   row = GetPartTable(partclass).NewRow();
         var   rv = CreatePart(row);
         if (rv != null)
         {
            PartDescriptor    desc = GetPartDescriptor(partclass);

            foreach (var name in desc.PropertyNames)
            {
               var prop = desc.GetPartProperty(name, false);
               try
               {
               if (!prop.IsExpression)
                   rv[name] = prop.DefaultValue;
               }
               catch {}
            }
            rv.Version = CURRENT_VERSION;
         }
         return rv;
      }

      /// <summary>
      /// Runs as one edit batch: adds the row to the class table, copies its row id into PartId,
      /// lets the part accept its own pending changes, ends the batch, and finally detaches the
      /// row. Any exception cancels the batch and is rethrown.
      /// </summary>
      public virtual void AddPart(Part part)
      {
         Database.BeginEdits();
         try
         {
            // add to table
            GetPartTable(part.PartType).Rows.Add(part.Row);
            part.PartId = part.Row.RowId;
            part.AcceptChanges();
            Database.EndEdits();
            // The row is detached only after EndEdits succeeds, so on failure the part still holds
            // its row.
            part.Row = null;
         }
         catch
         {
            Database.CancelEdits();
            throw;
         }
      }

      /// <summary>
      /// Looks up the row id in any table; a missing row or any exception gives null.
      /// </summary>
      public Part FindPart(int partid)
      {
         try {
            var row = Database.GetRow(partid);  
            if (row != null)
            {
                  return CreatePart(row);
            }
         }
         catch (Exception) {}
         return null;
         }

      /// <summary>
      /// Prepares one filter on EngineeringItems matching SizeRecordId the first time it is needed,
      /// then only rebinds the GUID on later calls and wraps the first matching row. Any error,
      /// including a failed prepare, gives null.
      /// </summary>
      public Part FindPart(Guid guid)
      {
         try {
            if (m_eiguidfilters == null)
            {
               var engitable  = GetPartTable(EngineeringItemsTableName);
               string what = string.Format("{0}=:GUID", PartGuid);
               m_eiguidfilters = engitable.PrepareFilter(what);
               m_eiguidfilters.Parameters["GUID"].ParamType = typeof(Guid);
            }
            m_eiguidfilters.Parameters["GUID"].Value = guid;
            var rows = m_eiguidfilters.Execute(null, false);
            if (rows != null && rows.Length != 0)
               return CreatePart(rows[0]);
            }
         catch (Exception) {}
         return null;
      }

      /// <summary>
      /// Only drops the cached reference, so the next FindPart(Guid) prepares a new filter.
      /// </summary>
      public void ResetGUIDFilter()
      {
         m_eiguidfilters = null;
      }

      /// <summary>
      /// new Guid throws FormatException for a malformed string; that call is outside the try block
      /// of the Guid overload, so the exception reaches the caller.
      /// </summary>
      public Part FindPart(string guid)
      {
         return FindPart(new Guid(guid));
      }

      // query methods
      public StringCollection PrincipalPartTypes
      {
         // Names of the tables derived directly from EngineeringItems, as reported by that table's
         // DerivedTables.
         get
         {
         return GetPartTable(PartsRepository.EngineeringItemsTableName).DerivedTables;
      }
      }

      /// <summary>
      /// Same lookup for any class: the tables derived from the named one.
      /// </summary>
      public StringCollection GetSubparts(string partname)
      {
         return GetPartTable(partname).DerivedTables;
      }

      /// <summary>
      /// True when table part is of kind type according to PnPTable.IsKindOf.
      /// </summary>
      public bool IsTypeOfPart(string part, string type)
      {
         return GetPartTable(part).IsKindOf(type);
      }
      /// <summary>
      /// A class counts as reducing if it is of kind Reducer or, failing that, if any stored part
      /// of the class has a port whose nominal diameter differs from the part's own. The second
      /// check may scan every part of the class, and the using block disposes the results.
      /// </summary>
      public bool IsReducingPart(string parttype)
      {
         if (IsTypeOfPart(parttype, PartsRepository.Reducer))
            return true;
         using (var res = SelectParts(parttype, null, null as PnPRowIdArray, null))
            return ContainsReducingPart(res);
      }
      /// <summary>
      /// Same port check as IsReducingPart, limited to one part family.
      /// </summary>
      public bool IsReducingPartFamily(string parttype, string pfguid)
      {
            using (var res = SelectPartsByFamilyGuid(parttype, pfguid))
               return ContainsReducingPart(res);
      }

      /// <summary>
      /// Walks the results until the first part with a port whose nominal diameter differs from the
      /// part's own. For example, a 4-inch part with ports of 4 and 3 inches is reducing, while one
      /// with two 4-inch ports is not. Null results give false, and the results are consumed
      /// through NextPart.
      /// </summary>
      public bool ContainsReducingPart(PartQueryResults res)
      {
         bool isreducer = false;
         if (res != null)
         {
               for (Part part = res.NextPart(); part != null; part = res.NextPart())
            {
                  NominalDiameter nd = part.NominalDiameter;
                  foreach (Port p in part.Ports)
                  {
                     if (nd.CompareTo(p.NominalDiameter) != 0)
                     {
                        isreducer = true;
                        break;
                     }
                  }
                  if (isreducer)
                     break;
               }
            }
         return isreducer;
      }

      /// <summary>
      /// GetPartDescriptor treats a PnPException raised by this lookup as an unknown class.
      /// </summary>
      public PnPTable GetPartTable(string partname)
      {
         return Database.Tables[partname];
      }

      public bool PartTypeExists(string partname)
      {
         return Database.Tables.Contains(partname);
      }

      public PnPTable GetPortTable()
      {
         return Database.Tables[PartsRepository.PortTableName];
      }
      /// <summary>
      /// The relationship type MakeSizeString uses to list a part's ports.
      /// </summary>
      public PnPRelationshipType GetPortPortRelationshipType()
      {
         return Database.RelationshipTypes[PartsRepository.PartPortRelationship];
      }


      /* selecting for a given nominal diameter */
      static private  void  SetNominalDiameterParameter(PnPSelectFilter sfilter, NominalDiameter nd)
      {
         // Binds both the nominal diameter and the alternative from GetAlternativeND(null), so the
         // or-filter matches rows stored either way. When there is no alternative, the value
         // itself is bound to the second pair too, which then repeats the first branch.
         var alt = nd.GetAlternativeND(null); // get auto alternative
         sfilter.Parameters["NDV"].Value = nd.Value;
         sfilter.Parameters["NDU"].Value = nd.Units;
         if (alt.IsNull)
            alt = nd;
         sfilter.Parameters["ANDV"].Value = alt.Value;
         sfilter.Parameters["ANDU"].Value = alt.Units;
      }


      /// <summary>
      /// Parameter types must be defined before values are bound; unit strings are limited to 32
      /// characters.
      /// </summary>
      static private  void  DefineNominalDiameterParameters(PnPSelectFilter sfilter)
      {
         sfilter.Parameters["NDV"].ParamType = typeof(double);
         sfilter.Parameters["NDU"].ParamType = typeof(string);
         sfilter.Parameters["NDU"].Length = 32;
         sfilter.Parameters["ANDV"].ParamType = typeof(double);
         sfilter.Parameters["ANDU"].ParamType = typeof(string);
         sfilter.Parameters["ANDU"].Length = 32;
      }

      /// <summary>
      /// Filter text built on first use and shared by every instance; it reads
      /// "NominalDiameter=:NDV and NominalUnit=:NDU or NominalDiameter=:ANDV and
      /// NominalUnit=:ANDU". Because "and" binds tighter than "or", callers that add conditions
      /// wrap it in parentheses.
      /// </summary>
      static private  string     s_ndfilter = null;
      static private  string     NominalDiameterFilter
      {
         get
         {
            if (s_ndfilter == null)
            {
               string   temp = "{0}=:NDV and {1}=:NDU or {2}=:ANDV and {3}=:ANDU";

               s_ndfilter = string.Format(temp, NominalDiameter, NominalUnit, NominalDiameter, NominalUnit);
            }
            return s_ndfilter;
         }
      }

      /// <summary>
      /// Prepared filters keyed by part class, ignoring case. Each is created on first use, reused
      /// with new parameter values, and disposed and cleared by Close and by
      /// ReleasePreparedFilters.
      /// </summary>
      Dictionary<string, PnPSelectFilter> m_ndfilters;
      Dictionary<string, PnPSelectFilter> m_pffilters;
      Dictionary<string, PnPSelectFilter> m_pfndfilters; // part family name
      Dictionary<string, PnPSelectFilter> m_pfidfilters; // part family id
      Dictionary<string, PnPSelectFilter> m_pfidndfilters; // part family id W/ nominal diameter
      PnPSelectFilter                     m_findport;
      PnPSelectFilter                     m_vamapfilter;
      /// <summary>
      /// Single cached filters for StandardBoltLength lookups, one for each combination of columns
      /// that are bound or required to be NULL.
      /// </summary>
      PnPSelectFilter                     m_sbloofilter;
      PnPSelectFilter                     m_sblsofilter;
      PnPSelectFilter                     m_sblssfilter;
      PnPSelectFilter                     m_sblssulfilter;
      PnPSelectFilter                     m_sblosulfilter;
      PnPSelectFilter                     m_sblooulfilter;
      /// <summary>
      /// The one filter FindPart(Guid) reuses for SizeRecordId lookups on EngineeringItems.
      /// </summary>
      PnPSelectFilter                     m_eiguidfilters;

      /// <summary>
      /// Removes only the family-id filter of that class, so the next SelectPartsByFamilyGuid for
      /// it prepares a new one.
      /// </summary>
      public void ClearFilterCache ( string partClass )
      {
         // if exists, then wipe it out
         //
         if ( m_pfidfilters.ContainsKey( partClass ) )
         {
            m_pfidfilters.Remove( partClass );
         }
      }

      /// <summary>
      /// Forces MakeSizeString to rebuild every part's size string on its next request.
      /// </summary>
      public void ClearSizeMap()
      {
         if( this.m_sizemap != null && this.m_sizemap.Count > 0 ) 
            this.m_sizemap.Clear();
      }

      /// <summary>
      /// When mustSort is set, orderby is parsed as comma-separated items, each a name optionally
      /// followed by ASC or DESC in any case. For example, "Weight desc, PartFamilyLongDesc" sorts
      /// by Weight descending and then by family name ascending, and an unrecognised last word
      /// leaves the item ascending. When mustSort is false, orderby is ignored.
      /// </summary>
      public PartQueryResults SelectParts(string partclass, string filter, string orderby, bool mustSort)
      {
         if ( mustSort == true )
         {
            // parser for format string
            string[] items = orderby.Split(',');
            List<PnPSortItem> orderBy = new List<PnPSortItem>(items.Length);
            foreach (string s in items)
            {
               // "COG X desc"
               string[] parts = s.Trim().Split(' ');
               ListSortDirection direction = ListSortDirection.Ascending;
               if (parts.Length > 1)
               {
                  string ds = (parts[parts.Length - 1]).ToUpper().Trim();
                  if (ds.Equals("ASC"))
                  {
                     direction = ListSortDirection.Ascending;
                  }
                  else if (ds.Equals("DESC"))
                  {
                     direction = ListSortDirection.Descending;
                  }
               }

               var newName = parts[0].Trim();

               orderBy.Add(new PnPSortItem(newName, direction));
            }

            return SelectParts(partclass, filter, orderBy);
         }
         else
         {
            return SelectParts( partclass, filter, null as List<PnPSortItem> );
         }
      }
      /// <summary>
      /// The convenience overloads below all end in the five-argument SelectParts with no port
      /// filter, and with no row id restriction and no sort unless given.
      /// </summary>
      public PartQueryResults SelectParts(string partclass, string filter)
      {
         return SelectParts(partclass, filter, null as List<PnPSortItem>);
      }

      public PartQueryResults SelectParts(string partclass, string filter, List<PnPSortItem> orderBy)
      {
         return SelectParts( partclass, filter, null as PnPRowIdArray, orderBy );
      }


      public PartQueryResults SelectParts(string partclass, string filter, PnPRowIdArray rowids, List<PnPSortItem> orderBy)
      {
         return SelectParts( partclass, filter, null, rowids, orderBy );
      }

      /// <summary>
      /// Builds a PartsFilter from the class, part filter, port filter and sort order, prepares it,
      /// runs it against rowids and disposes it in finally, whether it succeeds or throws. Callers
      /// own the returned results and dispose them, as IsReducingPart does with using.
      /// </summary>
      public virtual PartQueryResults SelectParts(string partclass, string filter, string portfilter, PnPRowIdArray rowids, List<PnPSortItem> orderBy)
      {
         PartsFilter       partsFilter = null;
         try
         {
            partsFilter = new PartsFilter(this, partclass, filter, portfilter, orderBy);
            partsFilter.Prepare();
            return partsFilter.Execute(rowids);
         }
         finally
         {
            if (partsFilter != null)
               partsFilter.Dispose();
         }
      }

      /// <summary>
      /// Runs a prepared filter and wraps the rows in single-table results without an index map or
      /// query node; it is virtual so derived repositories can change how results are built.
      /// </summary>
      internal virtual PartQueryResults SelectParts(PnPSelectFilter sfilter, PnPRowIdArray rids)
      {
         return new PartQueryResultsSingle(sfilter.Execute(rids, false), null as Dictionary<int, int>, null as PnPQryNode, this);
      }

      /// <summary>
      /// Returns the raw rows of a prepared filter; it is virtual so derived repositories can
      /// change row selection.
      /// </summary>
      internal virtual PnPRow[] SelectPartRows(PnPSelectFilter sfilter, PnPRowIdArray rids, Dictionary<int, object> hints)
      {
         return sfilter.Execute(rids, false);
      }

      /// <summary>
      /// Groups PipeRunComponent rows, excluding the ValveActuator class, by class, family name and
      /// family id, sorted in that order. It resolves each grouped view row's row id back to a full
      /// database row. It returns null when the table is missing or the view is empty.
      /// </summary>
      public PartQueryResults SelectPartsGroupByPartClassAndFaimlyId()
      {
         PartQueryResults results = null;
         if (Database == null)
            return results;

         string tableName = PipeRunComponentTableName;
         if (!Database.Tables.Contains(tableName))
            return results;

         var spec = new PnPTableQuerySpecification(tableName, string.Format("{0} <> 'ValveActuator'", PnPClassName));

         StringCollection props = new StringCollection();
         props.Add(PnPDatabase.PnPID);
         props.Add(PnPClassName);
         props.Add(PartFamilyGuid);
         props.Add(PartFamilyName);

         StringCollection groupBy = new StringCollection();
         groupBy.Add(PnPClassName);
         groupBy.Add(PartFamilyName);
         groupBy.Add(PartFamilyGuid);

         var sortOrder = new List<PnPSortItem>();
         sortOrder.Add(new PnPSortItem(PnPClassName, ListSortDirection.Ascending));
         sortOrder.Add(new PnPSortItem(PartFamilyName, ListSortDirection.Ascending));
         sortOrder.Add(new PnPSortItem(PartFamilyGuid, ListSortDirection.Ascending));

         var definition = new PnPQueryDefinition(props, spec, null as List<PnPDerivedProperty>, null as string, groupBy, sortOrder);
         var query = new PnPQuery(Database, definition);
         query.Prepare();

         var view = new PnPDataView(query);
         if (view.Count <= 0)
            return results;

         ArrayList rows = new ArrayList();
         foreach (PnPRowView rowView in view)
         {
            int rowid = rowView.RowId;
            var row = Database.GetRow(rowid);
            rows.Add(row);
         }

         results = new PartQueryResultsSingle((PnPRow[])rows.ToArray(typeof(PnPRow)), null as Dictionary<int, int>, null as PnPQryNode, this);
         return results;
      }

      /// <summary>
      /// Uses the per-class filter cached in m_ndfilters, so repeated size queries on one class
      /// only rebind the parameters.
      /// </summary>
      public PartQueryResults SelectParts(string partclass, NominalDiameter nd)
      {
         PnPSelectFilter            sfilter = null;
         if (!m_ndfilters.TryGetValue(partclass, out sfilter))
         {
            sfilter = GetPartTable(partclass).PrepareFilter(NominalDiameterFilter);
            DefineNominalDiameterParameters(sfilter);
            m_ndfilters.Add(partclass, sfilter);
         }

         SetNominalDiameterParameter(sfilter, nd);

         var rows = SelectParts(sfilter, null);

         return rows;
      }

      /// <summary>
      /// Prepared again on every call and disposed by using once the rows are fetched. The
      /// parentheses keep the ND or-clause together, so the filter reads "(ND match or alternative
      /// match) and EndType=:ETY".
      /// </summary>
      public PartQueryResults SelectParts(string partclass, NominalDiameter nd, string endtype)
      {
         var table = GetPartTable(partclass);

         string what = string.Format("({0}) and {1}=:ETY", NominalDiameterFilter, EndCondition);
         using (var sfilter = table.PrepareFilter(what))
         {
            DefineNominalDiameterParameters(sfilter);
            sfilter.Parameters["ETY"].ParamType = typeof(string);
            sfilter.Parameters["ETY"].Length = 255;
            SetNominalDiameterParameter(sfilter, nd);
            sfilter.Parameters["ETY"].Value = endtype;

            var rows = SelectParts(sfilter, null);
            return rows;
         }
      }

      /// <summary>
      /// Filter cached per class in m_pffilters; the family name parameter accepts up to 255
      /// characters.
      /// </summary>
      public PartQueryResults SelectPartsByFamilyName(string partclass, string partfamilyname)
      {
         PnPSelectFilter            sfilter = null;
         if (!m_pffilters.TryGetValue(partclass, out sfilter))
         {
            var table = GetPartTable(partclass);
            string what = PartFamilyName + "=:PFM";
            sfilter = table.PrepareFilter(what);
            // define
            sfilter.Parameters["PFM"].ParamType = typeof(string);
            sfilter.Parameters["PFM"].Length = 255;
            m_pffilters.Add(partclass, sfilter);
         }

         sfilter.Parameters["PFM"].Value = partfamilyname;

         var rows = SelectParts(sfilter, null);
         return rows;
      }

      /// <summary>
      /// Helpers.GuidFromString converts the string before binding. FindPortRowBySizeId shows that
      /// it can also yield DBNull.Value.
      /// </summary>
      public PartQueryResults SelectPartsByFamilyGuid(string partclass, string partfamilyguid)
      {
         PnPSelectFilter            sfilter = null;
         if (!m_pfidfilters.TryGetValue(partclass, out sfilter))
         {
            var table = GetPartTable(partclass);
            string what = string.Format("{0}=:{1}", PartFamilyGuid, "PFM");
            sfilter = table.PrepareFilter(what);
            // define
            sfilter.Parameters["PFM"].ParamType = typeof(Guid);
            m_pfidfilters.Add(partclass, sfilter);
         }

         sfilter.Parameters["PFM"].Value = Helpers.GuidFromString(partfamilyguid);

         var rows = SelectParts(sfilter, null);
         return rows;
      }

      /// <summary>
      /// Combines the family GUID with the nominal diameter filter; the filter is cached per class
      /// in m_pfndfilters.
      /// </summary>
      public PartQueryResults SelectPartByFamilyGuidNominalDiameter(string partclass, string partfamilyguid, NominalDiameter nd)
      {
         PnPSelectFilter            sfilter = null;
         if (!m_pfndfilters.TryGetValue(partclass, out sfilter))
         {
            var table = GetPartTable(partclass);
            string what = string.Format("{0}=:PFM and ({1})", PartFamilyGuid, NominalDiameterFilter);
            sfilter = table.PrepareFilter(what);
            // define
            DefineNominalDiameterParameters(sfilter);
            sfilter.Parameters["PFM"].ParamType = typeof(Guid);
            m_pfndfilters.Add(partclass, sfilter);
         }

         sfilter.Parameters["PFM"].Value = Helpers.GuidFromString(partfamilyguid);
         SetNominalDiameterParameter(sfilter, nd);

         var rows = SelectParts(sfilter, null);
         return rows;
      }
      /// <summary>
      /// Combines the family name with the nominal diameter filter; the filter is cached per class
      /// in m_pfidndfilters.
      /// </summary>
      public PartQueryResults SelectPartByFamilyNameNominalDiameter(string partclass, string partfamilyname, NominalDiameter nd)
      {
         PnPSelectFilter            sfilter = null;
         if (!m_pfidndfilters.TryGetValue(partclass, out sfilter))
         {
            var table = GetPartTable(partclass);
            string what = string.Format("{0}=:PFM and ({1})", PartFamilyName, NominalDiameterFilter);
            sfilter = table.PrepareFilter(what);
            // define
            DefineNominalDiameterParameters(sfilter);
            sfilter.Parameters["PFM"].ParamType = typeof(string);
            sfilter.Parameters["PFM"].Length = 255;
            m_pfidndfilters.Add(partclass, sfilter);
         }

         sfilter.Parameters["PFM"].Value = partfamilyname;
         SetNominalDiameterParameter(sfilter, nd);

         var rows = SelectParts(sfilter, null);
         return rows;
      }

      /// <summary>
      /// Builds a PartsRowSource that exposes part columns together with port columns for up to
      /// nPorts ports, filtered by filter and portfilter, and returns it as a data view. The
      /// overload below also restricts the view to rowIds.
      /// </summary>
      public PnPDataView CreateDataView(string partType, StringCollection partprops, StringCollection portprops, string filter, string portfilter, int nPorts)
      {
         var  source = new PartsRowSource(this, partType, partprops, portprops, filter, portfilter, null, nPorts);
         return new PnPDataView(source);
      }

      public PnPDataView CreateDataView(string partType, StringCollection partprops, StringCollection portprops, string filter, string portfilter, int nPorts, PnPRowIdArray rowIds)
      {
         var  source = new PartsRowSource(this, partType, partprops, portprops, filter, portfilter, null, nPorts);
         return new PnPDataView(source, null, rowIds);
      }

      // valve actuator map
      public    ValveActuatorMapEntry[]     SelectValveActuatorMapEntries(Guid valveBodyFamilyId)
      {
         var    filter = m_vamapfilter;
         if (filter == null)
         {
            var table = GetPartTable(ValveActuatorMapTable);
            string what = string.Format("{0}=:VPFID", ValvePartFamilyId);
            filter = table.PrepareFilter(what);
            filter.Parameters["VPFID"].ParamType = typeof(Guid);
            m_vamapfilter = filter;
         }

         filter.Parameters["VPFID"].Value = valveBodyFamilyId;
         PnPRow[]       rows = filter.Execute();

         return CollectValveActuatorMapEntries(rows);
      }

      /// <summary>
      /// Reads every map row without a filter.
      /// </summary>
      public  ValveActuatorMapEntry[]  SelectValveActuatorMapEntries()
      {
         var rows = GetPartTable(ValveActuatorMapTable).Select(null, null, false);
         return CollectValveActuatorMapEntries(rows);
      }

      /// <summary>
      /// Turns each map row into an entry of valve family id, actuator size id and nominal diameter
      /// range. A NULL upper bound collapses the range to its lower bound: From 2 with To NULL
      /// gives the range 2 to 2.
      /// </summary>
      internal ValveActuatorMapEntry[] CollectValveActuatorMapEntries(PnPRow[] rows)
      {
         ArrayList      entries = new ArrayList();
         foreach (var row in rows)
         {
            Guid     vpfid = (Guid)row[ValvePartFamilyId];
            Guid     apsid = (Guid)row[ActuatorPartSizeId];
            NominalDiameter  ndf = new NominalDiameter(ValveNominalDiameterFrom, NominalUnit, row);
            NominalDiameter  ndt = new NominalDiameter(ValveNominalDiameterTo, NominalUnit, row);
            if (ndt.IsNull)
               ndt = ndf;
            var  entry = new ValveActuatorMapEntry(vpfid, apsid, ndf, ndt);
            entries.Add(entry);
         }

         return (ValveActuatorMapEntry[])entries.ToArray(typeof(ValveActuatorMapEntry));
      }

      /// <summary>
      /// Builds the filter text so that an empty std or size matches only rows where that column is
      /// NULL instead of binding an empty string. For example, bStd null and bSize "M16" give
      /// "LengthUnit=:BUNIT and BoltCompatibleStd Is Null and BoltSize=:BSIZE and
      /// StandardLength=:BLEN". The filter is prepared on each call because its text varies, and a
      /// null unit is bound as an empty string.
      /// </summary>
      public bool hasStandardBoltLengthEntry(string bStd, string bSize, double bLength, string blUnit)
      {
         bool exists = false;
         var table = GetPartTable(StandardBoltLength);
         string cstd;
         string csize;
         if (string.IsNullOrEmpty(bStd))
            cstd = BoltCompatibleStd + " Is Null";
         else
            cstd = "BoltCompatibleStd=:BSTD";
            
         if (string.IsNullOrEmpty(bSize))
            csize = BoltSize + " Is Null";
         else
            csize = "BoltSize=:BSIZE";

         string     what = "LengthUnit=:BUNIT and {0} and {1} and StandardLength=:BLEN";

         what = string.Format(what, cstd, csize);
         var    filter = table.PrepareFilter(what);
         filter.Parameters["BUNIT"].ParamType = typeof(string);
         filter.Parameters["BUNIT"].Value = blUnit ?? string.Empty;
         filter.Parameters["BLEN"].ParamType = typeof(double);
         filter.Parameters["BLEN"].Value = bLength;
         // BSTD and BSIZE are defined only when they appear in the filter text, which is exactly
         // when their argument is non-empty.
         if (!string.IsNullOrEmpty(bStd))
         {
            filter.Parameters["BSTD"].ParamType = typeof(string);
            filter.Parameters["BSTD"].Value = bStd;
         }
         if (!string.IsNullOrEmpty(bSize))
         {
            filter.Parameters["BSIZE"].ParamType = typeof(string);
            filter.Parameters["BSIZE"].Value = bSize;
         }
         var rows = filter.Execute();
         
         if (rows != null && rows.Length != 0)
            exists = true;

         return exists;
      }

      /// <summary>
      /// Returns a DataTable of the distinct BoltCompatibleStd/LengthUnit pairs in
      /// StandardBoltLength.
      /// </summary>
      public DataTable GetStandardBoltStdDefinitions()
      {
         var    sortOrder = new List<PnPSortItem>();
         sortOrder.Add(new PnPSortItem(PartsRepository.BoltCompatibleStd, /*ASC*/ListSortDirection.Ascending));
         var    table = GetPartTable(StandardBoltLength);
         var    pt = new StringCollection();

         pt.Add(BoltCompatibleStd);
         pt.Add(LengthUnit);

         var rtv = table.SelectDistinct(pt, null, null);
         return rtv;
      }

      /// <summary>
      /// Rows for the given unit and std (NULL std when bStd is empty), sorted by bolt size and
      /// then by length, with a filter prepared on each call.
      /// </summary>
      public PnPRow[]   GetStandardBoltLengthEntrys(string bStd, string  blUnit)
      {
         var    table = GetPartTable(StandardBoltLength);
         string cond;
         if (string.IsNullOrEmpty(bStd))
            cond = BoltCompatibleStd + " Is Null";
         else
            cond = "BoltCompatibleStd=:BSTD";

         string     what = "LengthUnit=:BUNIT and {0}";

         what = string.Format(what, cond);
         var    sortOrder = new List<PnPSortItem>();
         sortOrder.Add(new PnPSortItem(PartsRepository.BoltSize, /*ASC*/ListSortDirection.Ascending));
         sortOrder.Add(new PnPSortItem(PartsRepository.StandardLength, /*ASC*/ListSortDirection.Ascending));

         var    filter = table.PrepareFilter(what, sortOrder);
         filter.Parameters["BUNIT"].ParamType = typeof(string);
         filter.Parameters["BUNIT"].Value = blUnit ?? string.Empty;
         if (!string.IsNullOrEmpty(bStd))
         {
            filter.Parameters["BSTD"].ParamType = typeof(string);
            filter.Parameters["BSTD"].Value = bStd;
         }
         var row = filter.Execute();

         return row;
      }

      /// <summary>
      /// Same as the two-argument overload but also matches bolt size (NULL when bSize is empty),
      /// sorted by std and then by size.
      /// </summary>
      public PnPRow[]   GetStandardBoltLengthEntrys(string bStd, string bSize, string blUnit)
      {
         var    table = GetPartTable(StandardBoltLength);
         string cond;
         if (string.IsNullOrEmpty(bStd))
            cond = BoltCompatibleStd + " Is Null";
         else
            cond = "BoltCompatibleStd=:BSTD";

         string cond1;
         if (string.IsNullOrEmpty(bSize))
            cond1 = BoltSize + " Is Null";
         else
            cond1 = "BoltSize=:BSIZE";

         string     what = "LengthUnit=:BUNIT and {0} and {1}";
         what = string.Format(what, cond, cond1);
            var    sortOrder = new List<PnPSortItem>();
         sortOrder.Add(new PnPSortItem(PartsRepository.BoltCompatibleStd, /*ASC*/ListSortDirection.Ascending));
         sortOrder.Add(new PnPSortItem(PartsRepository.BoltSize, /*ASC*/ListSortDirection.Ascending));
            var    filter = table.PrepareFilter(what, sortOrder);
         filter.Parameters["BUNIT"].ParamType = typeof(string);
         filter.Parameters["BUNIT"].Value = blUnit ?? string.Empty;
         if (!string.IsNullOrEmpty(bStd))
         {
            filter.Parameters["BSTD"].ParamType = typeof(string);
            filter.Parameters["BSTD"].Value = bStd;
         }
         if (!string.IsNullOrEmpty(bSize))
         {
            filter.Parameters["BSIZE"].ParamType = typeof(string);
            filter.Parameters["BSIZE"].Value = bSize;
         }
         var row = filter.Execute();

         return row;
      }

      /// <summary>
      /// Matches generic entries only, meaning rows where both size and std are NULL, for the given
      /// unit and length, using the cached m_sblooulfilter.
      /// </summary>
      public PnPRow[]  FindStandardBoltLengthEntry(double bLength, string blUnit)
      {
         var    filter = m_sblooulfilter;
         if (filter == null)
         {
            var table = GetPartTable(StandardBoltLength);
            string     temp = "{0} IS NULL and {1} IS NULL and {2}=:BUNIT and {3}=:BLEN";
            var what = string.Format(temp, BoltSize, BoltCompatibleStd, LengthUnit, StandardLength);
            filter = table.PrepareFilter(what);
            filter.Parameters["BUNIT"].ParamType = typeof(string);
            filter.Parameters["BLEN"].ParamType = typeof(double);
            m_sblooulfilter = filter;
         }

         filter.Parameters["BLEN"].Value = bLength;
         filter.Parameters["BUNIT"].Value = blUnit;
         var row = filter.Execute();

         return row;
      }

      /// <summary>
      /// With a size, matches size-specific entries that have no std; with an empty size, falls
      /// back to the generic lookup above.
      /// </summary>
      public PnPRow[]  FindStandardBoltLengthEntry(string bSize, double bLength, string blUnit)
      {
         PnPRow[] row = null;
         if (!string.IsNullOrEmpty(bSize))
         {
            var    filter = m_sblosulfilter;
            if (filter == null)
            {
               var table = GetPartTable(StandardBoltLength);
               string     temp = "{0}=:BSIZE and {1} IS NULL and {2}=:BUNIT and {3}=:BLEN";
               var what = string.Format(temp, BoltSize, BoltCompatibleStd, LengthUnit, StandardLength);
               filter = table.PrepareFilter(what);
               filter.Parameters["BSIZE"].ParamType = typeof(string);
               filter.Parameters["BUNIT"].ParamType = typeof(string);
               filter.Parameters["BLEN"].ParamType = typeof(double);
               m_sblosulfilter = filter;
            }

            filter.Parameters["BSIZE"].Value = bSize;
            filter.Parameters["BLEN"].Value = bLength;
            filter.Parameters["BUNIT"].Value = blUnit;
            row = filter.Execute();
         }
         else
         {
            row = FindStandardBoltLengthEntry(bLength, blUnit);
         }

         return row;
      }

      /// <summary>
      /// The lookups cascade by which arguments are given: with a std, the size, std, unit and
      /// length must all match; without one, the call drops to the size-only overload, which in
      /// turn drops to the generic one when size is also empty.
      /// </summary>
      public PnPRow[]  FindStandardBoltLengthEntry(string bStd, string bSize, double bLength, string blUnit)
      {
         PnPRow[] row = null;
         if (!string.IsNullOrEmpty(bStd))
         {
            var    filter = m_sblssulfilter;
            if (filter == null)
            {
               var table = GetPartTable(StandardBoltLength);
               string     temp = "{0}=:BSIZE and {1}=:BSTD and {2}=:BUNIT and {3}=:BLEN";
               var what = string.Format(temp, BoltSize, BoltCompatibleStd, LengthUnit, StandardLength);
               filter = table.PrepareFilter(what);
               filter.Parameters["BSIZE"].ParamType = typeof(string);
               filter.Parameters["BSTD"].ParamType = typeof(string);
               filter.Parameters["BUNIT"].ParamType = typeof(string);
               filter.Parameters["BLEN"].ParamType = typeof(double);
               m_sblssulfilter = filter;
            }

            filter.Parameters["BSIZE"].Value = bSize;
            filter.Parameters["BSTD"].Value = bStd;
            filter.Parameters["BLEN"].Value = bLength;
            filter.Parameters["BUNIT"].Value = blUnit;
            row = filter.Execute();
         }
         else
         {
            row = FindStandardBoltLengthEntry(bSize, bLength, blUnit);
         }

         return row;
      }

      /// <summary>
      /// Public access to CreatePart, so it returns null when the Part cannot be built.
      /// </summary>
      public Part CreatePartFromRow(PnPRow row)
      {
         return CreatePart(row);
      }

      /// <summary>
      /// All lengths, in any unit, for an exact size and std pair; the filter is cached in
      /// m_sblssfilter.
      /// </summary>
      public PnPRow[] SelectStandardBoltLengthEntry(string bStd, string bSize)
      {
         var    filter = m_sblssfilter;
         if (filter == null)
         {
            var table = GetPartTable(StandardBoltLength);
            string     temp = "{0}=:BSIZE and {1}=:BSTD";
            var what = string.Format(temp, BoltSize, BoltCompatibleStd);
            filter = table.PrepareFilter(what);
            filter.Parameters["BSIZE"].ParamType = typeof(string);
            filter.Parameters["BSTD"].ParamType = typeof(string);
            m_sblssfilter = filter;
         }

         filter.Parameters["BSIZE"].Value = bSize;
         filter.Parameters["BSTD"].Value = bStd;
         var row = filter.Execute();

         return row;
      }

      /// <summary>
      /// All lengths for a size among entries with no std.
      /// </summary>
      public PnPRow[] SelectStandardBoltLengthEntry(string bSize)
      {
         var    filter = m_sblsofilter;
         if (filter == null)
         {
            var table = GetPartTable(StandardBoltLength);
            string     temp = "{0}=:BSIZE and {1} IS NULL";
            var what = string.Format(temp, BoltSize, BoltCompatibleStd);
            filter = table.PrepareFilter(what);
            filter.Parameters["BSIZE"].ParamType = typeof(string);
            m_sblsofilter = filter;
         }

         filter.Parameters["BSIZE"].Value = bSize;
         var row = filter.Execute();

         return row;
      }

      /// <summary>
      /// All generic entries, where both size and std are NULL.
      /// </summary>
      public PnPRow[] SelectStandardBoltLengthEntry()
        {
            var filter = m_sbloofilter;
            if (filter == null)
            {
                var table = GetPartTable(StandardBoltLength);
                string temp = "{0} IS NULL and {1} IS NULL";
                var what = string.Format(temp, BoltSize, BoltCompatibleStd);
                filter = table.PrepareFilter(what);
                m_sbloofilter = filter;
            }

            var row = filter.Execute();

            return row;
        }

        /// <summary>
        /// Finds a port row by SizeRecordId. It first tries m_portIndex (GUID to row id) and checks
        /// that the row still exists; otherwise it runs a port filter prepared on first use and
        /// records the first match in the index. A stale index entry is simply looked up again and
        /// overwritten, and an unparseable id gives null.
        /// </summary>
        internal PnPRow FindPortRowBySizeId(string sizeid)
        {
            object guid = Helpers.GuidFromString(sizeid);
            if (guid == DBNull.Value)
                return null;

            int portId = 0;
            PnPRow row = null;
            if (m_portIndex.TryGetValue((Guid)guid, out portId))
            {
                row = Database.GetRow(portId);
                if (row != null)
                    return row;
            }

            if (m_findport == null)
            {
                var table = GetPortTable();
                string what = string.Format("{0}=:SR", PartGuid);
                m_findport = table.PrepareFilter(what);
                m_findport.Parameters["SR"].ParamType = typeof(Guid);
            }

            m_findport.Parameters["SR"].Value = (Guid)guid;
            var rows = m_findport.Execute(null, true);
            if (rows == null || rows.Length == 0)
                return null;

            row = rows[0];
            m_portIndex[(Guid)guid] = row.RowId;

            return row;
        }

      /// <summary>
      /// The getter throws ObjectDisposedException before a database is bound or after Close, which
      /// is why most members fail that way on a closed repository.
      /// </summary>
      public PnPDatabase Database
      {
         get 
         { 
            if (m_db == null) 
               throw new ObjectDisposedException(typeof(PnPDatabase).ToString());
            return m_db;
         }
         internal set { m_db = value; }
      }

      /// <summary>
      /// Returns the localized class name from the string table, falling back to the raw type name
      /// when there is no table or no entry.
      /// </summary>
      public string GetPartTypeDisplayName(string parttype)
      {
         if (StringTable == null)
            return parttype;

         string      text = string.Empty;
         Boolean     retVal = StringTable.FindLocalizedString(AppStringTableReader.StringTableType.Class, parttype, string.Empty, ref text);

         if (retVal == true)
            return text;

         return parttype;
      }

      /* getting part properties */
      public StringCollection GetPartPropertyNames(string partclass, bool bLocal)
      {
         // This overload keeps hidden properties.
         return GetPartPropertyNames(partclass, bLocal, false);
      }

      /// <summary>
      /// bLocal selects desc.LocalPropertyNames instead of desc.PropertyNames and is passed on to
      /// GetPartProperty for the hidden check. The method returns a new collection, or null for an
      /// unknown class.
      /// </summary>
      public StringCollection GetPartPropertyNames(string partclass, bool bLocal, bool bExcludeHidden)
      {
         PartDescriptor desc = GetPartDescriptor(partclass);
         if (desc != null)
         {
            StringCollection strs = new StringCollection();
            if (bLocal)
            {
               foreach (var s in desc.LocalPropertyNames)
               {
                  if (bExcludeHidden)
                  {
                     PartProperty prop = desc.GetPartProperty(s, bLocal);
                     if (!prop.IsHidden)
                        strs.Add(s);
                  }
                  else
                     strs.Add(s);
               }
            }
            else
            {
               foreach (var s in desc.PropertyNames)
               {
                  if (bExcludeHidden)
                  {
                     PartProperty prop = desc.GetPartProperty(s, bLocal);
                     if (!prop.IsHidden)
                        strs.Add(s);
                  }
                  else
                     strs.Add(s);
               }
            }
            return strs;
         }
         return null;
         }

      /// <summary>
      /// Returns the descriptor's own PortPropertyNames collection, whereas the overload below
      /// builds a new one.
      /// </summary>
      public StringCollection GetPortPropertyNames(string partclass)
      {
         PartDescriptor desc = GetPartDescriptor(partclass);
         if (desc != null)
            return desc.PortPropertyNames;
         return null;
         }

      public StringCollection GetPortPropertyNames(string partclass, bool bExcludeHidden)
      {
         PartDescriptor desc = GetPartDescriptor(partclass);
         if (desc != null)
         {
            StringCollection strs = new StringCollection();

            foreach (var s in desc.PortPropertyNames)
            {
               if (bExcludeHidden)
               {
                  PartProperty prop = desc.GetPortProperty(s);
                  if (!prop.IsHidden)
                     strs.Add(s);
               }
               else
                  strs.Add(s);
            }
            return strs;
         }
         return null;
      }

      /// <summary>
      /// Both property getters return null when the class has no descriptor.
      /// </summary>
      public PartProperty GetPartProperty(string partclass, string propname, bool bLocal)
      {
         PartDescriptor desc = GetPartDescriptor(partclass);
         if (desc != null)
         {
            return desc.GetPartProperty(propname, bLocal);
         }
         return null;
      }

               
      public PartProperty GetPortProperty(string partclass, string propname)
      {
         PartDescriptor desc = GetPartDescriptor(partclass);
         if (desc != null)
         {
            return desc.GetPortProperty(propname);
         }
         return null;
      }

      /* updating part properties */
      public void AddPartProperty(string partclass, PartProperty propdef)
      {
         // Throws PartTypeNotExists for an unknown class. After the descriptor adds the property,
         // every cached descriptor is dropped, not just this class's, so all classes are rebuilt
         // from their tables on next access.
         var desc = GetPartDescriptor(partclass);
         if (desc == null)
            throw new PartRepositoryException(ErrorStatus.PartTypeNotExists);

         desc.AddPartProperty(propdef);
         m_partdesc.Clear();
      }

      public void RemovePartProperty(string partclass, string name)
      {
         // Same flow as AddPartProperty: it throws for an unknown class and clears the whole
         // descriptor cache afterwards.
         var desc = GetPartDescriptor(partclass);
         if (desc == null)
            throw new PartRepositoryException(ErrorStatus.PartTypeNotExists);
         
         desc.RemovePartProperty(name);
         m_partdesc.Clear();
      }



      /// <summary>
      /// Looks in AllColumns and returns null when either the class or the column is missing.
      /// </summary>
      public PnPColumn GetPartColumn(string partclass, string propname)
      {
         if (Database.Tables.Contains(partclass))
         {
            var tab = GetPartTable(partclass);
            if (tab.AllColumns.Contains(propname))
               return tab.AllColumns[propname];
         }
         return null;
      }
      public PnPColumn GetPortColumn(string propname)
      {
         var tab = GetPortTable();
         if (tab.AllColumns.Contains(propname))
            return tab.AllColumns[propname];
         return null;
      }

      /// <summary>
      /// Every distinct size used by any part in EngineeringItems.
      /// </summary>
      public NominalDiameter[] GetNominalSizes()
      {
         return GetPartTypeNominalSizes(EngineeringItemsTableName);
      }

      /// <summary>
      /// Collects the distinct (ND, unit) pairs of the class, skips NULL diameters and sorts them
      /// with NominalDiameter's own ordering. Because the pairs are distinct, a value stored with
      /// two different units gives two entries.
      /// </summary>
      public NominalDiameter[] GetPartTypeNominalSizes(string parttype)
      {
         var    table = this.GetPartTable(parttype);
         StringCollection  propnames = new StringCollection();
         propnames.Add(NominalDiameter);
         propnames.Add(NominalUnit);
         var rows = table.SelectDistinct(propnames, null, null);
         ArrayList sizes = new ArrayList();
         foreach (DataRow row in rows.Rows)
         {
            if (!row.IsNull(NominalDiameter))
            {
               sizes.Add(new NominalDiameter(row));
            }
         }
         sizes.Sort();
            return (NominalDiameter[])sizes.ToArray(typeof(NominalDiameter));
      }

      /// <summary>
      /// Splits the text at the first "::::" into body type and alignment: "Gate::::Inline" gives
      /// Gate and Inline, while "Gate" alone gives Gate with an empty alignment. Null or empty
      /// input gives null.
      /// </summary>
      public static ValveSubTypeInfo BuildValveSubTypeInfo(string strSubType)
      {
         if (string.IsNullOrEmpty(strSubType))
            return null;

         string bodyType = string.Empty;
         string alignment = string.Empty;
         string separator = "::::";
         int pos = strSubType.IndexOf(separator, StringComparison.Ordinal);
         if (pos == -1)
            bodyType = strSubType;
         else
         {
            bodyType = strSubType.Substring(0, pos);
            alignment = strSubType.Remove(0, pos + separator.Length);
         }
         return new ValveSubTypeInfo(bodyType, alignment);
      }

      /// <summary>
      /// Returns null for a null or empty collection; otherwise returns one info per parsable
      /// entry, skipping empty strings.
      /// </summary>
      public static List<ValveSubTypeInfo> BuildValveSubTypeInfos(StringCollection strSubTypes)
      {
         if (strSubTypes == null || strSubTypes.Count <= 0)
            return null;

         List<ValveSubTypeInfo> infos = new List<ValveSubTypeInfo>();
         foreach (string s in strSubTypes)
         {
            ValveSubTypeInfo info = BuildValveSubTypeInfo(s);
            if (info != null)
               infos.Add(info);
         }
         return infos;
      }

      /// <summary>
      /// A null row fails, and a missing or empty sub-type list lets every row pass. Otherwise both
      /// body type and alignment must match one entry, ignoring case. A NULL column becomes an
      /// empty string through DBNull's ToString, so the entry "Gate" matches rows with body Gate
      /// and no alignment.
      /// </summary>
      private bool IsValveSizeValid(List<ValveSubTypeInfo> infos, DataRow row)
      {
         if (row == null)
            return false;
         if (infos == null || infos.Count <= 0)
            return true;

         bool valid = false;
         string bodyType = row[ValveBodyType].ToString();
         string alignment = row[ValveAlignment].ToString();
         foreach (ValveSubTypeInfo info in infos)
         {
            if (info != null)
            {
               string infoBodyType = info.ValveBodyType;
               string infoAlignment = info.ValveAlignment;
               if (string.Compare(infoBodyType, bodyType, StringComparison.OrdinalIgnoreCase) == 0
                  && string.Compare(infoAlignment, alignment, StringComparison.OrdinalIgnoreCase) == 0)
               {
                  valid = true;
                  break;
               }
            }
         }
         return valid;
      }

      /// <summary>
      /// The distinct rows also cover body type and alignment, so one size appears once for each
      /// combination that passes IsValveSizeValid.
      /// </summary>
      public NominalDiameter[] GetValveNominalSizes(StringCollection strSubTypes)
      {
         var    table = this.GetPartTable(Valve);
         StringCollection  propnames = new StringCollection();
         propnames.Add(NominalDiameter);
         propnames.Add(NominalUnit);
         propnames.Add(ValveBodyType);
         propnames.Add(ValveAlignment);
         var infos = BuildValveSubTypeInfos(strSubTypes);
         var rows = table.SelectDistinct(propnames, null, null);
         ArrayList sizes = new ArrayList();
         foreach (DataRow row in rows.Rows)
         {
            if (!row.IsNull(NominalDiameter) && IsValveSizeValid(infos, row))
            {
               sizes.Add(new NominalDiameter(row));
            }
         }
         sizes.Sort();
         return (NominalDiameter[])sizes.ToArray(typeof(NominalDiameter));
      }

      /// <summary>
      /// The family id is written into the filter as a SQL literal through ToSQLLiteral; a
      /// malformed id makes new Guid throw FormatException.
      /// </summary>
      public NominalDiameter[] GetPartTypePartFamilyIDNominalSizes(string parttype, string partFamilyId)
      {
         var    table = this.GetPartTable(parttype);
         StringCollection  propnames = new StringCollection();
         propnames.Add(NominalDiameter);
         propnames.Add(NominalUnit);
         string filter = string.Format("{0}={1}", PartFamilyGuid, PnPDatabase.ToSQLLiteral(new Guid(partFamilyId)));
         var rows = table.SelectDistinct(propnames, filter, null);
         ArrayList sizes = new ArrayList();
         foreach (DataRow row in rows.Rows)
         {
            if (!row.IsNull(NominalDiameter))
            {
               sizes.Add(new NominalDiameter(row));
            }
         }
         sizes.Sort();
         return (NominalDiameter[])sizes.ToArray(typeof(NominalDiameter));
      }

      /// <summary>
      /// Formats the Size text of each distinct (ND, unit, Size) row of the class, optionally
      /// limited to one family, with Part.FormatSizeDisplay into targetUnit, using the row's ND
      /// units as the native units. Rows without an ND or a Size are skipped, and an empty
      /// partFamilyId means no filter.
      /// </summary>
      public StringCollection GetPartTypeSizes(string parttype, string partFamilyId, Units targetUnit, bool bIncludeNativeString)
      {
         var table = GetPartTable(parttype);
         StringCollection propnames = new StringCollection();
         propnames.Add(NominalDiameter);
         propnames.Add(NominalUnit);
         propnames.Add(PartsRepository.SizePropertyName);
         string filter = string.Empty;
         if (!string.IsNullOrEmpty(partFamilyId))
            filter = string.Format("{0}={1}", PartFamilyGuid, PnPDatabase.ToSQLLiteral(new Guid(partFamilyId)));         

         var strs = new StringCollection();

         using (PartQueryResults partRes = SelectParts(parttype, filter))
         {
            DataTable rows = table.SelectDistinct(propnames, filter, null);
            foreach (DataRow row in rows.Rows)
            {
               if (!row.IsNull(NominalDiameter))
               {
                  NominalDiameter nd = new NominalDiameter(row);
                  if (!row.IsNull(SizePropertyName))
                  {
                     var x = Part.FormatSizeDisplay((string)row[SizePropertyName], targetUnit, bIncludeNativeString, nd.EUnits);
                     strs.Add(x);
                  }
               }
            }
         }
         return strs;
   }

   /// <summary>
   /// Distinct non-NULL class names found in EngineeringItems.
   /// </summary>
   public StringCollection GetAvailablePartTypes()
   {
      var table = this.GetPartTable(EngineeringItemsTableName);
      StringCollection propnames = new StringCollection();
      propnames.Add(PnPClassName);
      var rows = table.SelectDistinct(propnames, null, null);
      StringCollection partTypes = new StringCollection();
      foreach (DataRow row in rows.Rows)
      {
         if (!row.IsNull(PnPClassName))
         {
            partTypes.Add((string)row[PnPClassName]);
         }
      }
      return partTypes;
   }

   /// <summary>
   /// Distinct non-NULL part categories, each converted to lower case.
   /// </summary>
   public StringCollection GetAvailablePartCategories()
   {
      var table = this.GetPartTable(EngineeringItemsTableName);
      StringCollection propnames = new StringCollection();
      propnames.Add(PartCategory);
      var rows = table.SelectDistinct(propnames, null, null);
      StringCollection cats = new StringCollection();
      foreach (DataRow row in rows.Rows)
      {
         if (!row.IsNull(PartCategory))
         {
            cats.Add(((string)row[PartCategory]).ToLower());
         }
      }
      return cats;
   }

   /// <summary>
   /// Clones a family within this repository; see ClonePartsFamilyTo.
   /// </summary>
   public Part[] ClonePartsFamily(string partfamilyguid, Dictionary<string, string> guidMap = null)
   {
      return ClonePartsFamilyTo(partfamilyguid, this, guidMap);
   }

   /// <summary>
   /// Copies every EngineeringItems part of the family into rep under one new family GUID shared by
   /// all copies, giving each copy new port identities. The copies come from NewPart and are not
   /// yet stored, so the caller must AddPart each one. When guidMap is given, each new part GUID
   /// maps to its source part GUID.
   /// </summary>
   public Part[] ClonePartsFamilyTo(string partfamilyguid, PartsRepository rep, Dictionary<string,string> guidMap)
   {
      Part part = null;
      PartQueryResults results = this.SelectPartsByFamilyGuid(EngineeringItemsTableName, partfamilyguid);
      string newFamilyGuid = Guid.NewGuid().ToString();
      ArrayList ar = new ArrayList();
      while ((part = results.NextPart()) != null)
      {
         Part newpart = rep.NewPart(part, newFamilyGuid, true);
         ar.Add(newpart);
         
         // add to the map, if we are asked to do so
         //
         if ( guidMap != null )
         {
            guidMap[ newpart.PartGuid ] = part.PartGuid;
         }
      }           
      return (Part[])ar.ToArray(typeof(Part));
   }

   /// <summary>
   /// Creates an unsaved part of the same class in this repository. It copies the non-expression
   /// properties known to this repository's descriptor, the version, the geometry settings and each
   /// port with its properties; a port property that fails to copy is skipped.
   /// </summary>
   public Part NewPart(Part part, string newFamilyGuid, bool newportidentity)
   {
      var newp = this.NewPart(part.PartType);
      foreach (string prop in part.PropertyNames)
      {
         PartProperty pp = this.GetPartProperty(part.PartType, prop, false);
         if (pp != null && !pp.IsExpression)
         {
            newp[prop] = part[prop];
         }
      }
            
      newp.Version = part.Version;

      // copy Geometry
      newp.Geometry.Definition = part.Geometry.Definition; // copy implicitly
      newp.Geometry.Domain = part.Geometry.Domain;
      newp.Geometry.Name = part.Geometry.Name;

      // copy port
      foreach (var port in part.Ports)
      {
         var newport = newp.NewPort(port.Name);
         foreach (var portprop in port.PropertyNames)
         {
            try
            {
               newport[portprop] = port[portprop];
            }
            catch {}
            }
         // With newportidentity, each copied port gets a fresh SizeRecordId and the part takes the
         // first port's GUID: source ports become g1 and g2 and the part GUID becomes g1. Without
         // it, the copied GUIDs are kept.
         if (newportidentity)
         {
            string portguid = Guid.NewGuid().ToString();
            newport[PartGuid] = portguid;
            if (newp.Ports.Count == 0)
            {
               // set part guid as same as first port
               newp.PartGuid = portguid;
            }
         }

         newp.Ports.Add(newport);
      }

      // A source without ports still gets a fresh part GUID when new identities are requested.
      if (part.Ports.Count == 0 & newportidentity)
      {
         newp.PartGuid = System.Guid.NewGuid().ToString();
      }

      // An empty newFamilyGuid keeps the family id copied from the source.
      if (!string.IsNullOrEmpty(newFamilyGuid))
      {
         newp[PartFamilyGuid] = newFamilyGuid;
      }

      return newp;
   }

      /* methods to treat a part repository database file. */
      //// initialize a new database with this repository type
      internal void InitizeRepository(PnPDatabase db, string name, string type)
      {
         // Binds db and writes the name, a new braced GUID id and the type into the descriptor,
         // creating the row if the table is empty. It records the row id, commits the whole
         // database and then hooks the event handlers.
         Database = db;

         var    repdesc = RepositoryDescriptorTable;
         var rows = repdesc.Select(null, null, true);
         PnPRow comprow = null;
         bool   newd = false;
         if (rows == null || rows.Length == 0)
         {
            comprow =repdesc.NewRow();
            newd = true;
         }
         else
            comprow = rows[0];

         /* descriptor */
         comprow[RepositoryDescriptorName] = name;
         comprow[RepositoryDescriptorID] = System.Guid.NewGuid().ToString("B");
         comprow[RepositoryDescriptorType] = type;
         if (newd)
             repdesc.Rows.Add(comprow);
         // The row id is read after a new row has been added to the table.
         m_rid = comprow.RowId;

         Database.AcceptChanges();

         AddDatabaseEventHandler();
      }

      PnPTable RepositoryDescriptorTable
      {
         get
         {
         return Database.Tables[RepositoryDescriptorTableName];
      }
      }
      /// <summary>
      /// Returns null for attached repositories, so the descriptor properties fall back to empty
      /// values. Otherwise it throws ObjectDisposedException when no descriptor id is recorded
      /// (before binding or after Close) and MissingRepositoryDescriptor when the row no longer
      /// exists.
      /// </summary>
      PnPRow RepositoryDescriptorRow
      {
         get 
         {
            if (m_bAttached)
            return null;

         if (m_rid <= 0)
            throw new ObjectDisposedException(typeof(PnPRow).ToString());

         var row = RepositoryDescriptorTable.Rows.Find(m_rid);
            if (row == null)
               throw new PartRepositoryException(ErrorStatus.MissingRepositoryDescriptor);

            return row;
      }
      }

      /* part cache */
      public void ClearPartPropertyCache(string name)
      {
         // Drops one class's cached descriptor; the next GetPartDescriptor call rebuilds it from
         // the table.
         if (m_partdesc.ContainsKey(name))
            m_partdesc.Remove(name);
      }
      public  void  ClearAllPartsCache()
      {
         if (m_partdesc != null)
            m_partdesc.Clear();
      }
      /// <summary>
      /// Clears only the family-id filters, leaving the other filter caches in place.
      /// </summary>
      public void ClearAllFilterCache()
      {
         if (m_pfidfilters != null)
            m_pfidfilters.Clear();
      }
      

      /* internal methods */
      internal PartDescriptor GetPartDescriptor(string name)
      {
         // Cache lookup that ignores case; on a miss it builds a descriptor from the class table
         // and caches it. An unknown class, signalled by a PnPException from the table lookup,
         // returns null and is not cached, so later calls try again.
         PartDescriptor        desc = null;
         if (!m_partdesc.TryGetValue(name, out desc))
         {
            PnPTable        table = null;
            try
            {
            table = GetPartTable(name);
         }
            catch (PnPException)
            {
               table = null;
            }
            if (table != null)
            {
               desc = new PartDescriptor(this);
               desc.Initialize(table);
               m_partdesc.Add(name, desc);
            }
         }
         return desc;
      }

      internal string MakeSizeString(Part part)
      {
         return MakeSizeString(part.PartId);
      }
      /// <summary>
      /// Builds a part's size text from its own ND and then appends the port NDs, in the order the
      /// PartPort relationships return them, and caches the result per part id. With the part at 4:
      /// ports 4 and 2 give "4x2"; ports 3 and 3 give "4x3x3", because a difference at the first
      /// port appends every later port; ports 4, 3 and 3 give "4x3", since each port is compared
      /// with the last ND appended. A missing part gives an empty string, which is not cached.
      /// </summary>
      internal string MakeSizeString(int partid)
      {
         string what = null;
         if (m_sizemap.TryGetValue(partid, out what))
            return what;
         var parts = GetPartTable(EngineeringItemsTableName);
         var ports = GetPortTable();
         var part = parts.Rows.Find(partid);
         if (part == null) 
            return string.Empty;
         
         NominalDiameter  nd = new NominalDiameter(part);
         StringBuilder what1 = new StringBuilder(20);
         what1.Append(NDToTargetDisplayString(nd));
         PnPRelationship[] rels = this.GetPortPortRelationshipType().GetRelationships(new KeyValuePair<string, int>(PartRole, partid));
         bool    firstport = true;
         bool hadreducer = false;
         foreach (PnPRelationship rel in rels)
         {
            var port = ports.Rows.Find(rel[PortRole]);
            if (port != null)
            {
               var tgtnd = new NominalDiameter(port);
               if (hadreducer || tgtnd.CompareTo(nd) != 0)
               {
                  what1.Append("x");
                  what1.Append(NDToTargetDisplayString(tgtnd));
                  nd = tgtnd;
                  if (firstport)
                     hadreducer = true;
               }
               firstport = false;
            }
         }

         what = what1.ToString();
         m_sizemap[partid] = what;
         return what;
      }

      internal double CalculateTOPValue(Part part)
      {
         var row = part.Row;
         if (row != null)
            return CalculateTOPValue(row);

         return 0.0;
      }

      internal double CalculateBOPValue(Part part)
      {
         var row = part.Row;
         if (row != null)
            return CalculateBOPValue(row);

         return 0.0;
      }

      /// <summary>
      /// TOP is Position Z plus half of MatchingPipeOd: Z 100 with OD 20 gives 110. A missing
      /// column or a non-double value gives 0.
      /// </summary>
      internal double CalculateTOPValue(PnPAbstractRow row)
      {
         try
         {
            double val = (double)row["Position Z"];
            double od = (double)row["MatchingPipeOd"];
            return (val + (0.5 * od));
         }
         catch
         {
         }
         return 0.0;
      }

      /// <summary>
      /// BOP is Position Z minus half of MatchingPipeOd: Z 100 with OD 20 gives 90. Failures give
      /// 0, the same as for TOP.
      /// </summary>
      internal double CalculateBOPValue(PnPAbstractRow row)
      {
         try
         {
            double val = (double)row["Position Z"];
            double od = (double)row["MatchingPipeOd"];
            return (val - (0.5 * od));
         }
         catch
         {
         }
         return 0.0;
      }

      /// <summary>
      /// Returns 0.0 for a part without a row, even for columns that otherwise yield DBNull.
      /// </summary>
      internal object CalculateBendGroupColumnValue(Part part, string colName)
      {
         var row = part.Row;
         if (row != null)
            return CalculateBendGroupColumnValue(row, colName);

         return 0.0;
      }

      /// <summary>
      /// Picks the aggregation by column: CutLength and Weight are summed over the member parts,
      /// COG X/Y/Z are averaged by weight, TOP takes the maximum and BOP the minimum. The iso
      /// symbol, PathAngle and CurveRadius come from the first PipeBend member, PartCategory from
      /// the first Pipe member, and any other column from the first member.
      /// </summary>
      internal object CalculateBendGroupColumnValue(PnPAbstractRow row, string colName)
      {
         if (PnPDatabase.CompareIdentifiers(colName, PartsRepository.CutLengthPropertyName) == 0
            || PnPDatabase.CompareIdentifiers(colName, PartsRepository.Weight) == 0)
            return CalculateBendGroupColumnValueSum(row, colName);
         else if (PnPDatabase.CompareIdentifiers(colName, "COG X") == 0
            || PnPDatabase.CompareIdentifiers(colName, "COG Y") == 0
            || PnPDatabase.CompareIdentifiers(colName, "COG Z") == 0)
            return CalculateBendGroupColumnValueCOG(row, colName);
         else if (PnPDatabase.CompareIdentifiers(colName, PartsRepository.TOPPropertyName) == 0)
            return CalculateBendGroupColumnValueMinMax(row, colName, true/*max*/);
         else if (PnPDatabase.CompareIdentifiers(colName, PartsRepository.BOPPropertyName) == 0)
            return CalculateBendGroupColumnValueMinMax(row, colName, false/*min*/);
         else if (PnPDatabase.CompareIdentifiers(colName, "ContentIsoSymbolDefinition") == 0
            || PnPDatabase.CompareIdentifiers(colName, "PathAngle") == 0
            || PnPDatabase.CompareIdentifiers(colName, "CurveRadius") == 0)
            return this.GetBendGroupColumnValueClassFirst(row, colName, "PipeBend");
         else if (PnPDatabase.CompareIdentifiers(colName, PartCategory) == 0)
            return GetBendGroupColumnValueClassFirst(row, colName, "Pipe");
         else
            return GetBendGroupColumnValueFirst(row, colName);
      }

      /// <summary>
      /// Sums the column over the parts related to the group. A member whose value cannot be read
      /// as a double is skipped, and a group without members gives 0: cut lengths of 1000 and 500
      /// give 1500.
      /// </summary>
      internal double CalculateBendGroupColumnValueSum(PnPAbstractRow row, string colName)
      {
         double sum = 0.0;
         try
         {
            var rels = Database.RelationshipTypes[PartsRepository.PipeBendGroupRelationship];
            var rowids = rels.FindRelatedRows(new KeyValuePair<string, int>(PartsRepository.PipeBendGroupRole, row.RowId), PartsRepository.PipeBendPartRole);
            foreach (int rid in rowids)
            {
               try
               {
                  var part = Database.GetRow(rid);
                  sum += (double)part[colName];
               }
               catch
               {
               }
            }
         }
         catch
         {
         }

         return sum;
      }

      /// <summary>
      /// Weighted mean of the COG: a COG of 0 with weight 10 and a COG of 100 with weight 30 give
      /// 3000 / 40 = 75. Members lacking either value are skipped, and when the total weight is not
      /// positive the division is skipped.
      /// </summary>
      internal double CalculateBendGroupColumnValueCOG(PnPAbstractRow row, string colName)
      {
         double sum = 0.0;
         double wsum = 0.0;
         try
         {
            var rels = Database.RelationshipTypes[PartsRepository.PipeBendGroupRelationship];
            var rowids = rels.FindRelatedRows(new KeyValuePair<string, int>(PartsRepository.PipeBendGroupRole, row.RowId), PartsRepository.PipeBendPartRole);
            foreach (int rid in rowids)
            {
               try
               {
                  var part = Database.GetRow(rid);
                  var cog = (double)part[colName];
                  var weight = (double)part[PartsRepository.Weight];
                  sum += cog * weight;
                  wsum += weight;
               }
               catch
               {
               }
            }
            if (wsum > 0.0)
               sum /= wsum;
         }
         catch
         {
         }

         return sum;
      }

      /// <summary>
      /// The first readable member value seeds the result, and later values replace it when larger
      /// (bMax) or smaller. With no readable member the result is 0.
      /// </summary>
      internal double CalculateBendGroupColumnValueMinMax(PnPAbstractRow row, string colName, bool bMax)
      {
         double result = 0.0;
         bool bIsFirst = true;
         try
         {
            var rels = Database.RelationshipTypes[PartsRepository.PipeBendGroupRelationship];
            var rowids = rels.FindRelatedRows(new KeyValuePair<string, int>(PartsRepository.PipeBendGroupRole, row.RowId), PartsRepository.PipeBendPartRole);
            foreach (int rid in rowids)
            {
               try
               {
                  var part = Database.GetRow(rid);
                  var val = (double)part[colName];

                  if (bIsFirst)
                  {
                     result = val;
                     bIsFirst = false;
                  }
                  else if (bMax)
                  {
                     if (val > result)
                        result = val;
                  }
                  else
                  {
                     if (val < result)
                        result = val;
                  }
               }
               catch
               {
               }
            }
         }
         catch
         {
         }

         return result;
      }

      /// <summary>
      /// Returns the value from the first member whose class table is of kind className, or
      /// DBNull.Value when no member qualifies or every read fails.
      /// </summary>
      internal object GetBendGroupColumnValueClassFirst(PnPAbstractRow row, string colName, string className)
      {
         try
         {
            var rels = Database.RelationshipTypes[PartsRepository.PipeBendGroupRelationship];
            var rowids = rels.FindRelatedRows(new KeyValuePair<string, int>(PartsRepository.PipeBendGroupRole, row.RowId), PartsRepository.PipeBendPartRole);
            foreach (int rid in rowids)
            {
               try
               {
                  var part = Database.GetRow(rid);
                  if (this.GetPartTable(part.ClassName).IsKindOf(className))
                     return part[colName];
               }
               catch
               {
               }
            }
         }
         catch
         {
         }
         return DBNull.Value;
      }

      /// <summary>
      /// Returns the first member value that can be read; an empty group gives DBNull.Value.
      /// </summary>
      internal object GetBendGroupColumnValueFirst(PnPAbstractRow row, string colName)
      {
         try
         {
            var rels = Database.RelationshipTypes[PartsRepository.PipeBendGroupRelationship];
            var rowids = rels.FindRelatedRows(new KeyValuePair<string, int>(PartsRepository.PipeBendGroupRole, row.RowId), PartsRepository.PipeBendPartRole);
            foreach (int rid in rowids)
            {
               try
               {
                  var part = Database.GetRow(rid);
                  if (part != null)
                     return part[colName];
               }
               catch
               {
               }
            }
         }
         catch
         {
         }
         return DBNull.Value;
      }

      /// <summary>
      /// Does nothing when the part has no row.
      /// </summary>
      internal void SetBendGroupColumnValue(Part part, string colName, object val)
      {
         var row = part.Row;
         if (row != null)
            this.SetBendGroupColumnValue(row, colName, val);
      }

      /// <summary>
      /// Pushes an edited group value down to the member parts, except for the aggregated or
      /// derived columns and Name, which are ignored. ContentIsoSymbolDefinition goes only to
      /// PipeBend members and any other column to all members. Failures are skipped member by
      /// member.
      /// </summary>
      internal void SetBendGroupColumnValue(PnPAbstractRow row, string colName, object val)
      {
         if (PnPDatabase.CompareIdentifiers(colName, PartsRepository.CutLengthPropertyName) != 0
            && PnPDatabase.CompareIdentifiers(colName, PartsRepository.Weight) != 0
            && PnPDatabase.CompareIdentifiers(colName, "COG X") != 0
            && PnPDatabase.CompareIdentifiers(colName, "COG Y") != 0
            && PnPDatabase.CompareIdentifiers(colName, "COG Z") != 0
            && PnPDatabase.CompareIdentifiers(colName, PartsRepository.TOPPropertyName) != 0
            && PnPDatabase.CompareIdentifiers(colName, PartsRepository.BOPPropertyName) != 0
            && PnPDatabase.CompareIdentifiers(colName, "PathAngle") != 0
            && PnPDatabase.CompareIdentifiers(colName, "CurveRadius") != 0
            && PnPDatabase.CompareIdentifiers(colName, "Name") != 0)
         {
            string className = null;
            if (PnPDatabase.CompareIdentifiers(colName, "ContentIsoSymbolDefinition") == 0)
               className = "PipeBend";

            try
            {
               var rels = Database.RelationshipTypes[PartsRepository.PipeBendGroupRelationship];
               var rowids = rels.FindRelatedRows(new KeyValuePair<string, int>(PartsRepository.PipeBendGroupRole, row.RowId), PartsRepository.PipeBendPartRole);
               foreach (int rid in rowids)
               {
                  try
                  {
                     var part = Database.GetRow(rid);
                     if (className == null || this.GetPartTable(part.ClassName).IsKindOf(className))
                        part[colName] = val;
                  }
                  catch
                  {
   }
               }
            }
            catch
            {
            }
         }
      }

      /// <summary>
      /// Drops one part's cached size string so it is rebuilt on the next request.
      /// </summary>
      internal void ClearSizeString(int partid)
      {
         m_sizemap.Remove(partid);
      }

      /// <summary>
      /// Shows the stored ND when its units match SizeUnits or SizeUnits is Undefined; otherwise
      /// shows the alternative from GetAlternativeND.
      /// </summary>
      public  string    NDToTargetDisplayString(NominalDiameter nd)
      {
         if (nd.EUnits == this.SizeUnits || this.SizeUnits == Units.Undefined)
         return nd.ToDisplayString(null);

         return nd.GetAlternativeND(null).ToDisplayString(null);
      }
      /* private members */
      private     PnPDatabase         m_db;          // reader object to parts repository file
      /// <summary>
      /// Row id of the descriptor row. A value of zero or less means no descriptor is available,
      /// and RepositoryDescriptorRow then throws.
      /// </summary>
      private     int                 m_rid;         // repository descriptor row id
      /// <summary>
      /// True when the database belongs to the caller: Close leaves it open and the descriptor row
      /// is not used.
      /// </summary>
      private     bool                m_bAttached;
      /// <summary>
      /// Read by the descriptor setters to decide whether to commit their row immediately.
      /// </summary>
      private     bool                m_bAutoAccept;
      

      /// <summary>
      /// Part descriptors cached by class name, ignoring case; cleared whenever the string table or
      /// a class's property list changes.
      /// </summary>
      Dictionary<string,  PartDescriptor> m_partdesc;
      AppStringTableReader m_stringTable;  /* string table that have parameter names. optional */
      bool                 m_stringTableModified;  /* recide whether string table is modified. */
      /// <summary>
      /// Created by the StringTable setter and bound to this repository.
      /// </summary>
      internal   BaseTablesCallbackImp  m_callback;
      Units                m_ndunits;
      /// <summary>
      /// Size strings cached by part id; cleared when SizeUnits changes or on ClearSizeMap.
      /// </summary>
      Dictionary<int, string> m_sizemap;
      /// <summary>
      /// Maps SizeRecordId to port row id. Entries are not removed here and are checked against the
      /// database each time they are used.
      /// </summary>
      Dictionary<Guid, int> m_portIndex;

        /// <summary>
        /// Supplies the string table reader with the chain of base tables of a table, for looking
        /// up a column.
        /// </summary>
        internal class BaseTablesCallbackImp  : AppStringTableReader.BaseTablesCallback
      {
         private PartsRepository         m_repo;

         public BaseTablesCallbackImp(PartsRepository repo)
         {
            this.m_repo = repo;
         }

            /// <summary>
            /// Returns null when the table or column is unknown, or when the table itself declares
            /// the column (Columns, not just AllColumns). Otherwise it lists base tables from the
            /// nearest upward and stops after the first one that declares the column. For a chain A
            /// → B → C with the column declared on C, asking for A gives [B, C]. If no ancestor
            /// declares the column, the whole chain is returned.
            /// </summary>
            public StringCollection GetBaseTables(AppStringTableReader.StringTableType type, string table, string column)
         {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column))
               return null;

            PnPTable ti = null;
            if (m_repo != null)
            {
               PnPDatabase db = m_repo.Database;
               if (db != null && db.Tables.Contains(table))
                  ti = db.Tables[table];
            }

            if (ti == null || !ti.AllColumns.Contains(column))
               return null;

            if (ti.Columns.Contains(column)) // if table has such a property, that will be a base
               return null;

            StringCollection rv = new StringCollection();
            ti = ti.BaseTable; // base of the info table, ignore info table
            while (ti != null)
            {
               rv.Add(ti.Name);
               if (ti.Columns.Contains(column)) // if table has such a property, that will be a base
                  break;
            
               ti = ti.BaseTable;
            }

            return rv;
         }
      }

      #endregion

      #region change management

      #region incorporate protocol operations

      /// <summary>
      /// Backing delegate of OperationOccurred; events fire only while it has subscribers.
      /// </summary>
      private RepositoryOperationOccurredEventHandler m_operationOccurred;

      /// <summary>
      /// Lets internal code suppress events for a while without removing subscribers.
      /// </summary>
      private bool m_enableEvents = true;

      public event RepositoryOperationOccurredEventHandler OperationOccurred
      {
         add { m_operationOccurred += value; }
         remove { m_operationOccurred -= value; }
      }

      #endregion
      #region report records

      /// <summary>
      /// Turns a database operation into a repository event. It wraps the raw buffer with the
      /// DatabaseOp code, serializes it to JSON with reference loops ignored, encodes it as UTF-8
      /// and fires it with the original arguments attached. When nobody listens or firing is
      /// disabled, nothing is serialized.
      /// </summary>
      void databaseOperationOccurred(object sender, PnPOperationOccurredEventArgs e)
      {
         if (!IsFiringEvents)
            return;

         if (m_operationOccurred == null)
            return;

         // serialize the arguments
         var serializeMyInput = new RepositoryOperationSerializer(RepositoryOperationOccurredEventArgs.DatabaseOp, e.Buffer);

         var settings = new JsonSerializerSettings();
         settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

         string     serializedMyInput = JsonConvert.SerializeObject(serializeMyInput, settings);
         byte[]     buffer = System.Text.UTF8Encoding.UTF8.GetBytes(serializedMyInput);

         FireOperationOccurred(new RepositoryOperationOccurredEventArgs(RepositoryOperationOccurredEventArgs.DatabaseOp, buffer, e));
      }

      /// <summary>
      /// The inverse of databaseOperationOccurred: decodes the UTF-8 JSON back into a
      /// RepositoryOperationSerializer and lets it revert its recorded database operations on this
      /// repository. The returned arguments carry no database event arguments.
      /// </summary>
      public virtual RepositoryOperationOccurredEventArgs RevertOperation(byte[] buffer)
      {
         string                        serializedMyInput = System.Text.UTF8Encoding.UTF8.GetString(buffer);
         RepositoryOperationSerializer deSerializeMyInput = JsonConvert.DeserializeObject<RepositoryOperationSerializer>(serializedMyInput);

         deSerializeMyInput.DBRevertOperations(deSerializeMyInput.Info, this);

         return new RepositoryOperationOccurredEventArgs(deSerializeMyInput.OperationCode, buffer, null);
      }

      #endregion

      /// <summary>
      /// Checks IsFiringEvents again before invoking, so the subscriber list cannot be empty at the
      /// call.
      /// </summary>
      internal void FireOperationOccurred(RepositoryOperationOccurredEventArgs args)
      {
         if (IsFiringEvents)
         m_operationOccurred(this, args);
      }
      internal bool IsFiringEvents
      {
         get { return m_operationOccurred != null && EnableEventFiring; }
      }
      internal bool EnableEventFiring
      {
            get { return this.m_enableEvents; }
            set { this.m_enableEvents = value; }
      }

      /// <summary>
      /// Subscribes to database operations and persist actions and to computed-column requests on
      /// the three tables. Each table hook is wrapped in its own try, so a database lacking one of
      /// those tables still gets the others.
      /// </summary>
      internal void AddDatabaseEventHandler()
      {
         if (m_db != null)
         {
            m_db.OperationOccurred += new PnPOperationOccurredEventHandler(databaseOperationOccurred);
            m_db.DatabasePersistActionOccurred += new PnPDatabasePersistActionEventHandler(databasePersistActionOccurred);
            try { GetPartTable(EngineeringItemsTableName).ExpressionColumnValueRequired += new PnPExpressionColumnEventHandler(tab_ExpressionColumnValueRequired); }
            catch { }
            try { GetPartTable(PipeRunComponentTableName).ExpressionColumnValueRequired += new PnPExpressionColumnEventHandler(tab_ExpressionColumnValueRequired); }
            catch { }
            try { GetPartTable(PipeBendGroupTableName).ExpressionColumnValueRequired += new PnPExpressionColumnEventHandler(tab_ExpressionBendGroupColumnValueRequired); }
            catch { }
            try { GetPartTable(PipeBendGroupTableName).ExpressionColumnValueChanged += new PnPExpressionColumnEventHandler(tab_ExpressionBendGroupColumnValueChanged); }
            catch { }
         }
      }
      /// <summary>
      /// New delegate instances for the same target and method remove the earlier subscriptions,
      /// since delegates compare equal by target and method.
      /// </summary>
      internal void RemoveDatabaseEventHandler()
      {
         if (m_db != null)
         {
            m_db.OperationOccurred -= new PnPOperationOccurredEventHandler(databaseOperationOccurred);
            m_db.DatabasePersistActionOccurred -= new PnPDatabasePersistActionEventHandler(databasePersistActionOccurred);
            try { GetPartTable(EngineeringItemsTableName).ExpressionColumnValueRequired -= new PnPExpressionColumnEventHandler(tab_ExpressionColumnValueRequired); }
            catch { }
            try { GetPartTable(PipeRunComponentTableName).ExpressionColumnValueRequired -= new PnPExpressionColumnEventHandler(tab_ExpressionColumnValueRequired); }
            catch { }
            try { GetPartTable(PipeBendGroupTableName).ExpressionColumnValueRequired -= new PnPExpressionColumnEventHandler(tab_ExpressionBendGroupColumnValueRequired); }
            catch { }
            try { GetPartTable(PipeBendGroupTableName).ExpressionColumnValueChanged -= new PnPExpressionColumnEventHandler(tab_ExpressionBendGroupColumnValueChanged); }
            catch { }
         }
      }

      /// <summary>
      /// Other persist actions keep the cached filters.
      /// </summary>
      private void databasePersistActionOccurred(object sender, PnPDatabasePersistActionEventArgs e)
      {
         // release all outstanding prepared filters
         if (e.Action == PnPDatabasePersistAction.Rejected)
         {
            ReleasePreparedFilters();
         }
      }

      /// <summary>
      /// Disposes and clears the per-class filter caches and the port, valve map and GUID filters,
      /// and sets those fields to null so each is prepared again when next used. The bolt-length
      /// filters stay cached.
      /// </summary>
      private void ReleasePreparedFilters()
      {
         ReleaseNdSelectFilters(m_ndfilters);
         ReleaseNdSelectFilters(m_pffilters);
         ReleaseNdSelectFilters(m_pfndfilters);
         ReleaseNdSelectFilters(m_pfidfilters); // part family id
         ReleaseNdSelectFilters(m_pfidndfilters); // part family id W/ nominal diameter

         if (m_findport != null)
            m_findport.Dispose();
         if (m_vamapfilter != null)
            m_vamapfilter.Dispose();
         if (m_eiguidfilters != null)
            m_eiguidfilters.Dispose();
         m_findport = m_vamapfilter = m_eiguidfilters = null;
      }

      /// <summary>
      /// Disposes each filter before clearing the dictionary, as DisposeFilters does.
      /// </summary>
      private void ReleaseNdSelectFilters(Dictionary<string, PnPSelectFilter> ndfilters)
      {
         foreach (var item in ndfilters)
            item.Value.Dispose();
         ndfilters.Clear();
      }

      /// <summary>
      /// Supplies Size from MakeSizeString for the row id and TOP/BOP from the row's position; any
      /// other column is left unset.
      /// </summary>
      void tab_ExpressionColumnValueRequired(object sender, PnPExpressionColumnEventArgs e)
      {
         if (PnPDatabase.CompareIdentifiers(e.Column.Name, PartsRepository.SizePropertyName) == 0)
         {
            e.Value = MakeSizeString(e.Row.RowId);
         }
         else if (PnPDatabase.CompareIdentifiers(e.Column.Name, PartsRepository.TOPPropertyName) == 0)
         {
            e.Value = CalculateTOPValue(e.Row);
         }
         else if (PnPDatabase.CompareIdentifiers(e.Column.Name, PartsRepository.BOPPropertyName) == 0)
         {
            e.Value = CalculateBOPValue(e.Row);
         }
      }

      /// <summary>
      /// Bend group columns are computed from the member parts through
      /// CalculateBendGroupColumnValue.
      /// </summary>
      public void tab_ExpressionBendGroupColumnValueRequired(object sender, PnPExpressionColumnEventArgs e)
      {
         e.Value = CalculateBendGroupColumnValue(e.Row, e.Column.Name);
      }

      /// <summary>
      /// An edited bend group value is passed to the member parts through SetBendGroupColumnValue.
      /// </summary>
      public void tab_ExpressionBendGroupColumnValueChanged(object sender, PnPExpressionColumnEventArgs e)
      {
         SetBendGroupColumnValue(e.Row, e.Column.Name, e.Value);
      }

      #endregion
   }
}
