using System;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.ProcessPower.Common
{
	/// <summary>
	/// Hashes of strings, for names and ids that must be the same for the same input.
	/// </summary>
	public static class Encryption
	{
		public static Guid ComputeHashGuid(string text)
		{
			return new Guid(ComputeHash(text));
		}

		/// <summary>
		/// The hash as hex digits (fit for a file name).
		/// </summary>
		public static string ComputeHashString(string text)
		{
			return BitConverter.ToString(ComputeHash(text)).Replace("-", string.Empty);
		}

		private static byte[] ComputeHash(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				return md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
			}
		}
	}
}
