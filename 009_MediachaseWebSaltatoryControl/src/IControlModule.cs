namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for IControlModule.
	/// </summary>
	public interface IControlModule
	{
		
		/// <summary>
		/// Returns the controls this module offers for the given page view.
		/// </summary>
		IWebControlInfo[] LoadControls(PageView pageView);
		
		
	}
}
