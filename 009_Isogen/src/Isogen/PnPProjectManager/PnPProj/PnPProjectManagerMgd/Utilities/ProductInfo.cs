/*
 * Gives fixed product answers: the product is not Plant 3D, it is named AutoCAD P&ID, and window
 * titles are formed as name, a space, then version.
 */
using System.Windows.Forms;
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public class ProductInfo
    {
        //
        // Determine if specified product is a PlantDesign
        //
        public static bool isProductPlant3D()
        {
            return false;
        }

        // Determine what the product name is: either "AutoCAD" or "AutoCAD P&ID"
        public static string GetProductName()
        {
			return @"AutoCAD P&ID";
        }

        public static string GetApplicationTitle(string sProductName, string sProductVersion)
        {
            return string.Format("{0} {1}", sProductName, sProductVersion);
        }

        /// <summary>
        /// Uses the fixed product name, so a version of 1.0 yields AutoCAD P&amp;ID 1.0.
        /// </summary>
        public static string GetApplicationTitle(string sProductVersion)
        {
            string sProductName = ProductInfo.GetProductName();
            return ProductInfo.GetApplicationTitle(sProductName, sProductVersion);
        }
    }
}
