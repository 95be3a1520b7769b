/*
 * Finds the product's registry root in an identity.ini file beside the running executable, then
 * reads string values beneath that root to build help URLs and per-user data folders. Every lookup
 * goes through GetAcadRegKeyValueString, which calls GetAcadRegRoot and so re-reads the ini file
 * on each call. HKLM reads throw when a value is missing or empty. GetWBHUrl turns any such
 * failure into an empty string, while UserAppDataFolder lets it propagate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.Common
{
	public class RegUtils
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern uint GetPrivateProfileString(
			string lpAppName,
			string lpKeyName,
			string lpDefault,
			StringBuilder lpReturnedString,
			uint nSize,
			string lpFileName);

		/// <summary>
		/// These are the hive prefixes that Registry.GetValue expects at the start of a full key
		/// path.
		/// </summary>
		private static string HKEY_CURRENT_USER { get { return "HKEY_CURRENT_USER"; } }
		private static string HKEY_LOCAL_MACHINE { get { return "HKEY_LOCAL_MACHINE"; } }

		private static string PlantCommon { get { return "PlantCommon"; } }
		private static string UserAppDataFolderFormat { get { return "UserAppDataFolderFormat"; } }
		private static string RoamableRootFolder { get { return "RoamableRootFolder"; } }
		private static string LangAbbrev { get { return "LangAbbrev"; } }
		private static string HelpBaseURL { get { return "HelpBaseURL"; } }
		private static string HelpUrlFormat { get { return "HelpUrlFormat"; } }

		public static string GetAcadRegRoot()
		{
			Process currentProcess = Process.GetCurrentProcess(); 
			ProcessModule pm = currentProcess.MainModule;
			String executeable = pm.FileName;

			String folder = Path.GetDirectoryName(executeable);
			String identityIniFileName = Path.Combine(folder, "identity.ini");

			// The 2048-character capacity matches the nSize passed below, and the truncation check
			// depends on that size.
			StringBuilder builder = new StringBuilder(2048);
			UInt32 ret = GetPrivateProfileString("ProductIdentity",
											"ProductRegistryRootKey",
											"",
											builder,
											2048,
											identityIniFileName);

			String exceptionMsg = string.Empty;

			// The function returns zero if the specified profile string was not found.
			// Collapse these to all mean no data available.
			if (ret == 0 || builder.Length == 0)
			{
				exceptionMsg = identityIniFileName;
			}
			String asdf = builder.ToString();
			// GetPrivateProfileString returns nSize - 1, here 2047, when the value was cut off to
			// fit the buffer, so a truncated root is rejected rather than used.
			if (ret > 0 && ret == 2047)
			{
				exceptionMsg = identityIniFileName;
			}

			if (exceptionMsg.Length > 0)
			{
				// For both the missing case and the truncated case, the message holds only the ini
				// path.
				throw new System.Exception(exceptionMsg);
			}

			return builder.ToString();
		}

		public static String GetAcadRegKeyValueString(String hiveName, String keyName, String valueName)
		{
			// The path is hive\root, or hive\root\keyName, and a null or empty keyName reads
			// straight from the root key.
			StringBuilder builder = new StringBuilder(hiveName);
			builder.Append(@"\");
			builder.Append(GetAcadRegRoot());
			
			if (keyName != null && keyName.Length > 0)
			{
				builder.Append(@"\");
				builder.Append(keyName);
			}

			String hiveKeyName = builder.ToString();

			// Registry.GetValue returns null when the key does not exist, and the as-cast also
			// yields null for a value that is not a string.
			String value = Registry.GetValue(hiveKeyName, valueName, null) as string;
			return value;
		}

		public static String GetHKLMAcadRegKeyValueString(String keyName, String valueName)
		{
			String value = GetAcadRegKeyValueString(HKEY_LOCAL_MACHINE, keyName, valueName);

			// A missing value and an empty value are handled the same way and reported by key
			// name, which is null for values read at the root.
			if (value == null || value.Length == 0)
			{
				String exceptionMsg = keyName;
				throw new System.Exception(exceptionMsg);
			}

			return value;
		}

		public static String GetWBHUrl(String ContextId)
		{
			try
			{
				String fmt = GetRegValueString(PlantCommon, HelpUrlFormat);

				String helpURL = GetHKLMAcadRegKeyValueString(null, HelpBaseURL);
				String language = AppLangAbbrev;
				String structureURL = language.ToUpperInvariant();

				// The format string receives the base URL as {0}, the upper-cased language
				// abbreviation as {1} and the context id as {2}.
				String helpUrl = string.Format(fmt, helpURL, structureURL, ContextId);
				return helpUrl;

			} catch {}

			return string.Empty;
		}

		public static String AppLangAbbrev
		{
			get { return GetHKLMAcadRegKeyValueString(null, LangAbbrev); }
		}

		private static String GetRegValueString(String appName, String valueName)
		{
			return GetHKLMAcadRegKeyValueString(appName, valueName);
		}

		public static String UserAppDataFolder(String appName)
		{
			String appDataFolder = string.Empty;
			String key = GetAcadRegKeyValueString(
				HKEY_CURRENT_USER,
				null, 
				RoamableRootFolder);


			// A per-user roaming root takes precedence; for example, RoamableRootFolder C:\Roam
			// with appName Plant gives C:\Roam\Plant.
			if (string.IsNullOrEmpty(key))
			{
				// Without that root, the HKLM format receives the roaming AppData folder as {0},
				// the language abbreviation as {1} and appName as {2}, and a missing format value
				// throws here.
				String fmt = GetHKLMAcadRegKeyValueString(
					PlantCommon,
					UserAppDataFolderFormat);

				String baseAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				appDataFolder = string.Format(fmt, baseAppDataFolder, AppLangAbbrev, appName);
			}
			else
			{
				appDataFolder = Path.Combine(key, appName);				
			}

			return appDataFolder;
		}
	}
}
