/*
 * Parses setup command-line switches into static fields and exposes them through read-only
 * properties. It also fills in defaults for the chosen action. Init must run before any property
 * is read, because until then every value is null or false. For installs it may query the local
 * IIS metabase to find or allocate a web site number. Fixed names for the web directories and the
 * database user come from constant properties.
 */
using System;
using System.DirectoryServices;

namespace IbnServer
{
	public class Settings
	{
		/// <summary>
		/// All fields are written only by Init, and a later switch with the same key overwrites an
		/// earlier one.
		/// </summary>
		private static string m_Action = null;
		private static string m_InstallDir = null;
		private static string m_InstallDirWeb = null;
		private static string m_SqlServer = null;
		private static string m_SqlUser = null;
		private static string m_SqlPassword = null;
		private static string m_SqlDatabase = null;
        private static string m_WebServerNumber = null;
		private static string m_WebServerName = null;
		private static bool m_WebServerCreate  = false;
		private static bool m_WebAspCreate     = false;
		private static bool m_WebImCreate      = false;
		private static string m_LogFile = null;
		private static string m_SmtpServer = null;
		private static string m_TempDir = null;

		private static string m_SqlIbnPassword = null;
		private static string m_CompanyName = null;
		private static string m_Description = null;
		private static string m_Domain = null;
		private static string m_DomainOld = null;
		private static string m_Language = null;
		private static bool   m_UpdateRegistry = false;
		private static string m_Edition = null;

		public static string Action
		{
			get { return m_Action; }
		}

		public static string InstallDir
		{
			get { return m_InstallDir; }
		}

		public static string InstallDirWeb
		{
			get { return m_InstallDirWeb; }
		}

		public static string SqlServer
		{
			get { return m_SqlServer; }
		}

		public static string SqlUser
		{
			get { return m_SqlUser; }
		}

		public static string SqlPassword
		{
			get { return m_SqlPassword; }
		}

		public static string SqlDatabase
		{
			get { return m_SqlDatabase; }
		}

        public static string WebServerNumber
		{
			get { return m_WebServerNumber; }
		}

		public static string WebServerName
		{
			get { return m_WebServerName; }
		}

		public static bool WebServerCreate
		{
			get { return m_WebServerCreate; }
		}

		public static bool WebAspCreate
		{
			get { return m_WebAspCreate; }
		}

		public static bool WebImCreate
		{
			get { return m_WebImCreate; }
		}

		public static string LogFile
		{
			get { return m_LogFile; }
		}

		public static string SmtpServer
		{
			get { return m_SmtpServer; }
		}

		public static string TempDir
		{
			get { return m_TempDir; }
		}

		public static string SqlIbnUser
		{
			get { return "IBN"; }
		}

		public static string SqlIbnPassword
		{
			get { return m_SqlIbnPassword; }
		}

		public static string CompanyName
		{
			get { return m_CompanyName; }
		}

		public static string Description
		{
			get { return m_Description; }
		}

		public static string Domain
		{
			get { return m_Domain; }
		}

		public static string DomainOld
		{
			get { return m_DomainOld; }
		}

		public static string Language
		{
			get { return m_Language; }
		}

		public static string Edition
		{
			get { return m_Edition; }
		}

		public static bool UpdateRegistry
		{
			get { return m_UpdateRegistry; }
		}

		/// <summary>
		/// Derived from InstallDirWeb, so it has a usable value only after Init has set that path.
		/// </summary>
		public static string WebInstMsgDll 
		{
			get { return m_InstallDirWeb + "\\instmsg\\ibn_server.dll"; }
		}

		public static string WebNameAsp
		{
			get { return "asp"; }
		}

		public static string WebNameDownload
		{
			get { return "download"; }
		}

		public static string WebNameImDownload
		{
			get { return "imdownload"; }
		}

		public static string WebNameInstmsg
		{
			get { return "instmsg"; }
		}

		public static string WebNamePortals
		{
			get { return "portals"; }
		}

		public static string WebNameSelectWs
		{
			get { return "selectws"; }
		}

