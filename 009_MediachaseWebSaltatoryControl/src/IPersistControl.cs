using System.Xml;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for IPersistControl.
	/// </summary>
	public interface IPersistControl
	{
		/// <summary>
		/// Gives a control its stored settings document.
		/// </summary>
		void LoadSettings(XmlDocument settings);
	}
}
