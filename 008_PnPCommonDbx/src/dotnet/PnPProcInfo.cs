namespace Autodesk.ProcessPower.PnPCommonDbx
{
  // The part's process state that PnPCommonUtilsDbxMgd wraps: the row whose tag is being assigned (0: none).
  internal static class PnPProcInfo
  {
    private static int s_tagRowId;

    internal static int tagIsBeingAssigned()
    {
        return s_tagRowId;
    }

    // Names the row whose tag is being assigned; returns the row it named before.
    internal static int setTagIsBeingAssigned(int rowId)
    {
        int previous = s_tagRowId;
        s_tagRowId = rowId;
        return previous;
    }
  }
}
