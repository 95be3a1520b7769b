/*
 * Wraps the parts repository's specification, part and property types in AcPp3d-prefixed classes.
 * Nominal diameters are turned into NominalDiameter objects for comparison and unit scaling. A
 * property container keeps named values in a dictionary, can be backed by a PropertyContainer, and
 * disposes the values it drops. AcPp3dSpec opens a specification file and wraps each query result
 * in a part reader, returning null on any failure. Parts and specifications are passed as IntPtr
 * values made from GCHandles, which FromHandle turns back into objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Autodesk.ProcessPower.PnP3dSpecManager;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PartsRepository.Specification;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dSpecManager
{
	public partial class AcPp3dNominalDiameter
	{
		public int CompareTo(AcPp3dNominalDiameter other)
		{
			// Both sides become NominalDiameter values so that the repository's comparison decides
			// the order, including when the units differ.
			NominalDiameter self = new NominalDiameter(Units, Value);
			NominalDiameter otherSize = new NominalDiameter(other.Units, other.Value);
			return self.CompareTo(otherSize);
		}

		public static double GetScale(EUnit fromUnit, EUnit toUnit)
		{
			return NominalDiameter.GetScale(fromUnit, toUnit);
		}
	}

	public partial class AcPp3dPropertyContainer
	{
		private Dictionary<string, AcPp3dPropValue> m_values;
		private PropertyContainer m_container;

		/// <summary>
		/// Source values are read before Clear runs. If src is this instance, Clear empties that
		/// same dictionary, so nothing is copied back.
		/// </summary>
		public AcPp3dPropertyContainer CopyFrom(AcPp3dPropertyContainer src)
		{
			Dictionary<string, AcPp3dPropValue> srcValues = src.m_values;
			Dictionary<string, AcPp3dPropValue> values = m_values;
			Clear();
			foreach (KeyValuePair<string, AcPp3dPropValue> entry in srcValues)
			{
				// Each entry gets a new AcPp3dPropValue built from the source's managed value, so
				// disposing the source entries later does not dispose these wrappers.
				values[entry.Key] = new AcPp3dPropValue(entry.Value.GetManagedValue());
			}
			return this;
		}

		public void Clear()
		{
			foreach (KeyValuePair<string, AcPp3dPropValue> entry in m_values)
			{
				IDisposable value = entry.Value;
				if (value != null)
				{
					value.Dispose();
				}
			}
			m_values.Clear();
		}

		/// <summary>
		/// When a backing container is set, its property names are counted rather than the loaded
		/// values, so the two counts can differ until LoadFromContainer has run.
		/// </summary>
		public int GetCount()
		{
			if (m_container != null)
			{
				return m_container.PropertyNames.Count;
			}
			return m_values.Count;
		}

		/// <summary>
		/// Only replaces a value whose name is already present; unknown or null names are ignored.
		/// The old value is disposed before it is replaced.
		/// </summary>
		public void SetValue(string paramName, AcPpValue value)
		{
			if (paramName != null)
			{
				AcPp3dPropValue current = null;
				if (m_values.TryGetValue(paramName, out current))
				{
					if (current != null)
					{
						((IDisposable)current).Dispose();
					}
					m_values[paramName] = new AcPp3dPropValue(ToManagedValue(value));
				}
			}
		}

		/// <summary>
		/// Only adds a name that is not yet present, so an existing value is kept as it is.
		/// </summary>
		public void AddValue(string pname, AcPpValue value)
		{
			if (pname != null)
			{
				if (!m_values.ContainsKey(pname))
				{
					m_values[pname] = new AcPp3dPropValue(ToManagedValue(value));
				}
			}
		}

		public bool HasValue(string pname)
		{
			if (pname == null)
			{
				return false;
			}
			return m_values.ContainsKey(pname);
		}

		/// <summary>
		/// Copies every property of the backing container into the dictionary by name. Entries
		/// whose names are not in the container stay in place.
		/// </summary>
		public void LoadFromContainer()
		{
			PropertyContainer container = m_container;
			if (container != null)
			{
				foreach (string name in container.PropertyNames)
				{
					m_values[name] = new AcPp3dPropValue((object)container[name]);
				}
			}
		}

		/// <summary>
		/// Disposes and drops the current values but loads nothing; call LoadFromContainer
		/// afterwards to fill the dictionary from the new container.
		/// </summary>
		public void SetContainer(PropertyContainer container)
		{
			Clear();
			m_container = container;
		}

		/// <summary>
		/// A null value, an IsNull value or an unsupported type all become DBNull.Value. For
		/// example, a kDouble value becomes a boxed double.
		/// </summary>
		private object ToManagedValue(AcPpValue val)
		{
			if (val != null && !val.IsNull())
			{
				switch (val.GetValueType())
				{
					case AcPpValueType.kInt:
						return val.GetInt();
					case AcPpValueType.kInt64:
						return val.GetInt64();
					case AcPpValueType.kDouble:
						return val.GetDouble();
					case AcPpValueType.kString:
						return val.GetString();
					default:
						return DBNull.Value;
				}
			}
			return DBNull.Value;
		}
	}

	public partial class AcPp3dSpec
	{
		private PipePartSpecification m_spec;

		public IntPtr GetSpecHandle()
		{
			// Allocates a GCHandle to the wrapped specification and returns it as a pointer, so
			// the specification stays reachable through that pointer.
			return GCHandle.ToIntPtr(GCHandle.Alloc(m_spec));
		}

		/// <summary>
		/// All query overloads share one pattern. A closed specification throws, and that
		/// exception, like any other, is caught so the caller gets null instead of a reader.
		/// </summary>
		public AcPp3dSpecPartReader SelectParts(string partType, string filter, string orderby)
		{
			try
			{
				if (m_spec == null)
				{
					throw new NullReferenceException("Specification is closed.");
				}
				PartQueryResults results = m_spec.SelectParts(partType, filter, orderby, true);
				return CreateReader(results);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public AcPp3dSpecPartReader SelectParts(string partType, string filter)
		{
			try
			{
				if (m_spec == null)
				{
					throw new NullReferenceException("Specification is closed.");
				}
				PartQueryResults results = m_spec.SelectParts(partType, filter);
				return CreateReader(results);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public AcPp3dSpecPartReader SelectParts(string partType, AcPp3dNominalDiameter nsize)
		{
			try
			{
				if (m_spec == null)
				{
					throw new NullReferenceException("Specification is closed.");
				}
				NominalDiameter size = new NominalDiameter(nsize.Units, nsize.Value);
				PartQueryResults results = m_spec.SelectParts(partType, size);
				return CreateReader(results);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public AcPp3dSpecPartReader SelectPartByFamilyGuidNominalDiameter(string partType, string partFamilyId, AcPp3dNominalDiameter nsize)
		{
			try
			{
				if (m_spec == null)
				{
					throw new NullReferenceException("Specification is closed.");
				}
				NominalDiameter size = new NominalDiameter(nsize.Units, nsize.Value);
				PartQueryResults results = m_spec.SelectPartByFamilyGuidNominalDiameter(partType, partFamilyId, size);
				return CreateReader(results);
			}
			catch (Exception)
			{
			}
			return null;
		}

		public AcPp3dSpecPartReader SelectPartsGroupByPartClassAndFamilyId()
		{
			try
			{
				if (m_spec == null)
				{
					throw new NullReferenceException("Specification is closed.");
				}
				PartQueryResults results = m_spec.SelectPartsGroupByPartClassAndFaimlyId();
				return CreateReader(results);
			}
			catch (Exception)
			{
			}
			return null;
		}

		private static AcPp3dSpecPartReader CreateReader(PartQueryResults results)
		{
			AcPp3dSpecPartQueryResults queryResults = new AcPp3dSpecPartQueryResults(results);
			return new AcPp3dSpecPartReader(queryResults);
		}

		/// <summary>
		/// Returns null when the repository finds no part with this id.
		/// </summary>
		public AcPp3dSpecPart FindPart(int partId)
		{
			Part part = m_spec.FindPart(partId);
			if (part == null)
			{
				return null;
			}
			return AcPp3dSpecPart.Create(part);
		}

		public AcPp3dSpecPart FindPart(string partGuid)
		{
			Part part = m_spec.FindPart(partGuid);
			if (part == null)
			{
				return null;
			}
			return AcPp3dSpecPart.Create(part);
		}

		/// <summary>
		/// The file is the name plus the spec file extension, joined to path. For example, name
		/// "CS150" and path "Specs" open Specs/CS150.&lt;ext&gt;.
		/// </summary>
		public static AcPp3dSpec Open(string name, string path, AcPp3dNominalDiameter.EUnit ndUnits)
		{
			PipePartSpecification spec = null;
			try
			{
				string fileName = name + "." + GetFileExtension();
				string fullPath = Path.Combine(path, fileName);
				spec = PipePartSpecification.OpenSpecification(fullPath);
				// Size units are set on the opened specification before its name is checked.
				spec.SizeUnits = ndUnits;
				// The stored name must match the requested name, ignoring case. On a mismatch the
				// specification is disposed and null is returned; an exception also yields null.
				if (string.Compare(spec.Name, name, true) == 0)
				{
					return new AcPp3dSpec(spec);
				}
				if (spec != null)
				{
					((IDisposable)spec).Dispose();
				}
			}
			catch (Exception)
			{
				return null;
			}
			return null;
		}
	}

	public partial class AcPp3dSpecPart
	{
		/// <summary>
		/// A zero pointer gives null. Any other pointer must come from a GCHandle whose target is a
		/// Part, or the cast fails.
		/// </summary>
		public static AcPp3dSpecPart FromHandle(IntPtr vpart)
		{
			if (vpart == IntPtr.Zero)
			{
				return null;
			}
			GCHandle handle = GCHandle.FromIntPtr(vpart);
			return Create((Part)handle.Target);
		}

		public static AcPp3dSpecPart Create(Part vpart)
		{
			// The wrapper takes its specification name from the part's repository.
			string specName = vpart.Repository.Name;
			AcPp3dSpecPartImp imp = new AcPp3dSpecPartImp(vpart, specName);
			return new AcPp3dSpecPart(imp);
		}
	}

	public partial class AcPp3dNonSpecPart
	{
		public static AcPp3dNonSpecPart FromHandle(IntPtr vpart)
		{
			if (vpart == IntPtr.Zero)
			{
				return null;
			}
			GCHandle handle = GCHandle.FromIntPtr(vpart);
			return Create((Part)handle.Target);
		}
	}

	public partial class AcPp3dSpecManagerImp
	{
		/// <summary>
		/// Each lookup returns null when no specification with that name is found.
		/// </summary>
		public AcPpStringArray GetPartFamilies(string specName, string partType)
		{
			AcPp3dSpec spec = GetSpec(specName);
			if (spec == null)
			{
				return null;
			}
			return spec.GetPartFamilies(partType);
		}

		public AcPpStringArray GetPartTypes(string specName)
		{
			AcPp3dSpec spec = GetSpec(specName);
			if (spec == null)
			{
				return null;
			}
			return spec.GetPartTypes();
		}

		public AcPpStringArray GetPartSizes(string specName, string partType)
		{
			AcPp3dSpec spec = GetSpec(specName);
			if (spec == null)
			{
				return null;
			}
			return spec.GetPartSizes(partType);
		}
	}

	public partial class AcPp3dSpecBranchTablePartsImp
	{
		private AcPp3dNominalDiameter m_mainSize;
		private AcPp3dNominalDiameter m_branchSize;
		private List<List<AcPp3dSpecPart>> m_parts;

		public AcPp3dNominalDiameter MainSize()
		{
			return m_mainSize;
		}

		public AcPp3dNominalDiameter BranchSize()
		{
			return m_branchSize;
		}

		/// <summary>
		/// Counts the outer lists only, and gives 0 before SetParts has been called.
		/// </summary>
		public int PartsCount()
		{
			if (m_parts != null)
			{
				return m_parts.Count;
			}
			return 0;
		}

		public void SetParts(List<List<AcPp3dSpecPart>> parts)
		{
			m_parts = parts;
		}
	}

	public partial class AcPp3dBranchOptionsReader
	{
		private List<AcPp3dSpecPart> m_options;
		private int m_index;

		/// <summary>
		/// The index moves before the bounds check. For example, with two options after Reset: the
		/// first Next gives index 0 and true, the second gives 1 and true, the third gives 2 and
		/// false.
		/// </summary>
		public bool Next()
		{
			if (m_options != null)
			{
				m_index = m_index + 1;
				if (m_index < m_options.Count)
				{
					return true;
				}
			}
			return false;
		}

		public void Reset()
		{
			// Starts before the first option, so the first Next lands on index 0.
			m_index = -1;
		}
	}

	public partial class AcPp3dSpecPartImp
	{
		private string m_spec;
		private int m_partId;
		private List<AcPp3dSpecPort> m_ports;
		private AcPpValue m_specValue;

		public void UpdateSpecValue()
		{
			m_specValue.SetValue(m_spec);
		}

		public AcPpValue SpecValue()
		{
			return m_specValue;
		}

		/// <summary>
		/// Keeps m_specValue in step with m_spec; UpdateSpecValue repeats only the second step.
		/// </summary>
		public void SetSpec(string spec)
		{
			m_spec = spec;
			m_specValue.SetValue(m_spec);
		}

		public int PartId()
		{
			return m_partId;
		}

		public int PortCount()
		{
			return m_ports.Count;
		}

		/// <summary>
		/// Scale is the factor from the part's size units to targetUnit. Only an exact 1 means no
		/// scaling is needed.
		/// </summary>
		public bool NeedsScaling(AcPp3dNominalDiameter.EUnit targetUnit, out double scale)
		{
			scale = AcPp3dNominalDiameter.GetScale(SizeUnits(), targetUnit);
			return scale != 1d;
		}
	}

	public partial class AcPp3dSpecPortImp : AcPp3dPropertyContainer
	{
		private string m_name;
		private AcPp3dNominalDiameter m_nominalDiameter;
		private string m_endType;

		public void SetNominalDiameter(AcPp3dNominalDiameter nd)
		{
			// Stores a new AcPp3dNominalDiameter built from nd, not nd itself.
			m_nominalDiameter = new AcPp3dNominalDiameter(nd);
		}

		public void SetEndType(string endType)
		{
			m_endType = endType;
		}

		public void SetName(string name)
		{
			m_name = name;
		}

		/// <summary>
		/// Writes the name, the diameter and the end type before the base properties. Deserialize
		/// must read them back in this same order.
		/// </summary>
		public void Serialize(SerializerHelper ser)
		{
			ser.Write(m_name);
			ser.Write(m_nominalDiameter);
			ser.Write(m_endType);
			base.Serialize(ser);
		}

		/// <summary>
		/// Stops at the first field that fails to read and returns false. Fields read before the
		/// failure keep their new values.
		/// </summary>
		public bool Deserialize(SerializerHelper ser)
		{
			if (!ser.Read(ref m_name))
			{
				return false;
			}
			if (!ser.Read(m_nominalDiameter))
			{
				return false;
			}
			if (!ser.Read(ref m_endType))
			{
				return false;
			}
			return base.Deserialize(ser);
		}
	}

	public partial class AcPpStringArray
	{
		/// <summary>
		/// Inserts at the current logical length, which puts the value after the last element. It
		/// returns the length less one.
		/// </summary>
		public int Append(string value)
		{
			InsertAt(m_logicalLength, value);
			return m_logicalLength - 1;
		}
	}

	public partial class AcPp3dSpecPartQueryResults
	{
		public AcPp3dSpecPart CurrentPart()
		{
			return m_currentPart;
		}
	}
}
