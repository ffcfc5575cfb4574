using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents date in IBN.
	/// IbnDateTime value is always in UtcTime.
	/// </summary>
	[Serializable]
	public class IbnDateTime
	{
		/// <summary>
		/// Written as the element's text content; the string is not parsed or checked here.
		/// </summary>
		[XmlText]
		public string Value;

		public IbnDateTime()
		{
		}
	}
}
