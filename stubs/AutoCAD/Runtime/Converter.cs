// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Runtime.Converter): turns a distance written in
// feet and inches (1'-6", 18", 1'6 1/2") or as a plain number into inches.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.Runtime
{
    public enum DistanceUnitFormat
    {
        Architectural = 4
    }

    public static class Converter
    {
        private static readonly Regex s_feetInches = new Regex(
            @"^\s*(?:(?<ft>\d+(?:\.\d+)?)\s*'\s*-?\s*)?(?:(?<in>\d+(?:\.\d+)?)?\s*(?:(?<num>\d+)\s*/\s*(?<den>\d+))?\s*""?)?\s*$");

        /// <summary>
        /// The format argument is ignored here, and feet-and-inches or plain numbers are always
        /// parsed, unlike AutoCAD, which parses by the given unit format.
        /// </summary>
        public static double StringToDistance(string value, DistanceUnitFormat format)
        {
            Match m = value == null ? Match.Empty : s_feetInches.Match(value);
            if (!m.Success || value.Trim().Length == 0 || (!m.Groups["ft"].Success && !m.Groups["in"].Success && !m.Groups["num"].Success))
                throw new Exception(ErrorStatus.InvalidInput);
            double d = 0.0;
            if (m.Groups["ft"].Success)
                d += 12.0 * double.Parse(m.Groups["ft"].Value, CultureInfo.InvariantCulture);
            if (m.Groups["in"].Success)
                d += double.Parse(m.Groups["in"].Value, CultureInfo.InvariantCulture);
            if (m.Groups["num"].Success)
            {
                double den = double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture);
                if (den == 0.0)
                    throw new Exception(ErrorStatus.InvalidInput);
                d += double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
            }
            return d;
        }
    }
}
