using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;

namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// Small helpers shared by the data objects.
/// </summary>
public static class PnPHelpers
{
	/// <summary>
	/// Creates a DataColumn; bNotNull makes the column refuse null values.
	/// </summary>
	public static DataColumn CreateColumn(string name, string caption, Type type, int length, bool bNotNull)
	{
		DataColumn col = new DataColumn(name, type);
		if (caption != null)
			col.Caption = caption;
		if (type == typeof(string) && length > 0)
			col.MaxLength = length;
		col.AllowDBNull = !bNotNull;
		return col;
	}

	public static Guid GetGuid(object val)
	{
		if (val == null || val == DBNull.Value)
			return Guid.Empty;
		if (val is Guid)
			return (Guid)val;
		if (val is byte[])
			return new Guid((byte[])val);
		return new Guid(val.ToString());
	}

	public static void SetXProperty(DataColumn col, string key, object value)
	{
		col.ExtendedProperties[key] = value;
	}

	public static void SetBoolXProperty(DataColumn col, string key, bool value)
	{
		col.ExtendedProperties[key] = value;
	}

	public static bool GetBoolXProperty(DataColumn col, string key, bool defValue)
	{
		object val = col.ExtendedProperties[key];
		if (val == null)
			return defValue;
		if (val is bool)
			return (bool)val;
		return string.Compare(val.ToString(), "true", StringComparison.OrdinalIgnoreCase) == 0;
	}

	public static bool IsNumeric(Type type)
	{
		switch (Type.GetTypeCode(type))
		{
			case TypeCode.Byte: case TypeCode.SByte:
			case TypeCode.Int16: case TypeCode.UInt16:
			case TypeCode.Int32: case TypeCode.UInt32:
			case TypeCode.Int64: case TypeCode.UInt64:
			case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
				return true;
		}
		return false;
	}

	public static void SetParameterValue(DbParameter parameter, object value)
	{
		parameter.Value = (value == null) ? DBNull.Value : value;
	}

	/// <summary>
	/// Looks for an assembly file beside this assembly, then in the application base directory.
	/// </summary>
	public static string FindAssemblyFile(string file)
	{
		string fname = FindFile(file, Path.GetDirectoryName(typeof(PnPHelpers).Assembly.Location));
		if (!File.Exists(fname))
			fname = FindFile(file, AppDomain.CurrentDomain.BaseDirectory);
		return File.Exists(fname) ? fname : file;
	}

	/// <summary>
	/// Returns the file in dir if it exists there, else the file name as given.
	/// </summary>
	public static string FindFile(string file, string dir)
	{
		if (Path.IsPathRooted(file) || string.IsNullOrEmpty(dir))
			return file;
		string fname = Path.Combine(dir, file);
		return File.Exists(fname) ? fname : file;
	}
}
}
