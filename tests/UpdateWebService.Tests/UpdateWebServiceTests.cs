/*
 * Tests the update web services served from the updatews folder by posting hand-built SOAP 1.1
 * envelopes and reading rows back from the portal database. UpdateWs is a class fixture shared by
 * all tests. It builds a main database with one company row and a portal database with users alice
 * (id 1) and bob (id 2), rewrites the copied web.config to the main database and serves the
 * folder. Its Call turns name and value pairs into the request body, and Rows turns query results
 * into strings joined by '|'. UpdateWebServiceTests adds alice's credentials to each call and
 * checks Documents, Events, categories, resources, files and timesheets after creates, updates,
 * replies and deletes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// One company (main database with COMPANIES, portal database from the install scripts, two
/// users) on the SQL Server stand-in, and the updatews folder served for it.
/// </summary>
public sealed class UpdateWs : IDisposable
{
	public const string Domain = "uws.localhost";
	/// <summary>
	/// Default namespace of the method element and prefix of each SOAPAction; the result element is
	/// also looked up in it.
	/// </summary>
	const string Ns = "http://vendor.example/webservices/";
	readonly string _dir = Path.Combine( Path.GetTempPath(), "updatews-" + Guid.NewGuid().ToString( "N" ) );
	readonly WebHost _host;

	public UpdateWs()
	{
		SqlStandIn.RunScript( "master", "CREATE DATABASE [UwsMain]\nGO\nCREATE DATABASE [UwsPortal]" );
		string tools = Path.Combine( WebHost.RepoRoot, "006_IbnServer/install/tools/" );
		SqlStandIn.RunScript( "UwsMain", File.ReadAllText( tools + "dbmain.sql" ) );
		SqlStandIn.RunScript( "UwsMain", "INSERT INTO COMPANIES (company_name, domain, db_name, app_id) VALUES (N'Uws', N'" + Domain + "', N'UwsPortal', N'uws')" );
		SqlStandIn.RunScript( "UwsPortal", File.ReadAllText( tools + "portal.sql" ) + @"
GO
INSERT INTO Users (Login, Password, IsActive) VALUES (N'alice', N'pw1', 1)
INSERT INTO Users (Login, Password, IsActive) VALUES (N'bob', N'pw2', 1)
INSERT INTO UserPreferences (UserId, TimeZoneId, LanguageId) VALUES (1, 1, 1)
INSERT INTO UserPreferences (UserId, TimeZoneId, LanguageId) VALUES (2, 1, 1)" );

		WebHost.CopyFolder( Path.Combine( WebHost.RepoRoot, "010_MediachaseIBNUpdateWebService/updatews" ), _dir );
		string config = Path.Combine( _dir, "web.config" );
		// Only the value text of the ConnectionString key is swapped for the main database's
		// connection string.
		File.WriteAllText( config, Regex.Replace( File.ReadAllText( config ), "(key=\"ConnectionString\" value=\")[^\"]*", "${1}" + SqlStandIn.ConnectionString( "UwsMain" ) ) );
		_host = new WebHost( _dir );
	}

	/// <summary>
	/// Rows of a query on the portal database, each as its values joined by '|'.
	/// </summary>
	public static string[] Rows( string sql, int id )
	{
		// Only @Id is bound; callers build any other filter into the SQL text. Bytes decode as
		// ASCII and dates format to the minute. DBNull prints as empty, so an empty or null column
		// shows as an empty field, as in Spec 3||5.
		using( SqlConnection con = new SqlConnection( SqlStandIn.ConnectionString( "UwsPortal" ) ) )
		{
			SqlCommand cmd = new SqlCommand( sql, con );
			cmd.Parameters.AddWithValue( "@Id", id );
			DataTable table = new DataTable();
			new SqlDataAdapter( cmd ).Fill( table );
			return table.Rows.Cast<DataRow>().Select( r => string.Join( "|", r.ItemArray.Select( v =>
				v is byte[] ? Encoding.ASCII.GetString( (byte[])v ) : v is DateTime ? ( (DateTime)v ).ToString( "yyyy-MM-dd HH:mm" ) : v.ToString() ) ) ).ToArray();
		}
	}

	/// <summary>
	/// Calls a web method with SOAP 1.1, the company's domain as host; arguments are name, value
	/// pairs. Returns the result's text, or throws with the fault's message.
	/// </summary>
	public string Call( string service, string method, string host, params object[] args )
	{
		StringBuilder body = new StringBuilder();
		// Steps by two over name and value pairs, wrapping each value in an element named by the
		// pair's name.
		for( int i = 0; i < args.Length; i += 2 )
		{
			body.Append( "<" + args[i] + ">" );
			object v = args[i + 1];
			// Each int becomes an anyType item typed xsd:int.
			if( v is int[] )
				foreach( int c in (int[])v )
					body.Append( "<anyType xsi:type=\"xsd:int\">" + c + "</anyType>" );
			else if( v is DataSet )
			{
				// Writes the schema, then the data as a DiffGram. The XML declaration is removed
				// because it cannot appear inside the envelope. xmlns="" stops the diffgram
				// inheriting the method's default namespace.
				StringWriter w = new StringWriter();
				( (DataSet)v ).WriteXmlSchema( w );
				( (DataSet)v ).WriteXml( w, XmlWriteMode.DiffGram );
				body.Append( Regex.Replace( w.ToString(), @"<\?xml[^>]*\?>", "" ).Replace( "<diffgr:diffgram ", "<diffgr:diffgram xmlns=\"\" " ) );
			}
			else
				body.Append( v is byte[] ? Convert.ToBase64String( (byte[])v ) : v is DateTime ? XmlConvert.ToString( (DateTime)v, XmlDateTimeSerializationMode.Unspecified )
					: v is bool ? XmlConvert.ToString( (bool)v ) : System.Security.SecurityElement.Escape( v.ToString() ) );
			body.Append( "</" + args[i] + ">" );
		}
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create( _host.BaseUrl + service + ".asmx" );
		request.Method = "POST";
		// The Host header carries the company domain the service looks up.
		request.Host = host;
		request.ContentType = "text/xml; charset=utf-8";
		request.Headers.Add( "SOAPAction", "\"" + Ns + method + "\"" );
		byte[] data = Encoding.UTF8.GetBytes( "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
			+ "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><" + method + " xmlns=\"" + Ns + "\">" + body + "</" + method + "></soap:Body></soap:Envelope>" );
		using( Stream s = request.GetRequestStream() )
			s.Write( data, 0, data.Length );
		XDocument reply;
		try
		{
			using( WebResponse response = request.GetResponse() )
				reply = XDocument.Load( response.GetResponseStream() );
		}
		catch( WebException e ) when( e.Response != null )
		{
			throw new Exception( XDocument.Load( e.Response.GetResponseStream() ).Descendants( "faultstring" ).First().Value );
		}
		// Returns null when the reply has no <method>Result element, as for methods with no return
		// value.
		XElement result = reply.Descendants( XName.Get( method + "Result", Ns ) ).FirstOrDefault();
		return result == null ? null : result.Value;
	}

	public void Dispose()
	{
		_host.Dispose();
		Directory.Delete( _dir, true );
	}
}

public class UpdateWebServiceTests : IClassFixture<UpdateWs>
{
	/// <summary>
	/// ObjectTypeId values used in the shared category, resource, file and timesheet tables.
	/// </summary>
	const int DocumentType = 1, EventType = 2;
	readonly UpdateWs _ws;

	public UpdateWebServiceTests( UpdateWs ws )
	{
		_ws = ws;
	}

	string Call( string service, string method, params object[] args )
	{
		// Puts alice's credentials first, before the caller's arguments.
		return _ws.Call( service, method, UpdateWs.Domain, new object[] { "UserName", "alice", "UserPassword", "pw1" }.Concat( args ).ToArray() );
	}

	static string Categories( int type, int id )
	{
		// The type goes into the SQL text and the id is bound; ids are joined by commas, giving ""
		// when there are none.
		return string.Join( ",", UpdateWs.Rows( "SELECT CategoryId FROM ObjectCategories WHERE ObjectTypeId=" + type + " AND ObjectId=@Id ORDER BY CategoryId", id ) );
	}

	static string[] Resources( int type, int id )
	{
		return UpdateWs.Rows( "SELECT PrincipalId, State FROM ObjectResources WHERE ObjectTypeId=" + type + " AND ObjectId=@Id ORDER BY PrincipalId", id );
	}

	static string[] Files( int type, int id )
	{
		return UpdateWs.Rows( "SELECT FileName, Data FROM ObjectFiles WHERE ObjectTypeId=" + type + " AND ObjectId=@Id", id );
	}

	/// <summary>
	/// Creates a minimal object with category 1 and an empty file: Document through Create2, Event
	/// through Create. Returns the new id parsed from the result text.
	/// </summary>
	int Create( string service )
	{
		return int.Parse( service == "Document"
			? Call( service, "Create2", "Title", "T", "Description", "D", "ProjectId", 0, "PriorityId", 1, "StatusId", 1, "TaskTime", 0,
				"Categories", new[] { 1 }, "FileName", "f.txt", "inputStream", new byte[0] )
			: Call( service, "Create", "Title", "T", "Description", "D", "Location", "L", "ProjectId", 0, "ManagerId", 1, "PriorityId", 1, "TypeId", 0,
				"StartDate", DateTime.Now, "FinishDate", DateTime.Now, "Categories", new[] { 1 }, "FileName", "f.txt", "inputStream", new byte[0], "UseScheduledUsers", false ) );
	}

	[Fact]
	public void DocumentKeepsWhatCreateAndEachUpdateGive()
	{
		// Create3 stores the given CreationDate; CreatorId comes out as 1, the calling user alice.
		int id = int.Parse( Call( "Document", "Create3", "Title", "Spec", "Description", "Draft", "ProjectId", 5, "PriorityId", 1, "StatusId", 1, "TaskTime", 30,
			"Categories", new[] { 1, 2 }, "FileName", "spec.txt", "inputStream", Encoding.ASCII.GetBytes( "hello" ), "CreationDate", new DateTime( 2026, 3, 1, 9, 30, 0 ) ) );
		string row = "SELECT Title, Description, ProjectId, PriorityId, StatusId, TaskTime, CreationDate, CreatorId FROM Documents WHERE DocumentId=@Id";
		Assert.Equal( new[] { "Spec|Draft|5|1|1|30|2026-03-01 09:30|1" }, UpdateWs.Rows( row, id ) );
		Assert.Equal( new[] { "spec.txt|hello" }, Files( DocumentType, id ) );
		Assert.Equal( "1,2", Categories( DocumentType, id ) );

		// Each partial update changes only its own fields; ProjectId, TaskTime, CreationDate and
		// CreatorId stay as created.
		Call( "Document", "UpdateGeneralInfo", "DocumentId", id, "Title", "Spec 2", "Description", "Final" );
		Call( "Document", "UpdatePriority", "DocumentId", id, "PriorityId", 3 );
		Call( "Document", "UpdateStatus", "DocumentId", id, "StatusId", 2 );
		Assert.Equal( new[] { "Spec 2|Final|5|3|2|30|2026-03-01 09:30|1" }, UpdateWs.Rows( row, id ) );

		// Trace: 1,2 plus 3 gives 1,2,3; removing 1 and 3 leaves 2; Set replaces with 1,3;
		// UpdateCategories with Action Add adds 2, giving 1,2,3.
		Call( "Document", "AddGeneralCategories", "DocumentId", id, "Categories", new[] { 3 } );
		Assert.Equal( "1,2,3", Categories( DocumentType, id ) );
		Call( "Document", "RemoveGeneralCategories", "DocumentId", id, "Categories", new[] { 1, 3 } );
		Assert.Equal( "2", Categories( DocumentType, id ) );
		Call( "Document", "SetGeneralCategories", "DocumentId", id, "Categories", new[] { 1, 3 } );
		Assert.Equal( "1,3", Categories( DocumentType, id ) );
		Call( "Document", "UpdateCategories", "Action", "Add", "DocumentId", id, "Categories", new[] { 2 } );
		Assert.Equal( "1,2,3", Categories( DocumentType, id ) );

		// Update stores the empty Description and replaces the categories with just 2.
		Call( "Document", "Update", "DocumentId", id, "Title", "Spec 3", "Description", "", "PriorityId", 2, "StatusId", 3, "Categories", new[] { 2 } );
		Assert.Equal( new[] { "Spec 3||5|2|3|30|2026-03-01 09:30|1" }, UpdateWs.Rows( row, id ) );
		Assert.Equal( "2", Categories( DocumentType, id ) );
	}

	[Fact]
	public void EventKeepsWhatCreateAndEachUpdateGive()
	{
		int id = int.Parse( Call( "Event", "Create", "Title", "Review", "Description", "Q1", "Location", "Room 1", "ProjectId", 4, "ManagerId", 2, "PriorityId", 1, "TypeId", 1,
			"StartDate", new DateTime( 2026, 3, 2, 10, 0, 0 ), "FinishDate", new DateTime( 2026, 3, 2, 11, 0, 0 ), "Categories", new[] { 3 },
			"FileName", "agenda.txt", "inputStream", Encoding.ASCII.GetBytes( "items" ), "UseScheduledUsers", true ) );
		string row = "SELECT Title, Description, Location, ProjectId, ManagerId, PriorityId, TypeId, StartDate, FinishDate, CreatorId FROM Events WHERE EventId=@Id";
		Assert.Equal( new[] { "Review|Q1|Room 1|4|2|1|1|2026-03-02 10:00|2026-03-02 11:00|1" }, UpdateWs.Rows( row, id ) );
		Assert.Equal( new[] { "agenda.txt|items" }, Files( EventType, id ) );
		Assert.Equal( "3", Categories( EventType, id ) );
		// Principal 2, the manager given at create, appears with state 0.
		Assert.Equal( new[] { "2|0" }, Resources( EventType, id ) );

		Call( "Event", "UpdateGeneralInfo", "EventId", id, "TypeId", 2, "Title", "Review 2", "Description", "Q2", "Location", "Room 2" );
		Call( "Event", "UpdateTimeline", "EventId", id, "StartDate", new DateTime( 2026, 4, 2, 10, 0, 0 ), "FinishDate", new DateTime( 2026, 4, 2, 12, 0, 0 ) );
		Call( "Event", "UpdatePriority", "EventId", id, "PriorityId", 3 );
		Call( "Event", "UpdateManager", "EventId", id, "UserId", 1 );
		Call( "Event", "UpdateProject", "EventId", id, "ProjectId", 6 );
		// Each of the five calls changed only its own columns; together they give this row.
		Assert.Equal( new[] { "Review 2|Q2|Room 2|6|1|3|2|2026-04-02 10:00|2026-04-02 12:00|1" }, UpdateWs.Rows( row, id ) );

		Call( "Event", "AddGeneralCategories", "EventId", id, "Categories", new[] { 1 } );
		Call( "Event", "RemoveGeneralCategories", "EventId", id, "Categories", new[] { 3 } );
		Assert.Equal( "1", Categories( EventType, id ) );
		Call( "Event", "SetGeneralCategories", "EventId", id, "Categories", new[] { 2, 3 } );
		// Set gives 2,3, then UpdateCategories with Action Remove takes out 3, leaving 2.
		Call( "Event", "UpdateCategories", "Action", "Remove", "EventId", id, "Categories", new[] { 3 } );
		Assert.Equal( "2", Categories( EventType, id ) );

		// Update replaces every given field, including TypeId 0 and the categories, now just 1.
		Call( "Event", "Update", "EventId", id, "Title", "Review 3", "Description", "Q3", "Location", "Hall", "ProjectId", 7, "PriorityId", 1, "TypeId", 0,
			"StartDate", new DateTime( 2026, 5, 1, 8, 0, 0 ), "FinishDate", new DateTime( 2026, 5, 1, 9, 0, 0 ), "Categories", new[] { 1 } );
		Assert.Equal( new[] { "Review 3|Q3|Hall|7|1|1|0|2026-05-01 08:00|2026-05-01 09:00|1" }, UpdateWs.Rows( row, id ) );
		Assert.Equal( "1", Categories( EventType, id ) );
	}

	[Theory]
	[InlineData( "Document", DocumentType )]
	[InlineData( "Event", EventType )]
	public void ResourcesAreAcceptedAndDeclinedBySignedInUser( string service, int type )
	{
		int id = Create( service );
		string key = service + "Id";
		// A table named Resource with an int PrincipalId column, rows for principals 1 and 2.
		DataSet resources = new DataSet();
		resources.Tables.Add( "Resource" ).Columns.Add( "PrincipalId", typeof( int ) );
		resources.Tables[0].Rows.Add( 1 );
		resources.Tables[0].Rows.Add( 2 );
		Call( service, "UpdateResources", key, id, "Resources", resources );
		Assert.Equal( new[] { "1|0", "2|0" }, Resources( type, id ) );

		// Bob accepts with his own credentials and alice declines, so principal 2 gets state 1 and
		// principal 1 gets state 2.
		_ws.Call( service, "AcceptResource", UpdateWs.Domain, "UserName", "bob", "UserPassword", "pw2", key, id );
		Call( service, "DeclineResource", key, id );
		Assert.Equal( new[] { "1|2", "2|1" }, Resources( type, id ) );

		// Sending the list without principal 1 removes that row, while bob keeps his accepted
		// state.
		resources.Tables[0].Rows.RemoveAt( 0 );
		Call( service, "UpdateResources", key, id, "Resources", resources );
		Assert.Equal( new[] { "2|1" }, Resources( type, id ) );
	}

	[Theory]
	[InlineData( "Document", DocumentType )]
	[InlineData( "Event", EventType )]
	public void DeleteRemovesTheTimesheetsOnlyWhenAsked( string service, int type )
	{
		// Each object gets one timesheet row inserted directly, 60 minutes for kept and 30 for
		// dropped.
		int kept = Create( service ), dropped = Create( service );
		SqlStandIn.RunScript( "UwsPortal", string.Format( "INSERT INTO Timesheets (ObjectTypeId, ObjectId, UserId, StartDate, Minutes) VALUES ({0}, {1}, 1, '2026-03-01', 60)\n"
			+ "INSERT INTO Timesheets (ObjectTypeId, ObjectId, UserId, StartDate, Minutes) VALUES ({0}, {2}, 1, '2026-03-01', 30)", type, kept, dropped ) );
		string row = "SELECT Title FROM " + service + "s WHERE " + service + "Id=@Id";
		string timesheets = "SELECT Minutes FROM Timesheets WHERE ObjectTypeId=" + type + " AND ObjectId=@Id";

		// Both objects are deleted; only the call with DeleteTimeSheet true removes the timesheet
		// rows.
		Call( service, "Delete", service + "Id", kept, "DeleteTimeSheet", false );
		Call( service, "Delete", service + "Id", dropped, "DeleteTimeSheet", true );

		Assert.Empty( UpdateWs.Rows( row, kept ) );
		Assert.Empty( UpdateWs.Rows( row, dropped ) );
		// Deleting also removes the object's categories and files.
		Assert.Equal( "", Categories( type, kept ) );
		Assert.Empty( Files( type, kept ) );
		Assert.Equal( new[] { "60" }, UpdateWs.Rows( timesheets, kept ) );
		Assert.Empty( UpdateWs.Rows( timesheets, dropped ) );
	}

	[Fact]
	public void WrongPasswordOrUnknownHostIsRefusedBeforeAnyChange()
	{
		// Create arguments without credentials; each call below prepends its own.
		object[] args = { "Title", "Refused", "Description", "D", "ProjectId", 0, "PriorityId", 1, "StatusId", 1, "TaskTime", 0 };
		Exception wrong = Assert.Throws<Exception>( () => _ws.Call( "Document", "Create", UpdateWs.Domain, new object[] { "UserName", "alice", "UserPassword", "nope" }.Concat( args ).ToArray() ) );
		Assert.Contains( "Exception in user authentication", wrong.Message );
		// A host with no COMPANIES row fails with the same message as a wrong password.
		Exception unknown = Assert.Throws<Exception>( () => _ws.Call( "Document", "Create", "other.localhost", new object[] { "UserName", "alice", "UserPassword", "pw1" }.Concat( args ).ToArray() ) );
		Assert.Contains( "Exception in user authentication", unknown.Message );
		// No Refused document exists; DocumentId>0 only gives Rows its bound parameter.
		Assert.Empty( UpdateWs.Rows( "SELECT DocumentId FROM Documents WHERE Title='Refused' AND DocumentId>@Id", 0 ) );
	}

	[Fact]
	public void GetServiceNameNamesTheService()
	{
		// GetServiceName needs no credentials and answers for any host.
		Assert.Equal( "IBN 4.1 web service", _ws.Call( "Event", "GetServiceName", "anything.localhost" ) );
	}
}
