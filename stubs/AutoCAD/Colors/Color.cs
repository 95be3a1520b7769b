// Stand-in for the AutoCAD host (Autodesk.AutoCAD.Colors.Color): the colour value type the Plant libraries hold.
namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Has no members, unlike AutoCAD's Color.
    /// </summary>
    public sealed class Color
    {
    }
}
