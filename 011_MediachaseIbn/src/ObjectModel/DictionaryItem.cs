using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents Dictionary Item.
	/// <seealso cref="DictionaryType"/>
	/// <seealso cref="Issue"/>
	/// <seealso cref="Todo"/>
	/// <seealso cref="Task"/>
	/// <seealso cref="Event"/>
	/// <seealso cref="Project">
	/// </summary>
	[Serializable]
	public class DictionaryItem
	{
		/// <summary>
		/// All three members are attributes, so the item is an empty element; Id is written as 0
		/// when unset.
		/// </summary>
		[XmlAttribute]
		public int Id;
		[XmlAttribute]
		public string Title;
		[XmlAttribute]
		public DictionaryType DictionaryType;

		public DictionaryItem()
		{
		}
	}
}
