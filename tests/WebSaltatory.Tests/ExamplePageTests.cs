/*
 * Integration tests that copy the example site to a temporary folder, host it and drive
 * Default.aspx over HTTP. Store writes a layout to App_Data/layout.xml, Stored reads the file
 * back, and Shown reads the rendered lists. All three use the same "Place:uid=text,...;Place:"
 * notation, so expected strings compare directly. The tests share one ExampleApp, and each test
 * calls Store first so it starts from a known file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Mediachase.WebSaltatoryControl;
using Xunit;

/// <summary>
/// A copy of examples/WebSaltatoryControl in a temporary folder, served until disposed.
/// </summary>
public sealed class ExampleApp : IDisposable
{
	/// <summary>
	/// A GUID in the folder name keeps separate runs from sharing or deleting each other's copy.
	/// </summary>
	public readonly string Dir = Path.Combine( Path.GetTempPath(), "wsc-" + Guid.NewGuid().ToString( "N" ) );
	public readonly WebHost Host;

	public ExampleApp()
	{
		WebHost.CopyFolder( Path.Combine( WebHost.RepoRoot, "examples/WebSaltatoryControl" ), Dir );
		Directory.CreateDirectory( Path.Combine( Dir, "bin" ) );
		// Overwrites any copy so the hosted site loads the same library assembly these tests
		// reference.
		File.Copy( typeof( PageView ).Assembly.Location, Path.Combine( Dir, "bin/Mediachase.WebSaltatoryControl.dll" ), true );
		Host = new WebHost( Dir );
	}

	public void Dispose()
	{
		Host.Dispose();
		// Host is disposed first, so the folder is no longer served when it is deleted.
		Directory.Delete( Dir, true );
	}
}

/// <summary>
/// Drives the example page, which holds the places Left and Right and offers the controls note
/// (its settings hold a text) and today. A layout is written as "Left:today,note=Text;Right:".
/// </summary>
public class ExamplePageTests : IClassFixture<ExampleApp>
{
	readonly ExampleApp _app;
	readonly string _file;

	public ExamplePageTests( ExampleApp app )
	{
		_app = app;
		_file = Path.Combine( app.Dir, "App_Data/layout.xml" );
	}

	string Get( string query )
	{
		using( WebClient client = new WebClient() )
			return client.DownloadString( _app.Host.BaseUrl + "Default.aspx" + query );
	}

	void Store( string layout )
	{
		XmlDocument doc = new XmlDocument();
		// The root name is spelled exactly as the XPath in Stored selects it.
		XmlElement page = (XmlElement)doc.AppendChild( doc.CreateElement( "xmlSettigs" ) ).AppendChild( doc.CreateElement( "page" ) );
		page.SetAttribute( "id", "default" );
		foreach( string place in layout.Split( ';' ) )
		{
			// "Right:" gives an empty parts[1], and RemoveEmptyEntries then yields a place with no
			// controlData.
			string[] parts = place.Split( ':' );
			XmlElement cp = (XmlElement)page.AppendChild( doc.CreateElement( "controlPlace" ) );
			cp.SetAttribute( "id", parts[0] );
			foreach( string item in parts[1].Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				// "note=First" gives uid note with a text element First; "today" has no '=' and
				// keeps empty settings.
				string[] kv = item.Split( '=' );
				XmlElement data = (XmlElement)cp.AppendChild( doc.CreateElement( "controlData" ) );
				data.SetAttribute( "uid", kv[0] );
				XmlNode settings = data.AppendChild( doc.CreateElement( "settings" ) );
				if( kv.Length > 1 )
					settings.AppendChild( doc.CreateElement( "text" ) ).InnerText = kv[1];
			}
		}
		doc.Save( _file );
	}

	string Stored()
	{
		XmlDocument doc = new XmlDocument();
		doc.Load( _file );
		List<string> places = new List<string>();
		foreach( XmlNode cp in doc.SelectNodes( "xmlSettigs/page[@id='default']/controlPlace" ) )
		{
			List<string> items = new List<string>();
			foreach( XmlNode data in cp.SelectNodes( "controlData" ) )
			{
				string text = data.SelectSingleNode( "settings" ).InnerText;
				// An empty settings text drops the "=" part, which reverses Store:
				// "<text>First</text>" becomes "note=First".
				items.Add( data.Attributes["uid"].Value + ( text == "" ? "" : "=" + text ) );
			}
			places.Add( cp.Attributes["id"].Value + ":" + string.Join( ",", items ) );
		}
		// Ordinal sorting makes the result independent of element order in the file; "Left" sorts
		// before "Right".
		places.Sort( StringComparer.Ordinal );
		return string.Join( ";", places );
	}

	static string Shown( string html )
	{
		StringBuilder sb = new StringBuilder();
		// The lazy match with Singleline crosses newlines inside a list but stops at its own
		// closing tag.
		foreach( Match place in Regex.Matches( html, "<ol id=\"(\\w+)\">(.*?)</ol>", RegexOptions.Singleline ) )
		{
			sb.Append( sb.Length == 0 ? "" : ";" ).Append( place.Groups[1].Value ).Append( ":" );
			string sep = "";
			// The note's bold text is optional, so a today item matches with Groups[2]
			// unsuccessful and gets no "=".
			foreach( Match li in Regex.Matches( place.Groups[2].Value, "<li data-uid=\"(\\w+)\">\\s*(?:<b class=\"note\">(.*?)</b>)?" ) )
			{
				sb.Append( sep ).Append( li.Groups[1].Value );
				if( li.Groups[2].Success )
					sb.Append( "=" ).Append( WebUtility.HtmlDecode( li.Groups[2].Value ) );
				sep = ",";
			}
		}
		return sb.ToString();
	}

	[Fact]
	public void StoredControlsLoadInOrderAndUnknownUidIsSkipped()
	{
		// The expected result omits ghost, so both lists show that an unknown uid is dropped.
		Store( "Left:today,ghost,note=First;Right:note=Second" );
		Assert.Equal( "Left:today,note=First;Right:note=Second", Shown( Get( "" ) ) );
	}

	[Fact]
	public void EachChangeShowsAndSavesTheWholePlace()
	{
		Store( "Left:note=A,today;Right:note=B" );
		// Each step starts from the previous result; for example, moving Left index 0 to position
		// 2 turns "note=A,today" into "today,note=A".
		string[,] steps = {
			{ "?place=Right&do=add&uid=today&to=0", "Left:note=A,today;Right:today,note=B" },
			{ "?place=Left&i=0&do=move&dest=Left&to=2", "Left:today,note=A;Right:today,note=B" },
			{ "?place=Left&i=1&do=move&dest=Right&to=1", "Left:today;Right:today,note=A,note=B" },
			{ "?place=Right&i=1&do=move&dest=Right&to=0", "Left:today;Right:note=A,today,note=B" },
			{ "?place=Right&i=2&do=remove", "Left:today;Right:note=A,today" },
		};
		for( int i = 0; i < steps.GetLength( 0 ); i++ )
		{
			Assert.Equal( steps[i, 1], Shown( Get( steps[i, 0] ) ) );
			Assert.Equal( steps[i, 1], Stored() );
		}
		// A plain reload with no query must still show the final layout, which proves it was read
		// from storage.
		Assert.Equal( steps[steps.GetLength( 0 ) - 1, 1], Shown( Get( "" ) ) );
	}

	[Fact]
	public void SettingsRoundTripThroughThePropertyControl()
	{
		Store( "Left:today,note=Old;Right:" );
		NameValueCollection form = new NameValueCollection();
		form["text"] = "Fish & chips";
		string html;
		using( WebClient client = new WebClient() )
			html = Encoding.UTF8.GetString( client.UploadValues( _app.Host.BaseUrl + "Default.aspx?place=Left&i=1&do=edit", form ) );
		Assert.Equal( "Left:today,note=Fish & chips;Right:", Shown( html ) );
		Assert.Equal( "Left:today,note=Fish & chips;Right:", Stored() );
		// The edit form shows the saved text again, HTML-encoded in its value attribute.
		Assert.Contains( "value=\"Fish &amp; chips\"", Get( "?place=Left&i=1&do=edit" ) );
	}
}
