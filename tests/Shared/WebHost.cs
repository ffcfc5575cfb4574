/*
 * Runs tools/serve-web under bash for one application folder, with two free loopback ports. The
 * constructor blocks until the site answers, for up to 90 seconds. RepoRoot, CopyFolder and
 * FreePort are static helpers the test fixtures also use. Dispose sends TERM to the bash process
 * and waits up to ten seconds for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Serves one web application folder through tools/serve-web on free local ports until disposed.
/// </summary>
public sealed class WebHost : IDisposable
{
	readonly Process _process;
	public readonly string BaseUrl;

	public WebHost( string appDir )
	{
		int port = FreePort();
		ProcessStartInfo info = new ProcessStartInfo( "bash", string.Format( "\"{0}\" \"{1}\" {2} {3}",
			Path.Combine( RepoRoot, "tools/serve-web" ), Path.GetFullPath( appDir ), port, FreePort() ) );
		info.UseShellExecute = false;
		_process = Process.Start( info );
		BaseUrl = "http://127.0.0.1:" + port + "/";
		// Polls every 300 ms. Any response, or any HTTP error other than 502, counts as ready; a
		// 502 or a connection failure keeps waiting until the deadline, and then the last error is
		// thrown.
		for( DateTime end = DateTime.Now.AddSeconds( 90 ); ; Thread.Sleep( 300 ) )
		{
			try
			{
				WebRequest.Create( BaseUrl ).GetResponse().Close();
				return;
			}
			catch( WebException e )
			{
				HttpWebResponse response = e.Response as HttpWebResponse;
				if( response != null && response.StatusCode != HttpStatusCode.BadGateway )
				{
					return;
				}
				if( DateTime.Now > end )
				{
					throw;
				}
			}
		}
	}

	/// <summary>
	/// The checkout's top folder: the nearest folder above this test assembly that holds IBN.slnx.
	/// </summary>
	public static string RepoRoot
	{
		get
		{
			string dir = Path.GetDirectoryName( typeof( WebHost ).Assembly.Location );
			// Walks up one folder at a time; if no folder holds IBN.slnx, GetDirectoryName reaches
			// null and Path.Combine throws.
			while( !File.Exists( Path.Combine( dir, "IBN.slnx" ) ) )
			{
				dir = Path.GetDirectoryName( dir );
			}
			return dir;
		}
	}

	/// <summary>
	/// Copies a folder with everything below it.
	/// </summary>
	public static void CopyFolder( string from, string to )
	{
		foreach( string file in Directory.GetFiles( from, "*", SearchOption.AllDirectories ) )
		{
			// The relative part comes from cutting from's length off each path, so from must be
			// written as GetFiles returns it. File.Copy throws if a target already exists.
			string target = to + file.Substring( from.Length );
			Directory.CreateDirectory( Path.GetDirectoryName( target ) );
			File.Copy( file, target );
		}
	}

	public static int FreePort()
	{
		// Port 0 lets the OS pick a free port; the listener is stopped before the port is
		// returned.
		TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		listener.Start();
		int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
		listener.Stop();
		return port;
	}

	public void Dispose()
	{
		// TERM goes to the bash process id only.
		Process.Start( "kill", "-TERM " + _process.Id ).WaitForExit();
		_process.WaitForExit( 10000 );
	}
}
