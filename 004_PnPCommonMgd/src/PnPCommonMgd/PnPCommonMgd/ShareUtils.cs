using System;
using System.IO;

namespace Autodesk.ProcessPower.Common
{
	public static class ShareUtils
	{
		/// <summary>
		/// True if the file lies on a network share (a UNC path or a network drive).
		/// </summary>
		public static bool IsNetworkFile(string fname)
		{
			string full = Path.GetFullPath(fname);
			if (new Uri(full).IsUnc)
				return true;

			string root = Path.GetPathRoot(full);
			return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
		}
	}
}
