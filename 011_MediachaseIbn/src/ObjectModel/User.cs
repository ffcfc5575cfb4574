using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents User.
	/// <seealso cref="Todo">
	/// <seealso cref="Issue">
	/// <seealso cref="Event">
	/// <seealso cref="Resource">
	/// <seealso cref="WeekTimesheet">
	/// <seealso cref="DictionaryItem">
	/// <seealso cref="UserActivity">
	/// <seealso cref="Comment">
	/// <seealso cref="ContactGroup">
	/// </summary>
	[Serializable]
	public class User : IbnObject
	{
		public string Description;
		/// <summary>
		/// CreatedBy is itself a User; a user reachable again through it forms a loop that cannot
		/// be serialized.
		/// </summary>
		public User CreatedBy;
		public string Login;
		public string FirstName;
		public string LastName;
		public string Email;
		public string Phone;
		public string Fax;
		public string Mobile;
		public string Position;
		public string Department;
		public string Company;
		public string Location;
		public string PictureUrl;
		public UserActivity Activity;
		/// <summary>
		/// Roles and Groups are DictionaryItems, so each carries only an id, title and dictionary
		/// type.
		/// </summary>
		public DictionaryItem[] Roles;
		public DictionaryItem[] Groups;
		public ContactGroup ContactGroup;

		public User()
		{
		}
	}
}
