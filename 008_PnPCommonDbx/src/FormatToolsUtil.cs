/*
 * Thin managed wrapper over a native format-tools switch; instances hold no state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcColor=Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Colors;

#pragma warning disable 1591

namespace Autodesk.ProcessPower.PnPCommonDbx
{
  [WrapperAttribute("AcPpFormatTools")]
  public class FormatToolsUtil
  {
      public FormatToolsUtil()
      {
      }

      public bool EnableRebuildTagValue(bool bEnable)
      {
          // Forwards the flag unchanged and returns the native result as is.
          return FormatTools.enableRebuildTagValue(bEnable);
      }
  }
}

#pragma warning restore 1591
