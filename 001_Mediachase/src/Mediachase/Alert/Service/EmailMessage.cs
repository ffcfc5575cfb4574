/*
 * Builds an email alert and sends it through System.Web.Mail. The constructor seeds server, port,
 * TLS, authentication and credentials from the EmailAlertProvider section, and callers may
 * override them afterwards. Callers also set addresses, subject and body, add existing files by
 * path, or create attachments written into their own temporary directories. Send copies all of
 * this onto a MailMessage, adds CDO fields for port, TLS and login, sends it, and then removes the
 * attachment directories.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Web.Mail;
using System.Text;

namespace Mediachase.Alert.Service
{
	/// <summary>
	/// Html is the first member, so it is the format of a message whose BodyFormat was never set.
	/// </summary>
	public enum EmailAlertFormat
	{
		Html,
		Text
	}

	/// <summary>
	/// This class represents the email message. Implements IEmailAlertMessage interface.
	/// </summary>
	public class EmailAlertMessage : AlertMessage, IEmailAlertMessage, IEmailAlertMessage2
	{
		public const string			SenderName= "Sender";
		public const string			SubjectName= "Subject";
		
		private string					_Sender; ///< Who sends message.
		private string					_Subject; ///< Message subject.
		private EmailAlertFormat		_BodyFormat; ///< Message body format.
		/// <summary>
		/// The keys are file paths and the values are unused placeholders. _Attachments below maps
		/// lower-cased names to attachments created through CreateAttachment.
		/// </summary>
		private Hashtable				_Files = new Hashtable(); ///< Files to attach.

		private Hashtable				_Attachments = new Hashtable(); ///< Attachments.

		// Additional properies for new Email Alert System in IBN 4.1
		private string					m_Cc;
		private string					m_Bcc;
		private string					m_SmtpServer;
		private long					m_SmtpPort;
		private bool					m_SmtpUseTls;
		private bool					m_SmtpAuthenticate;
		private string					m_SmtpUser;
		private string					m_SmtpPassword;

		#region IEmailAlertMessage Members

		public string Cc
		{
			get { return m_Cc; }
			set { m_Cc = value; }
		}

		public string Bcc
		{
			get { return m_Bcc; }
			set { m_Bcc = value; }
		}

		public string SmtpServer
		{
			get { return m_SmtpServer; }
			set { m_SmtpServer = value; }
		}

		public long SmtpPort
		{
			get { return m_SmtpPort; }
			set { m_SmtpPort = value; }
		}

		public bool SmtpUseTls
		{
			get { return m_SmtpUseTls; }
			set { m_SmtpUseTls = value; }
		}

		public bool SmtpAuthenticate
		{
			get { return m_SmtpAuthenticate; }
			set { m_SmtpAuthenticate = value; }
		}

		public string SmtpUser
		{
			get { return m_SmtpUser; }
			set { m_SmtpUser = value; }
		}

		public string SmtpPassword
		{
			get { return m_SmtpPassword; }
			set { m_SmtpPassword = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Defaults come from configuration; a missing SmtpPort gives the SMTP port 25, and a
		/// non-numeric one makes long.Parse throw, so the message cannot be created.
		/// </summary>
		public EmailAlertMessage()
		{
			// Read settings
			NameValueCollection settings	= EmailAlertProviderCfg.GetSettings();
			m_SmtpServer	= settings[ EmailAlertProviderCfg.SmtpServer ];
			m_SmtpPort		= settings[ EmailAlertProviderCfg.SmtpPort ] == null ? 25 : long.Parse( settings[ EmailAlertProviderCfg.SmtpPort ] );
			// The compare ignores case, so "TRUE" or "True" turns the option on. A missing (null)
			// value or any other text gives false.
			m_SmtpUseTls	= ( 0 == string.Compare( settings[ EmailAlertProviderCfg.SmtpUseTls ], "true", true ) );
			m_SmtpAuthenticate	= ( 0 == string.Compare( settings[ EmailAlertProviderCfg.SmtpAuthenticate ], "true", true ) );
			m_SmtpUser		= settings[ EmailAlertProviderCfg.SmtpUser ];
			m_SmtpPassword	= settings[ EmailAlertProviderCfg.SmtpPassword ];
		}
		#endregion

		#region IEmailAlertMessage Members

		public string Sender
		{
			get { return _Sender; }
			set { _Sender = value; }
		}

		public string Subject
		{
			get { return _Subject; }
			set { _Subject = value; }
		}

		/// <summary>
		/// SMTPServer and SmtpServer read and write the same field, so setting either one changes
		/// the server Send uses.
		/// </summary>
		public string SMTPServer
		{
			get { return m_SmtpServer; }
			set { m_SmtpServer = value; }
		}

		public EmailAlertFormat BodyFormat
		{
			get { return _BodyFormat; }
			set { _BodyFormat = value; }
		}

		public override void Send()
		{
			MailMessage mail = new MailMessage();

			mail.From			= _Sender;
			mail.To				= this.Recipient;
			mail.Cc				= this.m_Cc;
			mail.Bcc			= this.m_Bcc;
			mail.Subject		= _Subject;
			mail.Body			= Body;

			// Every value other than Text sends the body as HTML.
			if( _BodyFormat == EmailAlertFormat.Text )
			{
				mail.BodyFormat = MailFormat.Text;
			}
			else
			{
				mail.BodyFormat = MailFormat.Html;
			}

			mail.BodyEncoding	= Encoding.UTF8;

			// A file that cannot be attached is skipped, so the rest of the message is still sent.
			foreach( string fileName in _Files.Keys )
			{
				try
				{
					mail.Attachments.Add( new MailAttachment( fileName, MailEncoding.Base64 ) );
				}
				catch( Exception )
				{
					continue;
				}
			}

			foreach( EmailAlertAttachment attachment in _Attachments.Values )
			{
				try
				{
					// Each created attachment is attached by its file path on disk, which Complete
					// closes for writing.
					mail.Attachments.Add( new MailAttachment( attachment.Path, MailEncoding.Base64 ) );
				}
				catch( Exception )
				{
					continue;
				}
			}

			// SmtpMail.SmtpServer is static, so it is set just before sending. The port always
			// goes as a CDO field in its string form; for example, 25 becomes "25".
			SmtpMail.SmtpServer = m_SmtpServer;
			mail.Fields.Add( "http://schemas.microsoft.com/cdo/configuration/smtpserverport", m_SmtpPort.ToString() );
			
			if( m_SmtpUseTls )
			{
				mail.Fields.Add( "http://schemas.microsoft.com/cdo/configuration/smtpusessl", "true" );
			}

			// Credentials are added only when authentication is on, and user and password are
			// passed as stored.
			if( this.m_SmtpAuthenticate )
			{
				mail.Fields.Add( "http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "1" );
				mail.Fields.Add( "http://schemas.microsoft.com/cdo/configuration/sendusername", this.m_SmtpUser );
				mail.Fields.Add( "http://schemas.microsoft.com/cdo/configuration/sendpassword", this.m_SmtpPassword );
			}
			SmtpMail.Send( mail );

			// This cleanup runs only after SmtpMail.Send returns without throwing. Errors while
			// deleting a directory are ignored.
			foreach( EmailAlertAttachment attachment in _Attachments.Values )
			{
				try
				{
					Directory.Delete( attachment.TempDir, true );
				}
				catch( Exception )
				{
				}
			}
		}

		/// <summary>
		/// The table works as a set of paths. Adding the same path twice keeps one entry, and
		/// removing an absent path does nothing.
		/// </summary>
		public void AddFile( string FileName )
		{
			_Files[ FileName ] = true;
		}

		public void RemoveFile( string FileName )
		{
			_Files.Remove( FileName );
		}

		public string[] Files
		{
			get
			{
				string [] fileNames = new string[ _Files.Count ];
				_Files.Keys.CopyTo( fileNames, 0 );

				return fileNames;
			}
		}

		public IEmailAlertAttachment CreateAttachment( string Name )
		{
			// Names are keyed in lower case, so "Report.txt" and "report.txt" return the same
			// attachment. The file on disk keeps the casing of the first call. A new name creates
			// a fresh temporary directory, and the attachment constructor throws ArgumentException
			// when the name would place the file outside it.
			IEmailAlertAttachment attachment = (IEmailAlertAttachment) _Attachments[ Name.ToLower() ];
			if( attachment == null )
			{
				EmailAlertAttachment _attachment = new EmailAlertAttachment( Name );
				_Attachments[ Name.ToLower() ] = _attachment;
				attachment = _attachment;
			}

			return attachment;
		}
		#endregion
	}
}
