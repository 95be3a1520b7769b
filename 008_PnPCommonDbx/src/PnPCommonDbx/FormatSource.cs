#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
  // managed copy of the native format field's source kind; no value is named by the managed code
  public enum FormatSource
  {
  }
}
#pragma warning restore 1591
