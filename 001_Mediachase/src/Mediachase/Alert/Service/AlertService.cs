using System;
using System.Collections;
using System.Threading;

namespace Mediachase.Alert.Service
{
	/// <summary>
	/// Alert Service. Creates messages bound to itself and sends the queued ones on its own thread.
	/// </summary>
	public class AlertService : MarshalByRefObject, IAlertService
	{
		private Queue	_queue	= new Queue();	///< Messages waiting to be sent.

		public AlertService()
		{
			Thread sender		= new Thread( new ThreadStart( SendQueued ) );
			sender.IsBackground	= true;
			sender.Start();
		}

		/// <summary>
		/// The published service lives as long as its process.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		#region IAlertService Members

		public void BeginSend( IAlertMessage Message )
		{
			lock( _queue )
			{
				_queue.Enqueue( Message );
				Monitor.Pulse( _queue );
			}
		}

		public IIBNAlertMessage CreateIBNAlert()
		{
			IBNAlertMessage message	= new IBNAlertMessage();
			message.Service			= this;

			return message;
		}

		public IEmailAlertMessage CreateEmailAlert()
		{
			EmailAlertMessage message	= new EmailAlertMessage();
			message.Service				= this;

			return message;
		}

		#endregion

		// Sends queued messages one at a time; a failed message is reported and the next one sent.
		private void SendQueued()
		{
			while( true )
			{
				IAlertMessage message;
				lock( _queue )
				{
					while( _queue.Count == 0 )
					{
						Monitor.Wait( _queue );
					}
					message = (IAlertMessage) _queue.Dequeue();
				}
				try
				{
					message.Send();
				}
				catch( Exception e )
				{
					Console.Error.WriteLine( "Alert not sent: {0}", e );
				}
			}
		}
	}
}
