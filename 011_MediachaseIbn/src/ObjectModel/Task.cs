/*
 * Serializable task record with schedule dates, completion state, outline position, and links to
 * resources, comments, to-dos and timesheet entries.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents Task.
	/// </summary>
	[Serializable]
	public class Task : IbnObject
	{
		public User Manager;
		public string Description;
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public DictionaryItem Priority;
		public Project Project;
		public IbnDateTime StartDate;
		public IbnDateTime FinishDate;
		/// <summary>
		/// PercentCompleted, IsCompleted and CompletionType are separate fields, and this class
		/// does not keep them in step.
		/// </summary>
		public int PercentCompleted;
		public bool IsCompleted;
		public bool IsSummary;
		public string OutlineNumber;
		public int OutlineLevel;
		public CompletionType CompletionType;
		public DictionaryItem[] GeneralCategories;
		public bool MustBeConfirmed;
		public bool IsMilestone;
		
		public Resource[] Resources;
		public Comment[] Comments;
		public Todo[] Todos;
		public Timesheet[] Timesheets;
		
		public Task()
		{
		}
	}
}
