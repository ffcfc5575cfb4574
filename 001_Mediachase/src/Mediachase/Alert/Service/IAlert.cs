namespace Mediachase.Alert.Service
{
	/// <summary>
	/// Interface for message.
	/// </summary>
	public interface IAlertMessage
	{
		string Recipient
		{
			get; set;
		}

		string Body
		{
			get; set;
		}

		/// <summary>
		/// Queues the message with its service instead of sending it on the calling thread.
		/// </summary>
		void BeginSend();

		void Send();
	}

	/// <summary>
	/// Email message specific interface.
	/// </summary>
	public interface IEmailAlertMessage : IAlertMessage
	{
		string Sender
		{
			get; set;
		}

		string Subject
		{
			get; set;
		}

		/// <summary>
		/// Shares storage with IEmailAlertMessage2.SmtpServer in EmailAlertMessage.
		/// </summary>
		string SMTPServer
		{
			get; set;
		}

		EmailAlertFormat BodyFormat
		{
			get; set;
		}

		void AddFile( string FileName );
		void RemoveFile( string FileName );

		string[] Files
		{
			get;
		}

		/// <summary>
		/// Returns the existing attachment when one with that name, ignoring case, was already
		/// created.
		/// </summary>
		IEmailAlertAttachment CreateAttachment( string Name );
	}

	/// <summary>
	/// Email message specific interface.
	/// </summary>
	public interface IEmailAlertMessage2
	{
		string Cc
		{
			get; set;
		}

		string Bcc
		{
			get; set;
		}

		/// <summary>
		/// Overrides the configured server for this message only.
		/// </summary>
		string SmtpServer
		{
			get; set;
		}

		/// <summary>
		/// Overrides the configured SMTP port for this message only.
		/// </summary>
		long SmtpPort
		{
			get; set;
		}

		bool SmtpUseTls
		{
			get; set;
		}

		bool SmtpAuthenticate
		{
			get; set;
		}

		string SmtpUser
		{
			get; set;
		}

		string SmtpPassword
		{
			get; set;
		}
	}

	/// <summary>
	/// Email message attachment specific interface.
	/// </summary>
	public interface IEmailAlertAttachment
	{
		bool IsComplete
		{
			get;
		}

		/// <summary>
		/// Writes are appended in call order until Complete.
		/// </summary>
		void Write( byte[] data, int count );
		/// <summary>
		/// After this the attachment accepts no more data.
		/// </summary>
		void Complete();
	}

	/// <summary>
	/// IBN message specific interface.
	/// </summary>
	public interface IIBNAlertMessage : IAlertMessage
	{
		string Sender
		{
			get; set;
		}
	}

	/// <summary>
	/// Service interface
	/// </summary>
	public interface IAlertService
	{
		void BeginSend( IAlertMessage Message );

		IIBNAlertMessage CreateIBNAlert();

		IEmailAlertMessage CreateEmailAlert();
	}
}
