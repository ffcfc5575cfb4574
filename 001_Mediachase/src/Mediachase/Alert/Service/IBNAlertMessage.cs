/*
 * Sends an alert through the messaging server, parsing Recipient and Sender as numeric ids. Send
 * throws if either one is null or not a number.
 */
using System.Xml.XPath;

using IBN_SERVER_ASPNET;

namespace Mediachase.Alert.Service
{
	public class IBNAlertMessage : AlertMessage, IIBNAlertMessage
	{
		public const string		SenderName = "Sender";
		private string			_Sender; ///< Who sends message

		public IBNAlertMessage() : base()
		{
		}

		public string Sender
		{
			get { return _Sender; }
			set { _Sender = value; }
		}

		#region IIBAAlertMessage Members

		public override void Send()
		{
			MCmWebClass ibnService	= new MCmWebClass();

			// Send message thru Messaging Server.
			ibnService.SendMessage( long.Parse( this.Recipient ), long.Parse( this.Sender ), this.Body );
		}

		#endregion
	}
}