		public static string WebNameUpdateWs
		{
			get { return "updatews"; }
		}
        /// <summary>
		/// Инициализирует параметры
		/// </summary>
		/// <param name="args">Массив параметров сервера установки</param>
		public static bool Init(string[] args)
		{
			// Each switch has the form -key:value or /key:value, so -s:"db1" yields key s and
			// value db1. Returns true only when the action is known and all of its required values
			// are present.
			string quote = "\"";

			foreach (string p in args)
			{
				// Arguments without a leading dash or slash are ignored.
				if (p.Length >= 1 && (p[0] == '-' || p[0] == '/'))
				{
					int sepIndex = p.IndexOf(":", 1);
					// sepIndex > 1 requires a key of at least one character, and a switch with no
					// colon is skipped.
					if (sepIndex > 1)
					{
						// Keys are lowercased so matching ignores case, but values keep their
						// case, except for act.
						string key = p.Substring(1, sepIndex - 1).ToLower();
						string val = p.Substring(sepIndex + 1);
						// One pair of surrounding quotes is stripped. An empty value then becomes
						// null, so it counts as missing in the checks below.
						if (val.Length >= 2 && val.StartsWith(quote) && val.EndsWith(quote))
							val = val.Substring(1, val.Length - 2);
						if (val.Length == 0)
							val = null;

						// Unknown keys match no case and are ignored.
						switch (key)
						{
							case "act":
								m_Action = (val == null) ? null : val.ToLower();
								break;

							case "id":
								m_InstallDir = val;
								break;

							case "s":
								m_SqlServer = val;
								break;

							case "u":
								m_SqlUser = val;
								break;

							case "p":
								m_SqlPassword = val;
								break;

							case "pi":
								m_SqlIbnPassword = val;
								break;

							case "db":
								m_SqlDatabase = val;
								break;

							case "nu":
								m_WebServerNumber = val;
								break;

							case "nm":
								m_WebServerName = val;
								break;

							case "smtp":
								m_SmtpServer = val;
								break;

							case "td":
								m_TempDir = val;
								break;

							case "l":
								m_LogFile = val;
								break;

							case "wc":
								// Flags compare exactly against lowercase true, so True or 1
								// leaves the flag false.
								m_WebServerCreate = (val == "true");
								break;

							case "asp":
								m_WebAspCreate = (val == "true");
								break;

							case "im":
								m_WebImCreate = (val == "true");
								break;

							case "cn":
								m_CompanyName = val;
								break;

							case "cd":
								m_Description = val;
								break;

							case "dom":
								m_Domain = val;
								break;

							case "domold":
								m_DomainOld = val;
								break;

							case "lng":
								m_Language = val;
								break;

							case "e":
								m_Edition = val;
								break;

							case "reg":
								m_UpdateRegistry = (val == "true");
								break;
						}
					}
				}
			}

			// An action other than install, remove or rename leaves check false.
			bool check=false;
            switch (Action) 
            {
                case "install":
				    // Install fills in defaults before validating: a fixed site name, a site
				    // number from IIS, an empty SMTP server, and a temp directory kept as an
				    // environment-variable token.
				    if (m_WebServerName == null) m_WebServerName = "IBN 4.1";
                    if (m_WebServerNumber == null) 
						m_WebServerNumber = GetWebServerNumber(m_WebServerCreate, m_WebServerName);
					if (m_SmtpServer == null) m_SmtpServer = "";
					if (m_TempDir == null) m_TempDir = "%TEMP%";

					check = (m_InstallDir != null 
						&& m_SqlServer != null
						&& m_SqlUser != null
						&& m_SqlDatabase != null
						&& m_WebServerNumber != null
						&& m_CompanyName != null
						&& m_Domain != null
						&& m_Language != null);
                    break;

                case "remove" :
                    check = (m_InstallDir != null
                        && m_SqlServer != null
                        && m_SqlUser != null
                        && m_SqlDatabase != null
                        && m_WebServerNumber != null);
                    break;
                case "rename":
                    check = (m_DomainOld != null && m_Domain != null);
                    break;
            }
            
            // Runs for every action. When id was not given, concatenation treats the null as
            // empty, which leaves only the relative suffix.
            if (m_InstallDirWeb == null) 
					m_InstallDirWeb = m_InstallDir + "\\Web";

			return check;
		}

		/// <summary>
		/// Walks the children of IIS W3SVC whose schema class is a web server. With createNew it
		/// returns one more than the highest numeric site name, so sites 1, 2 and 5 give "6".
		/// Otherwise it returns the name of the first site whose ServerComment equals serverName,
		/// or null if none match.
		/// </summary>
		private static string GetWebServerNumber(bool createNew, string serverName)
		{
			string res = null;
			
			long max=0;

			DirectoryEntry root = new DirectoryEntry("IIS://localhost/W3SVC");
			foreach (DirectoryEntry d in root.Children)
			{
				if (d.SchemaClassName == "IIsWebServer")
				{
					if (createNew) 
					{
						long number = long.Parse(d.Name);
						if (number > max) max = number;
					}
					else if (d.Properties["ServerComment"][0].ToString() == serverName) 
					{
						res = d.Name;
						break;
					}
				}
			}

			if (createNew) 
			{
				// With no existing sites, max stays 0, so the first number returned is 1.
				max++;
				res = max.ToString();
			}

			return res;
		}
	}
}
