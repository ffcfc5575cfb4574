using System.Xml;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for IPersistPropertyControl.
	/// </summary>
	public interface IPersistPropertyControl
	{
		/// <summary>
		/// Loads settings into a property control; SaveSettings writes edits back.
		/// </summary>
		void LoadSettings(XmlDocument settings);
		void SaveSettings(XmlDocument settings);
	}
}
