namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Configuration;
	using System.Xml;

	/// <summary>
	/// Reads the controlManager section: a settingsStorage element naming the ISettingsStorage type
	/// (the element is handed to its Init) and a module element per IControlModule type.
	/// </summary>
	public class ControlManagerConfigurationHandle : IConfigurationSectionHandler
	{
		public ControlManagerConfigurationHandle ()
		{
		}

		public object Create (object parent, object configContext, XmlNode section)
		{
			ControlManagerConfiguration ret = new ControlManagerConfiguration ();

			foreach (XmlNode child in section.ChildNodes)
			{
				switch (child.Name)
				{
					case "settingsStorage":
						ISettingsStorage storage = (ISettingsStorage) Activator.CreateInstance (Type.GetType (child.Attributes["type"].Value, true));
						storage.Init (child);
						ret.SetSettingsStorage (storage);
						break;
					case "module":
						ret.AddModule (Type.GetType (child.Attributes["type"].Value, true));
						break;
				}
			}
			return ret;
		}
	}
}
