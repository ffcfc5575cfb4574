/*
 * Drives IbnServer.exe as a child process under mono, then reads back what it left: the IIS
 * metabase XML file, the Mono registry values, the service state folder, rewritten config files
 * and the databases on the server that SqlStandIn provides. xUnit builds a new class instance per
 * test, so each test gets its own temporary folder and database name. Run points the program at
 * that folder through environment variables. Install copies the shipped install folder at most
 * once per test and adds the fixed install switches. Metabase, Property, Scalar and ConfigValue
 * read the results back, and Dispose deletes the folder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace IbnServer.Tests
{
	/// <summary>
	/// Runs IbnServer.exe as the README starts it, each test with its own Mono registry folder, IIS
	/// metabase and service folder, against the SQL Server stand-in.
	/// </summary>
	public class IbnServerTests : IDisposable
	{
		/// <summary>
		/// IbnServer.exe is expected beside the test assembly, both for the child process and for
		/// loading it in-process.
		/// </summary>
		static readonly string Bin = Path.GetDirectoryName(typeof(IbnServerTests).Assembly.Location);
		/// <summary>
		/// Holds the copied install folder, registry, metabase and scm files for this test only;
		/// Dispose removes it recursively.
		/// </summary>
		readonly string m_Dir = Path.Combine(Path.GetTempPath(), "ibnserver-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Eight hex digits of a GUID give a short, per-test database name, which the checks then
		/// look up by exact name.
		/// </summary>
		readonly string m_Database = "ibn_" + Guid.NewGuid().ToString("N").Substring(0, 8);

		public IbnServerTests()
		{
			Directory.CreateDirectory(m_Dir);
		}

		public void Dispose()
		{
			Directory.Delete(m_Dir, true);
		}

		static SqlConnectionStringBuilder Login
		{
			// The master connection string is parsed so its DataSource, UserID and Password can be
			// passed on as separate program switches.
			get { return new SqlConnectionStringBuilder(SqlStandIn.ConnectionString("master")); }
		}

		string InstallDir
		{
			get { return Path.Combine(m_Dir, "install"); }
		}

		/// <summary>
		/// Wraps the exe path and each argument in double quotes, reads all of standard output,
		/// waits for exit and returns the exit code.
		/// </summary>
		int Run(out string output, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "IbnServer.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_Dir, "registry");
			info.EnvironmentVariables["IIS_METABASE"] = Path.Combine(m_Dir, "metabase.xml");
			info.EnvironmentVariables["SCM_DIR"] = Path.Combine(m_Dir, "scm");
			// MONO_IOMAP=all lets Mono resolve the program's backslash, Windows-style paths on
			// this file system.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(info))
			{
				// Output is read to the end before WaitForExit, so a child that fills the pipe
				// buffer is not left blocked while the test waits.
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		void CopyInstall()
		{
			WebHost.CopyFolder(Path.Combine(WebHost.RepoRoot, "006_IbnServer", "install"), InstallDir);
		}

		/// <summary>
		/// Install from a copy of the shipped install folder, with the company acme.test.
		/// </summary>
		int Install(out string output, params string[] options)
		{
			// Copying only when the folder is missing lets a test copy and alter it first, as the
			// rollback test does by deleting portal.sql, and lets a second Install reuse it.
			if (!Directory.Exists(InstallDir))
				CopyInstall();
			// /td is m_Dir, which the config checks later expect as the temp folder; the /pi value
			// reappears as the IBN password in the written connection strings.
			string[] args = { "/act:install", "/id:" + InstallDir, "/td:" + m_Dir, "/s:" + Login.DataSource, "/db:" + m_Database,
				"/u:" + Login.UserID, "/p:" + Login.Password, "/pi:secret", "/cn:Acme", "/dom:acme.test", "/lng:en-US", "/e:Standard", "/reg:true" };
			return Run(out output, args.Concat(options).ToArray());
		}

		/// <summary>
		/// Opens a new connection per call and binds one named parameter. ExecuteScalar returns the
		/// first column of the first row, or null when there are no rows; for an INSERT the result
		/// is ignored.
		/// </summary>
		static object Scalar(string database, string text, string name, object value)
		{
			using (SqlConnection con = new SqlConnection(SqlStandIn.ConnectionString(database)))
			{
				con.Open();
				SqlCommand cmd = new SqlCommand(text, con);
				cmd.Parameters.AddWithValue(name, value);
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// Reloaded on each call, so it reflects the file as the latest Run left it.
		/// </summary>
		XmlDocument Metabase()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(m_Dir, "metabase.xml"));
			return doc;
		}

		static string Property(XmlNode entry, string name)
		{
			// The name goes into the XPath unescaped, so it must not contain a single quote. A
			// missing property gives null, which the removal check relies on.
			XmlNode value = entry.SelectSingleNode(string.Format("property[@name='{0}']/value", name));
			return value == null ? null : value.InnerText;
		}

		[Fact]
		public void BadArgumentsGiveInvalidArgs()
		{
			// Loading the exe and invoking its non-public static Main returns the full code 10001,
			// with no masking by the process exit status.
			MethodInfo main = Assembly.LoadFrom(Path.Combine(Bin, "IbnServer.exe")).GetType("IbnServer.IbnServer").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
			Assert.Equal(10001, main.Invoke(null, new object[] { new string[] { "/act:rename", "/domold:a.test" } }));

			// No web site number given and no site named 'IBN 4.1' in the metabase.
			string output;
			// A process exit status keeps only the low 8 bits, so 10001 (0x2711) arrives here as
			// 17.
			Assert.Equal(10001 & 0xFF, Run(out output, "/act:install"));
		}

		[Fact]
		public void InstallRunsEveryStepAndRemoveDeletesTheWeb()
		{
			string output;
			// /nu:1 selects web site 1. The /asp and /im switches add the asp, instmsg and
			// imdownload directories checked below. /smtp reappears in the alert service config.
			Assert.Equal(0, Install(out output, "/nu:1", "/asp:true", "/im:true", "/smtp:127.0.0.1"));
			Assert.Contains("*** OK ***", output);
			// The expected text uses the backslash paths and newline-separated OK lines exactly as
			// the program prints them.
			foreach (string script in new string[] { "create_user", "options", "dbmain", "dbmain_data" })
				Assert.Contains(string.Format("Executing SQL script '{0}\\tools\\{1}.sql'...\nOK.", InstallDir, script), output);

			XmlNode root = Metabase().SelectSingleNode("/metabase/entry[@name='W3SVC']/entry[@name='1']/entry[@name='ROOT']");
			string web = InstallDir + "\\Web";
			Assert.Equal(web + "\\root", Property(root, "Path"));
			foreach (string name in new string[] { "portals", "download", "selectws", "updatews", "asp", "instmsg", "imdownload" })
				Assert.Equal(web + "\\" + name, Property(root.SelectSingleNode(string.Format("entry[@name='{0}']", name)), "Path"));
			Assert.Equal("/LM/W3SVC/1/ROOT/selectws", Property(root.SelectSingleNode("entry[@name='selectws']"), "AppRoot"));
			Assert.Equal("False", Property(root.SelectSingleNode("entry[@name='asp']"), "AuthAnonymous"));
			Assert.Equal("True", Property(root.SelectSingleNode("entry[@name='asp']/entry[@name='layouts']/entry[@name='images']"), "AuthAnonymous"));
			// root.ParentNode is the site entry named 1, and its parent is the W3SVC entry that
			// holds the extension list.
			Assert.Equal("2", Property(root.ParentNode, "ServerState"));
			Assert.Equal("1," + web + "\\instmsg\\ibn_server.dll,1,,IBN Server 4.1", Property(root.ParentNode.ParentNode, "WebSvcExtRestrictionList"));

			foreach (string service in new string[] { "McOleDBService41", "AlertService41", "ScheduleService41" })
				Assert.Equal("Running", File.ReadAllText(Path.Combine(m_Dir, "scm", service)));

			XmlDocument values = new XmlDocument();
			// values.xml sits under a registry key path that is not fixed here, so all subfolders
			// are searched and the first match is used.
			values.Load(Directory.GetFiles(Path.Combine(m_Dir, "registry"), "values.xml", SearchOption.AllDirectories)[0]);
			Assert.Equal(InstallDir + "\\", values.SelectSingleNode("/values/value[@name='INSTALLDIR']").InnerText);
			Assert.Equal(m_Database, values.SelectSingleNode("/values/value[@name='MC_SQL_DATABASE']").InnerText);
			Assert.Equal("1", values.SelectSingleNode("/values/value[@name='MC_WEB_SERVER_NUMBER']").InnerText);
			Assert.Equal("127.0.0.1", ConfigValue(InstallDir + "/Services/AlertService.exe.config", "/configuration/EmailAlertProvider/SmtpServer/@value"));
			Assert.Equal(m_Dir, ConfigValue(InstallDir + "/Services/AlertService.exe.config", "/configuration/EmailAlertProvider/TempDir/@value"));
			// Install writes one connection string, with the IBN user and the /pi password, into
			// both the web root config and the schedule service config.
			string connection = string.Format("Data source={0};Initial catalog={1};User ID=IBN;Password=secret", Login.DataSource, m_Database);
			Assert.Equal(connection, ConfigValue(InstallDir + "/Web/root/web.config", "/configuration/appSettings/add[@key='ConnectionString']/@value"));
			Assert.Equal(connection, ConfigValue(InstallDir + "/Web/portal/bin/ScheduleService.exe.config", "/configuration/appSettings/add[@key='ConnectionString']/@value"));
			Assert.Equal(m_Dir, ConfigValue(InstallDir + "/Web/portal/web.config", "/configuration/Mediachase.FileUploader.McHttpModule/httpFile/@TempStoragePath"));

			// The portal database name comes from the COMPANIES row for the domain; imdownload
			// must then hold a sub-entry named after it.
			string portal = (string)Scalar(m_Database, "SELECT db_name FROM COMPANIES WHERE domain = @domain", "@domain", "acme.test");
			Assert.Equal(web + "\\imdownload\\" + portal, Property(root.SelectSingleNode(string.Format("entry[@name='imdownload']/entry[@name='{0}']", portal)), "Path"));
			// Logs in to the portal with the admin account the install scripts create; a positive
			// @retVal is taken as a successful login.
			using (SqlConnection con = new SqlConnection(SqlStandIn.ConnectionString(portal)))
			{
				con.Open();
				SqlCommand cmd = new SqlCommand("UserLogin", con);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.AddWithValue("@Login", "admin");
				cmd.Parameters.AddWithValue("@Password", "ibn");
				cmd.Parameters.Add("@retVal", SqlDbType.Int).Direction = ParameterDirection.Output;
				cmd.ExecuteNonQuery();
				Assert.True((int)cmd.Parameters["@retVal"].Value > 0);
			}

			// Remove gets the same site number and options as install. Afterwards ROOT has no
			// child entries and the extension list property is gone.
			Assert.Equal(0, Run(out output, "/act:remove", "/id:" + InstallDir, "/s:" + Login.DataSource, "/db:" + m_Database, "/u:" + Login.UserID, "/nu:1", "/asp:true", "/im:true"));
			Assert.Contains("Deleting IIS virtual directory 'portals'...\nOK.", output);
			root = Metabase().SelectSingleNode("/metabase/entry[@name='W3SVC']/entry[@name='1']/entry[@name='ROOT']");
			Assert.Equal(0, root.SelectNodes("entry").Count);
			Assert.Null(Property(root.ParentNode.ParentNode, "WebSvcExtRestrictionList"));
		}

		[Fact]
		public void AFailedStepAfterTheWebRollsBackWhatTheInstallCreated()
		{
			string output;
			// The folder is copied before portal.sql is deleted, so Install does not copy it again
			// and a step after the web setup fails.
			CopyInstall();
			File.Delete(InstallDir + "/tools/portal.sql");

			// /wc:true makes the program create a new site, number 2 here. The failure exit code
			// 10020 shows as 36. The web site, its directories and the database it created are
			// then removed.
			Assert.Equal(10020 & 0xFF, Install(out output, "/wc:true"));
			Assert.Contains("Creating IIS web site #2: 'IBN 4.1'...\nOK.", output);
			Assert.Contains("Deleting IIS virtual directory 'updatews'...\nOK.", output);
			Assert.Contains("Deleting IIS web site #2: 'IBN 4.1'...\nOK.", output);
			Assert.Contains(string.Format("Deleting SQL database '{0}'...\nOK.", m_Database), output);
			Assert.Null(Metabase().SelectSingleNode("/metabase/entry[@name='W3SVC']/entry[@name='2']"));
			Assert.Equal(0, Convert.ToInt32(Scalar("master", "SELECT COUNT(*) FROM sysdatabases WHERE name = @name", "@name", m_Database)));

			// A reused site stays; only what this run added under its ROOT goes.
			Assert.Equal(10020 & 0xFF, Install(out output, "/nu:1"));
			// The same folder, still without portal.sql, fails at the same step, but this run
			// configures the existing site 1 instead of creating one.
			Assert.Contains("Configuring IIS web site #1: 'IBN 4.1'...\nOK.", output);
			Assert.DoesNotContain("Deleting IIS web site", output);
			XmlNode root = Metabase().SelectSingleNode("/metabase/entry[@name='W3SVC']/entry[@name='1']/entry[@name='ROOT']");
			Assert.NotNull(root);
			// ROOT itself survives; only the directories this run added beneath it were removed.
			Assert.Equal(0, root.SelectNodes("entry").Count);
			Assert.Equal(0, Convert.ToInt32(Scalar("master", "SELECT COUNT(*) FROM sysdatabases WHERE name = @name", "@name", m_Database)));
		}

		/// <summary>
		/// Reads Value, so the XPath must select an attribute or text node; an element node gives
		/// null, and a missing node makes the call throw.
		/// </summary>
		static string ConfigValue(string file, string xpath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc.SelectSingleNode(xpath).Value;
		}

		[Fact]
		public void RenameChangesTheCompanyDomainAndFailsForAnUnknownOrTakenOne()
		{
			string output;
			// The install creates the company that the rename checks below work on.
			Assert.Equal(0, Install(out output, "/nu:1"));

			// The old domain is given in different case and is still found, so the lookup ignores
			// case.
			Assert.Equal(0, Run(out output, "/act:rename", "/domold:ACME.test", "/dom:new.test"));
			Assert.Equal("new.test", Scalar(m_Database, "SELECT domain FROM COMPANIES WHERE company_name = @name", "@name", "Acme"));

			// After the rename the old domain matches no company, and the program exits with 255.
			Assert.Equal(255, Run(out output, "/act:rename", "/domold:acme.test", "/dom:other.test"));
			Assert.Contains("Cannot find company with domain acme.test.", output);

			// Adds a second company directly; Scalar is used only for its parameter binding, and
			// its result is ignored.
			Scalar(m_Database, "INSERT INTO COMPANIES (company_name, domain, db_name, app_id) VALUES ('Other', @domain, 'other', 'other')", "@domain", "other.test");
			// The target domain belongs to the other company (matched despite different case), so
			// the rename fails with 10015, which shows as 31.
			Assert.Equal(10015 & 0xFF, Run(out output, "/act:rename", "/domold:new.test", "/dom:OTHER.test"));
		}
	}
}
