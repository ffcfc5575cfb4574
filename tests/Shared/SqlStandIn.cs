using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Starts one SQL Server stand-in (stubs/sqlserver/sqlserver.py) per test process on first use, on a
/// free port with a temporary data folder, and stops it when the process exits.
/// </summary>
public static class SqlStandIn
{
	static readonly object sync = new object();
	static Process process;
	static int port;
	static string dataDir;

	public static int Port
	{
		get
		{
			lock (sync)
			{
				if (process == null)
					Start();
				return port;
			}
		}
	}

	public static string ConnectionString(string database)
	{
		return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=sa;Password=sa;Pooling=false;Connect Timeout=30", Port, database);
	}

	/// <summary>
	/// Runs a script on the database, batch by batch, split at its GO lines as the programs do.
	/// </summary>
	public static void RunScript(string database, string script)
	{
		using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(ConnectionString(database)))
		{
			connection.Open();
			foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline))
			{
				if (batch.Trim().Length > 0)
					new System.Data.SqlClient.SqlCommand(batch, connection).ExecuteNonQuery();
			}
		}
	}

	static void Start()
	{
		string script = Path.Combine(WebHost.RepoRoot, "stubs", "sqlserver", "sqlserver.py");
		dataDir = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
		ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("\"{0}\" --port 0 --data \"{1}\" --exit-with-stdin", script, dataDir));
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		info.RedirectStandardInput = true;
		Process p = Process.Start(info);
		string line;
		while ((line = p.StandardOutput.ReadLine()) != null && line.IndexOf("ready", StringComparison.Ordinal) < 0)
		{
		}
		Match m = line == null ? Match.Empty : Regex.Match(line, @"127\.0\.0\.1:(\d+)");
		if (!m.Success)
			throw new InvalidOperationException("SQL Server stand-in did not start: " + script);
		port = int.Parse(m.Groups[1].Value);
		process = p;
		AppDomain.CurrentDomain.ProcessExit += delegate { Stop(); };
		AppDomain.CurrentDomain.DomainUnload += delegate { Stop(); };
	}

	static void Stop()
	{
		lock (sync)
		{
			if (process == null)
				return;
			try
			{
				if (!process.HasExited)
					process.Kill();
				process.WaitForExit(5000);
			}
			catch (InvalidOperationException)
			{
			}
			process = null;
			try
			{
				Directory.Delete(dataDir, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
