/*
 * Declares a settings store that is configured from an XML node, then loads and saves control data
 * per page and control place.
 */
using System.Xml;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for ISettingsStorage.
	/// </summary>
	public interface ISettingsStorage
	{
		void Init(XmlNode element);
		ControlData[] Load(PageView currentPage,string controlPlaceId);
		/// <summary>
		/// The XML storage replaces every stored entry for that page and place with the given
		/// array.
		/// </summary>
		void Save(PageView currentPage,string controlPlaceId,ControlData[] data);
	}
}
