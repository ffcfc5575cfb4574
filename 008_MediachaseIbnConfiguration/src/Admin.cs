/*
 * Manages the companies of one server whose settings come from InstallationParams. CreateCompany
 * builds a portal database from a script and registers it, GetCompaniesList returns the
 * registrations as XML, and ChangeDomain changes a company's domain. Each step runs through Run,
 * which wraps any failure in IBNConfigurationException with an IBNError naming the step. Steps
 * commit one by one, so an exception stops the sequence with the earlier steps already done.
 * Optional IIS work edits the web site's host header bindings and an imdownload virtual directory
 * through System.DirectoryServices.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.IO;
using System.Text;
using System.Xml;

namespace Mediachase.Ibn.Configuration
{
	/// <summary>
	/// Creates, lists and renames the companies of the server that InstallationParams describes.
	/// Each company has a row in the main database's COMPANIES and its own portal database.
	/// </summary>
	public class Admin : IAdmin
	{
		/// <summary>
		/// Login of the administrator user each new company gets, also used as the local part of
		/// its e-mail address.
		/// </summary>
		public const string AdminLogin = "admin";
		public const string DefaultAdminPassword = "ibn";
		/// <summary>
		/// Read from InstallationParams.ToolsDir and run against each new portal database.
		/// </summary>
		public const string PortalScript = "portal.sql";

		private delegate void Step();

		/// <summary>
		/// Supplies server, database, credentials, paths and IIS settings for every operation.
		/// </summary>
		private InstallationParams m_Params = new InstallationParams();

		#region CreateCompany
		/// <summary>
		/// A null adminPassword gives the administrator DefaultAdminPassword.
		/// </summary>
		public int CreateCompany(string name, string description, string domain, string language, bool imCreate, string adminPassword)
		{
			string mainConnection = ConnectionString(null);
			// Passing 0 as the company to exclude checks the domain against registered companies
			// before anything is created.
			if (DomainUsed(mainConnection, domain, 0))
				throw new IBNConfigurationException(IBNError.CompanyExists, string.Format("Company with domain {0} already exists.", domain));

			// The "N" format gives 32 hex digits without hyphens, so with main database X the
			// portal database is named X_ followed by those digits.
			string appId = Guid.NewGuid().ToString("N");
			string dbName = string.Format("{0}_{1}", m_Params.MC_SQL_DATABASE, appId);
			int companyId = 0;

			Run(IBNError.CreatePortalDB, delegate
			{
				using (SqlConnection con = Open(ConnectionString("master")))
				{
					// Runs in master because the database does not exist yet, then switches to it
					// so the script's objects are created there.
					Execute(con, string.Format("CREATE DATABASE [{0}]", dbName.Replace("]", "]]")));
					con.ChangeDatabase(dbName);
					ExecuteScript(con, m_Params.ToolsDir + PortalScript);
				}
			});

			// SCOPE_IDENTITY() returns the new company_id, which the scheduler step below needs,
			// so this step must run before it.
			Run(IBNError.AddCompanyRecord, delegate
			{
				using (SqlConnection con = Open(mainConnection))
					companyId = Convert.ToInt32(Execute(con, "INSERT INTO COMPANIES (company_name, description, domain, db_name, app_id, language) VALUES (@name, @description, @domain, @db_name, @app_id, @language); SELECT SCOPE_IDENTITY()",
						"@name", name, "@description", description, "@domain", domain, "@db_name", dbName, "@app_id", appId, "@language", language));
			});

			if (m_Params.G_IIS_HEADER)
				Run(IBNError.AddHostHeader, delegate { SetHostHeader(null, domain); });

			// The virtual directory is named after the portal database and created under the
			// site's imdownload directory.
			if (imCreate)
				Run(IBNError.AddVirtualDir, delegate
				{
					DirectoryEntry parent = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}/ROOT/imdownload", m_Params.MC_WEB_SERVER_NUMBER));
					Iis.CreateDir(parent, string.Format(@"{0}imdownload\{1}", m_Params.INSTALLDIR_WEB, dbName), dbName, false, false).CommitChanges();
				});

			Run(IBNError.AddSchedulerRecord, delegate
			{
				using (SqlConnection con = Open(mainConnection))
					Execute(con, "INSERT INTO SCHEDULER (company_id) VALUES (@company_id)", "@company_id", companyId);
			});

			Run(IBNError.AddData, delegate
			{
				// Creates the administrator and its preferences in the new portal database. The
				// preference row gets the smallest TimeZoneId with zero bias and the language
				// whose Locale equals language, and nothing is inserted when no language matches.
				using (SqlConnection con = Open(ConnectionString(dbName)))
				{
					object userId = Execute(con, "INSERT INTO Users (Login, Password, FirstName, LastName, Email, IsActive) VALUES (@Login, @Password, @FirstName, @LastName, @Email, 1); SELECT SCOPE_IDENTITY()",
						"@Login", AdminLogin, "@Password", adminPassword == null ? DefaultAdminPassword : adminPassword,
						"@FirstName", "Administrator", "@LastName", name, "@Email", AdminLogin + "@" + domain);
					Execute(con, "INSERT INTO UserPreferences (UserId, TimeZoneId, LanguageId) SELECT @UserId, (SELECT MIN(TimeZoneId) FROM TimeZones WHERE Bias = 0), LanguageId FROM Languages WHERE Locale = @Language",
						"@UserId", Convert.ToInt32(userId), "@Language", language);
				}
			});

			return companyId;
		}
		#endregion

		#region GetCompaniesList
		/// <summary>
		/// Gives &lt;root&gt;&lt;company&gt; with one element per COMPANIES column &lt;/company&gt;...&lt;/root&gt;.
		/// </summary>
		public void GetCompaniesList(out string xml)
		{
			// Each COMPANIES column becomes a child element named after it, and NULL values become
			// empty text.
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("root");
			doc.AppendChild(root);

			using (SqlConnection con = Open(ConnectionString(null)))
			using (IDataReader reader = new SqlCommand("SELECT company_id, company_name, description, domain, db_name, app_id, language FROM COMPANIES ORDER BY company_id", con).ExecuteReader())
			{
				while (reader.Read())
				{
					XmlElement company = doc.CreateElement("company");
					for (int i = 0; i < reader.FieldCount; i++)
						company.AppendChild(doc.CreateElement(reader.GetName(i))).InnerText = reader[i].ToString();
					root.AppendChild(company);
				}
			}
			xml = doc.OuterXml;
		}
		#endregion

		#region ChangeDomain
		public void ChangeDomain(int companyId, string domain)
		{
			string mainConnection = ConnectionString(null);
			// Excluding the company's own id lets it keep its domain or change only its letter
			// case.
			if (DomainUsed(mainConnection, domain, companyId))
				throw new IBNConfigurationException(IBNError.CompanyExists, string.Format("Company with domain {0} already exists.", domain));

			string oldDomain = null;
			Run(IBNError.AddCompanyRecord, delegate
			{
				using (SqlConnection con = Open(mainConnection))
				{
					// The old domain is read before the update so its binding can be removed. For
					// an unknown companyId it is null, the update changes nothing, and the binding
					// step only adds.
					oldDomain = (string)Execute(con, "SELECT domain FROM COMPANIES WHERE company_id = @company_id", "@company_id", companyId);
					Execute(con, "UPDATE COMPANIES SET domain = @domain WHERE company_id = @company_id", "@domain", domain, "@company_id", companyId);
				}
			});

			if (m_Params.G_IIS_HEADER)
				Run(IBNError.AddHostHeader, delegate { SetHostHeader(oldDomain, domain); });
		}
		#endregion

		#region Helpers
		/// <summary>
		/// IBNConfigurationException passes through unchanged, so a code raised inside a step, such
		/// as Config from ConnectionString, is not replaced by the step's own code.
		/// </summary>
		private static void Run(IBNError error, Step step)
		{
			try
			{
				step();
			}
			catch (IBNConfigurationException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new IBNConfigurationException(error, ex.Message, ex);
			}
		}

		/// <summary>
		/// A null database gives the main database.
		/// </summary>
		private string ConnectionString(string database)
		{
			// Uses SQL Server login credentials from the installation values.
			if (m_Params.MC_SQL_SERVER == null || m_Params.MC_SQL_DATABASE == null)
				throw new IBNConfigurationException(IBNError.Config, "The server's installation values are not in the registry.");
			return string.Format("Data source={0};Initial catalog={1};User Id={2};Password={3}",
				m_Params.MC_SQL_SERVER, database == null ? m_Params.MC_SQL_DATABASE : database, m_Params.MC_SQL_USER, m_Params.MC_SQL_PASSWORD);
		}

		private static SqlConnection Open(string connectionString)
		{
			SqlConnection con = new SqlConnection(connectionString);
			con.Open();
			return con;
		}

		/// <summary>
		/// Domains compare case-insensitively, as host names do.
		/// </summary>
		private static bool DomainUsed(string mainConnection, string domain, int exceptCompanyId)
		{
			// A failure while counting is reported as IBNError.Config.
			object count = null;
			Run(IBNError.Config, delegate
			{
				using (SqlConnection con = Open(mainConnection))
					count = Execute(con, "SELECT COUNT(*) FROM COMPANIES WHERE LOWER(domain) = LOWER(@domain) AND company_id <> @company_id",
						"@domain", domain, "@company_id", exceptCompanyId);
			});
			return Convert.ToInt32(count) > 0;
		}

		/// <summary>
		/// Runs the text with the given name/value pairs as parameters and returns the first
		/// column of the first row, if any.
		/// </summary>
		private static object Execute(SqlConnection con, string text, params object[] parameters)
		{
			SqlCommand cmd = new SqlCommand(text, con);
			// Arguments alternate name and value, e.g. "@domain", d, "@company_id", 5; null values
			// become DBNull.
			for (int i = 0; i < parameters.Length; i += 2)
				cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] == null ? DBNull.Value : parameters[i + 1]);
			// Returns null when the text yields no rows.
			return cmd.ExecuteScalar();
		}

		/// <summary>
		/// Lines holding only GO end a batch.
		/// </summary>
		private static void ExecuteScript(SqlConnection con, string fileName)
		{
			StringBuilder batch = new StringBuilder();
			foreach (string line in File.ReadAllLines(fileName))
			{
				// GO is matched case-insensitively after trimming. Empty batches are skipped, and
				// text after the last GO runs as a final batch.
				if (string.Compare(line.Trim(), "GO", true) == 0)
				{
					if (batch.ToString().Trim().Length > 0)
						Execute(con, batch.ToString());
					batch.Length = 0;
				}
				else
					batch.AppendLine(line);
			}
			if (batch.ToString().Trim().Length > 0)
				Execute(con, batch.ToString());
		}

		/// <summary>
		/// Replaces the old domain's binding on the server's IIS web site by the new one.
		/// </summary>
		private void SetHostHeader(string oldDomain, string domain)
		{
			// Bindings use the IIS form IP:port:host, here all addresses on port 80; a null
			// oldDomain only adds the new binding.
			DirectoryEntry site = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}", m_Params.MC_WEB_SERVER_NUMBER));
			PropertyValueCollection bindings = site.Properties["ServerBindings"];
			if (oldDomain != null)
				bindings.Remove(":80:" + oldDomain);
			bindings.Add(":80:" + domain);
			site.CommitChanges();
		}
		#endregion
	}
}
