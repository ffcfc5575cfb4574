/*
 * Shows the calls made to the alert service over .NET remoting. A TCP client channel is registered
 * and a proxy to IAlertService is made from the AlertServiceUrl app setting. Each message is then
 * built by setting its fields, and BeginSend is called last. The HTML mail gets a temporary file
 * through AddFile and a second attachment written in two parts and closed with Complete. Cc and
 * Bcc are reached only through IEmailAlertMessage2. The client then calls eight commands on a
 * MCmWebClass instance.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using IBN_SERVER_ASPNET;
using Mediachase.Alert.Service;

/// <summary>
/// Example: sends e-mail alerts and an IBN alert through the running AlertService.exe, then calls
/// each messaging server command once.
/// </summary>
class AlertClient
{
	static void Main()
	{
		// The channel must be registered before the proxy is used. The false argument turns off
		// channel security.
		ChannelServices.RegisterChannel( new TcpClientChannel(), false );
		// GetObject only builds a proxy, so an unreachable service shows up at the first call,
		// CreateEmailAlert.
		IAlertService service = (IAlertService) Activator.GetObject( typeof( IAlertService ),
			ConfigurationManager.AppSettings[ "AlertServiceUrl" ] );

		string file = Path.Combine( Path.GetTempPath(), "alert-notes.txt" );
		// The file is written before AddFile, so it exists when it is added.
		File.WriteAllText( file, "Notes added with AddFile." );

		IEmailAlertMessage mail = service.CreateEmailAlert();
		mail.Sender		= "ibn@example.com";
		mail.Recipient	= "user@example.com";
		((IEmailAlertMessage2) mail).Cc		= "manager@example.com";
		((IEmailAlertMessage2) mail).Bcc	= "archive@example.com";
		mail.Subject	= "Task assigned";
		mail.BodyFormat	= EmailAlertFormat.Html;
		mail.Body		= "<html><body><b>Task 12</b> is assigned to you.</body></html>";
		mail.AddFile( file );
		IEmailAlertAttachment attachment = mail.CreateAttachment( "report.txt" );
		byte[] part = Encoding.UTF8.GetBytes( "First part. " );
		// Write takes a byte count, and passing the array length writes all of each part.
		attachment.Write( part, part.Length );
		part = Encoding.UTF8.GetBytes( "Second part." );
		attachment.Write( part, part.Length );
		// Complete ends the attachment before the message is sent.
		attachment.Complete();
		mail.BeginSend();

		IEmailAlertMessage text = service.CreateEmailAlert();
		text.Sender		= "ibn@example.com";
		text.Recipient	= "user@example.com";
		text.Subject	= "Task closed";
		text.BodyFormat	= EmailAlertFormat.Text;
		text.Body		= "Task 12 is closed.";
		text.BeginSend();

		IIBNAlertMessage ibn = service.CreateIBNAlert();
		// Recipient and sender are given as user ids in string form.
		ibn.Recipient	= "2";
		ibn.Sender		= "1";
		ibn.Body		= "Task 12 is assigned to you.";
		ibn.BeginSend();

		MCmWebClass server = new MCmWebClass();
		server.UpdateWebStub( 1 );
		server.UpdateUser( 2 );
		server.UpdateGroup( 3 );
		server.SendAlertToGroup( 3, "Group alert" );
		server.SendAlertToUser( 2, "User alert" );
		server.SendMessage( 2, 1, "Hello" );
		server.LogOff( 2 );
		server.UpdateUserWebStub( 2 );
		Console.WriteLine( "Sent two e-mail alerts, one IBN alert and eight commands." );
	}
}
