using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents comment on issue, todo, task, event.
	/// <seealso cref="Todo">
	/// <seealso cref="Issue">
	/// <seealso cref="Task">
	/// <seealso cref="Event">
	/// <seealso cref="ContactGroup">
	/// <seealso cref="DictionaryItem">
	/// <seealso cref="Portfolio">
	/// </summary>
	[Serializable]
	public class Comment : IbnObject
	{
		/// <summary>
		/// Null members such as CreatedBy are left out of the XML; Text goes out as a child
		/// element, not an attribute.
		/// </summary>
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public string Text;

		public Comment()
		{
		}
	}
}
