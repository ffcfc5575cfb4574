using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using IBNInfo;
using Microsoft.Win32;
using Xunit;

public class Screen : IDisposable
{
	/// <summary>
	/// Holds both the redirected registry and each test's install folder; Dispose deletes it.
	/// </summary>
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "ibninfo-" + Guid.NewGuid().ToString("N"));
	Process xvfb;

	public Screen()
	{
		// Mono fixes its registry location the first time the registry is used in the process, so
		// this must come first. Opening the key forces that first use; if no LocalMachine folder
		// then exists under Dir, the registry was already bound elsewhere and the fixture stops.
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
		Registry.LocalMachine.OpenSubKey(MainFormTests.InstallKey);
		if (!Directory.Exists(Path.Combine(Dir, "registry", "LocalMachine")))
			throw new InvalidOperationException("Mono's registry was opened before MONO_REGISTRY_PATH was set");
		// -displayfd 1 makes Xvfb choose a free display and write its number to stdout once it is
		// up; the first line becomes DISPLAY, so 5 gives :5.
		xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
		Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
	}

	public void Dispose()
	{
		xvfb.Kill();
		Directory.Delete(Dir, true);
	}
}

public class MainFormTests : IClassFixture<Screen>
{
	public const string InstallKey = @"SOFTWARE\Mediachase\Instant Business Network\4.1\Server\Install";
	readonly Screen screen;
	/// <summary>
	/// Set by InstallWithMainDatabase so the assertions know the generated name.
	/// </summary>
	string database;

	public MainFormTests(Screen screen)
	{
		this.screen = screen;
	}

