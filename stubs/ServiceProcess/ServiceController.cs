// Stand-in for the Windows service control manager, which this machine lacks: each service's status
// is one file, named after the service, in the folder named by SCM_DIR (default: "scm" in the
// system temporary folder). A service not started yet is Stopped; Start makes it Running.
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		private readonly string m_Name;

		public ServiceController(string name)
		{
			m_Name = name;
		}

		private string FileName
		{
			get
			{
				string dir = Environment.GetEnvironmentVariable("SCM_DIR");
				if (string.IsNullOrEmpty(dir))
					dir = Path.Combine(Path.GetTempPath(), "scm");
				return Path.Combine(dir, m_Name);
			}
		}

		public ServiceControllerStatus Status
		{
			get
			{
				if (!File.Exists(FileName))
					return ServiceControllerStatus.Stopped;
				return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(FileName).Trim());
			}
		}

		public void Start()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FileName));
			File.WriteAllText(FileName, ServiceControllerStatus.Running.ToString());
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime end = DateTime.Now + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.Now > end)
					throw new TimeoutException("The service did not reach " + desiredStatus + " in time.");
				Thread.Sleep(250);
			}
		}
	}
}
