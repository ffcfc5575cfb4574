using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace IbnServer.Tests
{
	/// <summary>
	/// Runs IbnServer.exe and the CreateCompany example as the README starts them, each test with
	/// its own Mono registry folder, against the SQL Server stand-in.
	/// </summary>
	public class IbnServerTests : IDisposable
	{
		static readonly string Bin = Path.GetDirectoryName(typeof(IbnServerTests).Assembly.Location);
		readonly string m_Dir = Path.Combine(Path.GetTempPath(), "ibnserver-" + Guid.NewGuid().ToString("N"));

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
			get { return new SqlConnectionStringBuilder(SqlStandIn.ConnectionString("master")); }
		}

		static string Part
		{
			get
			{
				string dir = Bin;
				while (!File.Exists(Path.Combine(dir, "IBN.slnx")))
					dir = Path.GetDirectoryName(dir);
				return Path.Combine(dir, "006_IbnServer");
			}
		}

		int Run(string file, out string output, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo(file.EndsWith(".sh") ? "sh" : "mono",
				"\"" + (file.EndsWith(".sh") ? file : Path.Combine(Bin, file)) + "\" \"" + string.Join("\" \"", args) + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_Dir, "registry");
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(info))
			{
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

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
		/// The main database and registry values of finish-install.sh, as the README puts them in place.
		/// </summary>
		string MainDatabase()
		{
			string db = "ibn_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string output;
			Assert.Equal(0, Run(Path.Combine(Part, "finish-install.sh"), out output, Path.Combine(Part, "install"), Login.DataSource, db, Login.UserID, Login.Password));
			return db;
		}

		[Fact]
		public void BadArgumentsGiveInvalidArgs()
		{
			MethodInfo main = Assembly.LoadFrom(Path.Combine(Bin, "IbnServer.exe")).GetType("IbnServer.IbnServer").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
			Assert.Equal(10001, main.Invoke(null, new object[] { new string[] { "/act:rename", "/domold:a.test" } }));
		}

		[Fact]
		public void InstallRunsEveryStepUpToIisAndRollsBack()
		{
			string id = Path.Combine(m_Dir, "install");
			foreach (string file in Directory.GetFiles(Path.Combine(Part, "install"), "*", SearchOption.AllDirectories))
			{
				string copy = id + file.Substring(Path.Combine(Part, "install").Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			string db = "ibn_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string output;

			Assert.Equal(255, Run("IbnServer.exe", out output, "/act:install", "/id:" + id, "/td:" + m_Dir, "/s:" + Login.DataSource, "/db:" + db,
				"/u:" + Login.UserID, "/p:" + Login.Password, "/pi:secret", "/nu:1", "/cn:Acme", "/dom:acme.test", "/lng:en-US", "/e:Standard"));

			foreach (string script in new string[] { "create_user", "options", "dbmain", "dbmain_data" })
				Assert.Contains(string.Format("Executing SQL script '{0}\\tools\\{1}.sql'...\nOK.", id, script), output);
			Assert.Contains("Configuring IIS web site #1: 'IBN 4.1'...\nFailed.", output);
			Assert.Contains(string.Format("Deleting SQL database '{0}'...\nOK.", db), output);
			Assert.Equal(0, Convert.ToInt32(Scalar("master", "SELECT COUNT(*) FROM sysdatabases WHERE name = @name", "@name", db)));

			string connection = string.Format("Data source={0};Initial catalog={1};User ID=IBN;Password=secret", Login.DataSource, db);
			Assert.Equal(connection, ConfigValue(id + "/Web/root/web.config", "/configuration/appSettings/add[@key='ConnectionString']/@value"));
			Assert.Equal(connection, ConfigValue(id + "/Web/portal/bin/ScheduleService.exe.config", "/configuration/appSettings/add[@key='ConnectionString']/@value"));
			Assert.Equal(m_Dir, ConfigValue(id + "/Web/portal/web.config", "/configuration/Mediachase.FileUploader.McHttpModule/httpFile/@TempStoragePath"));
			Assert.Equal(m_Dir, ConfigValue(id + "/Services/AlertService.exe.config", "/configuration/EmailAlertProvider/TempDir/@value"));
		}

		static string ConfigValue(string file, string xpath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc.SelectSingleNode(xpath).Value;
		}

		[Fact]
		public void CreatedCompanySignsInItsAdministratorAndAnExistingDomainIsRefused()
		{
			string db = MainDatabase();
			string output;

			Assert.Equal(0, Run("CreateCompany.exe", out output, "Acme", "acme.test"));
			string portal = (string)Scalar(db, "SELECT db_name FROM COMPANIES WHERE domain = @domain", "@domain", "acme.test");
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

			Assert.Equal(2, Run("CreateCompany.exe", out output, "Other", "ACME.test"));
			Assert.Contains("CompanyExists", output);
		}

		[Fact]
		public void RenameChangesTheCompanyDomainAndFailsForAnUnknownOne()
		{
			string db = MainDatabase();
			string output;
			Assert.Equal(0, Run("CreateCompany.exe", out output, "Acme", "old.test"));

			Assert.Equal(0, Run("IbnServer.exe", out output, "/act:rename", "/domold:OLD.test", "/dom:new.test"));
			Assert.Equal("new.test", Scalar(db, "SELECT domain FROM COMPANIES WHERE company_name = @name", "@name", "Acme"));

			Assert.Equal(255, Run("IbnServer.exe", out output, "/act:rename", "/domold:old.test", "/dom:other.test"));
			Assert.Contains("Cannot find company with domain old.test.", output);
		}
	}
}
