using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents to do in IBN.
	/// <seealso cref="Resource">
	/// <seealso cref="Comment">
	/// <seealso cref="Issue">
	/// <seealso cref="Project">
	/// <seealso cref="Task">
	/// </summary>
	[Serializable]
	public class Todo : IbnObject
	{
		public User Manager;
		public string Description;
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public DictionaryItem Priority;
		/// <summary>
		/// OverallProgress is a value type, so it is written as 0 when never set.
		/// </summary>
		public int OverallProgress;
		public IbnDateTime StartDate;
		public IbnDateTime DueDate;
		/// <summary>
		/// CompletedBy and ActualFinishDate are left out of the XML while null.
		/// </summary>
		public User CompletedBy;
		public IbnDateTime ActualFinishDate;
		public DictionaryItem[] GeneralCategories;
		public Resource[] Resources;
		public Comment[] Comments;

		public Todo()
		{
		}
	}
}
