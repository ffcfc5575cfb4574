using System;
using Microsoft.Win32;

namespace Mediachase.Ibn.Configuration
{
	/// <summary>
	/// Read-only view of the installed server's settings under HKEY_LOCAL_MACHINE; every value is
	/// read fresh from the registry on each access.
	/// </summary>
	public class InstallationParams
	{
		/// <summary>
		/// Version, MinorVersion and DNSEditor live on this key; the setup values live on its
		/// Install subkey.
		/// </summary>
		private const string RegKeyInstalled = @"SOFTWARE\Mediachase\Instant Business Network\4.1\Server";
		private const string RegKeyInstall = @"SOFTWARE\Mediachase\Instant Business Network\4.1\Server\Install";

		public InstallationParams()
		{
		
		}

		#region INSTALLDIR
		/// <summary>
		/// Gets the installation dir.
		/// </summary>
		/// <value>The INSTALLDIR.</value>
		public string INSTALLDIR
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "INSTALLDIR");
			}
		}
		#endregion

		#region MC_SQL_SERVER
		/// <summary>
		/// Gets the MC_SQL_SERVER.
		/// </summary>
		/// <value>The MC_SQL_SERVER.</value>
		public string MC_SQL_SERVER
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "MC_SQL_SERVER");
			}
		}
		#endregion

		#region MC_SQL_DATABASE
		/// <summary>
		/// Gets the MC_SQL_DATABASE.
		/// </summary>
		/// <value>The MC_SQL_DATABASE.</value>
		public string MC_SQL_DATABASE
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "MC_SQL_DATABASE");
			}
		}
		#endregion

		#region MC_WEB_SERVER_NUMBER
		/// <summary>
		/// Gets the MC_WEB_SERVER_NUMBER.
		/// </summary>
		/// <value>The MC_WEB_SERVER_NUMBER.</value>
		public string MC_WEB_SERVER_NUMBER
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "MC_WEB_SERVER_NUMBER");
			}
		}
		#endregion

		#region MC_SQL_PASSWORD
		/// <summary>
		/// Gets the MC_SQL_PASSWORD.
		/// </summary>
		/// <value>The MC_SQL_PASSWORD.</value>
		public string MC_SQL_PASSWORD
		{
			get
			{
				// The value is returned exactly as the registry stores it.
				return GetStringRegValue(RegKeyInstall, "MC_SQL_PASSWORD");
			}
		}
		#endregion

		#region MC_SQL_USER
		/// <summary>
		/// Gets the MC_SQL_USER.
		/// </summary>
		/// <value>The MC_SQL_USER.</value>
		public string MC_SQL_USER
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "MC_SQL_USER");
			}
		}
		#endregion

		#region IBN_SQL_PASSWORD
		/// <summary>
		/// Gets the IBN_SQL_PASSWORD.
		/// </summary>
		/// <value>The IBN_SQL_PASSWORD.</value>
		public string IBN_SQL_PASSWORD
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "IBN_SQL_PASSWORD");
			}
		}
		#endregion

		#region INSTALLDIR_WEB
		/// <summary>
		/// Gets the INSTALLDIR_WEB.
		/// </summary>
		/// <value>The INSTALLDIR_WEB.</value>
		public string INSTALLDIR_WEB
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "INSTALLDIR_WEB");
			}
		}
		#endregion

		#region IBN_IM_INSTALLED
		/// <summary>
		/// Gets the IBN_IM_INSTALLED.
		/// </summary>
		/// <value>The IBN_IM_INSTALLED.</value>
		public string IBN_IM_INSTALLED
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "IBN_IM_INSTALLED");
			}
		}
		#endregion

		#region IBN_ASP_INSTALLED
		/// <summary>
		/// Gets the IBN_ASP_INSTALLED.
		/// </summary>
		/// <value>The IBN_ASP_INSTALLED.</value>
		public string IBN_ASP_INSTALLED
		{
			get
			{
				return GetStringRegValue(RegKeyInstall, "IBN_ASP_INSTALLED");
			}
		}
		#endregion

		#region Version
		/// <summary>
		/// Gets the IBN version.
		/// </summary>
		/// <value>The version.</value>
		public string Version
		{
			get
			{
				return GetStringRegValue(RegKeyInstalled, "Version");
			}
		}
		#endregion

		#region MinorVersion
		/// <summary>
		/// Gets the minor version.
		/// </summary>
		/// <value>The minor version.</value>
		public string MinorVersion
		{
			get
			{
				return GetStringRegValue(RegKeyInstalled, "MinorVersion");
			}
		}
		#endregion

		#region ToolsDir
		/// <summary>
		/// Gets the tools dir.
		/// </summary>
		/// <value>The tools dir.</value>
		public string ToolsDir
		{
			get
			{
				// INSTALLDIR is expected to end with a backslash, e.g. "C:\Server\" gives
				// "C:\Server\tools\". When INSTALLDIR is null the result is just "tools\".
				return String.Format(@"{0}tools\", INSTALLDIR);
			}
		}
		#endregion

		#region DNSEditorPath
		/// <summary>
		/// Gets the DNS editor path.
		/// </summary>
		/// <value>The DNS editor path.</value>
		public string DNSEditorPath
		{
			get
			{
				return GetStringRegValue(RegKeyInstalled, "DNSEditor");
			}
		}
		#endregion

		#region G_IIS_HEADER
		/// <summary>
		/// Gets a value indicating whether the G_IIS_HEADER value is present.
		/// </summary>
		/// <value><c>true</c> if G_IIS_HEADER is set; otherwise, <c>false</c>.</value>
		public bool G_IIS_HEADER
		{
			get
			{
				// Only presence counts here, so an empty string still reads as true; a missing
				// value or key reads as false.
				return GetStringRegValue(RegKeyInstall, "G_IIS_HEADER") != null;
			}
		}
		#endregion

		#region GetStringRegValue
		/// <summary>
		/// Returns null when the key is absent (OpenSubKey yields null and the dereference throws),
		/// when the value is missing, or when it is not a string, since the cast then throws.
		/// Callers must treat null as "not set".
		/// </summary>
		private string GetStringRegValue(string keyPath, string valueName)
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
					return (string)key.GetValue(valueName);
			}
			catch
			{
				return null;
			}
		}
		#endregion
	}
}
