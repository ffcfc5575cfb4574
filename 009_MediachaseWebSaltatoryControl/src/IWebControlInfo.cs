using System.Web.UI;


namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for IWebControlInfo.
	/// </summary>
	public interface IWebControlInfo
	{
		/// <summary>
		/// Gets the unique identifier.
		/// </summary>
		/// <value>The UID.</value>		
		string UID { get; }
		
		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>The name.</value>
		string Name { get; }
		
		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>The description.</value>
		string Description { get; }
		
		/// <summary>
		/// Creates the specified page view.
		/// </summary>
		/// <param name="pageView">The page view.</param>
		/// <param name="controlPlaceId">The control place id.</param>
		/// <param name="index">The index.</param>
		/// <returns></returns>
		Control Create(PageView pageView,string controlPlaceId,int index);

		/// <summary>
		/// Gets a value indicating whether this instance has property control.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance has property control; otherwise, <c>false</c>.
		/// </value>
		bool HasPropertyControl { get; }

		/// <summary>
		/// Creates the property control.
		/// </summary>
		/// <param name="pageView">The page view.</param>
		/// <param name="controlPlaceId">The control place id.</param>
		/// <param name="index">The index.</param>
		/// <returns></returns>
		Control CreatePropertyControl(PageView pageView,string controlPlaceId,int index);
	}
}
