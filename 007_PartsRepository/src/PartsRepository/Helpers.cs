/*
 * Helper conversions: derives a hyphenated GUID string by hashing two joined strings, and turns
 * GUID text into a value ready for a database column.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository;

public class Helpers
{
    public static string CombineGuids(string strOldGuid, string strTypeName)
    {
        return Encryption.ComputeHashGuid(strOldGuid + strTypeName).ToString("D");
    }

    /// <summary>
    /// Null or empty text yields DBNull.Value. Malformed text makes the Guid constructor throw.
    /// </summary>
    internal static object GuidFromString(string guidstr)
    {
        if (string.IsNullOrEmpty(guidstr) == true)
            return DBNull.Value;

        return new Guid(guidstr);
    }
}
