namespace Mediachase.IBN.Business
{
	using System;
	using System.Data.SqlClient;

	/// <summary>
	/// Selects the company whose portal database the business classes and Mediachase.Ibn.Security
	/// use for the rest of the request.
	/// </summary>
	public class Configuration
	{
		public static void Init2(string appId)
		{
			string connection = System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"];
			string domain;
			using (SqlConnection conn = new SqlConnection(connection))
			using (SqlCommand cmd = new SqlCommand("SELECT domain FROM COMPANIES WHERE app_id=@app_id", conn))
			{
				cmd.Parameters.Add(new SqlParameter("@app_id", (object)appId ?? DBNull.Value));
				conn.Open();
				domain = cmd.ExecuteScalar() as string;
			}
			if (domain == null)
				throw new Exception("Unknown company.");

			Mediachase.Ibn.Security.SetPortalConnection(domain);
		}
	}
}
