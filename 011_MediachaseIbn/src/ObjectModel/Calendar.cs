using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents calendar.
	/// <seealso cref="Todo">
	/// <seealso cref="Issue">
	/// <seealso cref="Project">
	/// <seealso cref="Resource">
	/// <seealso cref="Event">
	/// </summary>
	[Serializable]
	public class Calendar
	{
		/// <summary>
		/// Not derived from IbnObject, so a calendar carries no id, title or url attributes of its
		/// own.
		/// </summary>
		public Event[] Events;
		public Task[] Tasks;
		public Todo[] Todos;

		public Calendar()
		{
		}
	}
}
