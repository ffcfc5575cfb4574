using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml;
using Mediachase.Alert.Service;

/// <summary>
/// Runs AlertService.exe with its own config (ports and folders changed) beside the SMTP and
/// messaging server stand-ins, and reaches the service through remoting.
/// </summary>
public class AlertServiceFixture : IDisposable
{
	/// <summary>
	/// A new GUID in N form (32 hex digits, no hyphens) per fixture, so no two fixtures or runs
	/// share mail, logs or copied binaries.
	/// </summary>
	public readonly string Folder = Path.Combine( Path.GetTempPath(), "alert-tests-" + Guid.NewGuid().ToString( "N" ) );
	public readonly IAlertService Service;
	List<Process> _processes = new List<Process>();

	public string MailDir { get { return Path.Combine( Folder, "mail" ); } }
	public string TempDir { get { return Path.Combine( Folder, "tmp" ); } }
	public string Record { get { return Path.Combine( Folder, "ibnserver.log" ); } }

	public AlertServiceFixture()
	{
		string bin = Path.GetDirectoryName( typeof( AlertServiceFixture ).Assembly.Location ), service = Path.Combine( Folder, "service" );
		string root = WebHost.RepoRoot;
		Directory.CreateDirectory( service );
		Directory.CreateDirectory( TempDir );
		// The service runs from its own copy so that the rewritten AlertService.exe.config saved
		// beside it is the one it reads; File.Copy throws if any of these files is absent from
		// bin.
		foreach( string name in new string[] { "AlertService.exe", "Mediachase.Alert.Service.dll", "IBN_SERVER_ASPNET.dll", "IBN_SERVER_ASPNET.dll.config", "libkernel32.so" } )
			File.Copy( Path.Combine( bin, name ), Path.Combine( service, name ) );

		int smtpPort = WebHost.FreePort(), servicePort = WebHost.FreePort();
		XmlDocument config = new XmlDocument();
		config.Load( Path.Combine( bin, "AlertService.exe.config" ) );
		// Each XPath must match in the shipped config; otherwise SelectSingleNode gives null and
		// the assignment throws NullReferenceException.
		config.SelectSingleNode( "/configuration/EmailAlertProvider/SmtpPort/@value" ).Value = smtpPort.ToString();
		config.SelectSingleNode( "/configuration/EmailAlertProvider/TempDir/@value" ).Value = TempDir;
		config.SelectSingleNode( "//channel/@port" ).Value = servicePort.ToString();
		config.Save( Path.Combine( service, "AlertService.exe.config" ) );

		// Set on the test process too, not only on the children through Start, so code the tests
		// run in-process sees the same folder.
		Environment.SetEnvironmentVariable( "IBN_PIPE_DIR", Folder );
		Start( "python3", string.Format( "-W ignore \"{0}/stubs/smtp/smtp.py\" {1} \"{2}\"", root, smtpPort, MailDir ) );
		Start( "python3", string.Format( "\"{0}/stubs/ibnserver/ibnserver.py\" --dir \"{1}\" --log \"{2}\"", root, Folder, Record ) );
		Start( "mono", "\"" + Path.Combine( service, "AlertService.exe" ) + "\"" );

		// A tcp channel may already be registered in this process, for example by another fixture
		// instance, and registering the same name twice throws.
		if( ChannelServices.GetChannel( "tcp" ) == null )
			ChannelServices.RegisterChannel( new TcpClientChannel(), false );
		// GetObject only builds a proxy; nothing is contacted until a test calls a member.
		Service = (IAlertService) Activator.GetObject( typeof( IAlertService ),
			string.Format( "tcp://127.0.0.1:{0}/AlertService.rem", servicePort ) );
	}

	void Start( string program, string arguments )
	{
		ProcessStartInfo info = new ProcessStartInfo( program, arguments );
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		info.EnvironmentVariables[ "IBN_PIPE_DIR" ] = Folder;
		info.EnvironmentVariables[ "MONO_IOMAP" ] = "all";
		Process process = Process.Start( info );
		_processes.Add( process );
		string line;
		// Lines are skipped until one contains ready; a null line means the child closed its
		// output before saying ready.
		while( ( line = process.StandardOutput.ReadLine() ) != null && line.IndexOf( "ready" ) < 0 )
		{
		}
		if( line == null )
			throw new Exception( program + " " + arguments + " did not start" );
		// The remaining output is drained in the background so the child never blocks on a full
		// stdout pipe.
		process.StandardOutput.BaseStream.CopyToAsync( Stream.Null );
	}

	/// <summary>
	/// Waits up to 20 seconds for a file matching the pattern that satisfies the condition.
	/// </summary>
	public static string WaitFor( string folder, string pattern, Predicate<string> found )
	{
		// The first pass runs at once; the sleep sits in the increment. A folder that does not
		// exist yet counts as holding no files.
		for( int i = 0; i < 200; i++, Thread.Sleep( 100 ) )
		{
			foreach( string file in Directory.Exists( folder ) ? Directory.GetFiles( folder, pattern ) : new string[ 0 ] )
			{
				// The text of the first matching file is returned, not its path.
				string text = File.ReadAllText( file );
				if( found( text ) )
					return text;
			}
		}
		throw new TimeoutException( "Nothing arrived in " + folder );
	}

	public void Dispose()
	{
		foreach( Process process in _processes )
		{
			process.Kill();
			process.WaitForExit();
		}
		Directory.Delete( Folder, true );
	}
}
