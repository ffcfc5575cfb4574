using System;

namespace Mediachase.Alert.Service
{
	/// <summary>
	/// Class that implements IAlertMessage interface. Used only internaly in Alert Service.
	/// </summary>
	public class AlertMessage : MarshalByRefObject, IAlertMessage
	{
		public const string			BodyName	= "Body";
		public const string			RecipientName	= "RecipientName";

		protected IAlertService _service;	///< Reference to Alert Service.
		private string		_recipient;	///< Message recipient
		private string		_body;		///< Message body

		#region IIBAAlertMessage Members

		public string Body
		{
			get { return _body; }
			set { _body = value; }
		}
		#endregion

		#region IIBAAlertMessage Members

		public string Recipient
		{
			get { return _recipient; }
			set { _recipient = value; }
		}

		#endregion

		/// <summary>
		/// The base message sends nothing; subclasses supply the delivery.
		/// </summary>
		public virtual void Send() {}

		/// <summary>
		/// Hands this message to the service; Service must be set first or this throws
		/// NullReferenceException.
		/// </summary>
		public void BeginSend()
		{
			_service.BeginSend( this );
		}

		public IAlertService Service
		{
			get { return _service; }
			set { _service = value; }
		}
	}
}
