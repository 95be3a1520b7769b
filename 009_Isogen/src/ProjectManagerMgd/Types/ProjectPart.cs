namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Column names of the data cache classes.
    /// </summary>
    public class ColumnName
    {
        public const string ITEMTAG = "ItemTag";
    }

    /// <summary>
    /// The parts of a plant project.
    /// </summary>
    public enum ProjectPart
    {
        PnId,
        Piping,
        Ortho,
        Iso,
        Misc
    }
}
