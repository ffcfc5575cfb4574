/*
 * Serializable contact group with a logo, a global flag, and parent and child group lists held as
 * dictionary items.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents ContactGroup
	/// <seealso cref="User">
	/// </summary>
	[Serializable]
	public class ContactGroup : IbnObject
	{
		public string GroupLogo;
		[XmlAttribute(AttributeName="isGlobal")]
		public bool IsGlobal;
		public DictionaryItem[] RootGroups;
		public DictionaryItem[] ChildGroups;

		public ContactGroup()
		{
		}
	}
}
