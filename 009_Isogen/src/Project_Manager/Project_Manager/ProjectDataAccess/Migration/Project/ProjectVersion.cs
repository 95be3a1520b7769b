/*
 * Defines numbered versions 0 through 3, with a current alias equal to 3.
 */
namespace Autodesk.ProcessPower.ProjectManager.Migration
{
    enum ProjectVersion
    {
        eVersion0 = 0,
        eVersion1 = 1,
        eVersion2 = 2,
        eVersion3 = 3,
        /// <summary>
        /// An alias, not a new value: it equals eVersion3, so both compare equal.
        /// </summary>
        eVersionCurrent = eVersion3
    }
}
