/*
 * Gives documents their public create, update and delete operations by passing
 * ObjectTypes.Document and named column parameters to BusinessObject. The Create overloads chain
 * into the fullest one, which inserts the row, sets its categories and stores an optional file.
 * Document2 changes columns, resources, the signed-in user's reply and the categories of an
 * existing document.
 */
namespace Mediachase.IBN.Business
{
	using System;
	using System.Collections;
	using System.IO;
	using Mediachase.Ibn.ObjectModel;

	/// <summary>
	/// Creates and deletes documents in the current company's portal database.
	/// </summary>
	public class Document
	{
		/// <summary>
		/// Passes no categories and no file, so only the document row is created.
		/// </summary>
		public static int Create(string Title, string Description, int ProjectId, int PriorityId, int StatusId, int TaskTime)
		{
			return Create(Title, Description, ProjectId, PriorityId, StatusId, TaskTime, null, null, null);
		}

		public static int Create(string Title, string Description, int ProjectId, int PriorityId, int StatusId, int TaskTime,
			ArrayList Categories, string FileName, Stream Data)
		{
			// Uses the current UTC time as the creation date; the last overload lets a caller
			// supply another.
			return Create(Title, Description, ProjectId, PriorityId, StatusId, TaskTime, Categories, FileName, Data, DateTime.UtcNow);
		}

		public static int Create(string Title, string Description, int ProjectId, int PriorityId, int StatusId, int TaskTime,
			ArrayList Categories, string FileName, Stream Data, DateTime CreationDate)
		{
			// The returned DocumentId keys the categories and file stored after the row.
			int DocumentId = BusinessObject.Create(ObjectTypes.Document, CreationDate,
				BusinessObject.Param("@Title", Title), BusinessObject.Param("@Description", Description),
				BusinessObject.Param("@ProjectId", ProjectId), BusinessObject.Param("@PriorityId", PriorityId),
				BusinessObject.Param("@StatusId", StatusId), BusinessObject.Param("@TaskTime", TaskTime));
			BusinessObject.UpdateCategories(ObjectTypes.Document, ListAction.Set, DocumentId, Categories);
			BusinessObject.AddFile(ObjectTypes.Document, DocumentId, FileName, Data);
			return DocumentId;
		}

		/// <summary>
		/// With DeleteTimeSheet false, the document's timesheet rows are kept.
		/// </summary>
		public static void Delete(int DocumentId, bool DeleteTimeSheet)
		{
			BusinessObject.Delete(ObjectTypes.Document, DocumentId, DeleteTimeSheet);
		}
	}

	/// <summary>
	/// Updates documents in the current company's portal database.
	/// </summary>
	public class Document2
	{
		public static void UpdateGeneralInfo(int DocumentId, string Title, string Description)
		{
			BusinessObject.Update(ObjectTypes.Document, DocumentId, BusinessObject.Param("@Title", Title), BusinessObject.Param("@Description", Description));
		}

		public static void UpdatePriority(int DocumentId, int PriorityId)
		{
			BusinessObject.Update(ObjectTypes.Document, DocumentId, BusinessObject.Param("@PriorityId", PriorityId));
		}

		public static void UpdateStatus(int DocumentId, int StatusId)
		{
			BusinessObject.Update(ObjectTypes.Document, DocumentId, BusinessObject.Param("@StatusId", StatusId));
		}

		/// <summary>
		/// Keeps the state of principals already stored and adds new ones as waiting.
		/// </summary>
		public static void UpdateResources(int DocumentId, System.Data.DataTable Resources)
		{
			BusinessObject.UpdateResources(ObjectTypes.Document, DocumentId, Resources);
		}

		/// <summary>
		/// Replies for the signed-in user only.
		/// </summary>
		public static void AcceptResource(int DocumentId)
		{
			BusinessObject.ReplyResource(ObjectTypes.Document, DocumentId, ResourceState.Accepted);
		}

		public static void DeclineResource(int DocumentId)
		{
			BusinessObject.ReplyResource(ObjectTypes.Document, DocumentId, ResourceState.Rejected);
		}

		public static void UpdateCategories(ListAction Action, int DocumentId, ArrayList Categories)
		{
			BusinessObject.UpdateCategories(ObjectTypes.Document, Action, DocumentId, Categories);
		}

		public static void AddGeneralCategories(int DocumentId, ArrayList Categories)
		{
			UpdateCategories(ListAction.Add, DocumentId, Categories);
		}

		public static void RemoveGeneralCategories(int DocumentId, ArrayList Categories)
		{
			UpdateCategories(ListAction.Remove, DocumentId, Categories);
		}

		public static void SetGeneralCategories(int DocumentId, ArrayList Categories)
		{
			UpdateCategories(ListAction.Set, DocumentId, Categories);
		}

		/// <summary>
		/// Writes title, description, priority and status, then replaces the categories; a null
		/// Categories list clears them all.
		/// </summary>
		public static void Update(int DocumentId, string Title, string Description, int PriorityId, int StatusId, ArrayList Categories)
		{
			BusinessObject.Update(ObjectTypes.Document, DocumentId, BusinessObject.Param("@Title", Title), BusinessObject.Param("@Description", Description),
				BusinessObject.Param("@PriorityId", PriorityId), BusinessObject.Param("@StatusId", StatusId));
			SetGeneralCategories(DocumentId, Categories);
		}
	}
}
