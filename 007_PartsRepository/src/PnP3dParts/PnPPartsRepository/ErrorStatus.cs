/*
 * Declares integer status codes for repository operations. NoError is zero and each failure has
 * its own explicit value from 1 to 29, so a code can be checked against zero or matched to a named
 * case.
 */
namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>
    /// Values are spelled out instead of implied, so a code stored or passed as an int keeps its
    /// meaning only while existing numbers are never reassigned.
    /// </summary>
    public enum ErrorStatus : int
    {
        /// <summary>
        /// Zero is the enum's default, so an unassigned ErrorStatus reads as NoError.
        /// </summary>
        NoError = 0,
        GeneralError = 1,
        HeaderLessThanBranch = 2,
        InvalidPartPropertyName = 3,
        InvalidPartPropertyIndex = 4,
        InvalidPortPropertyName = 5,
        InvalidPortPropertyIndex = 6,
        DatabaseNotPartRepository = 7,
        MissingRepositoryDescriptor = 8,
        WrongRepositoryType = 9,
        PortAlreadyExist = 10,
        InvalidNominalDiameterMapFile = 11,
        MustBeValveBody = 12,
        MustBeValveActuator = 13,
        InvalidDatabaseTemplate = 14,
        NoWallThicknessTable = 15,
        NoWallThicknessDefined = 16,
        InvalidWallThicknessEntryPropertyName = 17,
        RepositoryDoesNotExist = 18,
        TypesMismatch = 19,
        PropertyLengthGtr255 = 20,
        PropertyAlreadyDefined = 21,
        PropertyAlreadyDefinedInDerivedClass = 22,
        PropertyDoesNotExist = 23,
        FailedToRemoveProperty = 24,
        PartTypeNotExists = 25,
        ReadOnlySpecification = 26,
        CannotModifyImmutablePart = 27,
        PartAlreadyExist = 28,
        PartNotExist = 29
    }
}