	/// <summary>
	/// Takes name, value pairs after the fixed INSTALLDIR; an odd count throws on the last name.
	/// The old key is removed first (false: no error when absent) so values from earlier tests do
	/// not leak in. Each call gets a new empty install folder, which is returned.
	/// </summary>
	string Install(params string[] nameValues)
	{
		string dir = Path.Combine(screen.Dir, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallKey))
		{
			key.SetValue("INSTALLDIR", dir);
			for (int i = 0; i < nameValues.Length; i += 2)
				key.SetValue(nameValues[i], nameValues[i + 1]);
		}
		return dir;
	}

	string InstallWithMainDatabase()
	{
		database = "ibnmain" + Guid.NewGuid().ToString("N");
		using (SqlConnection connection = new SqlConnection(SqlStandIn.ConnectionString("master")))
		{
			connection.Open();
			new SqlCommand("CREATE DATABASE [" + database + "]", connection).ExecuteNonQuery();
			SqlStandIn.RunScript(database, File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(MainFormTests).Assembly.Location), "dbmain.sql")));
			connection.ChangeDatabase(database);
			foreach (string company in new[] { "alpha", "beta" })
			{
				SqlCommand insert = new SqlCommand("INSERT INTO COMPANIES (company_name, domain, db_name, app_id) VALUES (@name, @name, @db, @name)", connection);
				insert.Parameters.AddWithValue("@name", company);
				insert.Parameters.AddWithValue("@db", "ibn_" + company);
				insert.ExecuteNonQuery();
			}
		}
		return Install("MC_WEB_SERVER_NUMBER", "1", "MC_SQL_SERVER", "127.0.0.1," + SqlStandIn.Port, "MC_SQL_DATABASE", database, "MC_SQL_USER", "sa", "MC_SQL_PASSWORD", "sa");
	}

	/// <summary>
	/// Selecting the category under the first root node is what makes the form fill the list view.
	/// Each item comes back as its text, an equals sign and its first subitem, such as IIS Web
	/// Server Number=1.
	/// </summary>
	static string[] Show(MainForm form, string category)
	{
		TreeView tree = form.Controls.OfType<TreeView>().Single();
		tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == category);
		return form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text).ToArray();
	}

	[Fact]
	public void ProductShowsTheInstallValues()
	{
		string dir = Install("MC_WEB_SERVER_NUMBER", "1");
		using (MainForm form = new MainForm())
			Assert.Equal(new[] { "Version=Unknown", "IIS Web Server Number=1", "Installdir=" + dir }, Show(form, "Product"));
	}

	[Fact]
	public void DatabaseListsTheServerAndEachCompanyDatabase()
	{
		InstallWithMainDatabase();
		using (MainForm form = new MainForm())
			Assert.Equal(new[] { "Sql Server=127.0.0.1," + SqlStandIn.Port, "Main Database Name=" + database, "Company #1=ibn_alpha", "Company #2=ibn_beta" }, Show(form, "Database"));
	}

	[Fact]
	public void LicenseShowsTheVerifiersRefusal()
	{
		// No Install here, so whatever key an earlier test left stays; the test expects the
		// verifier's format error whatever that key holds.
		using (MainForm form = new MainForm())
			Assert.Equal(new[] { "Error=Invalid License's Format." }, Show(form, "License"));
	}

	[Fact]
	public void FilesListsEachDllAndExeUnderInstalldirOnce()
	{
		// Core.dll appears three times: the top copy and the bin copy are the same file and merge
		// into one entry, while bin/old holds a different assembly whose size is appended after a
		// comma. Tool.exe gets its own entry and notes.txt none. Each value is the version and
		// byte size with a trailing space; both assemblies are taken to be version 1.0.0.0.
		string dir = Install();
		string exe = typeof(MainForm).Assembly.Location;
		Directory.CreateDirectory(Path.Combine(dir, "bin"));
		File.Copy(exe, Path.Combine(dir, "Core.dll"));
		File.Copy(exe, Path.Combine(dir, "bin", "Core.dll"));
		File.Copy(exe, Path.Combine(dir, "bin", "Tool.exe"));
		Directory.CreateDirectory(Path.Combine(dir, "bin", "old"));
		File.Copy(typeof(MainFormTests).Assembly.Location, Path.Combine(dir, "bin", "old", "Core.dll"));
		File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
		string version = "Version = 1.0.0.0 Size=" + new FileInfo(exe).Length + " ";
		string other = "Version = 1.0.0.0 Size=" + new FileInfo(typeof(MainFormTests).Assembly.Location).Length + " ";

		using (MainForm form = new MainForm())
			Assert.Equal(new[] { "Core.dll=" + version + "," + other, "Tool.exe=" + version }, Show(form, "Files"));
	}

	[Fact]
	public void SystemInformationListsTheMachine()
	{
		using (MainForm form = new MainForm())
		{
			string[] entries = Show(form, "System Information");
			// Entry names must come in exactly this order; only User has a value that can be
			// checked on any machine.
			Assert.Equal(new[] { "Computer Name", "Operating System", ".NET Version", "System Directory", "Network", "Primary Monitor Size", "Domain", "User", "Boot Mode" }, entries.Select(e => e.Split('=')[0]));
			Assert.Contains("User=" + Environment.UserName, entries);
		}
	}

	[Fact]
	public void MissingInstallKeyShowsOneErrorEntry()
	{
		// Without the key, each of these three categories shows exactly one entry, named Error.
		Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
		using (MainForm form = new MainForm())
			foreach (string category in new[] { "Product", "Database", "Files" })
				Assert.Equal("Error", Assert.Single(Show(form, category)).Split('=')[0]);
	}

	[Fact]
	public void SaveWritesTheReportWithAllCategories()
	{
		string dir = InstallWithMainDatabase();
		using (MainForm form = new MainForm())
		{
			// The form's private save dialog is reached by reflection so its starting folder can
			// be set to the install folder, where the report is then looked for.
			SaveFileDialog dialog = (SaveFileDialog)typeof(MainForm).GetField("saveReportFileDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
			dialog.InitialDirectory = dir;
			EventHandler accept = null;
			// Clicking the menu item opens the dialog modally and blocks, and Idle fires inside
			// that modal loop. The handler returns until an open form with an AcceptButton
			// appears, which the dialog is here. It unsubscribes before clicking so the click
			// happens only once.
			accept = delegate
			{
				Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.AcceptButton != null);
				if (shown == null)
					return;
				Application.Idle -= accept;
				shown.AcceptButton.PerformClick();
			};
			Application.Idle += accept;
			// The first item of the first menu starts the save; the report is read right after
			// this returns, so it must be written by then.
			form.Menu.MenuItems[0].MenuItems[0].PerformClick();
		}

		XmlDocument report = new XmlDocument();
		// The file name IBNServer.ibnreport is expected. Categories must come in this order, with
		// Product and Database records matching the registry and the companies inserted above.
		report.Load(Path.Combine(dir, "IBNServer.ibnreport"));
		Assert.Equal("{8daab580-4b44-4906-ad88-c6d5c898119d}", report.SelectSingleNode("ibnreport/productguid").InnerText);
		Assert.Equal(new[] { "Product", "Database", "License", "Files", "SysInfo" }, report.SelectNodes("ibnreport/categories/category/@name").Cast<XmlNode>().Select(n => n.Value));
		Assert.Equal("1", report.SelectSingleNode("//category[@name='Product']/record[@name='IIS Web Server Number']").InnerText);
		Assert.Equal("ibn_beta", report.SelectSingleNode("//category[@name='Database']/record[@name='Company #2']").InnerText);
	}

	[Fact]
	public void PatternMatchIsCaseSensitiveWildcardOverTheWholeName()
	{
		// PatternMatch is private and called by reflection. The cases show that * may span any
		// text, even an earlier .dll, and ? takes exactly one char. The mask must cover the whole
		// name, so Core.dll.config fails, and case matters, so CORE.DLL fails.
		MethodInfo match = typeof(MainForm).GetMethod("PatternMatch", BindingFlags.Instance | BindingFlags.NonPublic);
		using (MainForm form = new MainForm())
		{
			Func<string, string, bool> m = (s, mask) => (bool)match.Invoke(form, new object[] { s, mask });
			Assert.True(m("Core.dll", "*.dll"));
			Assert.True(m("a.dll.dll", "*.dll"));
			Assert.True(m("Core.dll", "C?re*"));
			Assert.False(m("CORE.DLL", "*.dll"));
			Assert.False(m("Core.dll.config", "*.dll"));
			Assert.False(m("Core.exe", "*.dll"));
		}
	}
}
