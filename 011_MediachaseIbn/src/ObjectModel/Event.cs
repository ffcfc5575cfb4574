using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents event in IBN.
	/// <seealso cref="EventTypes"/>
	/// <seealso cref="Task">
	/// <seealso cref="Todo">
	/// <seealso cref="Issue">
	/// <seealso cref="Project">
	/// <seealso cref="Resource">
	/// <seealso cref="Calendar">
	/// </summary>
	[Serializable]
	public class Event : IbnObject
	{
		public User Manager;
		public string Description;
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public DictionaryItem Priority;
		/// <summary>
		/// The serializer cannot write a graph that loops back, so the referenced Project must not
		/// reach this event again.
		/// </summary>
		public Project Project;
		public string Location;
		public IbnDateTime StartDate;
		public IbnDateTime FinishDate;
		public EventTypes Type;
		/// <summary>
		/// Interval is a value type and is always written, so 0 also means never set.
		/// </summary>
		public int Interval;
		public DictionaryItem[] GeneralCategories;
		public Resource[] Resources;
		public Comment[] Comments;

		public Event()
		{
		}
	}
}
