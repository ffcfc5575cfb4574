/*
 * Base for the SOAP services. Authenticate looks up the request's host name in the COMPANIES table
 * to get an app_id, passes that id to Configuration.Init2, and then checks the credentials with
 * Security.GetUser. Subclasses call it at the start of each web method. On success the user is
 * stored in HttpContext.Items under "userlight" and set as the request principal for later code in
 * the same request. Any failure on that path reaches the client as UserNotAuthenticatedException.
 */
namespace Mediachase.IBN.UpdateWebService
{
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Web;
	using System.Web.Services;

	[WebService(Namespace="http://vendor.example/webservices/")]
	public class BaseIBNService : System.Web.Services.WebService
	{
		#region IBNServiceException class
		[Serializable]
		public class IBNServiceException : Exception, System.Runtime.Serialization.ISerializable
		{
			public IBNServiceException()
			{
			}
			public IBNServiceException(string msg) : base(msg)
			{
			}
			public IBNServiceException(string msg, Exception innerException) : base(msg, innerException)
			{
			}
		}
		#endregion IBNServiceException class

		#region UserNotAuthenticatedException class
		public class UserNotAuthenticatedException : IBNServiceException
		{
			public UserNotAuthenticatedException() {}
			public UserNotAuthenticatedException(string msg) : base(msg) {}
			public UserNotAuthenticatedException(string msg, Exception innerException) : base(msg, innerException) {}
		}
		#endregion UserNotAuthenticatedException class

		public BaseIBNService()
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
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion

		/// <summary>
		/// Reads the ConnectionString app setting and selects app_id for the domain through a
		/// parameter rather than string concatenation. The connection is closed before Init2 runs.
		/// </summary>
		private void SetPortalConnection(string domain)
		{
			string ConnectionString = System.Configuration.ConfigurationSettings.AppSettings.Get("ConnectionString");

			string appId = null;
			using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(ConnectionString))
			{
				conn.Open();
				using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("SELECT app_id FROM COMPANIES WHERE domain=@domain", conn))
				{
					cmd.Parameters.Add("@domain", System.Data.SqlDbType.NVarChar, 255).Value = domain;
					// ExecuteScalar returns null when no company matches, so Init2 then receives
					// null. A matching row whose app_id is NULL instead fails this string cast.
					appId = (string)cmd.ExecuteScalar();
				}
			}

			Mediachase.IBN.Business.Configuration.Init2(appId);
		}

		protected void Authenticate(string UserName, string UserPassword)
		{
			try
			{
				// This runs before GetUser, so the user lookup happens only after Init2 has the
				// app id for this host.
				SetPortalConnection(HttpContext.Current.Request.Url.Host);

				string ibn_user = "userlight";
				Mediachase.Ibn.UserLight UT = Mediachase.Ibn.Security.GetUser(UserName, UserPassword);

				if (UT == null) 
				{
					throw new UserNotAuthenticatedException("Exception in user authentication");
				}
        
				// Items.Add throws on an existing key, so any earlier entry is dropped first.
				if (HttpContext.Current.Items.Contains(ibn_user))
					HttpContext.Current.Items.Remove(ibn_user);

				HttpContext.Current.Items.Add(ibn_user, UT);
				// Roles are passed as null, so the principal carries no roles.
				HttpContext.Current.User = new System.Security.Principal.GenericPrincipal(
					new System.Security.Principal.GenericIdentity(UT.Login), null);
			}
			catch (Exception) 
			{
				// Every exception from the try block, including the one thrown above and any
				// database error, is replaced by one with the same message and no inner exception.
				throw new UserNotAuthenticatedException("Exception in user authentication");			
			}
		}

		[WebMethod(Description="Gets the name of the service.")]
		public virtual string GetServiceName()
		{
			return "IBN 4.1 web service";
		}
	}
}
