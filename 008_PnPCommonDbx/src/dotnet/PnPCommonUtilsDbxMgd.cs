/*
 * Instance wrapper over static PnPProcInfo calls for the tag-assignment marker; both methods
 * forward and return the native int unchanged.
 */
using Autodesk.AutoCAD.Runtime;

#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
  [WrapperAttribute("PnPCommonUtilsDbx")]
  public class PnPCommonUtilsDbxMgd
  {
    public PnPCommonUtilsDbxMgd()
    {
    }

    public int tagIsBeingAssigned()
    {
        return PnPProcInfo.tagIsBeingAssigned();
    }

    public int setTagIsBeingAssigned(int rowId)
    {
        return PnPProcInfo.setTagIsBeingAssigned(rowId);
    }
  }
}
#pragma warning restore 1591
