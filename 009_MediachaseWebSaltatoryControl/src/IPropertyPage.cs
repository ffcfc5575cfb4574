using System.Xml;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for IPropertyPage.
	/// </summary>
	public interface IPropertyPage
	{
		void Load(XmlDocument settings);
		void Save(XmlDocument settings);

		/// <summary>
		/// Reports whether the page holds changes not yet saved.
		/// </summary>
		bool IsModified{get;}
	}
}
