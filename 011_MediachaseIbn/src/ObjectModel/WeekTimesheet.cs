using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents week timesheet.
	/// <seealso cref="Project">
	/// <seealso cref="TimesheetStatus">
	/// <seealso cref="User">
	/// </summary>
	[Serializable]
	public class WeekTimesheet : IbnObject
	{
		public User User;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public string ManagerComment;
		public Project Project;
		public IbnDateTime StartDate;
		/// <summary>
		/// Status is a value type, so it is always written, even when never set.
		/// </summary>
		public TimesheetStatus Status;

		public WeekTimesheet()
		{
		}
	}
}
