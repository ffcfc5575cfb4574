using System;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Type of the page module rule.
	/// </summary>
	public enum PageModuleRuleType
	{
		/// <summary>
		/// Add control
		/// </summary>
		Add = 0,
		/// <summary>
		/// Remove control
		/// </summary>
		Remove = 1,
		/// <summary>
		/// Clear all controls in place.
		/// </summary>
		Clear = 2
	}
}
