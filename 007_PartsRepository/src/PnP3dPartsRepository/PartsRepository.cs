/*
 * Loads a CSV table that maps nominal pipe sizes to display strings and alternative sizes, with
 * lookup by size or by display text and one lazily loaded map shared by all callers. Holds the set
 * of end conditions, read from and written to XML, and a static holder that answers flag queries
 * by end-condition code. Part wraps one database row of a parts repository: it reloads a full row
 * from the database on demand and keeps its ports in step with Part–Port relationship rows when
 * changes are accepted. Part also rescales length and weight properties between metric and
 * imperial units and formats size strings that carry a converted size in parentheses.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.PartsRepository
{
	/// <summary>
	/// Maps nominal diameters to their display strings and alternative sizes.
	/// </summary>
	public class NominalDiameterMap : System.Collections.Generic.IEnumerable<NominalDiameterMapEntry>
	{
		#region Constructor

		/// <summary>
		/// Keys by diameter use NominalDiameterMapComparer.Default rather than NominalDiameter's
		/// own equality; keys by display string use ordinal, case-sensitive string comparison. The
		/// map is filled from the file straight away, so a bad file throws from the constructor.
		/// </summary>
		public NominalDiameterMap(string fname)
		{
			m_nd2e = new Dictionary<NominalDiameter, NominalDiameterMapEntry>(NominalDiameterMapComparer.Default);
			m_disp2e = new Dictionary<string, NominalDiameterMapEntry>();
			LoadMap(fname);
		}

		#endregion

		#region Public member functions

		/// <summary>
		/// Appends rows to the existing dictionaries rather than replacing them, so calling it
		/// again adds more entries. Any exception during the loop becomes
		/// PartRepositoryException(InvalidNominalDiameterMapFile), and the reader is closed either
		/// way.
		/// </summary>
		public void LoadMap(string fname)
		{
			CsvReader reader = new CsvReader(fname, false);
			try
			{
				// open the file
				reader.Open();

				// field names
				string[] fieldnames = reader.FieldNames;

				// loop
				while (reader.Next())
				{
					// nominal diameter
					double nd_value = 0.0;
					string nd_unit = string.Empty;
					string nd_disp = string.Empty;

					// alternative nominal diameter
					double and_value = 0.0;
					string and_unit = string.Empty;
					string and_disp = string.Empty;
					string and_ufdisp = string.Empty;

					// size id
					int size_id = -1;

					// scope
					int nd_scope = 0;

					// parse nominal size
					if (!double.TryParse(reader["NominalSizeValue"],
						NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
						NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
						NumberStyles.AllowThousands | NumberStyles.AllowExponent,
						System.Globalization.CultureInfo.InvariantCulture, out nd_value))
					{
						// error: ignore the line
						continue;
					}

					// A row is skipped when NominalSizeValue does not parse as an
					// invariant-culture number or NominalSizeUnit is empty; the other columns
					// never cause a skip.
					nd_unit = System.Convert.ToString(reader["NominalSizeUnit"]);
					if (string.IsNullOrEmpty(nd_unit))
					{
						// error: ignore the line
						continue;
					}
					nd_unit = nd_unit.Trim();
					NominalDiameter nominal_size = new NominalDiameter(nd_unit, nd_value);

					// display string for nominal size
					nd_disp = System.Convert.ToString(reader["NominalSizeDisplay"]);
					// The display text is trimmed before the empty check, so a cell holding only
					// spaces also falls back to nominal_size.ToString().
					nd_disp = nd_disp.Trim();
					if (string.IsNullOrEmpty(nd_disp))
					{
						nd_disp = nominal_size.ToString();
					}

					// parse the alternative nominal size
					double.TryParse(reader["AlternativeSizeValue"],
						NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
						NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
						NumberStyles.AllowThousands | NumberStyles.AllowExponent,
						System.Globalization.CultureInfo.InvariantCulture, out and_value);

					// The result of the alternative-size TryParse is ignored: on failure and_value
					// is set to 0 and the entry still gets an alternative diameter with that
					// value.
					and_unit = System.Convert.ToString(reader["AlternativeSizeUnit"]);
					and_unit = and_unit.Trim();

					// display for alternative nominal size
					and_disp = System.Convert.ToString(reader["AlternativeSizeDisplay"]);
					and_disp = and_disp.Trim();

					// user-defined display
					and_ufdisp = System.Convert.ToString(reader["UserDefinedDisplay"]);
					and_ufdisp = and_ufdisp.Trim();

					// parse size id
					int.TryParse(reader["SizeId"], out size_id);

					// parse scope
					int.TryParse(reader["Scope"], out nd_scope);

					// create a new entry
					NominalDiameterMapEntry e = new NominalDiameterMapEntry(
						nominal_size, nd_disp,
						new NominalDiameter(and_unit, and_value), and_disp,
						and_ufdisp, size_id, nd_scope);
					// SizeId and Scope are also read with TryParse, which writes 0 on failure, so
					// a missing or non-numeric SizeId gives 0 rather than the -1 it starts with.
					AddEntry(e);
				}
			}
			catch
			{
				// any error makes the map file invalid
				throw new PartRepositoryException(ErrorStatus.InvalidNominalDiameterMapFile);
			}
			finally
			{
				if (reader != null)
				{
					// close the reader
					reader.Close();
				}
			}
		}

		/// <summary>
		/// The first entry seen for a diameter or a display string keeps that key, and later
		/// duplicates are dropped silently. The two keys are checked separately: an entry whose
		/// diameter repeats but whose display is new can be found only by GetByDisplay.
		/// </summary>
		public void AddEntry(NominalDiameterMapEntry e)
		{
			if (!m_nd2e.ContainsKey(e.ND))
			{
				m_nd2e.Add(e.ND, e);
			}
			if (!m_disp2e.ContainsKey(e.NDDisplay))
			{
				m_disp2e.Add(e.NDDisplay, e);
			}
		}

		/// <summary>
		/// Returns null when no entry matches; TryGetValue leaves e as null.
		/// </summary>
		public NominalDiameterMapEntry GetByND(NominalDiameter nd)
		{
			NominalDiameterMapEntry e = null;
			m_nd2e.TryGetValue(nd, out e);
			return e;
		}

		/// <summary>
		/// The input is trimmed to match the trimmed keys written by LoadMap, but case still
		/// matters. Returns null when nothing matches.
		/// </summary>
		public NominalDiameterMapEntry GetByDisplay(string disp)
		{
			NominalDiameterMapEntry e = null;
			m_disp2e.TryGetValue(disp.Trim(), out e);
			return e;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Counts the diameter-keyed entries only, so entries reachable only through their display
		/// string are not counted.
		/// </summary>
		public virtual int Count
		{
			get { return m_nd2e.Count; }
		}

		#endregion

		#region IEnumerable implementation

		/// <summary>
		/// Enumerates the diameter dictionary, which yields the same set of entries that Count
		/// reports.
		/// </summary>
		public virtual IEnumerator<NominalDiameterMapEntry> GetEnumerator()
		{
			foreach (KeyValuePair<NominalDiameter, NominalDiameterMapEntry> p in m_nd2e)
				yield return p.Value;

		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region Static properties

		/// <summary>
		/// Looks for NominalDiameterMap.csv starting at the directory of the running assembly and
		/// loads it on the first call only.
		/// </summary>
		public static NominalDiameterMap DefaultMap
		{
			get
			{
				if (!s_maploaded)
				{
					// location of this assembly
					string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

					// nominal diameter map file name
					string fname = PnPHelpers.FindFile("NominalDiameterMap.csv", dir);

					// load the map
					try
					{
						s_map = new NominalDiameterMap(fname);
					}
					catch (Exception) { }
					// The flag is set even when loading threw, so a failed load is not retried and
					// DefaultMap keeps returning null.
					s_maploaded = true;
				}
				return s_map;
			}
		}

		#endregion

		#region Private members

		private Dictionary<NominalDiameter, NominalDiameterMapEntry> m_nd2e;
		private Dictionary<string, NominalDiameterMapEntry> m_disp2e;
		private static NominalDiameterMap s_map;
		private static bool s_maploaded = false;

		#endregion
	}

	/// <summary>
	/// Describes an end condition of a part.
	/// </summary>
	[Serializable, System.Xml.Serialization.XmlType("EndCondition", IncludeInSchema = false)]
	public class P3dEndCondition : PnPCollectionItem
	{
		/// <summary>
		/// Each shorter constructor passes false for the flags it lacks, so a default end condition
		/// has an empty name and description and no flags set.
		/// </summary>
		public P3dEndCondition() : this(string.Empty, string.Empty) { }
		public P3dEndCondition(string name, string description) : this(
			name, description, false, false, false)
		{ }

		public P3dEndCondition(string name, string description, bool bCanCutback, bool bIsFlangeLike, bool bIsWaferLike)
			: this(name, description, bCanCutback, bIsFlangeLike, bIsWaferLike, false)
		{ }

		public P3dEndCondition(string name, string description, bool bCanCutback, bool bIsFlangeLike, bool bIsWaferLike, bool bIsLAPLike)
			: base(name)
		{
			m_description = description;
			m_bCanCutback = bCanCutback;
			m_bIsFlangeLike = bIsFlangeLike;
			m_bIsWaferLike = bIsWaferLike;
			m_bIsLAPLike = bIsLAPLike;
		}

		/// <summary>
		/// the key property
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public override string Name
		{
			// Name is excluded from XML; it is written and read through the Key attribute instead.
			get { return base.Name; }
			set { base.Name = value; }
		}
		/// <summary>
		/// Key and Name read and write the same value, so setting either one renames the end
		/// condition used by case-insensitive lookups.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute]
		public string Key
		{
			get { return Name; }
			set { Name = value; }
		}
		public string Description
		{
			get { return m_description; }
			set { m_description = value; }
		}
		public bool CanCutback
		{
			get { return m_bCanCutback; }
			set { m_bCanCutback = value; }
		}
		public bool IsFlangeLike
		{
			get { return m_bIsFlangeLike; }
			set { m_bIsFlangeLike = value; }
		}
		public bool IsWaferLike
		{
			get { return m_bIsWaferLike; }
			set { m_bIsWaferLike = value; }
		}

		/// <summary>
		/// Reports true when the flag is set or when the name is "LAP" in any letter case. Setting
		/// the property to false therefore has no visible effect for an end condition named LAP.
		/// </summary>
		public bool IsLAPLike
		{
			get 
			{
				if (m_bIsLAPLike == false && string.Compare(base.Name, "LAP", StringComparison.OrdinalIgnoreCase) != 0)
				{
					return false;
				}
				else
				{
					return true; 
				}
			}
			set { m_bIsLAPLike = value; }
		}

		private string m_description;
		private bool m_bCanCutback;
		private bool m_bIsFlangeLike;
		private bool m_bIsWaferLike;
		private bool m_bIsLAPLike;
	}


	/// <summary>
	/// collection of P3dEndCondition
	/// </summary>
	[Serializable]
	public class P3dEndConditionCollection : PnPGenericNamedCollection<P3dEndCondition>
	{
		#region Constructor

		/// <summary>
		/// Keeps a reference to the configuration that owns the collection.
		/// </summary>
		public P3dEndConditionCollection(P3dEndConditionsConfiguration conf)
		{
			m_conf = conf;
		}

		#endregion 

		private P3dEndConditionsConfiguration m_conf;
	}

	/// <summary>
	/// Configuration holding the set of end conditions.
	/// </summary>
	[Serializable, System.Xml.Serialization.XmlType("EndConditionsConfiguration", IncludeInSchema = false)]
	public class P3dEndConditionsConfiguration
	{
		#region constructor

		/// <summary>
		/// Each configuration creates its own empty collection, which gets filled by callers or
		/// during deserialization.
		/// </summary>
		public P3dEndConditionsConfiguration()
		{
			m_endconditions = new P3dEndConditionCollection(this);
		}

		#endregion
		
		#region static serializer related properties
		
		/// <summary>
		/// Built once per process for this type and shared by every read and write method below.
		/// </summary>
		private static System.Xml.Serialization.XmlSerializer s_serializer =
			new System.Xml.Serialization.XmlSerializer(typeof(P3dEndConditionsConfiguration));

		/// <summary>
		/// static instance
		/// </summary>
		private static P3dEndConditionsConfiguration s_instance = null;
		/// <summary>
		/// This static is separate from P3dEndConditionsUtils.Instance; loading through
		/// P3dEndConditionsUtils does not set it.
		/// </summary>
		public static P3dEndConditionsConfiguration Instance
		{
			get { return s_instance; }
			set { s_instance = value; }
		}
		#endregion
		
		#region properties

		[System.Xml.Serialization.XmlAttribute]
		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public string Description
		{
			get { return m_description; }
			set { m_description = value; }
		}

		/// <summary>
		/// Has no setter, so callers change end conditions by editing the collection returned here.
		/// </summary>
		public P3dEndConditionCollection EndConditions
		{
			get { return m_endconditions; }
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Both file and stream variants close the writer after serializing, which also closes the
		/// passed stream in ToXmlStream.
		/// </summary>
		public void ToXmlFile(string filename)
		{
			System.IO.StreamWriter writer = new System.IO.StreamWriter(filename);
			ToXmlStreamWriter(writer);
			writer.Close();
		}

		public void ToXmlStream(System.IO.Stream stream)
		{
			System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
			ToXmlStreamWriter(writer);
			writer.Close();
		}

		public void ToXmlStreamWriter(System.IO.StreamWriter writer)
		{
			s_serializer.Serialize(writer, this);
		}

		/// <summary>
		/// Closes the reader on both paths and rethrows deserialization errors unchanged, so
		/// callers see the serializer's own exception.
		/// </summary>
		public static P3dEndConditionsConfiguration FromXmlFile(string filename)
		{
			System.IO.StreamReader reader = new System.IO.StreamReader(filename);
			P3dEndConditionsConfiguration e = null;
			try
			{
				e = FromXmlStreamReader(reader);
			}
			catch (Exception)
			{
				reader.Close();
				throw;
			}
			reader.Close();
			return e;
		}

		public static P3dEndConditionsConfiguration FromXmlStream(System.IO.Stream stream)
		{
			System.IO.StreamReader reader = new System.IO.StreamReader(stream);
			P3dEndConditionsConfiguration e = null;
			try
			{
				e = FromXmlStreamReader(reader);
			}
			catch (Exception)
			{
				reader.Close();
				throw;
			}
			reader.Close();
			return e;
		}

		/// <summary>
		/// Does not close the reader; FromXmlFile and FromXmlStream do that.
		/// </summary>
		public static P3dEndConditionsConfiguration FromXmlStreamReader(System.IO.StreamReader reader)
		{
			return (P3dEndConditionsConfiguration)s_serializer.Deserialize(reader);
		}

		#endregion
		
		#region private member

		private P3dEndConditionCollection m_endconditions;
		private string m_name = string.Empty;
		private string m_description = string.Empty;
		
		#endregion 
	}

	/// <summary>
	/// static utility class
	/// </summary>
	public class P3dEndConditionsUtils
	{
		/// <summary>
		/// Replaces the shared configuration and remembers its file name only after the file has
		/// loaded. If loading throws, the previous configuration and file name are kept.
		/// </summary>
		public static P3dEndConditionsConfiguration LoadAndSetInstance(string
         filename)
		{
			s_config = P3dEndConditionsConfiguration.FromXmlFile(filename);
			s_filename = filename;
			return s_config;
		}
		
		public static P3dEndConditionsConfiguration Instance
		{
			get { return s_config; }
			set { s_config = value;}
		}

		public static string FileName
		{
			get { return s_filename; }
		}

		/// <summary>
		/// Walks the end conditions in order and returns the first whose name matches end_code
		/// ignoring case. Returns null when no configuration is set or nothing matches.
		/// </summary>
		public static P3dEndCondition FindEndCondition(string end_code)
		{
			P3dEndConditionsConfiguration config = Instance;
			P3dEndCondition endcondition = null;
			if (config != null)
			{
				foreach (P3dEndCondition item in config.EndConditions)
				{
					if (string.Compare(item.Name, end_code, StringComparison.OrdinalIgnoreCase) == 0)
					{
						endcondition = item;
						break;
					}
				}
			}
			return endcondition;
		}

		/// <summary>
		/// This and the three methods below return false for an unknown code or a missing
		/// configuration, the same result as an end condition whose flag is off.
		/// </summary>
		public static bool IsCutbackAllowed(string end_code)
		{
			P3dEndCondition end_cond = FindEndCondition(end_code);
			return (end_cond != null && end_cond.CanCutback);
		}

		public static bool IsFlangeLike(string end_code)
		{
			P3dEndCondition end_cond = FindEndCondition(end_code);
			return (end_cond != null && end_cond.IsFlangeLike);
		}

		public static bool IsWaferLike(string end_code)
		{
			P3dEndCondition end_cond = FindEndCondition(end_code);
			return (end_cond != null && end_cond.IsWaferLike);
		}

		public static bool IsLAPLike(string end_code)
		{
			P3dEndCondition end_cond = FindEndCondition(end_code);
			return (end_cond != null && end_cond.IsLAPLike);
		}

		private static P3dEndConditionsConfiguration s_config = null;
		private static string s_filename = string.Empty;
	}

	/// <summary>
	/// The internal constructor limits subclasses to this assembly.
	/// </summary>
	public abstract class AbstractPart
	{
		#region Constructor

		internal AbstractPart()
		{
		}

		#endregion

		#region Properties

		public abstract string PartType { get; }

		#endregion
	}

	/// <summary>
	/// The row held in m_Row may be a partial row from a base-class table. Reads use it when it has
	/// the column; writes and edits first swap in the full row fetched by m_rowid.
	/// </summary>
	public class Part : AbstractPart, PropertyContainer
	{
		public const string LengthUnitPropertyName = "LengthUnit";
		public const string LengthUnitAttributeValue = "LengthUnit";
		public const string UNITTYPEATTR = "UNITTYPE";

		/// <summary>
		/// Values stored per row id in AcceptPorts to mark which existing port rows are still
		/// backed by a port object.
		/// </summary>
		private const int PortNotMatched = 0;
		private const int PortMatched = 1;

		#region Constructors & Destructors

		/// <summary>
		/// The row counts as full when it has no database id yet (-1) or when its table name equals
		/// its class name. A row read through a more general table is partial, and the full row is
		/// fetched later.
		/// </summary>
		internal Part(PartsRepository repository, PnPRow row)
		{
			if (row.RowId == -1 || PnPDatabase.CompareIdentifiers(row.Table.Name, row.ClassName) == 0)
				m_bConcrete = true;
			else
				m_bConcrete = false;

			m_Row = row;
			m_rowid = row.RowId;
			m_repository = repository;
			m_portcoll = new PortCollection(this);
			m_geometry = new PartGeometry(this);
		}
		/// <summary>
		/// Only the id is stored; the Row getter fetches the row on first use.
		/// </summary>
		internal Part(PartsRepository repository, int rowid)
		{
			m_bConcrete = false;
			m_Row = null;
			m_rowid = rowid;
			m_repository = repository;
			m_portcoll = new PortCollection(this);
			m_geometry = new PartGeometry(this);
		}
		#endregion

		#region Properties

		public PartsRepository Repository { get { return m_repository; } }

		/// <summary>
		/// Reading the class name goes through Row, so it may load the row from the database.
		/// </summary>
		public override string PartType
		{
			get { return Row.ClassName; }
		}

		public int PartId
		{
			get { return m_rowid; }
			internal set { m_rowid = value; }
		}

		/// <summary>
		/// Reads SizeRecordId from the current row and returns an empty string for DBNull. Writing
		/// switches to the full row first.
		/// </summary>
		public string PartGuid
		{
			get 
			{
				if (!Row.IsNull("SizeRecordId"))
					return System.Convert.ToString(Row["SizeRecordId"]);
				else
					return string.Empty;
			}
			set
			{
				InitConcreteRow();
				Row["SizeRecordId"] = value;
			}
		}

		public string PartFamilyID
		{
			get { return this["PartFamilyId"].ToString(); }
		}

		/// <summary>
		/// Counts the property names of this part type's descriptor, not the columns of the row.
		/// </summary>
		public int Count
		{
			get
			{
				return Repository.GetPartDescriptor(PartType).PropertyNames.Count;
			}
		}

		public System.Collections.Specialized.StringCollection CustomPartSizePropertyNames
		{
			get
			{
				if (Repository == null)
					return new System.Collections.Specialized.StringCollection();
				else
					return this.Repository.GetPartDescriptor(this.PartType).CustomPartSizePropertyNames;
			}
		}

		public StringCollection PropertyNames
		{
			get
			{
				if (Repository == null)
					return new StringCollection();
				else
					return Repository.GetPartDescriptor(PartType).PropertyNames;
			}
		}

		internal PartProperty GetPortProperty(string name)
		{
			if (Repository == null)
				return null;
			return Repository.GetPortProperty(PartType, name);
		}

		public PartProperty GetPropertyDesc(string name)
		{
			if (Repository == null)
				return null;
			return Repository.GetPartProperty(PartType, name, false);
		}

		/// <summary>
		/// A null or DBNull PartVersion falls back to the repository's OriginalVersion. A part type
		/// without that column falls back to Repository.Version. Without a repository the result is
		/// an empty string. Setting the version on a type without the column is ignored.
		/// </summary>
		public string Version
		{
			get
			{

				try
				{
					object o = this["PartVersion"];
					if (o == null || Convert.IsDBNull(o))
					{
						// this part does not have a version, get the default version
						// from repository
						if (Repository != null)
							return Repository.OriginalVersion;
					}
					else
						return Convert.ToString(o);
				}
				catch (PartRepositoryException e)
				{
					if (e.ErrorCode == ErrorStatus.InvalidPartPropertyName)
					{
						// this part class does not have such a property, so get the repository
						// version
						if (Repository != null)
							return Repository.Version;
					}
				}
				return string.Empty;
			}
			set
			{
				try
				{
					this["PartVersion"] = value;
				}
				catch
				{
					// this part class does not have such a property
				}
			}
		}

		/// <summary>
		/// Any failure while reading, including a column missing from the full row, is reported as
		/// InvalidPartPropertyName.
		/// </summary>
		public object this[string name]
		{
			get
			{
				try
				{
					// A full row, or no row at all, is read directly; for a null m_Row the Row
					// getter fetches the row by id.
					if (m_bConcrete == true || m_Row == null)
						return Row[name];

					// AllColumns is checked before loading, so a partial row that already has the
					// column is served without a database fetch.
					if (Row.Table.AllColumns.Contains(name) == true)
						return Row[name];

					InitConcreteRow();
					return Row[name];
				}
				catch(System.Exception)
				{
					throw new PartRepositoryException(ErrorStatus.InvalidPartPropertyName);
				}
			}
			set
			{
				try
				{
					// Writes always go to the full row. ArgumentException from the row, such as a
					// value of the wrong type, becomes TypesMismatch; any other failure becomes
					// InvalidPartPropertyName.
					InitConcreteRow();
					Row[name] = value;
				}
				catch (ArgumentException)
				{
					throw new PartRepositoryException(ErrorStatus.TypesMismatch);
				}
				catch (Exception)
				{
					throw new PartRepositoryException(ErrorStatus.InvalidPartPropertyName);
				}
			}
		}

		/// <summary>
		/// The index counts into the descriptor's property name list, so index 0 is the first
		/// descriptor property and not the first row column. Unlike the name indexer, it neither
		/// switches to the full row nor wraps non-argument errors.
		/// </summary>
		public object this[int idx]
		{
			get
			{
				PartDescriptor pd = Repository.GetPartDescriptor(PartType);
				if (idx < 0 || idx >= pd.PropertyNames.Count)
					throw new PartRepositoryException(ErrorStatus.InvalidPartPropertyIndex);
				return Row[pd.PropertyNames[idx]];
			}
			set
			{
				PartDescriptor pd = Repository.GetPartDescriptor(PartType);
				if (idx < 0 || idx >= pd.PropertyNames.Count)
					throw new PartRepositoryException(ErrorStatus.InvalidPartPropertyIndex);

				try
				{
					Row[pd.PropertyNames[idx]] = value;
				}
				catch (ArgumentException)
				{
					throw new PartRepositoryException(ErrorStatus.TypesMismatch);
				}
			}
		}

		/// <summary>
		/// Taken from the first port; a part with no ports gets a default-constructed
		/// NominalDiameter.
		/// </summary>
		public NominalDiameter NominalDiameter
		{
			get
			{
				if (Ports.Count > 0)
					return Ports[0].NominalDiameter;
				return new NominalDiameter();
			}
		}


		/// <summary>
		/// When a principal port is defined, its LengthUnit is read; otherwise the part's own. The
		/// setter writes the part's LengthUnit in both cases and also the principal port's when one
		/// is defined.
		/// </summary>
		public Units LinearUnit
		{
			get
			{
				if (this.IsPrincipalPortDefined)
				{
					return GetLinearUnit(this.GetPrincipalPort());
				}
				return GetLinearUnit(this);
			}
			set
			{
				if (this.IsPrincipalPortDefined)
				{
					SetLinearUnit(this.GetPrincipalPort(), value);
				}
				SetLinearUnit(this, value);
			}
		}

		/// <summary>
		/// Any value other than NominalDiameter.Metric, including null, is read as inches.
		/// </summary>
		internal static Units GetLinearUnit(PropertyContainer container)
		{
			Units units = Units.Inch;
			object o = container[Part.LengthUnitPropertyName];
			if (o != null && o.ToString() == NominalDiameter.Metric)
				units = Units.Mm;
			return units;
		}

		/// <summary>
		/// Every value other than Mm, including Undefined, is written as imperial. Write errors are
		/// ignored, so containers without a LengthUnit column are left unchanged.
		/// </summary>
		internal static void SetLinearUnit(PropertyContainer container, Units units)
		{
			string s;
			if (units == Units.Mm) s = NominalDiameter.Metric;
			else if (units == Units.Inch) s = NominalDiameter.Imperial;
			else s = NominalDiameter.Imperial;

			try
			{
				container[Part.LengthUnitPropertyName] = s;
			}
			catch { }
		}

		/// <summary>
		/// The scale runs from the part's current linear unit to toUnit; a scale of exactly 1.0
		/// means no rescaling.
		/// </summary>
		public bool NeedUnitScale(Units toUnit, out double scale)
		{
			scale = NominalDiameter.GetScale(this.LinearUnit, toUnit);
			return (scale != 1.0);
		}

		/// <summary>
		/// Weight properties are converted before the length-unit check, so they change even when
		/// the linear units already match. Length properties are then scaled on the part and on
		/// each port, each using its own scale, and LengthUnit is set to the target. A part without
		/// a repository gets only the weight step.
		/// </summary>
		public void TransformPropertiesToUnits(Units linearUnits, Units ndUnits)
		{
			//process weight properties first
			TransformWeightProperties(linearUnits);
			
			double scale = 1.0;
			if (!NeedUnitScale(linearUnits, out scale))
			{
				//the units are the same
				return;
			}
			if (null == this.Repository)
			{ 
				//this function is not applicable to non-converted parts
				return;
			}
			//transform the principal port
			TransformProperties(this, scale);
			//transform the ports
			foreach (Port p in this.Ports)
			{
				// Each port is checked against its own LengthUnit, so a port already in the target
				// unit is left alone.
				double s = 1;
				if (p.NeedUnitScale(linearUnits, out s))
				{
					TransformProperties(p, s);
					SetLinearUnit(p, linearUnits);
				}
			}
			//set the length units of this part to the target unit
			SetLinearUnit(this, linearUnits);
		}

		/// <summary>
		/// Only properties whose descriptor has UNITTYPE equal to "LengthUnit", ignoring case, are
		/// scaled. With a scale of 10, a stored 3.5 becomes 35. DBNull values are skipped, and
		/// values that fail to convert or write are left as they were.
		/// </summary>
		internal static void TransformProperties(PropertyContainer container, double scale)
		{
			//transform the required properties
			StringCollection props = container.PropertyNames;
			foreach (string prop in props)
			{
				PartProperty pp = container.GetPropertyDesc(prop);
				if (pp != null)
				{
					string unittype = pp.GetAttributeValue(UNITTYPEATTR);
					if (!string.IsNullOrEmpty(unittype))
					{
						if (string.Compare(unittype, LengthUnitAttributeValue, StringComparison.OrdinalIgnoreCase) == 0)
						{
							object o = container[prop];
							if (o == System.DBNull.Value)
								continue;
							try
							{
								double d = System.Convert.ToDouble(o);
								d = d * scale;
								container[prop] = d;
							}
							catch { }
						}
					}
				}
			}
		}

		/// <summary>
		/// Transform the required weight properties
		/// </summary>
		/// <param name="inlinearUnits"></param>
		protected void TransformWeightProperties(Units inlinearUnits)
		{
			if (inlinearUnits.Equals(Units.Undefined) || inlinearUnits.Equals(Units.Undefined))
			{
				return;
			}
			// if no such property, no need for transform
			if (!this.PropertyNames.Contains("WeightUnit"))
			{
				return;
			}
			//1. if the property value is null or empty string,
			//set as default value.
			//	Metric -- "KG"
			//	Inch -- "LB"
			string weightunit = this["WeightUnit"].ToString();
			// An empty WeightUnit is first filled with a default: KG when the target is Mm,
			// otherwise LB. When a LinearWeightUnit column exists, that value decides instead. For
			// example, a stored LinearWeightUnit of "LB/FT" makes WeightUnit "LB", even for an Mm
			// target.
			string unitAfter;
			if (string.IsNullOrEmpty(weightunit))
			{
				weightunit = inlinearUnits.Equals(Units.Mm) ? "KG" : "LB";
				//set LinearWeightUnit property as default too
				if (this.PropertyNames.Contains("LinearWeightUnit"))
				{
					string lweightunit = this["LinearWeightUnit"].ToString();
					if (string.IsNullOrEmpty(lweightunit) 
						|| (!lweightunit.Equals("LB/FT") && !lweightunit.Equals("KG/M")))
					{
						// A LinearWeightUnit that is neither exactly "LB/FT" nor "KG/M" is
						// overwritten with the default for the target units before WeightUnit is
						// derived from it.
						lweightunit = inlinearUnits.Equals(Units.Mm) ? "KG/M" : "LB/FT";
						this["LinearWeightUnit"] = lweightunit;
					}
					weightunit = lweightunit.Equals("LB/FT") ? "LB" : "KG";
				}
				this["WeightUnit"] = weightunit; 
			}
			// The target weight unit follows only the linear target: KG for Mm, LB for anything
			// else.
			unitAfter = inlinearUnits.Equals(Units.Mm) ? "KG" : "LB";
			//transform properties
			TransformWeightPropertiesToUnits(weightunit, unitAfter);
		}

		/// <summary>
		/// transform the required weight properties from units to new units.
		/// </summary>
		/// <param name="FromWeightUnit"></param>
		/// <param name="ToWeightUnit"></param>
		protected void TransformWeightPropertiesToUnits(string FromWeightUnit, string ToWeightUnit)
		{
			// Nothing changes when the two units are equal ignoring case, when either is empty, or
			// when either is not KG or LB.
			if (FromWeightUnit.Equals(ToWeightUnit, StringComparison.OrdinalIgnoreCase) 
					|| string.IsNullOrEmpty(FromWeightUnit) 
					|| string.IsNullOrEmpty(ToWeightUnit)
				)
			{
				return;
			}
			//check the validation of units
			if (!FromWeightUnit.ToUpper().Equals("KG") && !FromWeightUnit.ToUpper().Equals("LB"))
			{
				return;
			}
			if (!ToWeightUnit.ToUpper().Equals("KG") && !ToWeightUnit.ToUpper().Equals("LB"))
			{
				return;
			}
			// Weight is multiplied by Coefficient and LinearWeight by LinearCoefficient, and
			// LinearUnit becomes the new LinearWeightUnit. From LB, a Weight of 10 becomes 10 ×
			// 0.4535970244 ≈ 4.536 and a LinearWeight of 2 becomes 2 × 1.4881611 ≈ 2.976 with unit
			// KG/M.
			double Coefficient = 1.0d;//for normal weight properties
			double LinearCoefficient = 1.0d;
			string LinearUnit = string.Empty;

			if (FromWeightUnit.ToLower().Equals("KG".ToLower()))
			{
				Coefficient = 2.2046d;
				LinearCoefficient = 0.6719702511582540d;
				LinearUnit = "LB/FT";
			}
			else
			{
				Coefficient = 0.4535970244035199d;
				LinearCoefficient = 1.488161117663068d;
				LinearUnit = "KG/M";
			}

			//normal weight properties
			if (this.PropertyNames.Contains("Weight") && this.PropertyNames.Contains("WeightUnit"))
			{
				// WeightUnit is updated even when Weight is DBNull. A failed conversion returns
				// before the linear weight is processed and leaves both units as they were.
				object o = this["Weight"];
				if (o != System.DBNull.Value)
				{
					try
					{
						double d_new = System.Convert.ToDouble(o);
						d_new = d_new * Coefficient;
						this["Weight"] = d_new;
					}
					catch { return; }
				}
				//now update the weight units
				this["WeightUnit"] = ToWeightUnit;
			}
			//Linear weight properties
			if (this.PropertyNames.Contains("LinearWeight") && this.PropertyNames.Contains("LinearWeightUnit"))
			{
				object o = this["LinearWeight"];
				// A DBNull linear weight returns here, so LinearWeightUnit keeps its old value.
				if ( o == System.DBNull.Value)
					return;
				try
				{
					double d_new = System.Convert.ToDouble(o);
					d_new = d_new * LinearCoefficient;
					this["LinearWeight"] = d_new;

					//now update the weight units
					this["WeightUnit"] = ToWeightUnit;
					this["LinearWeightUnit"] = LinearUnit;
				}
				catch { ; }
			}
		}

		public PartGeometry Geometry
		{
			get { return m_geometry; }
		}

		public PortCollection Ports
		{
			get
			{
				return m_portcoll;
			}
		}

		/// <summary>
		/// The new port row comes from the repository's port table but is not yet added to it;
		/// AddPort does that when changes are accepted.
		/// </summary>
		public Port NewPort(string name)
		{
			PnPRow portrow = Repository.GetPortTable().NewRow();
			return new Port(this, portrow, name);
		}

		/// <summary>
		/// Reuses the port row stored for this size record id only when its PortName matches name,
		/// ignoring case. Otherwise a new port is created and bNew is set to true.
		/// </summary>
		public Port NewPortBySizeRecordId(string name, string partrecordid, out bool bNew)
		{
			bNew = false;
			// look for an existing port row with this size record id
			PnPRow new_port_row = Repository.FindPortRowBySizeId(partrecordid);
			if (new_port_row != null)
			{
				string portname = string.Empty;
				if (!new_port_row.IsNull("PortName"))
					portname = (string)new_port_row["PortName"];

				if (string.Compare(portname, name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return new Port(this, new_port_row);
				}
			}
			bNew = true;
			return NewPort(name);
		}

		/// <summary>
		/// Non-principal port rows are deleted first, ignoring errors. The principal port lives in
		/// the part row itself and goes with it. The deletion is committed straight away only when
		/// the repository has AutoAccept set.
		/// </summary>
		public void Delete()
		{
			// first delete non principal ports
			try
			{
				foreach (Port p in Ports)
				{
					if (!p.IsPrincipalPort)
						p.Row.Delete();
				}
			}
			catch { }
			// delete the part row
			InitConcreteRow();
			// The deletion goes to the full row, so every table holding this part is affected, not
			// only the partial row.
			Row.Delete();

			if (Repository.AutoAccept)
			{
				Repository.AcceptChanges();
			}
		}

		public void BeginEdit()
		{
			// makes it a concrete row
			InitConcreteRow();
			Row.BeginEdit();
		}

		/// <summary>
		/// After the row edit ends, AcceptChanges reconciles the port collection with the stored
		/// relationships before any automatic commit.
		/// </summary>
		public void EndEdit()
		{
			InitConcreteRow();
			Row.EndEdit();
			AcceptChanges();
		}

		public void CancelEdit()
		{
			InitConcreteRow();
			Row.CancelEdit();
		}
		#endregion

		#region Internal interface

		#region Properties

		internal PnPRow Row
		{
			get
			{
				// A missing or detached row is fetched again by id and then counts as full. With
				// an id of -1 the current, possibly null, row is returned unchanged.
				if (m_Row == null || m_Row.RowState == DataRowState.Detached)
				{
					if (m_rowid != -1)
					{
						// retrieve a row from the database
						m_Row = Repository.Database.GetRow(m_rowid);
						m_bConcrete = true;
						if (m_Row == null)
							throw new PartRepositoryException(ErrorStatus.PartNotExist);
					}
				}
				return m_Row;
			}
			// Assigning a row leaves m_bConcrete unchanged, so InitConcreteRow may still replace
			// it.
			set { m_Row = value; }
		}

		/// <summary>
		/// see if the part row is a concrete row
		/// if not, reloads it from database
		/// </summary>
		private void InitConcreteRow()
		{
			// see if the part row is a concrete row
			// if not, reloads it from database
			if (!m_bConcrete || m_Row == null)
			{
				// retrieve a row from the database
				m_Row = Repository.Database.GetRow(m_rowid);
				// Unlike the Row getter, a null result from GetRow is stored without raising
				// PartNotExist.
				m_bConcrete = true;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Reconciles ports first, so the repository-wide commit under AutoAccept also includes
		/// port additions and deletions.
		/// </summary>
		internal void AcceptChanges()
		{
			AcceptPorts();
			if (Repository.AutoAccept)
			{
				Repository.AcceptChanges();
			}
		}

		internal void AcceptPorts()
		{
			// Maps each stored port row id to matched or unmatched. The part's own row id stands
			// for the principal port, because its data is kept in the part row.
			Dictionary<int, int> procresults = new Dictionary<int, int>();
			bool bPrncpl = IsPrincipalPortDefined;
			if (bPrncpl)
			{
				procresults.Add(this.PartId, PortNotMatched);
			}

			// Every port row related to this part through a Part–Port relationship starts out
			// unmatched.
			foreach (PnPRelationship relship in Repository.GetPortPortRelationshipType().GetRelationships(new KeyValuePair<string, int>("Part", PartId)))
			{
				PnPRow prt = Repository.Database.GetRow(relship["Port"]);
				if (prt != null)
					procresults.Add(prt.RowId, PortNotMatched);
			}

			// A port whose row id is not yet known is new and is written out by AddPort; a known
			// one is marked as matched.
			foreach (Port p in Ports)
			{
				if (procresults.ContainsKey(p.Row.RowId) == false)
					AddPort(p);	// new port created at runtime
				else
					procresults[p.Row.RowId] = PortMatched;
			}

			// if no principal port is found, make the first one principal port
			if (bPrncpl && Ports.Count > 0 && procresults[PartId] == PortNotMatched)
			{
				// When a principal port existed but no port object matched it, the first port's
				// values are copied into the part row to become the new principal port.
				SetPrincipalPort(Ports[0]);
				procresults[PartId] = PortMatched;
			}

			// delete unmatched port
			foreach (int rid in procresults.Keys)
			{
				if (procresults[rid] == PortNotMatched)
				{	// port is unmatched
					PnPRow prow = Repository.Database.GetRow(rid);
					if (prow != null)
					{
						// Unmatched related port rows are deleted. An unmatched principal port
						// only has its port columns cleared, because deleting its row would delete
						// the part.
						if (prow.RowId != PartId)
						{
							prow.Delete();
						}
						else
						{
							// delete the principal port
							DeletePrincipalPort();
						}
					}
				}
			}
		}

		/// <summary>
		/// The first port becomes the principal port by copying its values into the part row. Later
		/// ports get a port-table row, if they have none yet, plus a Part–Port relationship named
		/// after the port.
		/// </summary>
		internal void AddPort(Port port)
		{
			// added to the database
			if (!IsPrincipalPortDefined)
			{
				SetPrincipalPort(port);
				port.Row = Row;
			}
			else
			{
				PnPTable ptable = Repository.GetPortTable();
				PnPRow prow = port.Row;

				// A row id of 0 or less, or an id missing from the table, means the port row has
				// never been stored, so it is added here.
				if (prow.RowId <= 0 || ptable.Rows.Find(prow.RowId) == null)
				{
					ptable.Rows.Add(prow);
					port.Row = prow;
				}

				PnPRelationshipType relship = Repository.GetPortPortRelationshipType();
				KeyValuePair<string, int>[] objectids = new KeyValuePair<string, int>[2];
				objectids[0] = new KeyValuePair<string, int>("Part", PartId);
				objectids[1] = new KeyValuePair<string, int>("Port", prow.RowId);

				PnPRelationship r = relship.CreateRelationship(objectids);
				r.PropertyValues["Name"] = port.Name;
				relship.Relationships.Add(r);
			}
			// Clears the port's row reference after the port has been stored.
			port.Row = null;
		}

		#endregion

		#region Principal port

		/// <summary>
		/// True only when the part row has a non-empty PortName. Any failure while reading, such as
		/// a missing column, gives false.
		/// </summary>
		internal bool IsPrincipalPortDefined
		{
			get
			{
				try
				{
					if (!Row.IsNull("PortName"))
					{
						if (!string.IsNullOrEmpty((string)Row["PortName"]))
						{
							return true;
						}
					}
				}
				catch
				{ }
				return false;
			}
		}

		/// <summary>
		/// Copies every port property into the part row in one edit. A failed copy cancels the edit
		/// and rethrows.
		/// </summary>
		internal void SetPrincipalPort(Port port)
		{
			Row.BeginEdit();
			try
			{
				foreach (string name in port.PropertyNames)
				{
					Row[name] = port[name];
				}
			}
			catch (Exception)
			{
				Row.CancelEdit();
				throw;
			}
			finally
			{
				Row.EndEdit();
			}
		}

		/// <summary>
		/// Builds a Port view over the part row itself, so changing it changes the part's own
		/// columns. Returns null when no principal port is defined.
		/// </summary>
		internal Port GetPrincipalPort()
		{
			if (IsPrincipalPortDefined)
			{
				DataRowState state = Row.RowState;
				Port p = new Port(this, Row);
				return p;
			}
			return null;
		}

		/// <summary>
		/// Sets each port property column of the part type to DBNull rather than deleting a row.
		/// </summary>
		internal void DeletePrincipalPort()
		{
			foreach (string name in Repository.GetPartDescriptor(PartType).PortPropertyNames)
			{
				Row[name] = DBNull.Value ; 
			}
		}

		#endregion

		#region Size Related Functions

		/// <summary>
		/// Appends, in parentheses, each 'x'-separated size in the other unit system. For example,
		/// "S1xS2" becomes "S1xS2 (T1xT2)", where each T is the alternative of S unless S is
		/// already in partUnit. Returns the input unchanged when targetUnit equals partUnit, when
		/// bIncludeNativeString is false, or when any piece fails to parse.
		/// </summary>
		public static string FormatSizeDisplay(string size, Units targetUnit, bool bIncludeNativeString, Units partUnit)
		{
			if (targetUnit == partUnit || bIncludeNativeString == false)
			{
				return size;
			}

			try
			{
				string new_displaysize = size;
				string[] sizes = size.Split('x');
				bool bFirst = true;
				foreach (string s in sizes)
				{
					NominalDiameter nd = NominalDiameter.FromDisplayString(null, s);
					if (nd.EUnits != partUnit)
					{
						nd = nd.GetAlternativeND(null);
					}
					if (bFirst)
					{
						new_displaysize += " (";
						bFirst = false;
					}
					else
					{
						new_displaysize += "x";
					}
					new_displaysize += nd.ToDisplayString((NominalDiameterMap)null);
				}

				new_displaysize += ")";
				return new_displaysize;
			}
			catch (Exception)
			{
				return size;
			}
		}

		/// <summary>
		/// Undoes FormatSizeDisplay by cutting at the first " (": "S1xS2 (T1xT2)" gives "S1xS2". A
		/// " (" at index 0 is not treated as a suffix, and the string is returned whole.
		/// </summary>
		public static string SizeFromDisplay(string displaySize)
		{
			int idx = displaySize.IndexOf(" (", System.StringComparison.Ordinal);
			if (idx > 0)
			{
				return displaySize.Substring(0, idx);
			}
			else
			{
				return displaySize;
			}
		}

		#endregion

		#endregion

		#region Private Data

		/// <summary>
		/// May be null for parts not tied to a repository; PropertyNames, GetPropertyDesc and
		/// Version check for this.
		/// </summary>
		private PartsRepository m_repository;
		private PnPRow m_Row;
		/// <summary>
		/// The database row id used to fetch the full row; -1 means the row is not in the database
		/// yet.
		/// </summary>
		private int m_rowid;
		private bool m_bConcrete;	// m_Row is a row that really belongs to m_Database
		private PortCollection m_portcoll;
		private PartGeometry m_geometry;
		#endregion
	}

	/// <summary>
	/// Carries only a part type name, with no row or ports behind it.
	/// </summary>
	public class PartTypeReference : AbstractPart
	{
		#region Constructor
		internal PartTypeReference(string parttype)
		{
			m_parttype = parttype;
		}
		#endregion

		#region Properties
		public override string PartType { get { return m_parttype; } }
		#endregion

		#region Private members
		private string m_parttype;
		#endregion
	}

}
