/*
 * Provides the project manager's English user strings as static read-only properties that return
 * fixed literals. Several of them are format strings for String.Format, with {0} and {1}
 * placeholders that the caller fills. DefaultProjectColumnOrder supplies an XML document that
 * serves as the starting column order of the data grids.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// The strings of the project manager.
    /// </summary>
    internal class LocalResources
    {
        internal static string IDS_DrawingNo { get { return "Drawing Number"; } }
        internal static string IDS_ERR_CASE_EXISTS { get { return "The case already exists."; } }
        internal static string IDS_ERR_COLLECTION_ADD { get { return "The item could not be added to the collection."; } }
        /// <summary>
        /// {0} takes the column name and {1} the table name.
        /// </summary>
        internal static string IDS_ERR_COLUMN_NOT_EXISTS { get { return "The column {0} does not exist in the table {1}."; } }
        /// <summary>
        /// The leading newline puts the message on a line of its own.
        /// </summary>
        internal static string IDS_ERR_DWG_NEEDS_RECOVERY { get { return "\nThe drawing {0} needs recovery."; } }
        internal static string IDS_ERR_FILE_NOT_FOUND { get { return "\nThe file {0} was not found."; } }
        internal static string IDS_ERR_INCOMPATIBLE_PROJECT_FORMAT { get { return "The project file format is not compatible."; } }
        internal static string IDS_ERR_INCOMPLETE_RULE { get { return "The rule is incomplete."; } }
        /// <summary>
        /// {0} is the base directory and {1} is the path that could not be made relative to it.
        /// </summary>
        internal static string IDS_ERR_INVALID_PATH { get { return "The path {1} cannot be made relative to {0}."; } }
        internal static string IDS_ERR_PROJECT_NOT_EXISTS { get { return "The project file {0} does not exist."; } }
        internal static string IDS_ERR_PROJECT_NOT_INITALIZED { get { return "The project is not initialized."; } }
        internal static string IDS_ERR_PROPERTY_EDIT { get { return "The property cannot be edited."; } }
        internal static string IDS_ERR_TABLE_NOT_EXISTS { get { return "The table {0} does not exist."; } }
        internal static string IDS_ERR_UNSUPPORTED_PROJECT_VERSION { get { return "The project version is not supported."; } }
        internal static string IDS_GENERAL_CATEGORY_DISPLAY_NAME { get { return "General"; } }
        internal static string IDS_PROJECT_DESCRIPTION_DISPLAY_NAME { get { return "Project Description"; } }
        internal static string IDS_PROJECT_NUMBER_DISPLAY_NAME { get { return "Project Number"; } }
        internal static string IDS_PROJECT_STANDARD_DISPLAY_NAME { get { return "Project Standard"; } }
        internal static string IDS_PROJECT_VERSION_DISPLAY_NAME { get { return "Project Version"; } }
        /// <summary>
        /// Same text as IDS_ERR_FILE_NOT_FOUND, without the leading newline.
        /// </summary>
        internal static string IDS_PROJECT_XML_NOTFOUND { get { return "The file {0} was not found."; } }
        internal static string IDS_PROJECT_XML_NOTFOUND_TITLE { get { return "Project part registry"; } }
        internal static string IDS_ROJECT_NAME_DISPLAY_NAME { get { return "Project Name"; } }

        /// <summary>
        /// Default column order of the project data grids (PnPDataGridColumnPersist xml).
        /// </summary>
        internal static string DefaultProjectColumnOrder
        {
            // The document holds an empty DataGridViews element, so it carries no column entries.
            get { return "<?xml version=\"1.0\" encoding=\"utf-8\"?><PnPDataGridColumnOrder><DataGridViews /></PnPDataGridColumnOrder>"; }
        }
    }
}
