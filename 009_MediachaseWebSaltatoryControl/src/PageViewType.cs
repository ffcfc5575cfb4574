using System;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Type of the page view.
	/// </summary>
	public enum PageViewType
	{
		/// <summary>
		/// The static view.
		/// </summary>
		Static = 1,
		/// <summary>
		/// The object view.
		/// </summary>
		Object = 2,
		/// <summary>
		/// The property page view.
		/// </summary>
		PropertyPage = 3
	}
}
