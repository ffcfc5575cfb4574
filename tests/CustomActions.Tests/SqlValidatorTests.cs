/*
 * Calls SqlValidator with pointers to UTF-16 strings and checks the stage number it returns for a
 * reachable database, a missing database and an unreachable server. StartSqlService is checked
 * against the file-based service controller stub.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;
using CustomActionsNet;
using Xunit;

namespace CustomActions.Tests
{
	public class SqlValidatorTests
	{
		static unsafe int Validate(string server, string database, out int major, out int minor, out int build)
		{
			SqlConnectionStringBuilder login = new SqlConnectionStringBuilder(SqlStandIn.ConnectionString("master"));
			int a = -1, b = -1, c = -1;
			int stage;
			fixed(char* s = server, u = login.UserID, p = login.Password, d = database)
				stage = new SqlValidator().Validate((ushort*)s, (ushort*)u, (ushort*)p, (ushort*)d, &a, &b, &c);
			major = a; minor = b; build = c;
			return stage;
		}

		static string Server
		{
			get { return new SqlConnectionStringBuilder(SqlStandIn.ConnectionString("master")).DataSource; }
		}

		[Fact]
		public void ExistingDatabaseReachesStage4WithTheServerVersion()
		{
			string version;
			using(SqlConnection connection = new SqlConnection(SqlStandIn.ConnectionString("master")))
			{
				connection.Open();
				new SqlCommand("CREATE DATABASE validate_existing", connection).ExecuteNonQuery();
				// productversion is a dotted string of the form a.b.c.d; its first three numbers
				// must match major, minor and build.
				version = new SqlCommand("SELECT SERVERPROPERTY('productversion')", connection).ExecuteScalar().ToString();
			}
			int major, minor, build;
			Assert.Equal(4, Validate(Server, "validate_existing", out major, out minor, out build));
			string[] parts = version.Split('.');
			Assert.Equal(new[] { int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]) }, new[] { major, minor, build });
		}

		[Fact]
		public void MissingDatabaseStopsAtStage3()
		{
			int major, minor, build;
			// validate_missing is never created, so validation stops at the database step.
			Assert.Equal(3, Validate(Server, "validate_missing", out major, out minor, out build));
		}

		[Fact]
		public void StartSqlServiceStartsAStoppedServer()
		{
			// A fresh SCM_DIR per run gives the stub an empty folder, so MSSQLSERVER starts out
			// Stopped and Running can only come from StartSqlService. The variable stays set after
			// the test.
			string scm = Path.Combine(Path.GetTempPath(), "scm-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("SCM_DIR", scm);
			SqlValidator.StartSqlService();
			Assert.Equal(ServiceControllerStatus.Running, new ServiceController("MSSQLSERVER").Status);
			Directory.Delete(scm, true);
		}

		[Fact]
		public void NoServerListeningGivesStage0()
		{
			int major, minor, build;
			// A free port has no listener, so the first stage already fails and the version stays
			// at -1.
			Assert.Equal(0, Validate("127.0.0.1," + WebHost.FreePort(), "master", out major, out minor, out build));
			Assert.Equal(-1, major);
		}
	}
}
