using System;

namespace Autodesk.ProcessPower.Common
{
	public static class PnPCommonMgdHelper
	{
		/// <summary>
		/// The tag of a nozzle that belongs to an owner (equipment): unique within its owner only,
		/// so the owner's row id is part of it.
		/// </summary>
		public static string BuildNozzleTag(string tag, int ownerRowId)
		{
			return string.Format("{0}|{1}", ownerRowId, tag);
		}
	}
}
