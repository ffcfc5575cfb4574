/*
 * Runs an IBN server installer from the command line that installs, removes or renames an
 * instance, depending on the action chosen in the parsed arguments, and logs every step. Install
 * runs six steps in a fixed order: create the database, edit the config files, set up the IIS site
 * and virtual directories, start the services, write the registry and create the company. Each
 * step that can be undone is pushed onto the front of a shared static list as it succeeds. If a
 * later step fails, RollBack walks that list newest-first and undoes what was done. Remove fills
 * the same list with a fixed set of actions and reuses RollBack. The exit code is an Error value,
 * and failures raised as IBNConfigurationException map to more specific codes.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Xml;
using System.Xml.XPath;
using System.DirectoryServices;
using Microsoft.Win32;
using Mediachase.Ibn.Configuration;

namespace IbnServer
{
	internal class IbnServer
	{
		/// <summary>
		/// Undo list shared by Install, RemoveWeb, RemoveDatabase and RollBack. ActionAdd inserts
		/// at index 0, so enumerating the list gives the most recent action first.
		/// </summary>
		static ArrayList m_Actions = new ArrayList();		// list of completed actions


		/// <summary>
		/// Returns the Error value as the process exit code. It is InvalidArgs when Settings.Init
		/// rejects the arguments and OK when the chosen action completes. Otherwise it is Unknown
		/// or a code mapped from an IBNConfigurationException. An action string that matches no
		/// case does nothing and still returns OK.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			bool ok = false;
			Error error = Error.OK;

			if (!Settings.Init(args))
			{
				error = Error.InvalidArgs;
			}
			else
			{
				// The log is opened only after the arguments parse, so a run with invalid
				// arguments writes nothing here.
				LogFile.Open(Settings.LogFile);
				try
				{
					switch (Settings.Action)
					{
						case "install":
							Install();
							break;
						case "remove":
							Remove();
							break;
                        case "rename":
                            Rename();
                            break;
					}
					ok = true;
				}
				catch (Exception exc)
				{
					string s = exc.ToString();
					LogFile.WriteMessage("");
					LogFile.WriteMessageFormat("Error details:\n{0}", s);

					// Unknown is the default for any exception, including an
					// IBNConfigurationException whose IBNError has no case below.
					error = Error.Unknown;
					if (exc is IBNConfigurationException)
					{
						IBNConfigurationException ibnexc = exc as IBNConfigurationException;
						switch (ibnexc.IBN_Error)
						{
							case IBNError.Config:
								error = Error.CompanyError;
								break;
							case IBNError.CompanyExists:
								error = Error.CompanyExists;
								break;
							case IBNError.AddCompanyRecord:
								error = Error.AddCompanyRecord;
								break;
							case IBNError.AddHostHeader:
								error = Error.AddHostHeader;
								break;
							case IBNError.AddVirtualDir:
								error = Error.AddVirtualDir;
								break;
							case IBNError.CreatePortalDB:
								error = Error.CreatePortalDB;
								break;
							case IBNError.AddSchedulerRecord:
								error = Error.AddSchedulerRecord;
								break;
							case IBNError.AddData:
								error = Error.FillTables;
								break;
						}
					}
				}
				finally
				{
					// The log is closed on every path. It is shown only when the action threw,
					// because ok stays false in that case.
					LogFile.WriteMessage("");
					LogFile.Close();
					if (!ok)
					{
						LogFile.Show();
					}
				}
			}

			return (int)error;
		}


		static void ShowUsage()
		{
			Console.WriteLine(@"CreateIbnServer usage:");
			Console.WriteLine(@"CreateIbnServer /id:<InstallDir> /td:<TempDir> ");
			Console.WriteLine(@"            /s:<SQLServer> /db:<SQLDatabase> /u:<SQLUser> [/p:<SQLPassword>]");
			Console.WriteLine(@"            /pi:<SQLIBNPassword> [/nu:<WebServerNumber>] [/nm:WebServerName]");
			Console.WriteLine(@"            [/wc:true|false] [/asp:true|false] [/im:true|false]");
			Console.WriteLine(@"            [/smtp:SMTPServer] [/l:<LogFileName>]");
			Console.WriteLine();
			Console.WriteLine(@"  /id    - Installation directory.");
			Console.WriteLine(@"  /td    - Directory for temporary IBN files.");
			Console.WriteLine(@"  /s     - SQL server name.");
			Console.WriteLine(@"  /db    - SQL database name to be created.");
			Console.WriteLine(@"  /u     - Name of the SQL user, who can create database.");
			Console.WriteLine(@"  /p     - SQL user password.");
			Console.WriteLine(@"  /pi    - Password for SQL user 'IBN'.");
			Console.WriteLine(@"  /nu    - Web server number. Default - search by server name.");
			Console.WriteLine(@"  /nm    - Web server name. Default - 'IBN 4.1'.");
			Console.WriteLine(@"  /wc    - Create new web server. Otherwise - use existing.");
			Console.WriteLine(@"  /asp   - Create ASP virtual directory. Default - false.");
			Console.WriteLine(@"  /im    - Create InstMsg virtual directory. Default - false.");
			Console.WriteLine(@"  /smtp  - SMTP server name. Default - local machine.");
			Console.WriteLine(@"  /l     - Log file name. If not specified, log will be printed to console.");
		}


		/// <summary>
		/// Order matters: the database must exist before the config files point at it and before
		/// the company is created, and the IIS site must exist before its virtual directories. On
		/// failure, errors raised during rollback are swallowed so they cannot replace the original
		/// exception, which is rethrown for Main to map.
		/// </summary>
		static void Install()
		{
			LogFile.WriteMessage("*** Installing new instance of Mediachase IBN 4.1 Server ***");

			try
			{
				CreateDatabase();
				UpdateConfigs();
				CreateWeb();
				StartServices();
				UpdateRegistry();
				CreateCompany();

				LogFile.WriteMessage("*** OK ***");
			}
			catch
			{
				LogFile.WriteMessage("*** Failed ***");

				// Rollback runs only when at least one undoable step was recorded. A failure while
				// connecting or creating the SQL user leaves the list empty.
				if (m_Actions.Count > 0)
				{
					LogFile.WriteMessage("");
					LogFile.WriteMessage("Rollback started");
					try
					{
						RollBack();
					}
					catch
					{ }
					LogFile.WriteMessage("Rollback finished");
				}

				throw;
			}
		}


		/// <summary>
		/// A failure here is logged but not rethrown, so Main still reaches ok = true and returns
		/// OK.
		/// </summary>
		static void Remove()
		{
			LogFile.WriteMessage("*** Removing Mediachase IBN 4.1 Server ***");

			try
			{
				RemoveWeb();
				LogFile.WriteMessage("*** OK ***");
			}
			catch
			{
				LogFile.WriteMessage("*** Failed ***");
			}
		}

        /// <summary>
        /// Looks through the XML list returned by GetCompaniesList for a company whose domain
        /// equals Settings.DomainOld, ignoring case, and moves it to Settings.Domain. If several
        /// companies match, the last one wins. If none matches, or the matched id is not positive,
        /// an exception is thrown.
        /// </summary>
        static void Rename()
        {
            LogFile.WriteMessage("Changing domain name...");
            try
            {
                IAdmin ibnAdmin = new Admin();
                string strXml;
                ibnAdmin.GetCompaniesList(out strXml);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXml);

                int companyId = 0;

                foreach (XmlNode node in doc.SelectNodes("/root/company"))
                {
                    XmlNode nodeDomain = node.SelectSingleNode("domain");
                    if (nodeDomain != null && string.Compare(nodeDomain.InnerText, Settings.DomainOld, true) == 0)
                    {
                        XmlNode nodeId = node.SelectSingleNode("company_id");
                        if (nodeId != null)
                            companyId = int.Parse(nodeId.InnerText);
                    }
                }

                if (companyId > 0)
                    ibnAdmin.ChangeDomain(companyId, Settings.Domain);
                else
                    throw new Exception(string.Format("Cannot find company with domain {0}.", Settings.DomainOld));

                LogWriteOk();
            }
            catch
            {
                LogWriteFailed();
                throw;
            }
        }

		/// <summary>
		/// Undoes actions in list order, newest first. Virtual directories are therefore removed
		/// before the web site that holds them, and the database, recorded first during install, is
		/// dropped last. Each undo has its own empty catch, so one failure does not stop the
		/// others.
		/// </summary>
		static void RollBack()
		{
			foreach (McIbnAction action in m_Actions)
			{
				try
				{
					switch (action)
					{
						case McIbnAction.Database:
							DeleteDatabase();
							break;
						case McIbnAction.WebServer:
							DeleteWebServer();
							break;
						case McIbnAction.Portals:
							DeleteWebVirtualDir(Settings.WebNamePortals);
							break;
						case McIbnAction.Download:
							DeleteWebVirtualDir(Settings.WebNameDownload);
							break;
						case McIbnAction.Asp:
							DeleteWebVirtualDir(Settings.WebNameAsp);
							break;
						case McIbnAction.WebExtension:
							Iis6DeleteWebExtension();
							break;
						case McIbnAction.Instmsg:
							DeleteWebVirtualDir(Settings.WebNameInstmsg);
							break;
						case McIbnAction.ImDownload:
							DeleteWebVirtualDir(Settings.WebNameImDownload);
							break;
						case McIbnAction.SelectWs:
							DeleteWebVirtualDir(Settings.WebNameSelectWs);
							break;
						case McIbnAction.UpdateWs:
							DeleteWebVirtualDir(Settings.WebNameUpdateWs);
							break;
					}
				}
				catch
				{ }
			}
		}

		#region SQL methods

		/// <summary>
		/// Connects to master as the administrative SQL user. It creates the login, creates the
		/// database, sets its options, then switches the connection to the new database to run the
		/// schema and data scripts. The replace collection keeps growing, so later scripts also
		/// receive the {Login} and {Password} substitutions. Only CREATE DATABASE is recorded for
		/// rollback.
		/// </summary>
		static void CreateDatabase()
		{
			SqlConnection conMaster = null;

			try
			{
				conMaster = SqlConnect();

				// command object: SqlCommand.CommandType = CommandType.Text
				SqlCommand cmdMaster = new SqlCommand();
				cmdMaster.Connection = conMaster;
				NameValueCollection replace = new NameValueCollection();

				// create user 'ibn'
				LogFile.WriteMessageFormat("Creating user '{0}'...", Settings.SqlIbnUser);
				try
				{
					replace["{Login}"] = Settings.SqlIbnUser;
					replace["{Password}"] = Settings.SqlIbnPassword;
					SqlExecuteScript(Settings.InstallDir + @"\tools\create_user.sql", cmdMaster, replace);
					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}

				// create database
				LogFile.WriteMessageFormat("Creating database '{0}'...", Settings.SqlDatabase);
				try
				{
					// SqlQuoteName doubles every ']' so the name cannot end the bracket early. For
					// example, a name a]b becomes [a]]b].
					cmdMaster.CommandText = string.Format("CREATE DATABASE [{0}]", SqlQuoteName(Settings.SqlDatabase));
					cmdMaster.CommandType = CommandType.Text;
					cmdMaster.ExecuteNonQuery();
					// Recorded as soon as the database exists, so any later failure in Install
					// drops it during rollback.
					ActionAdd(McIbnAction.Database);
					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}

				// change database options
				LogFile.WriteMessage("Changing database options...");
				try
				{
					replace["{Database}"] = Settings.SqlDatabase;
					SqlExecuteScript(Settings.InstallDir + @"\tools\options.sql", cmdMaster, replace);
					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}

				// The schema and data scripts must run inside the new database. Without this
				// switch they would execute in master.
				conMaster.ChangeDatabase(Settings.SqlDatabase);
				// create database objects
				LogFile.WriteMessage("Creating database schema...");
				try
				{
					// A null replacement collection means dbmain.sql runs exactly as written.
					SqlExecuteScript(Settings.InstallDir + @"\tools\dbmain.sql", cmdMaster, null);
					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}

				// fill database
				LogFile.WriteMessage("Inserting data...");
				try
				{
					replace["{Language}"] = Settings.Language;
					replace["{Edition}"] = Settings.Edition;
					SqlExecuteScript(Settings.InstallDir + @"\tools\dbmain_data.sql", cmdMaster, replace);

					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}
			}
			finally
			{
				// Runs on success and failure alike. SqlDisconnect accepts the null left behind
				// when SqlConnect threw.
				SqlDisconnect(conMaster);
			}
		}

		#endregion

		#region Update config files

		/// <summary>
		/// Writes the connection string and paths into four config files in turn. The first failure
		/// throws and skips the remaining files. Config edits are not recorded in the undo list.
		/// </summary>
		static void UpdateConfigs()
		{
			UpdateConfig(McIbnConfig.AlertService, Settings.InstallDir + @"\Services\AlertService.exe.config");
			UpdateConfig(McIbnConfig.Root, Settings.InstallDirWeb + @"\root\web.config");
			UpdateConfig(McIbnConfig.Portal, Settings.InstallDirWeb + @"\portal\web.config");
			UpdateConfig(McIbnConfig.ScheduleService, Settings.InstallDirWeb + @"\portal\bin\ScheduleService.exe.config");
		}

		#endregion

		#region Create web

		/// <summary>
		/// Either adds a new IIS site with the configured number and creates its ROOT application,
		/// or turns the existing site's ROOT into an application. Both paths leave deRoot pointing
		/// at ROOT, and the virtual directories below are created under it. Each virtual directory
		/// is recorded for rollback as it is committed.
		/// </summary>
		static void CreateWeb()
		{
			DirectoryEntry deRoot = null;

			// create or configure IIS web-site
			if (Settings.WebServerCreate)
			{
				LogFile.WriteMessageFormat("Creating IIS web site #{0}: '{1}'...", Settings.WebServerNumber, Settings.WebServerName);
				try
				{
					DirectoryEntry deW3Svc = new DirectoryEntry("IIS://localhost/W3SVC");
					DirectoryEntry deIis = deW3Svc.Children.Add(Settings.WebServerNumber, "IIsWebServer");
					deIis.Properties["ServerComment"][0] = Settings.WebServerName;
					IisSetDefaultProperties(deIis, true, false);
					deIis.CommitChanges();
					// The site is recorded before ROOT is created, so a failure while creating
					// ROOT still deletes the site during rollback.
					ActionAdd(McIbnAction.WebServer);

					deRoot = IisCreateVirtualDir(deIis, "ROOT", Settings.InstallDirWeb + @"\root", Settings.WebServerName, 2, true, false);
					deRoot.CommitChanges();
					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}
			}
			else
			{
				LogFile.WriteMessageFormat("Configuring IIS web site #{0}: '{1}'...", Settings.WebServerNumber, Settings.WebServerName);
				try
				{
					deRoot = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}/ROOT", Settings.WebServerNumber));
					IisCreateDefaultApp(deRoot, Settings.InstallDirWeb + @"\root", Settings.WebServerName, 2, true, false);
					deRoot.CommitChanges();
					LogWriteOk();
				}
				catch
				{
					LogWriteFailed();
					throw;
				}
			}

			// create virtual directories
			CreateWebVirtualDir(McIbnAction.Portals, deRoot, Settings.WebNamePortals, null, -1, false, false);
			// Portals, Download and ImDownload pass a null application name, so
			// IisCreateDefaultApp skips AppCreate2 and the -1 isolation is never used. SelectWs
			// and UpdateWs become applications named after themselves.
			CreateWebVirtualDir(McIbnAction.Download, deRoot, Settings.WebNameDownload, null, -1, false, false);
			CreateWebVirtualDir(McIbnAction.SelectWs, deRoot, Settings.WebNameSelectWs, Settings.WebNameSelectWs, 2, true, false);
			CreateWebVirtualDir(McIbnAction.UpdateWs, deRoot, Settings.WebNameUpdateWs, Settings.WebNameUpdateWs, 2, true, false);

			// ins_web_asp
			if (Settings.WebAspCreate)
			{
				DirectoryEntry deAsp = CreateWebVirtualDir(McIbnAction.Asp, deRoot, Settings.WebNameAsp, Settings.WebNameAsp, 2, true, false);
				// Anonymous access is turned off for the whole ASP directory.
				deAsp.Properties["AuthAnonymous"][0] = false;
				deAsp.CommitChanges();

				// IIS Security bug fix
				CreateWebDirectory(deAsp, "images", true, true);
				// The two images folders override the parent and re-enable anonymous access, while
				// layouts inherits the ASP setting. These IIsWebDirectory entries are not added to
				// the undo list.
				DirectoryEntry deLayouts = CreateWebDirectory(deAsp, "layouts");
				CreateWebDirectory(deLayouts, "images", true, true);
			}

			// ins_web_instmsg
			if (Settings.WebImCreate)
			{
				// The extension is recorded only if AddExtensionFile succeeded.
				// Iis6AddWebExtension swallows every error, so installation continues either way.
				if (Iis6AddWebExtension())
				{
					ActionAdd(McIbnAction.WebExtension);
				}

				// Instmsg turns off script execution and turns on DLL execution.
				CreateWebVirtualDir(McIbnAction.Instmsg, deRoot, Settings.WebNameInstmsg, Settings.WebNameInstmsg, 0, false, true);
				CreateWebVirtualDir(McIbnAction.ImDownload, deRoot, Settings.WebNameImDownload, null, -1, false, false);
			}
		}

		#endregion

		#region Start services

		/// <summary>
		/// Starts the three services in this order. The first one that fails stops the remaining
		/// ones and causes Install to roll back.
		/// </summary>
		static void StartServices()
		{
			StartService("McOleDBService41");
			StartService("AlertService41");
			StartService("ScheduleService41");
		}


		/// <summary>
		/// A service in any state other than Stopped is left as it is and reported as OK. Once
		/// started, the code waits up to two minutes for Running; a service that does not get
		/// there fails the step.
		/// </summary>
		static void StartService(string name)
		{
			LogFile.WriteMessageFormat("Starting service '{0}'...", name);
			try
			{
				// If no service has this name, reading Status throws and the step fails.
				ServiceController controller = new ServiceController(name);
				if (controller.Status == ServiceControllerStatus.Stopped)
				{
					controller.Start();
					controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
				}
				LogWriteOk();
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
		}

		#endregion

		#region UpdateRegistry

		/// <summary>
		/// Does nothing unless Settings.UpdateRegistry is set. Null passwords are written as empty
		/// strings, because RegistryKey.SetValue rejects null values. Registry changes are not
		/// recorded for rollback.
		/// </summary>
		static void UpdateRegistry()
		{
			if (Settings.UpdateRegistry)
			{
				// CreateSubKey also opens a key that already exists, so running the installer
				// again overwrites these values.
				RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mediachase\Instant Business Network\4.1\Server\Install");
				reg.SetValue("INSTALLDIR", Settings.InstallDir + @"\");
				reg.SetValue("INSTALLDIR_WEB", Settings.InstallDirWeb + @"\");
				reg.SetValue("MC_SQL_SERVER", Settings.SqlServer);
				reg.SetValue("MC_SQL_DATABASE", Settings.SqlDatabase);
				reg.SetValue("MC_SQL_USER", Settings.SqlUser);
				reg.SetValue("MC_SQL_PASSWORD", Settings.SqlPassword == null ? "" : Settings.SqlPassword);
				reg.SetValue("MC_WEB_SERVER_NUMBER", Settings.WebServerNumber);
				reg.SetValue("IBN_SQL_PASSWORD", Settings.SqlIbnPassword == null ? "" : Settings.SqlIbnPassword);
				reg.Close();
			}
		}

		#endregion

		#region Create company

		/// <summary>
		/// Creates the company through Admin, then starts the IIS site. If the site fails to start,
		/// this is only logged. If company creation fails, the error is rethrown and Install rolls
		/// back.
		/// </summary>
		static void CreateCompany()
		{
			LogFile.WriteMessage("Creating company...");
			try
			{
				IAdmin ibnAdmin = new Admin();
				ibnAdmin.CreateCompany(Settings.CompanyName, Settings.Description, Settings.Domain, Settings.Language, Settings.WebImCreate, null);
				LogWriteOk();

				// start IIS application
				LogFile.WriteMessageFormat("Starting IIS web site #{0}: '{1}'...", Settings.WebServerNumber, Settings.WebServerName);
				try
				{
					DirectoryEntry de = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}", Settings.WebServerNumber));
					de.Invoke("Start", new object[] { });
					LogWriteOk();
				}
				catch
				{
					// do not throw any exception
					LogWriteFailed();
				}
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
		}

		#endregion

		#region Remove web and database

		/// <summary>
		/// Rebuilds the undo list in a fixed order, with WebServer added last so every virtual
		/// directory is deleted before the site. The optional entries depend on the same flags as
		/// install. The database is not included.
		/// </summary>
		static void RemoveWeb()
		{
			m_Actions.Clear();

			m_Actions.Add(McIbnAction.Portals);
			m_Actions.Add(McIbnAction.Download);
			m_Actions.Add(McIbnAction.SelectWs);
			m_Actions.Add(McIbnAction.UpdateWs);
			if (Settings.WebAspCreate)
			{
				m_Actions.Add(McIbnAction.Asp);
			}
			if (Settings.WebImCreate)
			{
				m_Actions.Add(McIbnAction.ImDownload);
				// Errors while removing the web extension are swallowed inside
				// Iis6DeleteWebExtension.
				m_Actions.Add(McIbnAction.WebExtension);
				m_Actions.Add(McIbnAction.Instmsg);
			}
			if (Settings.WebServerCreate)
			{
				m_Actions.Add(McIbnAction.WebServer);
			}

			RollBack();
		}


		/// <summary>
		/// Uses the same pattern as RemoveWeb, with a single Database action, so RollBack drops the
		/// database.
		/// </summary>
		static void RemoveDatabase()
		{
			m_Actions.Clear();
			
			m_Actions.Add(McIbnAction.Database);

			RollBack();
		}

		#endregion

		#region Helper functions - Actions

		/// <summary>
		/// Inserting at the front keeps the list newest-first. For example, adding Database, then
		/// WebServer, then Portals gives the list Portals, WebServer, Database.
		/// </summary>
		static void ActionAdd(McIbnAction action)
		{
			m_Actions.Insert(0, action);
		}

		#endregion

		#region Helper functions - Logging

		static void LogWriteOk()
		{
			LogFile.WriteMessage("OK.");
		}


		static void LogWriteFailed()
		{
			LogFile.WriteMessage("Failed.");
		}

		#endregion

		#region Helper functions - Config file

		/// <summary>
		/// Loads the XML file, sets the attribute values for the given config kind through XPath,
		/// and saves the file in place. If a path matches nothing, SelectSingleNode returns null,
		/// setting Value throws, and the step fails. The connection string uses the IBN SQL user,
		/// not the administrative one.
		/// </summary>
		static void UpdateConfig(McIbnConfig config, string fileName)
		{
			string sConnString;
			LogFile.WriteMessageFormat("Modifying '{0}'...", fileName);
			try
			{
				sConnString = string.Format("Data source={0};Initial catalog={1};User ID={2};Password={3}",
									Settings.SqlServer, Settings.SqlDatabase, Settings.SqlIbnUser, Settings.SqlIbnPassword);

				// modify file config
				XmlDocument doc = new XmlDocument();
				doc.Load(fileName);

				if (config == McIbnConfig.AlertService)
				{
					// SmtpServer
					XmlNode node = doc.SelectSingleNode(@"/configuration/EmailAlertProvider/SmtpServer/@value");
					node.Value = Settings.SmtpServer;

					// TempDir
					node = doc.SelectSingleNode(@"/configuration/EmailAlertProvider/TempDir/@value");
					node.Value = Settings.TempDir;
				}
				else if (config == McIbnConfig.Root)
				{
					// ConnectionString
					XmlNode node = doc.SelectSingleNode(@"/configuration/appSettings/add[@key='ConnectionString']/@value");
					node.Value = sConnString;

					// TempDownloadDir
					node = doc.SelectSingleNode(@"/configuration/appSettings/add[@key='TempDownloadDir']/@value");
					// The download directory is InstallDirWeb joined to the ImDownload name. For
					// example, a web directory C:\Web and a name D give C:\Web\D.
					node.Value = string.Format(@"{0}\{1}", Settings.InstallDirWeb, Settings.WebNameImDownload);
				}
				else if (config == McIbnConfig.ScheduleService)
				{
					// ConnectionString
					XmlNode node = doc.SelectSingleNode(@"/configuration/appSettings/add[@key='ConnectionString']/@value");
					node.Value = sConnString;
				}
				else if (config == McIbnConfig.Portal)
				{
					// TempStoragePath
					XmlNode node = doc.SelectSingleNode(@"/configuration/Mediachase.FileUploader.McHttpModule/httpFile/@TempStoragePath");
					node.Value = Settings.TempDir;
				}

				doc.Save(fileName);
				LogWriteOk();
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
		}

		#endregion

		#region Helper functions - IIS

		/// <summary>
		/// for root, portal, ws, wsvc dirs
		/// </summary>
		static void IisSetDefaultProperties(DirectoryEntry de, bool execScript, bool execDll)
		{
			// Script and DLL execution come from the flags. Read access and the default document
			// Default.aspx are set the same way on every entry.
			de.Properties["AccessExecute"][0] = execDll;
			de.Properties["AccessScript"][0] = execScript;
			de.Properties["AccessRead"][0] = true;
			de.Properties["EnableDefaultDoc"][0] = true;
			de.Properties["DefaultDoc"][0] = "Default.aspx";
		}


		/// <summary>
		/// Sets the physical path and the default access properties. The entry becomes an
		/// application only when appName is non-null. Nothing is committed here; callers call
		/// CommitChanges.
		/// </summary>
		static DirectoryEntry IisCreateDefaultApp(DirectoryEntry de, string path, string appName,
								int isolation, bool execScript, bool execDll)
		{
			// Set Defaults
			de.Properties["Path"][0] = path;
			IisSetDefaultProperties(de, execScript, execDll);

			if (appName != null)
			{
				de.Properties["AppFriendlyName"][0] = appName;
				de.Invoke("AppCreate2", new object[] { isolation });
			}
			return de;
		}


		/// <summary>
		/// Adds a child entry of class IIsWebVirtualDir and configures it without committing it.
		/// </summary>
		static DirectoryEntry IisCreateVirtualDir(DirectoryEntry parent, string name, string path, string appName,
								int isolation, bool execScript, bool execDll)
		{
			DirectoryEntry de = parent.Children.Add(name, "IIsWebVirtualDir");

			IisCreateDefaultApp(de, path, appName, isolation, execScript, execDll);
	
			return de;
		}


		/// <summary>
		/// Finds the named child of the given schema class under the parent path and removes it
		/// through the parent's Children collection.
		/// </summary>
		static void IisDeleteEntry(string parentPath, string name, string schema)
		{
			DirectoryEntry parent = new DirectoryEntry(parentPath);
			DirectoryEntry de = parent.Children.Find(name, schema);
			parent.Children.Remove(de);
		}


		/// <summary>
		/// Creates IIS virtual directory in web site, and adds record to 'actions' list.
		/// </summary>
		/// <param name="action">Action recorded for rollback.</param>
		/// <param name="parent">Parent (IIS web site or other virtual directory)</param>
		/// <param name="name">Name of the virtual directory to be created.</param>
		/// <param name="appName">Application name. Can be null (if not application).</param>
		/// <param name="isolation">Isolation level</param>
		/// <param name="execScript">Allow execute scripts ?</param>
		/// <param name="execDll">Allow execute DLLs ?</param>
		/// <returns>Created virtual directory</returns>
		static DirectoryEntry CreateWebVirtualDir(McIbnAction action, DirectoryEntry parent, string name, string appName,
								int isolation, bool execScript, bool execDll)
		{
			LogFile.WriteMessageFormat("Creating IIS virtual directory '{0}'...", name);
			try
			{
				// The physical path is always InstallDirWeb followed by the directory name, so
				// each virtual directory maps to a folder with the same name.
				DirectoryEntry de = IisCreateVirtualDir(parent, name, string.Format(@"{0}\{1}", Settings.InstallDirWeb, name),
									appName, isolation, execScript, execDll);

				de.CommitChanges();
				// Recorded only after CommitChanges succeeds, so a directory that failed to commit
				// is never queued for deletion.
				ActionAdd(action);
				LogWriteOk();
				return de;
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
		}


		/// <summary>
		/// Always looks under ROOT of the configured site number. There is no catch here, so errors
		/// reach RollBack, which swallows them, and no "OK." is logged.
		/// </summary>
		static void DeleteWebVirtualDir(string name)
		{
			LogFile.WriteMessageFormat("Deleting IIS virtual directory '{0}'...", name);

			IisDeleteEntry(string.Format("IIS://localhost/W3SVC/{0}/ROOT", Settings.WebServerNumber), name, "IIsWebVirtualDir");

			LogWriteOk();
		}


		static DirectoryEntry CreateWebDirectory(DirectoryEntry parent, string name)
		{
			return CreateWebDirectory(parent, name, false, false);
		}


		/// <summary>
		/// When overrideParentAuth is false, the directory inherits the parent's anonymous setting.
		/// Directories made here are not added to the undo list.
		/// </summary>
		static DirectoryEntry CreateWebDirectory(DirectoryEntry parent, string name, bool overrideParentAuth, bool allowAnonymousAccess)
		{
			LogFile.WriteMessageFormat("Creating IIS directory '{0}'...", name);
			try
			{
				DirectoryEntry de = parent.Children.Add(name, "IIsWebDirectory");
				if (overrideParentAuth)
				{
					de.Properties["AuthAnonymous"][0] = allowAnonymousAccess;
				}
				de.CommitChanges();
				LogWriteOk();
				return de;
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
		}


		/// <summary>
		/// Deletes the site entry numbered Settings.WebServerNumber directly under W3SVC.
		/// </summary>
		static void DeleteWebServer()
		{
			try
			{
				LogFile.WriteMessageFormat("Deleting IIS web site #{0}: '{1}'...", Settings.WebServerNumber, Settings.WebServerName);

				IisDeleteEntry("IIS://localhost/W3SVC", Settings.WebServerNumber, "IIsWebServer");

				LogWriteOk();
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
		}


		// WIN2003 and WinXP SP2
		static bool Iis6AddWebExtension()
		{
			bool added = false;
			try
			{
				DirectoryEntry deInet = new DirectoryEntry("IIS://localhost/w3svc");
				deInet.Invoke("AddExtensionFile", new object[] { Settings.WebInstMsgDll, true, "", true, "IBN Server 4.1" });
				added = true;
			}
			catch
			{ }
			return added;
		}


		static bool Iis6DeleteWebExtension()
		{
			bool deleted = false;
			try
			{
				DirectoryEntry deInet = new DirectoryEntry("IIS://localhost/w3svc");
				deInet.Invoke("DeleteExtensionFileRecord", new object[] { Settings.WebInstMsgDll });
				deleted = true;
			}
			catch
			{ }
			return deleted;
		}

		#endregion

		#region Helper functions - SQL

		/// <summary>
		/// Connects to master with the administrative credentials. A null password formats as an
		/// empty Password= value. "OK." is logged only after Open succeeds.
		/// </summary>
		static SqlConnection SqlConnect()
		{
			string conString = string.Format("Data source={0};User Id={1};Password={2};Initial catalog=master",
									Settings.SqlServer, Settings.SqlUser, Settings.SqlPassword);
			SqlConnection con = new SqlConnection(conString);
			LogFile.WriteMessageFormat("Connecting to SQL server '{0}' as '{1}'...", Settings.SqlServer, Settings.SqlUser);
			con.Open();
			LogWriteOk();
			return con;
		}


		static void SqlDisconnect(SqlConnection con)
		{
			LogFile.WriteMessage("Disconecting from SQL server.");
			if (con != null)
			{
				con.Close();
			}
		}


		/// <summary>
		/// Returns null for null. Otherwise doubles each ']' for use inside [ ] delimiters.
		/// </summary>
		static string SqlQuoteName(string name)
		{
			return name == null ? null : name.Replace("]", "]]");
		}


		/// <summary>
		/// Splits the file into batches at lines starting with "GO", replaces placeholder keys in
		/// each batch, trims it and executes it. For example, the lines "A", "GO", "", "B" run "A"
		/// and then "B". Only an uppercase GO at the start of a line ends a batch.
		/// </summary>
		static void SqlExecuteScript(string FilePath, SqlCommand cmd, NameValueCollection replace)
		{
			StreamReader reader = null;

			LogFile.WriteMessageFormat("Executing SQL script '{0}'...", FilePath);
			try
			{
				// prepare command and connection
				cmd.Parameters.Clear();
				cmd.CommandType = CommandType.Text;
				StringBuilder sb = new StringBuilder();
				char[] TrimChars = new char[] { '\r', '\n', '\t', ' ' };

				// process lines
				reader = File.OpenText(FilePath);
				bool eof = false;

				sb = new StringBuilder();
				while (!eof)
				{
					bool started = false;
					string s;
					while ((s = reader.ReadLine()) != null)
					{
						if (s.StartsWith("GO"))
						{
                            break;
						}

						// Blank lines are skipped until the first non-empty line of a batch. Blank
						// lines after that are kept.
						if (started || s.Length != 0)
						{
							started = true;
							sb.AppendFormat("{0}\r\n", s);
						}
                    }

					// replace keys with real values
					if (replace != null)
					{
						foreach (string key in replace.AllKeys)
						{
							// Each key is replaced literally wherever it appears in the batch. For
							// example, {Database} is swapped for Settings.SqlDatabase.
							sb = sb.Replace(key, replace[key]);
						}
					}

					// execute non-query
					cmd.CommandText = sb.ToString().Trim(TrimChars);
					// An empty batch, such as the space between two consecutive GO lines, is not
					// sent to the server.
					if (cmd.CommandText.Length > 0)
						cmd.ExecuteNonQuery();
					sb.Length = 0;
					// A null s means ReadLine reached the end of the file. Otherwise the inner
					// loop stopped at a GO line, and another batch is read.
					eof = (s == null);
				}

				LogWriteOk();
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
		}


		static void SqlExecuteCommand(SqlConnection con, string cmdText)
		{
			SqlCommand cmd = new SqlCommand(cmdText, con);
			cmd.CommandType = CommandType.Text;
			cmd.ExecuteNonQuery();
		}


		/// <summary>
		/// Every argument is cast to SqlParameter by the foreach, so any other type throws
		/// InvalidCastException. The caller owns the returned reader and must dispose it.
		/// </summary>
		static IDataReader SqlExecuteSpReturnReader(SqlConnection con, string spName, params object[] args)
		{
			SqlCommand cmd = new SqlCommand(spName, con);
			cmd.CommandType = CommandType.StoredProcedure;

			foreach (SqlParameter p in args)
			{
				cmd.Parameters.Add(p);
			}

			return cmd.ExecuteReader();
		}


		/// <summary>
		/// Collects the spids of sessions using the database from sp_who, comparing names without
		/// case. It issues the KILL commands only after the using block closes the reader, because
		/// the same connection is reused for them.
		/// </summary>
		static void KillDBConnections(SqlConnection con, string dbName)
		{
			ArrayList spids = new ArrayList();

			using (IDataReader reader = SqlExecuteSpReturnReader(con, "sp_who"))
			{
				while (reader.Read())
				{
					if (string.Compare(reader["dbname"].ToString(), dbName, true) == 0)
					{
						spids.Add(reader["spid"].ToString());
					}

				}
			}

			foreach (string spid in spids)
			{
				SqlExecuteCommand(con, "KILL " + spid);
			}
		}


		/// <summary>
		/// Kills the sessions that use the database before running DROP DATABASE, because SQL
		/// Server refuses to drop a database that is in use. Errors are logged and rethrown, and
		/// the connection is closed in every case.
		/// </summary>
		static void DeleteDatabase()
		{
			SqlConnection con = null;

			try
			{
				con = SqlConnect();

				// Kill connections
				LogFile.WriteMessageFormat("Deleting SQL database '{0}'...", Settings.SqlDatabase);
				KillDBConnections(con, Settings.SqlDatabase);
				// Delete DataBase
				string cmdText = string.Format("DROP DATABASE [{0}]", SqlQuoteName(Settings.SqlDatabase));
				SqlCommand cmd = new SqlCommand(cmdText, con);
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = cmdText;
				cmd.ExecuteNonQuery();

				LogWriteOk();
			}
			catch
			{
				LogWriteFailed();
				throw;
			}
			finally
			{
				SqlDisconnect(con);
			}
		}

		#endregion
	}
}
