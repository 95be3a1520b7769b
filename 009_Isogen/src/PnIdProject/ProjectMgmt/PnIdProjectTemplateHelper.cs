/*
 * Holds the relative paths of the Project.xml files of six standard templates. Path.Combine joins
 * the parts with the platform separator, so on Windows PIP_Metric is
 * Template\PIP_Metric\Project.xml.
 */
using System.IO;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// The plant project files of the P&amp;ID templates, relative to the AutoCAD directory.
    /// </summary>
    public static class PnIdProjectTemplateHelper
    {
        /// <summary>
        /// Each path is relative, so callers must join it to a base directory.
        /// </summary>
        public static readonly string PIP_Imperial = Path.Combine("Template", "PIP_Imperial", "Project.xml");
        public static readonly string PIP_Metric = Path.Combine("Template", "PIP_Metric", "Project.xml");
        public static readonly string ISO_Metric = Path.Combine("Template", "ISO_Metric", "Project.xml");
        public static readonly string ISA_Imperial = Path.Combine("Template", "ISA_Imperial", "Project.xml");
        public static readonly string DIN_Metric = Path.Combine("Template", "DIN_Metric", "Project.xml");
        public static readonly string JIS_Metric = Path.Combine("Template", "JIS_Metric", "Project.xml");
    }
}
