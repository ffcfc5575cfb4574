namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Configuration;
	using System.Web;

	/// <summary>
	/// Gives the configured settings storage and control modules, and the page view of the current
	/// request, which the page sets.
	/// </summary>
	public sealed class ControlManager
	{
		private ControlManager ()
		{
		}

		public static ControlManagerConfiguration Config
		{
			get { return (ControlManagerConfiguration) ConfigurationSettings.GetConfig ("controlManager"); }
		}

		public static IControlModule[] GetModules ()
		{
			return Config.Modules;
		}

		public static PageView CurrentView
		{
			get { return (PageView) HttpContext.Current.Items[typeof (ControlManager)]; }
			set { HttpContext.Current.Items[typeof (ControlManager)] = value; }
		}
	}
}
