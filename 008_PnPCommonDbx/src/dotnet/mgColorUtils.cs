/*
 * mgColorUtils declares only an empty constructor and exposes no members.
 */
#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
  public class mgColorUtils
  {
    public mgColorUtils()
    {
    }
  }
}
#pragma warning restore 1591
