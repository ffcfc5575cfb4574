/*
 * Gives calendar entries their public create, update and delete operations by passing
 * ObjectTypes.CalendarEntry and named column parameters to BusinessObject. CalendarEntry inserts
 * the event row and then adds its categories, file and optional manager resource. CalendarEntry2
 * changes single columns, resources, replies and categories of an existing event. All calls work
 * on the portal database selected for the current request and record the signed-in user where
 * BusinessObject needs one.
 */
namespace Mediachase.IBN.Business
{
	using System;
	using System.Collections;
	using System.IO;
	using Mediachase.Ibn.ObjectModel;

	/// <summary>
	/// Creates and deletes calendar entries (events) in the current company's portal database.
	/// </summary>
	public class CalendarEntry
	{
		/// <summary>
		/// With UseScheduledUsers the manager becomes a resource of the event, waiting to accept it.
		/// </summary>
		public static int Create(string Title, string Description, string Location, int ProjectId, int ManagerId, int PriorityId, int TypeId,
			DateTime StartDate, DateTime FinishDate, ArrayList Categories, string FileName, Stream Data, bool UseScheduledUsers)
		{
			// The row goes in first because its new EventId keys the categories, file and resource
			// added after it. The creation date is the current UTC time and CreatorId is the
			// signed-in user.
			int EventId = BusinessObject.Create(ObjectTypes.CalendarEntry, DateTime.UtcNow,
				BusinessObject.Param("@Title", Title), BusinessObject.Param("@Description", Description), BusinessObject.Param("@Location", Location),
				BusinessObject.Param("@ProjectId", ProjectId), BusinessObject.Param("@ManagerId", ManagerId), BusinessObject.Param("@PriorityId", PriorityId),
				BusinessObject.Param("@TypeId", TypeId), BusinessObject.Param("@StartDate", StartDate), BusinessObject.Param("@FinishDate", FinishDate));
			// Set on a new event only inserts, and a null Categories list adds none.
			BusinessObject.UpdateCategories(ObjectTypes.CalendarEntry, ListAction.Set, EventId, Categories);
			BusinessObject.AddFile(ObjectTypes.CalendarEntry, EventId, FileName, Data);
			if (UseScheduledUsers)
				BusinessObject.AddResource(ObjectTypes.CalendarEntry, EventId, ManagerId);
			return EventId;
		}

		/// <summary>
		/// With DeleteTimeSheet false, the event's timesheet rows stay while its categories,
		/// resources and files are removed.
		/// </summary>
		public static void Delete(int EventId, bool DeleteTimeSheet)
		{
			BusinessObject.Delete(ObjectTypes.CalendarEntry, EventId, DeleteTimeSheet);
		}
	}

	/// <summary>
	/// Updates calendar entries (events) in the current company's portal database.
	/// </summary>
	public class CalendarEntry2
	{
		/// <summary>
		/// Each of these update methods writes only the columns it names; the rest of the row keeps
		/// its values.
		/// </summary>
		public static void UpdateGeneralInfo(int EventId, int TypeId, string Title, string Description, string Location)
		{
			BusinessObject.Update(ObjectTypes.CalendarEntry, EventId, BusinessObject.Param("@TypeId", TypeId),
				BusinessObject.Param("@Title", Title), BusinessObject.Param("@Description", Description), BusinessObject.Param("@Location", Location));
		}

		public static void UpdateTimeline(int EventId, DateTime StartDate, DateTime FinishDate)
		{
			BusinessObject.Update(ObjectTypes.CalendarEntry, EventId, BusinessObject.Param("@StartDate", StartDate), BusinessObject.Param("@FinishDate", FinishDate));
		}

		public static void UpdatePriority(int EventId, int PriorityId)
		{
			BusinessObject.Update(ObjectTypes.CalendarEntry, EventId, BusinessObject.Param("@PriorityId", PriorityId));
		}

		public static void UpdateManager(int EventId, int UserId)
		{
			BusinessObject.Update(ObjectTypes.CalendarEntry, EventId, BusinessObject.Param("@ManagerId", UserId));
		}

		public static void UpdateProject(int EventId, int ProjectId)
		{
			BusinessObject.Update(ObjectTypes.CalendarEntry, EventId, BusinessObject.Param("@ProjectId", ProjectId));
		}

		/// <summary>
		/// Rows of Resources must have a PrincipalId column; principals already stored keep their
		/// accepted or rejected state.
		/// </summary>
		public static void UpdateResources(int EventId, System.Data.DataTable Resources)
		{
			BusinessObject.UpdateResources(ObjectTypes.CalendarEntry, EventId, Resources);
		}

		/// <summary>
		/// Accept and Decline answer for the signed-in user only.
		/// </summary>
		public static void AcceptResource(int EventId)
		{
			BusinessObject.ReplyResource(ObjectTypes.CalendarEntry, EventId, ResourceState.Accepted);
		}

		public static void DeclineResource(int EventId)
		{
			BusinessObject.ReplyResource(ObjectTypes.CalendarEntry, EventId, ResourceState.Rejected);
		}

		public static void UpdateCategories(ListAction Action, int EventId, ArrayList Categories)
		{
			BusinessObject.UpdateCategories(ObjectTypes.CalendarEntry, Action, EventId, Categories);
		}

		/// <summary>
		/// Add and Remove change only the listed categories, while Set replaces the whole list.
		/// </summary>
		public static void AddGeneralCategories(int EventId, ArrayList Categories)
		{
			UpdateCategories(ListAction.Add, EventId, Categories);
		}

		public static void RemoveGeneralCategories(int EventId, ArrayList Categories)
		{
			UpdateCategories(ListAction.Remove, EventId, Categories);
		}

		public static void SetGeneralCategories(int EventId, ArrayList Categories)
		{
			UpdateCategories(ListAction.Set, EventId, Categories);
		}

		/// <summary>
		/// Writes every column except ManagerId and then replaces the categories, so a null
		/// Categories list removes all of them.
		/// </summary>
		public static void Update(int EventId, string Title, string Description, string Location, int ProjectId, int PriorityId, int TypeId,
			DateTime StartDate, DateTime FinishDate, ArrayList Categories)
		{
			BusinessObject.Update(ObjectTypes.CalendarEntry, EventId, BusinessObject.Param("@Title", Title), BusinessObject.Param("@Description", Description),
				BusinessObject.Param("@Location", Location), BusinessObject.Param("@ProjectId", ProjectId), BusinessObject.Param("@PriorityId", PriorityId),
				BusinessObject.Param("@TypeId", TypeId), BusinessObject.Param("@StartDate", StartDate), BusinessObject.Param("@FinishDate", FinishDate));
			SetGeneralCategories(EventId, Categories);
		}
	}
}
