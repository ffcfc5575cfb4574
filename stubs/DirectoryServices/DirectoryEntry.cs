// Stand-in for the IIS metabase that System.DirectoryServices reaches through IIS:// paths, which
// this machine lacks. The metabase is one XML file, named by IIS_METABASE (default: metabase.xml in
// the system temporary folder); a new one holds W3SVC with the default web site 1 and its ROOT, as
// IIS has after its own setup. Names are compared ignoring case; a path that does not exist throws
// on first use. Property changes are kept until CommitChanges; Add makes an entry that
// CommitChanges writes; Remove and Invoke write at once.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		private const string Prefix = "IIS://localhost/";
		private const string NewMetabase = "<metabase><entry name='W3SVC' class='IIsWebService'>"
			+ "<entry name='1' class='IIsWebServer'><property name='ServerComment'><value type='System.String'>Default Web Site</value></property>"
			+ "<entry name='ROOT' class='IIsWebVirtualDir'><property name='Path'><value type='System.String'>c:\\inetpub\\wwwroot</value></property></entry>"
			+ "</entry></entry></metabase>";

		private readonly string m_Path;
		private string m_SchemaClassName;
		private bool m_New;
		private PropertyCollection m_Properties;

		public DirectoryEntry(string path)
		{
			m_Path = path;
		}

		internal DirectoryEntry(string path, string schemaClassName)
		{
			m_Path = path;
			m_SchemaClassName = schemaClassName;
			m_New = true;
		}

		public string Name
		{
			get { return m_New ? m_Path.Substring(m_Path.LastIndexOf('/') + 1) : Element(Load()).GetAttribute("name"); }
		}

		public string SchemaClassName
		{
			get { return m_New ? m_SchemaClassName : Element(Load()).GetAttribute("class"); }
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		public PropertyCollection Properties
		{
			get
			{
				if (m_Properties == null)
					m_Properties = new PropertyCollection(this);
				return m_Properties;
			}
		}

		public void CommitChanges()
		{
			XmlDocument doc = Load();
			XmlElement element;
			if (m_New)
			{
				string parentPath = m_Path.Substring(0, m_Path.LastIndexOf('/'));
				element = doc.CreateElement("entry");
				element.SetAttribute("name", Name);
				element.SetAttribute("class", m_SchemaClassName);
				Element(doc, parentPath).AppendChild(element);
			}
			else
				element = Element(doc);

			if (m_Properties != null)
			{
				foreach (DictionaryEntry property in m_Properties.Loaded)
				{
					XmlElement node = Property(element, (string)property.Key);
					if (node != null)
						element.RemoveChild(node);
					node = (XmlElement)element.AppendChild(doc.CreateElement("property"));
					node.SetAttribute("name", (string)property.Key);
					foreach (object value in ((PropertyValueCollection)property.Value).Values)
					{
						XmlElement valueNode = (XmlElement)node.AppendChild(doc.CreateElement("value"));
						valueNode.SetAttribute("type", value.GetType().FullName);
						valueNode.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
					}
				}
			}
			Save(doc);
			m_New = false;
		}

		/// <summary>
		/// The four metabase methods the setup calls, each recorded in the entry's properties.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			switch (methodName)
			{
				case "AppCreate2":
					Properties["AppIsolated"][0] = args[0];
					Properties["AppRoot"][0] = "/LM/" + m_Path.Substring(Prefix.Length);
					break;
				case "Start":
					Properties["ServerState"][0] = 2;
					break;
				case "AddExtensionFile":
					Properties["WebSvcExtRestrictionList"].Add(string.Format("{0},{1},{2},{3},{4}",
						(bool)args[1] ? 1 : 0, args[0], (bool)args[3] ? 1 : 0, args[2], args[4]));
					break;
				case "DeleteExtensionFileRecord":
					ArrayList list = Properties["WebSvcExtRestrictionList"].Values;
					for (int i = list.Count - 1; i >= 0; i--)
					{
						if (string.Compare(((string)list[i]).Split(',')[1], (string)args[0], true) == 0)
							list.RemoveAt(i);
					}
					break;
				default:
					// Any other name throws here, while the real DirectoryEntry.Invoke passes the
					// method name to the underlying ADSI object.
					throw new COMException("Unknown name: " + methodName);
			}
			CommitChanges();
			return null;
		}

		internal void Remove(DirectoryEntry child)
		{
			XmlDocument doc = Load();
			XmlElement element = child.Element(doc);
			element.ParentNode.RemoveChild(element);
			Save(doc);
		}

		internal string Path
		{
			get { return m_Path; }
		}

		internal XmlElement Element(XmlDocument doc)
		{
			return Element(doc, m_Path);
		}

		private static XmlElement Element(XmlDocument doc, string path)
		{
			XmlElement element = doc.DocumentElement;
			if (path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
			{
				foreach (string name in path.Substring(Prefix.Length).Split('/'))
				{
					element = Child(element, name);
					if (element == null)
						break;
				}
			}
			else
				element = null;
			if (element == null)
				throw new COMException("The system cannot find the path specified: " + path);
			return element;
		}

		internal static XmlElement Child(XmlElement parent, string name)
		{
			return Named(parent, "entry", name);
		}

		internal static XmlElement Property(XmlElement entry, string name)
		{
			return Named(entry, "property", name);
		}

		/// <summary>
		/// The first child element of that kind whose name attribute matches, ignoring case.
		/// </summary>
		private static XmlElement Named(XmlElement parent, string kind, string name)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node.Name == kind && string.Compare(((XmlElement)node).GetAttribute("name"), name, true) == 0)
					return (XmlElement)node;
			}
			return null;
		}

		private static string FileName
		{
			get
			{
				string fileName = Environment.GetEnvironmentVariable("IIS_METABASE");
				return string.IsNullOrEmpty(fileName) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "metabase.xml") : fileName;
			}
		}

		internal static XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(FileName))
				doc.Load(FileName);
			else
				doc.LoadXml(NewMetabase);
			return doc;
		}

		private static void Save(XmlDocument doc)
		{
			doc.Save(FileName);
		}

		internal bool IsNew
		{
			get { return m_New; }
		}
	}

	public class DirectoryEntries : IEnumerable
	{
		private readonly DirectoryEntry m_Parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			m_Parent = parent;
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			if (DirectoryEntry.Child(m_Parent.Element(DirectoryEntry.Load()), name) != null)
				throw new COMException("Cannot create a file when that file already exists: " + m_Parent.Path + "/" + name);
			return new DirectoryEntry(m_Parent.Path + "/" + name, schemaClassName);
		}

		public DirectoryEntry Find(string name, string schemaClassName)
		{
			XmlElement child = DirectoryEntry.Child(m_Parent.Element(DirectoryEntry.Load()), name);
			if (child == null || (schemaClassName != null && child.GetAttribute("class") != schemaClassName))
				throw new COMException("The system cannot find the path specified: " + m_Parent.Path + "/" + name);
			return new DirectoryEntry(m_Parent.Path + "/" + child.GetAttribute("name"));
		}

		public void Remove(DirectoryEntry entry)
		{
			m_Parent.Remove(entry);
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList entries = new ArrayList();
			foreach (XmlNode node in m_Parent.Element(DirectoryEntry.Load()).ChildNodes)
			{
				if (node.Name == "entry")
					entries.Add(new DirectoryEntry(m_Parent.Path + "/" + ((XmlElement)node).GetAttribute("name")));
			}
			return entries.GetEnumerator();
		}
	}

	public class PropertyCollection
	{
		private readonly DirectoryEntry m_Entry;
		internal readonly Hashtable Loaded = new Hashtable(StringComparer.OrdinalIgnoreCase);

		internal PropertyCollection(DirectoryEntry entry)
		{
			m_Entry = entry;
		}

		/// <summary>
		/// A property's values are read from the metabase on its first use and kept until CommitChanges.
		/// </summary>
		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				PropertyValueCollection values = (PropertyValueCollection)Loaded[propertyName];
				if (values == null)
				{
					values = new PropertyValueCollection();
					XmlElement node = m_Entry.IsNew ? null : DirectoryEntry.Property(m_Entry.Element(DirectoryEntry.Load()), propertyName);
					if (node != null)
					{
						foreach (XmlElement value in node.SelectNodes("value"))
							values.Add(Convert.ChangeType(value.InnerText, Type.GetType(value.GetAttribute("type")), CultureInfo.InvariantCulture));
					}
					Loaded[propertyName] = values;
				}
				return values;
			}
		}
	}

	public class PropertyValueCollection
	{
		internal readonly ArrayList Values = new ArrayList();

		/// <summary>
		/// Setting the index just past the last value adds it, so [0] sets a property that has none yet.
		/// </summary>
		public object this[int index]
		{
			get { return Values[index]; }
			set
			{
				if (index == Values.Count)
					Values.Add(value);
				else
					Values[index] = value;
			}
		}

		public int Add(object value)
		{
			return Values.Add(value);
		}

		public void Remove(object value)
		{
			Values.Remove(value);
		}
	}
}
