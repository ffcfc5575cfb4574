/*
 * Exposes the controls declared in the webConfigControls configuration section as a control
 * module. The section is read once in the constructor, and the same set is returned for every page
 * view.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System.Configuration;

	public class WebConfigControlModule : IControlModule
	{
		private WebConfigControlModuleConfiguration _webControls;

		public WebConfigControlModule ()
		{
			_webControls = (WebConfigControlModuleConfiguration) ConfigurationSettings.GetConfig ("webConfigControls");
		}

		public IWebControlInfo[] LoadControls (PageView pageView)
		{
			return _webControls.LoadControls (pageView);
		}
	}
}
