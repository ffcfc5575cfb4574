/*
 * Serializable project record and the widest type in the model: managers, audit dates,
 * classifications as dictionary items, schedule dates, progress, goals, deliverables, scope, and
 * collections of team members, portfolios, related projects, comments, tasks, to-dos and issues.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents project in IBN.
	/// <seealso cref="Resource">
	/// <seealso cref="Comment">
	/// <seealso cref="Event">
	/// <seealso cref="Issue">
	/// <seealso cref="Task">
	/// <seealso cref="Todo">
	/// <seealso cref="User">
	/// <seealso cref="WeekTimesheet">
	/// </summary>
	[Serializable]
	public class Project : IbnObject
	{
		public User Manager;
		public DictionaryItem Status;
		public string Description;
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public User ExecutiveManager;
		public Calendar Calendar;
		/// <summary>
		/// Currency is a DictionaryItem here, not the Currency class.
		/// </summary>
		public DictionaryItem Currency;
		public DictionaryItem ProjectType;
		public DictionaryItem Priority;
		public DictionaryItem Phase;
		/// <summary>
		/// All four dates are IbnDateTime strings, so this class checks no order between them.
		/// </summary>
		public IbnDateTime StartDate;
		public IbnDateTime TargetEndDate;
		public IbnDateTime EstimatedEndDate;
		public IbnDateTime ActualEndDate;
		public int OverallProgress;
		public DictionaryItem Client;
		public DictionaryItem[] GeneralCategories;
		public DictionaryItem[] ProjectCategories;
		public string Goals;
		public string Deliverables;
		public string Scope;
		public TeamMember[] Team;
		public Portfolio[] Portfolios;
		public Project[] RelatedProjects;
		public Comment[] Comments;

		public Task[] Tasks;
		public Todo[] Todos;
		public Issue[] Issues;

		public Project()
		{
		}
	}
}
