using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConvertCompany.Tests
{
	public class ConvertCompanyTests
	{
		static string Dir
		{
			get { return Path.GetDirectoryName(typeof(ConvertCompanyTests).Assembly.Location); }
		}

		/// <summary>
		/// Each argument is wrapped in double quotes and the program runs from the test folder.
		/// Output is read to the end before WaitForExit so a full pipe cannot stall the child. Exit
		/// code 0 is required in every case, usage and error output included.
		/// </summary>
		static string Run(params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "ConvertCompany.exe \"" + string.Join("\" \"", args) + "\"");
			info.WorkingDirectory = Dir;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using(Process p = Process.Start(info))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
				return output;
			}
		}

		static object Sql(string database, string sql, params object[] values)
		{
			using(SqlConnection connection = new SqlConnection(SqlStandIn.ConnectionString(database)))
			{
				connection.Open();
				SqlCommand command = new SqlCommand(sql, connection);
				for(int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				return command.ExecuteScalar();
			}
		}

		static void CreateDatabase(string name, string script)
		{
			// The name is placed in brackets as an identifier, not passed as a parameter.
			Sql("master", "CREATE DATABASE [" + name + "]");
			SqlStandIn.RunScript(name, File.ReadAllText(Path.Combine(Dir, script)));
		}

		static void CreateCompany(string main, string portal)
		{
			CreateDatabase(portal, "portal.sql");
			// One parameter fills all four columns with the portal database name; SCOPE_IDENTITY
			// returns the new company id, which the SCHEDULER row then refers to.
			object id = Sql(main, "INSERT INTO COMPANIES (company_name, domain, db_name, app_id) VALUES (@p0, @p0, @p0, @p0); SELECT SCOPE_IDENTITY()", portal);
			Sql(main, "INSERT INTO SCHEDULER (company_id, last_run) VALUES (@p0, @p1)", id, new DateTime(2020, 1, 2));
		}

		[Fact]
		public void CompanyRowsAndLongBinaryArriveInTarget()
		{
			CreateDatabase("conv_src", "dbmain.sql");
			CreateDatabase("conv_dst", "dbmain.sql");
			CreateCompany("conv_src", "conv_src_portal");
			CreateCompany("conv_dst", "conv_dst_other");
			// conv_dst_other is created first, so conv_dst_portal is expected to be company 2,
			// which the arguments 1 and 2 and the checks below rely on.
			CreateCompany("conv_dst", "conv_dst_portal");
			// Clearing last_run in the target makes the copied value visible: afterwards only
			// company 2 should hold it, and company 1 stays NULL.
			Sql("conv_dst", "UPDATE SCHEDULER SET last_run = NULL");

			// The length is two full buffers plus 7 bytes, so the copy needs a short last read;
			// with a buffer of 4096 that is 8199 bytes. Seed 1 makes the data the same on every
			// run.
			int buffer = int.Parse(ConfigurationManager.OpenExeConfiguration(Path.Combine(Dir, "ConvertCompany.exe")).AppSettings.Settings["BinaryBufferSize"].Value);
			byte[] data = new byte[buffer * 2 + 7];
			new Random(1).NextBytes(data);
			Sql("conv_src_portal", "INSERT INTO Users (Login, Password, IsActive) VALUES (N'ann', N'pw', 1)");
			Sql("conv_src_portal", "INSERT INTO ObjectFiles (ObjectTypeId, ObjectId, FileName, Data) VALUES (1, 1, N'a.bin', @p0)", data);

			string output = Run(SqlStandIn.ConnectionString("conv_src"), SqlStandIn.ConnectionString("conv_dst"), "1", "2");

			Assert.Contains("ObjectFiles", output);
			Assert.Equal(new DateTime(2020, 1, 2), Sql("conv_dst", "SELECT last_run FROM SCHEDULER WHERE company_id = 2"));
			Assert.Equal(DBNull.Value, Sql("conv_dst", "SELECT last_run FROM SCHEDULER WHERE company_id = 1"));
			Assert.Equal(1, Convert.ToInt32(Sql("conv_dst_portal", "SELECT COUNT(*) FROM Users WHERE Login = N'ann'")));
			Assert.Equal(data, (byte[])Sql("conv_dst_portal", "SELECT Data FROM ObjectFiles WHERE FileName = N'a.bin'"));
		}

		[Fact]
		public void FewerThanFourArgumentsPrintUsage()
		{
			// Three arguments, one short of the four the program needs.
			Assert.StartsWith("Usage:", Run("a", "b", "1"));
		}

		[Fact]
		public void NonNumericCompanyIdIsPrintedAsError()
		{
			// A company id that is not a number makes the program print the FormatException, yet
			// it still exits with 0, as Run checks.
			Assert.Contains("FormatException", Run("a", "b", "x", "2"));
		}
	}
}
