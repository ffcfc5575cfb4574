/*
 * Declares the integer-coded enumerations for the report object model: kinds of portal objects,
 * timesheet approval states, resource acceptance states, completion rules, user activity, event
 * kinds, resource kinds and dictionary kinds. Each member has an explicit value, so stored or
 * transmitted numbers keep their meaning.
 */
namespace Mediachase.Ibn.ObjectModel 
{
	public enum ObjectType
	{
		Issue = 0,
		Task = 1,
		Todo = 2,
		Portfolio = 3,
		Project = 4,
		Resource = 5,
		User = 6,
		Timesheet = 7, 
		WeekTimesheet = 8,
		ContactGroup = 9,
		Event = 10
	}

	public enum TimesheetStatus
	{
		NotSent = 0, 
		Pending = 1,
		Denied = 2, 
		Approved = 3
	}

	public enum ResourceState 
	{
		Waiting = 0, 
		Accepted = 1, 
		Rejected = 2,
	}

	public enum CompletionType 
	{
		Everybody = 0, 
		Anyone = 1
	}

	public enum UserActivity 
	{
		Active = 0, 
		NotActive = 1, 
		Pending = 2
	}

	public enum EventTypes
	{
		Event = 0, 
		Meeting = 1,
		Appointment = 2
	}

	public enum ResourceType
	{
		User = 0, 
		Group = 1
	}

	public enum DictionaryType
	{
		Client = 0, 
		Currency = 1, 
		GeneralCategory = 2, 
		IssueCategory = 3, 
		IssueSeverity = 4, 
		IssueStatus = 5, 
		IssueType = 6, 
		Priority = 7, 
		ProjectCategory = 8, 
		ProjectPhase = 9, 
		ProjectStatus = 10, 
		ProjectType = 11
	}
}
