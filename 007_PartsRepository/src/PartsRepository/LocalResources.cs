/*
 * Gives typed access to the assembly's embedded localized strings. One ResourceManager is built on
 * first use and cached in a static field. Every string property asks it for the entry whose key
 * equals the property's own name, using the culture stored in Culture. Culture is static shared
 * state, so setting it changes the language of every later lookup in the process.
 */
using System.Globalization;
using System.Resources;

namespace Autodesk.ProcessPower.PartsRepository;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
internal class LocalResources {
    /// <summary>
    /// Cached manager, null until the ResourceManager property is first read.
    /// </summary>
    private static ResourceManager? resourceMan;
    /// <summary>
    /// Culture override passed to every lookup; while it is null, ResourceManager falls back to the
    /// current thread's UI culture.
    /// </summary>
    private static CultureInfo? resourceCulture;

    /// <summary>
    /// All members are static, so an instance serves no purpose; the attribute silences the
    /// analysis warning about uncalled private code.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal LocalResources() {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager {
        get {
            // The manager is built only when a string is first requested and is reused after that,
            // so the embedded resources are not touched before then.
            if (ReferenceEquals(resourceMan, null)) {
                // The base name must match the full name of the embedded resource in this
                // assembly. If the namespace or class is renamed without the resource, lookups
                // throw MissingManifestResourceException.
                var temp = new ResourceManager("Autodesk.ProcessPower.PartsRepository.LocalResources", typeof(LocalResources).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }

    /// <summary>
    /// Assigning null restores lookups in the current UI culture; any other value forces that
    /// culture for every property below.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static CultureInfo? Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }

    /// <summary>
    /// Each property below fetches its string on every read instead of storing it in a field, so a
    /// change to Culture takes effect on the next read.
    /// </summary>
    internal static string IDS_ErrorStatus_CannotModifyImmutablePart {
        get {
            // Looks up the key that matches the property name in resourceCulture. The
            // null-forgiving operator only suppresses the nullable warning, so a key absent from
            // the resource file still comes back as null.
            return ResourceManager.GetString("IDS_ErrorStatus_CannotModifyImmutablePart", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_DatabaseNotPartRepository {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_DatabaseNotPartRepository", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_FailedToRemoveProperty {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_FailedToRemoveProperty", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_GeneralError {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_GeneralError", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_HeaderLessThanBranch {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_HeaderLessThanBranch", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidDatabaseTemplate {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidDatabaseTemplate", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidNominalDiameterMapFile {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidNominalDiameterMapFile", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidPartPropertyIndex {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidPartPropertyIndex", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidPartPropertyName {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidPartPropertyName", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidPortPropertyIndex {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidPortPropertyIndex", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidPortPropertyName {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidPortPropertyName", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_InvalidWallThicknessEntryPropertyName {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_InvalidWallThicknessEntryPropertyName", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_MissingRepositoryDescriptor {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_MissingRepositoryDescriptor", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_MustBeValveActuator {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_MustBeValveActuator", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_MustBeValveBody {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_MustBeValveBody", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_NoError {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_NoError", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_NoWallThicknessDefined {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_NoWallThicknessDefined", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_NoWallThicknessTable {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_NoWallThicknessTable", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PartTypeNotExists {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PartTypeNotExists", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PortAlreadyExist {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PortAlreadyExist", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PropertyAlreadyDefined {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PropertyAlreadyDefined", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PropertyAlreadyDefinedInDerivedClass {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PropertyAlreadyDefinedInDerivedClass", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PropertyDoesNotExist {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PropertyDoesNotExist", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PropertyLengthGtr255 {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PropertyLengthGtr255", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_ReadOnlySpecification {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_ReadOnlySpecification", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_RepositoryDoesNotExist {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_RepositoryDoesNotExist", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_TypesMismatch {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_TypesMismatch", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_WrongRepositoryType {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_WrongRepositoryType", resourceCulture)!;
        }
    }

    internal static string IDS_ErrorStatus_PartNotExist {
        get {
            return ResourceManager.GetString("IDS_ErrorStatus_PartNotExist", resourceCulture)!;
        }
    }

    /// <summary>
    /// Unlike the entries above, this key is not an error status. It is still read through the same
    /// culture-aware lookup, so its value can differ between cultures.
    /// </summary>
    internal static string IDS_SPECSHEETSETTING_DELIMITER {
        get {
            return ResourceManager.GetString("IDS_SPECSHEETSETTING_DELIMITER", resourceCulture)!;
        }
    }
}
