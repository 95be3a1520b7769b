/*
 * Declares DynBlockUtils with only an empty public constructor; creating one has no effect and
 * exposes no members.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.Colors;

#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
  public class DynBlockUtils
  {
    public DynBlockUtils()
    { 

    } 
  }
}
#pragma warning restore 1591
