// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker): the product's
// registry key, under which the Plant libraries keep their settings (HKCU).
namespace Autodesk.AutoCAD.Runtime
{
    public static class SystemObjects
    {
        private static readonly DynamicLinker s_linker = new DynamicLinker();

        public static DynamicLinker DynamicLinker => s_linker;
    }

    public sealed class DynamicLinker
    {
        internal DynamicLinker() { }

        /// <summary>
        /// A fixed key, unlike AutoCAD's, which names the running release.
        /// </summary>
        public string ProductKey => @"Software\Autodesk\AutoCAD\StandIn";
    }
}
