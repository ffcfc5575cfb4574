using System;
using System.Runtime.Remoting;
using System.Threading;

namespace Mediachase.Alert.Service
{
	/// <summary>
	/// AlertService.exe: publishes the Alert Service at the remoting endpoint its config file names.
	/// </summary>
	class AlertServiceMain
	{
		static void Main()
		{
			RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false );
			Console.WriteLine( "AlertService ready" );
			Thread.Sleep( Timeout.Infinite );
		}
	}
}
