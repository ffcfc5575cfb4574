/*
 * Tests the report data source web service served from the selectws folder. ReportDataSourceClient
 * is a hand-written SOAP client whose requests carry a chosen Host header, the company domain
 * stored in COMPANIES. SelectWs is one fixture shared by every test in the class. It creates a
 * main database with one company row and a portal database built from the install scripts plus
 * fixed users, preferences and meta-field rows. It then points the copied web.config at the main
 * database and serves the folder through WebHost. Most tests call GetDataSet2 as alice with filter
 * and deep strings and compare columns. One test runs DataSetBuilder in-process, and the last only
 * round-trips object-model classes through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Mediachase.Ibn;
using Mediachase.Ibn.ObjectModel;
using Xunit;

/// <summary>
/// The binding name and namespace must match the service, or SOAP actions and element names will
/// not line up.
/// </summary>
[WebServiceBinding( Name = "ReportDataSourceSoap", Namespace = "http://tempuri.org/" )]
public class ReportDataSourceClient : SoapHttpClientProtocol
{
	/// <summary>
	/// Must be set before the first call; every request then carries it as the Host header while
	/// the URL still targets the local port.
	/// </summary>
	public string HostName;

	protected override WebRequest GetWebRequest( Uri uri )
	{
		HttpWebRequest request = (HttpWebRequest)base.GetWebRequest( uri );
		request.Host = HostName;
		return request;
	}

	[SoapDocumentMethod( "http://tempuri.org/GetEntryPoints" )]
	public string[] GetEntryPoints( string login, string password )
	{
		// Invoke returns the out values with the return value first, so element 0 is the result.
		return (string[])Invoke( "GetEntryPoints", new object[] { login, password } )[0];
	}

	[SoapDocumentMethod( "http://tempuri.org/GetDataSet" )]
	public DataSet GetDataSet( string login, string password, string entryPoint, DataSetBuilderParams dsparams )
	{
		return (DataSet)Invoke( "GetDataSet", new object[] { login, password, entryPoint, dsparams } )[0];
	}

	[SoapDocumentMethod( "http://tempuri.org/GetDataSet2" )]
	public DataSet GetDataSet2( string login, string password, string entryPoint, string filters, string deeps )
	{
		return (DataSet)Invoke( "GetDataSet2", new object[] { login, password, entryPoint, filters, deeps } )[0];
	}
}

/// <summary>
/// One company (main database with COMPANIES, portal database from the install scripts, three
/// users) on the SQL Server stand-in, and the selectws folder served for it.
/// </summary>
public sealed class SelectWs : IDisposable
{
	public const string Domain = "rds.localhost";
	public readonly ReportDataSourceClient Client = new ReportDataSourceClient();
	readonly string _dir = Path.Combine( Path.GetTempPath(), "selectws-" + Guid.NewGuid().ToString( "N" ) );
	readonly WebHost _host;

	/// <summary>
	/// Users get ids 1 to 3 in insert order, matching the UserId rows below. Dictionary rows 1 and
	/// 2 are departments; rows 3 and 4 are skills. MetaKey 1 links alice to C# and SQL, and MetaKey
	/// 2 links bob to SQL. UserExtra gives alice department 1 and bob department 2; carol has no
	/// row. Bob's last name holds a comma to test the filter parser.
	/// </summary>
	const string Data = @"
INSERT INTO Users (Login, Password, FirstName, LastName, Email, IsActive) VALUES (N'alice', N'pw1', N'Alice', N'Smith', N'alice@rds', 1)
INSERT INTO Users (Login, Password, FirstName, LastName, Email, IsActive) VALUES (N'bob', N'pw2', N'Bob', N'Brown, Jr', N'bob@rds', 1)
INSERT INTO Users (Login, Password, FirstName, LastName, Email, IsActive) VALUES (N'carol', N'pw3', N'Carol', N'White', N'carol@rds', 1)
INSERT INTO UserPreferences (UserId, TimeZoneId, LanguageId) VALUES (1, 3, 1)
INSERT INTO UserPreferences (UserId, TimeZoneId, LanguageId) VALUES (2, 1, 1)
INSERT INTO UserPreferences (UserId, TimeZoneId, LanguageId) VALUES (3, 1, 1)
INSERT INTO MetaDictionary (MetaFieldId, Value) VALUES (1, N'Sales')
INSERT INTO MetaDictionary (MetaFieldId, Value) VALUES (1, N'Support')
INSERT INTO MetaDictionary (MetaFieldId, Value) VALUES (2, N'C#')
INSERT INTO MetaDictionary (MetaFieldId, Value) VALUES (2, N'SQL')
INSERT INTO MetaKey (MetaObjectId, MetaFieldId) VALUES (1, 2)
INSERT INTO MetaKey (MetaObjectId, MetaFieldId) VALUES (2, 2)
INSERT INTO MetaMultiValueDictionary (MetaKey, MetaDictionaryId) VALUES (1, 3)
INSERT INTO MetaMultiValueDictionary (MetaKey, MetaDictionaryId) VALUES (1, 4)
INSERT INTO MetaMultiValueDictionary (MetaKey, MetaDictionaryId) VALUES (2, 4)
INSERT INTO UserExtra (ObjectId, Department, Skills, HireDate) VALUES (1, 1, 1, '2026-01-10 12:00:00')
INSERT INTO UserExtra (ObjectId, Department, Skills, HireDate) VALUES (2, 2, 2, NULL)";

	public SelectWs()
	{
		// The database names are fixed, so this fixture can be built only once per server process.
		SqlStandIn.RunScript( "master", "CREATE DATABASE [RdsMain]\nGO\nCREATE DATABASE [RdsPortal]" );
		string tools = Path.Combine( WebHost.RepoRoot, "006_IbnServer/install/tools/" );
		SqlStandIn.RunScript( "RdsMain", File.ReadAllText( tools + "dbmain.sql" ) );
		SqlStandIn.RunScript( "RdsMain", "INSERT INTO COMPANIES (company_name, domain, db_name, app_id) VALUES (N'Rds', N'" + Domain + "', N'RdsPortal', N'rds')" );
		// The appended GO splits the test rows into their own batch after the schema script.
		SqlStandIn.RunScript( "RdsPortal", File.ReadAllText( tools + "portal.sql" ) + "\nGO\n" + Data );

		WebHost.CopyFolder( Path.Combine( WebHost.RepoRoot, "011_MediachaseIbn/selectws" ), _dir );
		string config = Path.Combine( _dir, "web.config" );
		// Only the text inside the ConnectionString value attribute is replaced; ${1} puts the
		// matched prefix back.
		File.WriteAllText( config, Regex.Replace( File.ReadAllText( config ), "(key=\"ConnectionString\" value=\")[^\"]*", "${1}" + SqlStandIn.ConnectionString( "RdsMain" ) ) );
		_host = new WebHost( _dir );
		Client.Url = _host.BaseUrl + "ReportDataSource.asmx";
		Client.HostName = Domain;
	}

	public void Dispose()
	{
		// The host is stopped before its folder is deleted.
		_host.Dispose();
		Directory.Delete( _dir, true );
	}
}

public class ReportDataSourceTests : IClassFixture<SelectWs>
{
	readonly ReportDataSourceClient _client;

	public ReportDataSourceTests( SelectWs ws )
	{
		_client = ws.Client;
	}

	DataSet Get( string filters, string deeps )
	{
		return _client.GetDataSet2( "alice", "pw1", "Users", filters, deeps );
	}

	static string[] Column( DataTable table, string column )
	{
		// Keeps row order and turns DBNull into null, so an assertion can tell a missing value
		// from an empty one.
		return table.Rows.Cast<DataRow>().Select( r => r[column] == DBNull.Value ? null : r[column].ToString() ).ToArray();
	}

	[Fact]
	public void GetEntryPointsListsTheRegisteredModules()
	{
		Assert.Equal( new[] { "Users" }, _client.GetEntryPoints( "alice", "pw1" ) );
	}

	[Fact]
	public void WrongPasswordIsRefused()
	{
		SoapException e = Assert.Throws<SoapException>( () => _client.GetEntryPoints( "alice", "wrong" ) );
		Assert.Contains( "Exception in user authentication", e.Message );
	}

	[Fact]
	public void FiltersSelectRowsAndTheirChildRows()
	{
		// The two comma-separated clauses must both hold, so only alice matches; Preferences then
		// holds only her row, UserId 1.
		DataSet ds = Get( "Login in ('alice', 'bob'), FirstName like 'A%'", "" );
		Assert.Equal( new[] { "alice" }, Column( ds.Tables["Users"], "Login" ) );
		Assert.Equal( new[] { "1" }, Column( ds.Tables["Preferences"], "UserId" ) );

		// A comma inside a quoted value does not split the clause.
		Assert.Equal( new[] { "bob" }, Column( Get( "LastName = 'Brown, Jr'", "" ).Tables["Users"], "Login" ) );
		// Doubled quotes stay inside the literal, so the whole text is one login value that
		// matches no user.
		Assert.Empty( Get( "Login = 'x'' OR ''a''=''a'", "" ).Tables["Users"].Rows );
	}

	[Fact]
	public void DeepFormsChooseTablesAndColumns()
	{
		// info(Users) returns every user but leaves Email null and Preferences empty.
		DataSet info = Get( "", "info(Users)" );
		Assert.Equal( new[] { "alice", "bob", "carol" }, Column( info.Tables["Users"], "Login" ) );
		Assert.All( Column( info.Tables["Users"], "Email" ), Assert.Null );
		Assert.Empty( info.Tables["Preferences"].Rows );

		// With DL1fullinfo, Users gets Email but Department stays null, and Preferences gets
		// LanguageId.
		DataSet full = Get( "Login = 'bob'", "DL1fullinfo" );
		Assert.Equal( new[] { "bob@rds" }, Column( full.Tables["Users"], "Email" ) );
		Assert.Equal( new string[] { null }, Column( full.Tables["Users"], "Department" ) );
		Assert.Equal( new[] { "1" }, Column( full.Tables["Preferences"], "LanguageId" ) );

		// With DLD1fullinfo, Preferences keeps TimeZoneId but LanguageId comes back null.
		DataSet dld = Get( "Login = 'bob'", "DLD1fullinfo" );
		Assert.Equal( new[] { "bob@rds" }, Column( dld.Tables["Users"], "Email" ) );
		Assert.Equal( new[] { "1" }, Column( dld.Tables["Preferences"], "TimeZoneId" ) );
		Assert.Equal( new string[] { null }, Column( dld.Tables["Preferences"], "LanguageId" ) );

		// With DLD1metafield, the meta field Department, the SkillsDictionary rows and
		// Preferences.LanguageId are all filled.
		DataSet dldMeta = Get( "Login = 'alice'", "DLD1metafield" );
		Assert.Equal( new[] { "Sales" }, Column( dldMeta.Tables["Users"], "Department" ) );
		Assert.Equal( new[] { "C#", "SQL" }, Column( dldMeta.Tables["SkillsDictionary"], "Value" ).OrderBy( v => v ) );
		Assert.Equal( new[] { "1" }, Column( dldMeta.Tables["Preferences"], "LanguageId" ) );

		Assert.Equal( new[] { "1" }, Column( Get( "Login = 'bob'", "fullinfo(Users, Preferences)" ).Tables["Preferences"], "LanguageId" ) );
		Assert.Equal( new[] { "1" }, Column( Get( "Login = 'bob'", "DLnfullinfo" ).Tables["Preferences"], "LanguageId" ) );
	}

	[Fact]
	public void MetaFieldsAndTheirDictionaryTableAreFilled()
	{
		// Empty deeps still fill meta fields: bob has Support and carol null for lack of a
		// UserExtra row. SkillsDictionary holds only bob's SQL, with ParentId 2, his user id.
		DataSet ds = Get( "Login in ('bob', 'carol')", "" );
		Assert.Equal( new[] { "Support", null }, Column( ds.Tables["Users"], "Department" ) );
		Assert.Equal( new[] { "SQL" }, Column( ds.Tables["SkillsDictionary"], "Value" ) );
		Assert.Equal( new[] { "2" }, Column( ds.Tables["SkillsDictionary"], "ParentId" ) );

		// A filter on the meta field Department selects alice, whose two skills then fill the
		// dictionary table.
		Assert.Equal( new[] { "C#", "SQL" }, Column( Get( "Department = 'Sales'", "" ).Tables["SkillsDictionary"], "Value" ).OrderBy( v => v ) );
	}

	[Fact]
	public void ASecondBuilderOverTheSameTableInfoLoadsTheMetaFieldsAgain()
	{
		// The static MetaDataContext connection string must be set before the module reads meta
		// information in this process.
		Mediachase.MetaDataPlus.MetaDataContext.ConnectionString = SqlStandIn.ConnectionString( "RdsPortal" );
		DataTableInfo users = new UsersEntryPointModule().GetRootTableInfo( "Users" );
		DataSet schema = new DataSet();
		// The schema comes from the XSD resource embedded in the module's assembly.
		using (Stream stream = typeof( UsersEntryPointModule ).Assembly.GetManifestResourceStream( "UsersEntryPointModule.xsd" ))
			schema.ReadXmlSchema( stream );
		// Both passes share one DataTableInfo; the second must fill meta fields just like the
		// first.
		for (int pass = 0; pass < 2; pass++)
		{
			DataSet ds = new DataSetBuilder( users, schema, Mediachase.MetaDataPlus.MetaDataContext.ConnectionString ).FillDataSet();
			Assert.Equal( new[] { "Sales", "Support", null }, Column( ds.Tables["Users"], "Department" ) );
			// Three rows: alice's C# and SQL plus bob's SQL.
			Assert.Equal( 3, ds.Tables["SkillsDictionary"].Rows.Count );
		}
	}

	[Fact]
	public void DatesAreConvertedToTheUsersTimeZone()
	{
		DataSet alice = Get( "Login = 'alice'", "" );
		// The stored time is 12:00. Alice, with TimeZoneId 3, sees 14:00. Bob, with TimeZoneId 1,
		// sees the same row at 12:00, so the caller's zone decides.
		Assert.Equal( new DateTime( 2026, 1, 10, 14, 0, 0 ), alice.Tables["Users"].Rows[0]["HireDate"] );
		DataSet bob = _client.GetDataSet2( "bob", "pw2", "Users", "Login = 'alice'", "" );
		Assert.Equal( new DateTime( 2026, 1, 10, 12, 0, 0 ), bob.Tables["Users"].Rows[0]["HireDate"] );
	}

	[Fact]
	public void GetDataSetTakesTopLevelAndSortAndRefusesSqlInTheSort()
	{
		DataSetBuilderParams dsparams = new DataSetBuilderParams();
		// Sorting by LastName gives Brown, Jr, Smith, White. TopLevel 2 keeps the first two, bob
		// and alice.
		dsparams.Deeps.Add( new DeepElement( "Users", DeepLevel.FullInfo ) );
		dsparams.TopLevel = 2;
		dsparams.Sort = "LastName";
		Assert.Equal( new[] { "bob", "alice" }, Column( _client.GetDataSet( "alice", "pw1", "Users", dsparams ).Tables["Users"], "Login" ) );

		// A sort with a statement after a semicolon is rejected as a SoapException before any data
		// comes back.
		dsparams.Sort = "Login; DELETE FROM Users";
		SoapException e = Assert.Throws<SoapException>( () => _client.GetDataSet( "alice", "pw1", "Users", dsparams ) );
		Assert.Contains( "Invalid sort expression", e.Message );
	}

	[Fact]
	public void ObjectModelProjectGraphRoundTripsThroughXml()
	{
		// Uses XmlSerializer only; no service call is made.
		User manager = new User();
		manager.Login = "jsmith";
		Task task = new Task();
		task.Title = "Spec";
		task.Manager = manager;
		MetaField field = new MetaField();
		field.Name = "Budget";
		field.Type = MetaType.Money;
		Project project = new Project();
		project.Id = "3";
		project.Manager = manager;
		project.Tasks = new[] { task };
		project.MetaInfo = new[] { field };

		XmlSerializer serializer = new XmlSerializer( typeof( Project ) );
		StringWriter xml = new StringWriter();
		serializer.Serialize( xml, project );
		Project read = (Project)serializer.Deserialize( new StringReader( xml.ToString() ) );

		Assert.Equal( "3", read.Id );
		Assert.Equal( "jsmith", read.Tasks[0].Manager.Login );
		Assert.Equal( MetaType.Money, read.MetaInfo[0].Type );
		// Id is written as an XML attribute, not an element.
		Assert.Contains( "id=\"3\"", xml.ToString() );
	}
}
