namespace Autodesk.ProcessPower.PnPCommonDbx
{
  // The part's tag formatting state that FormatToolsUtil wraps: whether tag values are rebuilt.
  internal static class FormatTools
  {
      private static bool s_rebuildTagValue = true;

      // Sets whether tag values are rebuilt; returns the setting it had.
      internal static bool enableRebuildTagValue(bool bEnable)
      {
          bool previous = s_rebuildTagValue;
          s_rebuildTagValue = bEnable;
          return previous;
      }
  }
}
