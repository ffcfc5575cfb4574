using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for XmlSettingsStorage.
	/// </summary>
	public class XmlSettingsStorage : ISettingsStorage
	{
		private string _filePath = String.Empty;
		public XmlSettingsStorage()
		{	
		}

		#region ISettingsStorage Members

		/// <summary>
		/// Reads an optional path attribute and expands environment variables; without the
		/// attribute the path stays empty and Load and Save do nothing.
		/// </summary>
		public void Init(XmlNode element)
		{
			if(element.Attributes["path"]!=null)
			{
				_filePath = element.Attributes["path"].Value;
				try
				{
					_filePath = Environment.ExpandEnvironmentVariables(_filePath);
				}
				catch{}
			}
		}

		public ControlData[] Load(PageView currentPage, string controlPlaceId)
		{
			ArrayList settingList = new ArrayList();
			if (_filePath != String.Empty)
			{
				string filePath = _filePath;
				// A path whose folder is not found as given is treated as virtual and mapped
				// through the owner page, for example a path starting with "~/".
				if (!Directory.Exists(Path.GetDirectoryName(filePath)))
				{
					filePath = currentPage.OwnerPage.MapPath(filePath);
				}
				if (File.Exists(filePath))
				{
					//Loading File
					XmlDocument doc = new XmlDocument();
					// Turning off the resolver stops the document from fetching external DTDs or
					// entities while loading.
					doc.XmlResolver = null;
					doc.Load(filePath);

					// Ids are put between double quotes unescaped, so an id holding a double quote
					// breaks the XPath. The root name "xmlSettigs" must match the name Save
					// writes.
					foreach(XmlNode settingNode in doc.SelectNodes(String.Format("xmlSettigs/page[@id=\"{0}\"]/controlPlace[@id=\"{1}\"]/controlData",currentPage.Id,controlPlaceId)))
					{
						string settings = String.Empty;
						if(settingNode.SelectSingleNode("settings")!= null)
							settings = settingNode.SelectSingleNode("settings").InnerXml;

						// Every controlData node needs a uid attribute; if one lacks it, a
						// NullReferenceException ends the load.
						settingList.Add(new ControlData(settingNode.Attributes["uid"].Value,settings));
					}
				}
			}
			// Returns an empty array, never null, when there is no path, no file or no match.
			return (ControlData[])settingList.ToArray(typeof(ControlData));
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Save(PageView currentPage, string controlPlaceId, ControlData[] data)
		{
			if (_filePath != String.Empty)
			{
				//Find File Path
				string filePath = _filePath;

				// Mapping happens only when the path's folder does not exist as given, so a
				// physical path to a file that does not exist yet is kept.
				if (!Directory.Exists(Path.GetDirectoryName(filePath)))
				{
					filePath = currentPage.OwnerPage.MapPath(filePath);
				}

				//Saving File
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				if (File.Exists(filePath))
				{
					doc.Load(filePath);
				}
				else
				{
					//Create New Storage
					doc.LoadXml("<xmlSettigs></xmlSettigs>");
				}

				//Remove Existing ControlPlace
				XmlNode node = doc.SelectSingleNode(String.Format("xmlSettigs/page[@id=\"{0}\"]/controlPlace[@id=\"{1}\"]",currentPage.Id,controlPlaceId));
				// The slot is removed and rebuilt, so saving an empty array leaves an empty
				// controlPlace and drops all earlier controls.
				if(node!=null)
					node.ParentNode.RemoveChild(node);

				XmlNode nodeRoot = doc.SelectSingleNode("xmlSettigs");

				//Search/Create Existing Page
				XmlNode nodePage = doc.SelectSingleNode(String.Format("xmlSettigs/page[@id=\"{0}\"]",currentPage.Id));

				if (nodePage == null)
				{
					XmlElement pageEl = doc.CreateElement("page");

					XmlAttribute atrPageId = doc.CreateAttribute("id");
					atrPageId.Value = currentPage.Id;
					pageEl.Attributes.Append(atrPageId);

					//Store Page Element
					nodePage = nodeRoot.AppendChild(pageEl);
				}
					
				//Create Control Places Node
				XmlNode nodeControlPlace = doc.CreateElement("controlPlace");

				XmlAttribute atrControlPlace = doc.CreateAttribute("id");
				atrControlPlace.Value = controlPlaceId;
				nodeControlPlace.Attributes.Append(atrControlPlace);

				//Save Controls
				foreach(ControlData item in data)
				{
					XmlNode controlDataNode = doc.CreateElement("controlData");

					XmlAttribute controlDataAtt = doc.CreateAttribute("uid");
					controlDataAtt.Value = item.ControlUID;
					controlDataNode.Attributes.Append(controlDataAtt);

					XmlNode settingsNode = doc.CreateElement("settings");
					// Settings must be a well-formed XML fragment, or setting InnerXml throws and
					// nothing is saved.
					settingsNode.InnerXml = item.Settings;
					controlDataNode.AppendChild(settingsNode);

					nodeControlPlace.AppendChild(controlDataNode);
				}

				nodePage.AppendChild(nodeControlPlace);
				
				// The whole file is rewritten; saves through this storage, one per application, run
				// one at a time.
				doc.Save(filePath);
			}
		}

		#endregion
	}
}
