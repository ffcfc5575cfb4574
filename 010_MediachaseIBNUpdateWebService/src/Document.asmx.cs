/*
 * SOAP endpoints for documents, each a thin wrapper. Every method first calls the inherited
 * Authenticate with the caller's user name and password; that call binds the request to the
 * company of its host and sets the current user. Only then does it forward the remaining arguments
 * unchanged, to Document2 for updates or to Document for creation and deletion. If authentication
 * throws, the business call never runs. The three Create methods return the integer the business
 * layer returns, and Create2 and Create3 also wrap the uploaded bytes in a MemoryStream as the
 * file content.
 */
namespace Mediachase.IBN.UpdateWebService
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Data;
	using System.Web;
	using System.Web.Services;

	[WebService(Namespace="http://vendor.example/webservices/", Description="IBN Document service")]
	public class Document : BaseIBNService
	{
		public Document()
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
			// InitializeComponent adds nothing, so components stays null and only the base call
			// does work. That call chains to BaseIBNService.Dispose and then to WebService.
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
		public void UpdateGeneralInfo(string UserName, string UserPassword, int DocumentId, string Title, string Description)
		{
			// This must stay first. It selects the company for the host and sets the current user
			// before Document2 runs, and it throws before any change is made if the credentials
			// fail.
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.UpdateGeneralInfo(DocumentId, Title, Description);
		}

		#endregion

		#region UpdatePriority
		[WebMethod(Description="Updates the priority.")]
		public void UpdatePriority(string UserName, string UserPassword, int DocumentId, int PriorityId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.UpdatePriority(DocumentId, PriorityId);
		}

		#endregion

		#region UpdateStatus
		[WebMethod(Description="Updates the status.")]
		public void UpdateStatus(string UserName, string UserPassword, int DocumentId, int StatusId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.UpdateStatus(DocumentId, StatusId);
		}

		#endregion

		#region UpdateResources
		[WebMethod(Description="Updates the resources.")]
		public void UpdateResources(string UserName, string UserPassword, int DocumentId, DataSet Resources)
		{
			Authenticate(UserName, UserPassword);

			// Only the first table of the DataSet is passed on, and any other tables are ignored.
			// A DataSet with no tables makes this indexer throw before the business layer is
			// reached.
			Mediachase.IBN.Business.Document2.UpdateResources(DocumentId, Resources.Tables[0]);
		}

		#endregion

		#region AcceptResource
		[WebMethod(Description="Accepts the resource.")]
		public void AcceptResource(string UserName, string UserPassword, int DocumentId)
		{
			Authenticate(UserName, UserPassword);

			// Only the document id is sent, with no user id, so any user context for the
			// acceptance comes from what Authenticate set.
			Mediachase.IBN.Business.Document2.AcceptResource(DocumentId);
		}

		#endregion

		#region DeclineResource
		[WebMethod(Description="Declines the resource.")]
		public void DeclineResource(string UserName, string UserPassword, int DocumentId)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.DeclineResource(DocumentId);
		}

		#endregion

		#region UpdateCategories
		[WebMethod(Description="Updates the categories.")]
		public void UpdateCategories(string UserName, string UserPassword, Mediachase.IBN.Business.ListAction Action, int DocumentId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			// Action and the list are passed unchanged. The three methods below each call a fixed
			// operation instead of taking an Action.
			Mediachase.IBN.Business.Document2.UpdateCategories(Action, DocumentId, Categories);
		}

		#endregion

		#region AddGeneralCategories
		[WebMethod(Description="Adds the general categories.")]
		public void AddGeneralCategories(string UserName, string UserPassword, int DocumentId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.AddGeneralCategories(DocumentId, Categories);
		}

		#endregion

		#region RemoveGeneralCategories
		[WebMethod(Description="Removes the general categories.")]
		public void RemoveGeneralCategories(string UserName, string UserPassword, int DocumentId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.RemoveGeneralCategories(DocumentId, Categories);
		}

		#endregion

		#region SetGeneralCategories
		[WebMethod(Description="Sets the general categories.")]
		public void SetGeneralCategories(string UserName, string UserPassword, int DocumentId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			Mediachase.IBN.Business.Document2.SetGeneralCategories(DocumentId, Categories);
		}

		#endregion

		#region Update
		[WebMethod(Description="Updates the specified document.")]
		public void Update(string UserName, string UserPassword, int DocumentId, string Title, string Description, int PriorityId, int StatusId, ArrayList Categories)
		{
			Authenticate(UserName, UserPassword);

			// One call carries title, description, priority, status and categories together, in
			// place of the separate Update methods above.
			Mediachase.IBN.Business.Document2.Update(DocumentId, Title, Description, PriorityId, StatusId, Categories);
		}

		#endregion

		#region Create
		[WebMethod(Description="Creates new document.")]
		public int Create(string UserName, string UserPassword, string Title, string Description, int ProjectId, int PriorityId, int StatusId, int TaskTime)
		{
			Authenticate(UserName, UserPassword);

			// This is the plain form, with no categories or file. The returned int is whatever
			// Document.Create returns.
			return Mediachase.IBN.Business.Document.Create(Title, Description, ProjectId, PriorityId, StatusId, TaskTime);
		}

		#endregion

		#region Create2
		[WebMethod(Description="Creates new document.")]
		public int Create2(string UserName, string UserPassword, string Title, string Description,
			int ProjectId, int PriorityId, int StatusId, int TaskTime, ArrayList Categories, string FileName, Byte[] inputStream)
		{
			Authenticate(UserName, UserPassword);

			// The uploaded bytes become the stream handed to Document.Create. A null array makes
			// the MemoryStream constructor throw ArgumentNullException, so this form always needs
			// a byte array, even an empty one.
			System.IO.MemoryStream ms = new System.IO.MemoryStream(inputStream);

			return Mediachase.IBN.Business.Document.Create(Title, Description, ProjectId, PriorityId, StatusId, TaskTime, Categories, FileName, ms);
		}

		#endregion

		#region Create3
		[WebMethod(Description="Creates new document.")]
		public int Create3(string UserName, string UserPassword, string Title, string Description,
			int ProjectId, int PriorityId, int StatusId, int TaskTime, ArrayList Categories, string FileName, Byte[] inputStream, DateTime CreationDate)
		{
			Authenticate(UserName, UserPassword);

			System.IO.MemoryStream ms = new System.IO.MemoryStream(inputStream);

			// Same as Create2, plus a CreationDate passed through as received.
			return Mediachase.IBN.Business.Document.Create(Title, Description, ProjectId, PriorityId, StatusId, TaskTime, Categories, FileName, ms, CreationDate);
		}

		#endregion

		#region Delete
		[WebMethod(Description="Deletes the specified document.")]
		public void Delete(string UserName, string UserPassword, int DocumentId, bool DeleteTimeSheet)
		{
			Authenticate(UserName, UserPassword);

			// DeleteTimeSheet is forwarded as given. This method itself only chooses nothing
			// beyond passing the flag on.
			Mediachase.IBN.Business.Document.Delete(DocumentId, DeleteTimeSheet);
		}

		#endregion

		#endregion
	}
}
