/*
 * Base class that the object model types inherit, giving each one identity fields and a list of
 * extra meta fields.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents IBN Object in IBN.
	/// </summary>
	[Serializable]
	public class IbnObject
	{
		/// <summary>
		/// With XmlSerializer these five fields become attributes, and MetaInfo becomes a child
		/// element.
		/// </summary>
		[XmlAttribute(AttributeName="id")]
		public string Id;
		[XmlAttribute()]
		public ObjectType ObjectType;
		[XmlAttribute(AttributeName="title")]
		public string Title;
		[XmlAttribute(AttributeName="url")]
		public string Url;
		[XmlAttribute(AttributeName="uid")]
		public string Uid;
		public MetaField[] MetaInfo;

		public IbnObject()
		{
		}
	}
}
