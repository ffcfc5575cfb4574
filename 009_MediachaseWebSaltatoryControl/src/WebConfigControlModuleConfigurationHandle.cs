/*
 * Reads the webConfigControls section and applies add, remove and clear elements in document
 * order, so later elements override earlier ones. For example, a clear after two adds leaves an
 * empty set. Element names other than these three are ignored.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System.Configuration;
	using System.Xml;

	public class WebConfigControlModuleConfigurationHandle : IConfigurationSectionHandler
	{
		public WebConfigControlModuleConfigurationHandle ()
		{
		}

		public object Create (object parent, object configContext, XmlNode section)
		{
			WebConfigControlModuleConfiguration ret = new WebConfigControlModuleConfiguration ();

			foreach (XmlNode child in section.ChildNodes)
			{
				switch (child.Name)
				{
					case "add":
						string description = string.Empty;
						if (child.Attributes["description"] != null)
							description = child.Attributes["description"].Value;
						// The id and path attributes are required. Name falls back to id, and
						// description and propertyControl default to empty strings.
						ret.Add (child.Attributes["id"].Value,
							(child.Attributes["name"] == null ? child.Attributes["id"].Value : child.Attributes["name"].Value),
							description,
							child.Attributes["path"].Value,
							(child.Attributes["propertyControl"] == null ? string.Empty : child.Attributes["propertyControl"].Value));
						break;
					case "remove":
						ret.Remove (child.Attributes["id"].Value);
						break;
					case "clear":
						ret.Clear ();
						break;
				}
			}
			return ret;
		}
	}
}
