using System;
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager.Migration
{
  /// <summary>
  /// Represents the version of the PnP Project.
  /// </summary>
  /// <enum name="eVersion0">
  /// Version 2008 SP2
  /// </enum>
  /// <enum name="eVersion1">
  /// Version 2008 SP3
  /// </enum>
  /// <enum name="eVersion2">
  /// Version 2008 SP5
  /// </enum>
  /// <enum name="eVersion3">
  /// Version 2009
  /// </enum>
  internal enum ProjectVersion
  {
    /// <summary>
    /// Members rely on implicit values 0 to 3 matching the VERSION_n strings and on declaration
    /// order for the &lt; and &gt; checks; inserting or reordering a member changes which stored
    /// project strings map where.
    /// </summary>
    eVersion0,
    eVersion1,
    eVersion2,
    eVersion3,
  }

  /// <summary>
  /// This class is a helper class. It contains data and methods that are used in
  /// during the migration of a PnP Project from one version to another.
  /// </summary>
  /// <remarks>
  /// In the case the API of this class changes between PnP releases, the PnP
  /// Project's migration procedure will make sure everything will be accordingly
  /// modified. PnP developer community is unaffected by these modifications.
  /// </remarks>
  [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
  public class PnPProjectMigrationHelper
  {
    #region Constructors
    /// <summary>
    /// Default constructor.
    /// </summary>
    public PnPProjectMigrationHelper()
    {
    }

    #endregion

    #region Public properties
    #region Properties public string
    /// <summary>
    /// The version of the PnP Project for the Sp2 release (2008)
    /// </summary>
    internal static string VERSION_0 = "0";
    /// <summary>
    /// The version of the PnP Project for the Sp3 release (2008)
    /// </summary>
    internal static string VERSION_1 = "1";
    /// <summary>
    /// The version of the PnP Project for the Sp5 release (2008)
    /// </summary>
    internal static string VERSION_2 = "2";
    /// <summary>
    /// The version of the PnP Project for the current release (2009)
    /// </summary>
    internal static string VERSION_3 = "3";

    /// <summary>
    /// The version of the PnP Project for the current release (2009)
    /// </summary>
    internal static string VERSION_CURRENT = VERSION_3;

    #endregion
    #endregion

    #region helpers

    /// <summary>
    /// Determines whether a specific version of the PnP Project is supported by the
    /// current implementation of the PnP Project Migrator (2009 release).
    /// </summary>
    /// <param name="strVersion">A string containing the name of the specified version</param>
    /// <returns>True if the specified version is supported. False otherwise.</returns>
    public static bool IsSupportedVersion(string strVersion)
    {
      // Enum.Parse maps both names and numeric strings, so an undefined number such as "7" still
      // parses to an out-of-range value; this range check, not the parse, rejects it. Null, or a
      // name that is not a member, throws instead of returning false.
      ProjectVersion version = GetProjectVersion(strVersion);
      return !(version < ProjectVersion.eVersion0 || version > ProjectVersion.eVersion3);
    }

    /// <summary>
    /// Determines whether a specific version of the PnP Project is the
    /// current version (2009 release).
    /// </summary>
    /// <param name="strVersion">A string containing the name of the specified version</param>
    /// <returns>True if the specified version is supported. False otherwise.</returns>
    public static bool IsCurrentVersion(string strVersion)
    {
      ProjectVersion version = GetProjectVersion(strVersion);
      // Only "3" or "eVersion3" (any case) is current; throws like IsSupportedVersion on
      // unparsable input.
      return (version == ProjectVersion.eVersion3);
    }

    /// <summary>
    /// Determines whether a specific version of the PnP Project requires
    /// migration in order to be opened in the active release.
    /// </summary>
    public static bool IsVersionRequireMigration(string strVersion)
    {
      ProjectVersion version = GetProjectVersion(strVersion);
      // True for every parsed value below eVersion3, so the caller must check IsSupportedVersion
      // first to keep unknown numbers out.
      return (version < ProjectVersion.eVersion3);
    }

    /// <summary>
    /// Get the enum representing a project version based on
    /// the string representation passed.
    /// </summary>
    /// <param name="strVersion">String representation of a project version</param>
    /// <returns>Enum represents project version</returns>
    internal static ProjectVersion GetProjectVersion(string strVersion)
    {
      // The ignoreCase flag makes "EVERSION1" and "eversion1" parse the same as "1".
      return (ProjectVersion)Enum.Parse(typeof(ProjectVersion), strVersion, true);
    }
    #endregion
  }
}
