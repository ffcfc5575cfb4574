/*
 * Parses the /license/params/param elements into name-value pairs, keyed by each name attribute,
 * with the raw inner XML as the value. The collection then becomes read-only.
 */
using System.Collections.Specialized;
using System.Xml;

namespace Mediachase.License
{
	public class LicensePropertyCollection : NameValueCollection 
	{
		internal LicensePropertyCollection(string XML)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(XML);

			XmlNodeList paramNodeList = xmlDoc.SelectNodes(@"/license/params/param");
			foreach (XmlNode paramNode in paramNodeList)
				base.Add(((XmlAttribute)paramNode.Attributes["name"]).Value, paramNode.InnerXml);

			base.IsReadOnly = true;
		}
	}
}
