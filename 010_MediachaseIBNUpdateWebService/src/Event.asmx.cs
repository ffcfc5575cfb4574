/*
 * SOAP endpoints for calendar events, built the same way as the document service. Each method
 * calls the inherited Authenticate, which binds the request to the company of its host and sets
 * the current user. It then forwards its arguments unchanged, to CalendarEntry2 for updates and to
 * CalendarEntry for creation and deletion. If authentication throws, nothing reaches the business
 * layer. Create is the only method that returns a value and the only one that takes file bytes,
 * which it wraps in a MemoryStream.
 */
namespace Mediachase.IBN.UpdateWebService
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Data;
	using System.Web;
	using System.Web.Services;

	[WebService(Namespace="http://vendor.example/webservices/", Description="IBN Event service")]
	public class Event : BaseIBNService
	{
		public Event()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components = null;
				
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// InitializeComponent adds nothing, so components stays null here. Disposal chains
			// through BaseIBNService.Dispose.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}

		#endregion

		#region Web Methods

		#region UpdateGeneralInfo
		[WebMethod(Description="Updates the general info.")]
		public void UpdateGeneralInfo(string UserName, string UserPassword, int EventId, int TypeId, string Title, string Description, string Location)
		{
			// This must run first so that the CalendarEntry2 call sees the host's company and the
			// authenticated user. On bad credentials it throws and the event is left unchanged.
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.UpdateGeneralInfo(EventId, TypeId, Title, Description, Location);
		}

		#endregion

		#region UpdateTimeline
		[WebMethod(Description="Updates the timeline.")]
		public void UpdateTimeline(string UserName, string UserPassword, int EventId, DateTime StartDate, DateTime FinishDate)
		{
			Authenticate(UserName, UserPassword);

			// Both dates go through exactly as received, and this method compares nothing between
			// StartDate and FinishDate.
			Mediachase.IBN.Business.CalendarEntry2.UpdateTimeline(EventId, StartDate, FinishDate);
		}

		#endregion

		#region UpdatePriority
		[WebMethod(Description="Updates the PriorityId.")]
		public void UpdatePriority(string UserName, string UserPassword, int EventId, int PriorityId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.UpdatePriority(EventId, PriorityId);
		}

		#endregion

		#region UpdateManager
		[WebMethod(Description="Updates the manager.")]
		public void UpdateManager(string UserName, string UserPassword, int EventId, int UserId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.UpdateManager(EventId, UserId);
		}

		#endregion

		#region UpdateProject
		[WebMethod(Description="Updates the project.")]
		public void UpdateProject(string UserName, string UserPassword, int EventId, int ProjectId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.UpdateProject(EventId, ProjectId);
		}

		#endregion

		#region UpdateResources
		[WebMethod(Description="Updates the resources.")]
		public void UpdateResources(string UserName, string UserPassword, int EventId, DataSet Resources)
		{
			Authenticate(UserName, UserPassword);

			// Only the first table of the DataSet is forwarded, and any further tables are
			// ignored. A DataSet with no tables makes this indexer throw before CalendarEntry2 is
			// called.
			Mediachase.IBN.Business.CalendarEntry2.UpdateResources(EventId, Resources.Tables[0]);
		}

		#endregion

		#region AcceptResource
		[WebMethod(Description="Accepts the resource.")]
		public void AcceptResource(string UserName, string UserPassword, int EventId)
		{
			Authenticate(UserName, UserPassword);

			// Only the event id is sent, so any user context for the acceptance comes from what
			// Authenticate set.
			Mediachase.IBN.Business.CalendarEntry2.AcceptResource(EventId);
		}

		#endregion

		#region DeclineResource
		[WebMethod(Description="Declines the resource.")]
		public void DeclineResource(string UserName, string UserPassword, int EventId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.DeclineResource(EventId);
		}

		#endregion

		#region UpdateCategories
		[WebMethod(Description="Updates the Categories.")]
		public void UpdateCategories(string UserName, string UserPassword, Mediachase.IBN.Business.ListAction Action, int EventId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			// Action and the list are forwarded unchanged. The three methods below each name a
			// fixed operation instead of taking an Action.
			Mediachase.IBN.Business.CalendarEntry2.UpdateCategories(Action, EventId, Categories);
		}

		#endregion

		#region AddGeneralCategories
		[WebMethod(Description="Adds the general Categories.")]
		public void AddGeneralCategories(string UserName, string UserPassword, int EventId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.AddGeneralCategories(EventId, Categories);
		}

		#endregion

		#region RemoveGeneralCategories
		[WebMethod(Description="Removes the general Categories.")]
		public void RemoveGeneralCategories(string UserName, string UserPassword, int EventId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.RemoveGeneralCategories(EventId, Categories);
		}

		#endregion

		#region SetGeneralCategories
		[WebMethod(Description="Sets the general Categories.")]
		public void SetGeneralCategories(string UserName, string UserPassword, int EventId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.CalendarEntry2.SetGeneralCategories(EventId, Categories);
		}

		#endregion

		#region Update
		[WebMethod(Description="Updates the specified event.")]
		public void Update(string UserName, string UserPassword, int EventId, string Title, string Description, string Location, int ProjectId, int PriorityId, int TypeId,
			DateTime StartDate, DateTime FinishDate, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			// Title, description, location, project, priority, type, both dates and categories all
			// go through in one call, in place of the separate Update methods above.
			Mediachase.IBN.Business.CalendarEntry2.Update(EventId, Title, Description, Location, ProjectId, PriorityId, TypeId, StartDate, FinishDate, Categories);
		}

		#endregion

		#region Create
		[WebMethod(Description="Creates the new event.")]
		public int Create(string UserName, string UserPassword, string Title, string Description, string Location, int ProjectId, int ManagerId,
			int PriorityId, int TypeId, DateTime StartDate, DateTime FinishDate, ArrayList Categories, string FileName, Byte[] inputStream, bool UseScheduledUsers)
		{
			Authenticate(UserName, UserPassword);

			// The uploaded bytes become the stream handed to CalendarEntry.Create. A null array
			// makes the MemoryStream constructor throw ArgumentNullException, so callers must send
			// an array, even an empty one.
			System.IO.MemoryStream ms = new System.IO.MemoryStream(inputStream);

			// ManagerId and UseScheduledUsers are passed through with the rest, and this method
			// reads neither of them. The returned int is whatever CalendarEntry.Create returns.
			return Mediachase.IBN.Business.CalendarEntry.Create(Title, Description, Location, ProjectId, ManagerId, PriorityId, TypeId, 
				StartDate, FinishDate, Categories, FileName, ms, UseScheduledUsers);
		}

		#endregion

		#region Delete
		[WebMethod(Description="Deletes the specified event.")]
		public void Delete(string UserName, string UserPassword, int EventId, bool DeleteTimeSheet)
		{
			Authenticate(UserName, UserPassword);

			// DeleteTimeSheet is forwarded as given to CalendarEntry.Delete.
			Mediachase.IBN.Business.CalendarEntry.Delete(EventId, DeleteTimeSheet);
		}

		#endregion

		#endregion
	}
}
