/*
 * StyleUtils declares only an empty public constructor, so instances carry no state or behaviour.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using AcColor=Autodesk.AutoCAD.Colors.Color;



#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
  public class StyleUtils
  {
    public StyleUtils()
    {  
    }

  }
}
#pragma warning restore 1591
