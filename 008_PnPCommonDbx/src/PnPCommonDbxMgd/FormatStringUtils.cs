/*
 * FormatStringUtils declares only an empty constructor and exposes no members.
 */
#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
  public class FormatStringUtils
  {
    public FormatStringUtils()
    {
    }
  }
}
#pragma warning restore 1591
