using System;
using System.IO;
using System.Linq;
using System.Text;
using IBN_SERVER_ASPNET;
using Mediachase.Alert.Service;
using Xunit;

public class AlertServiceTests : IClassFixture<AlertServiceFixture>
{
	AlertServiceFixture _f;

	public AlertServiceTests( AlertServiceFixture f )
	{
		_f = f;
	}

	/// <summary>
	/// ASCII bytes with the full array length as the count, so each call appends exactly
	/// text.Length bytes.
	/// </summary>
	static void Write( IEmailAlertAttachment attachment, string text )
	{
		byte[] data = Encoding.ASCII.GetBytes( text );
		attachment.Write( data, data.Length );
	}

	[Fact]
	public void EmailAlertQueuedWithBeginSendArrivesWithCcFormatAndAttachment()
	{
		IEmailAlertMessage mail = _f.Service.CreateEmailAlert();
		mail.Sender = "ibn@example.com";
		mail.Recipient = "user@example.com";
		((IEmailAlertMessage2) mail).Cc = "boss@example.com";
		mail.Subject = "Queued alert";
		mail.BodyFormat = EmailAlertFormat.Html;
		mail.Body = "<b>Task</b> assigned";
		IEmailAlertAttachment attachment = mail.CreateAttachment( "report.txt" );
		Write( attachment, "First part. " );
		Write( attachment, "Second part." );
		attachment.Complete();
		mail.BeginSend();

		string eml = AlertServiceFixture.WaitFor( _f.MailDir, "*.eml", text => text.Contains( "Subject: Queued alert" ) );
		Assert.Contains( "Cc: <boss@example.com>", eml );
		Assert.Contains( "Content-Type: text/html", eml );
		Assert.Contains( "filename=\"report.txt\"", eml );
		// The two writes must be joined in order: 12 plus 12 ASCII bytes give 24 bytes, which
		// encode to 32 base64 characters, short enough to sit on one body line so a plain Contains
		// finds them.
		Assert.Contains( Convert.ToBase64String( Encoding.ASCII.GetBytes( "First part. Second part." ) ), eml );
	}

	[Fact]
	public void IbnAlertReachesMessagingServerAsSendMessage()
	{
		IIBNAlertMessage alert = _f.Service.CreateIBNAlert();
		alert.Recipient = "71";
		alert.Sender = "12";
		alert.Body = "Task 5 is late";
		alert.BeginSend();

		AlertServiceFixture.WaitFor( _f.Folder, "*.log", text => text.Contains( "SendMessage command=6 values=71,12 text='Task 5 is late'" ) );
	}

	[Fact]
	public void EachMessagingCommandArrivesWithItsCodeAndValues()
	{
		// MCmWebClass is called directly in the test process, not through the service, and the
		// record is read at once without WaitFor, so each call must be logged by the time it
		// returns.
		MCmWebClass server = new MCmWebClass();
		server.UpdateWebStub( 101 );
		server.UpdateUser( 102 );
		server.UpdateGroup( 103 );
		server.SendAlertToGroup( 104, "to group" );
		server.SendAlertToUser( 105, "to user" );
		server.SendMessage( 106, 206, "message" );
		server.LogOff( 107 );
		server.UpdateUserWebStub( 108 );

		string record = File.ReadAllText( _f.Record );
		// Each expected line ends in a newline, so a value such as 101 cannot pass by matching the
		// start of a longer number.
		Assert.Contains( "UpdateWebStub command=1 values=101\n", record );
		Assert.Contains( "UpdateUser command=2 values=102\n", record );
		Assert.Contains( "UpdateGroup command=3 values=103\n", record );
		Assert.Contains( "SendAlertToGroup command=4 values=104 text='to group'\n", record );
		Assert.Contains( "SendAlertToUser command=5 values=105 text='to user'\n", record );
		Assert.Contains( "SendMessage command=6 values=106,206 text='message'\n", record );
		Assert.Contains( "LogOff command=7 values=107\n", record );
		Assert.Contains( "UpdateUserWebStub command=8 values=108\n", record );
	}

	[Fact]
	public void AttachmentNameLeavingItsFolderIsRefusedAndFolderRemoved()
	{
		// Other tests also create folders under TempDir, so only folders that appear after this
		// snapshot count.
		string[] before = Directory.GetDirectories( _f.TempDir );
		IEmailAlertMessage mail = _f.Service.CreateEmailAlert();

		// A backslash parent step: the refusal must leave neither a new folder nor a file one
		// level up.
		Assert.Throws<ArgumentException>( () => mail.CreateAttachment( @"..\escaped.txt" ) );
		Assert.Empty( Directory.GetDirectories( _f.TempDir ).Except( before ) );
		Assert.False( File.Exists( Path.Combine( _f.TempDir, "escaped.txt" ) ) );
	}

	[Fact]
	public void WriteAfterCompleteThrows()
	{
		IEmailAlertAttachment attachment = _f.Service.CreateEmailAlert().CreateAttachment( "done.txt" );
		Write( attachment, "all" );
		attachment.Complete();

		// ThrowsAny accepts any exception type; only the message is pinned.
		Exception e = Assert.ThrowsAny<Exception>( () => Write( attachment, "more" ) );
		Assert.Equal( "Cannot write to completed attachment.", e.Message );
	}
}
