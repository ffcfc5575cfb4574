/*
 * Exposes a web service that authenticates a portal user and returns either report entry point
 * names or DataSets built by configured entry point modules. Each call first resolves the caller's
 * portal database from the request host and checks the login. It then passes the portal connection
 * string, main database name and the user's time zone and language ids as name-value parameters to
 * a shared configuration object read from the entryPointModules section. Filter and deep strings
 * are parsed into a DataSetBuilderParams before the data request. Security keeps the current
 * portal connection per thread, so it must be set before DBUser and UserLight run their stored
 * procedures.
 */
using System;
using System.Collections; 
using System.Configuration; 
using System.Collections.Specialized;
using System.ComponentModel; 
using System.Data;
using System.Data.SqlClient;
using System.Web; 
using System.Web.Caching; 
using System.Web.Services; 
using System.Xml; 
using System.Text.RegularExpressions;

namespace Mediachase.Ibn 
{ 
	public class ReportDataSource : System.Web.Services.WebService 
	{ 
		/// <summary>
		/// Loaded once from the entryPointModules configuration section and shared by every
		/// instance of the service; the constructor's lock lets only one thread at a time check and
		/// assign it.
		/// </summary>
		private static ReportDataSourceConfiguration _config = null;

		private System.ComponentModel.IContainer components = null;

		public ReportDataSource() 
		{ 
			InitializeComponent(); 
			lock(typeof(ReportDataSource)) 
			{ 
				// Initialize Class fields 
				if (_config == null)
					_config = (ReportDataSourceConfiguration)ConfigurationSettings.GetConfig("entryPointModules"); 
			} 
		}

		private void InitializeComponent() 
		{}

		protected override void Dispose(bool disposing) 
		{ 
			if(disposing && components != null) 
			{ 
				components.Dispose(); 
			} 
			base.Dispose(disposing); 
		}

		/// <summary>
		/// Sets this thread's portal connection from the request host, then checks the credentials;
		/// any failure, whether no user was found or the login was rejected, surfaces as the same
		/// generic exception, so the caller cannot tell which step failed.
		/// </summary>
		private UserLight Authenticate(string userName, string userPassword)
		{
			try
			{
				Mediachase.Ibn.Security.SetPortalConnection(HttpContext.Current.Request.Url.Host); 
				UserLight user = Mediachase.Ibn.Security.GetUser(userName, userPassword);
				if (user == null)
					throw new Exception("Exception in user authentication"); 

				return user;
			}
			catch
			{
				throw new Exception("Exception in user authentication");
				
			}
		}


		[ WebMethod ] 
		public string[] GetEntryPoints(string login, string password)
		{
			try
			{
				// Called for its side effect of setting the per-thread portal connection read
				// below; the returned user is not needed here.
				Authenticate(login, password);

				NameValueCollection parameters = new NameValueCollection();
				//get entryPoints 
				parameters["PortalConnectionString"] = Mediachase.Ibn.Security.PortalConnection; 
				return _config.GetEntryPoints(parameters);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		} 

		/// <summary>
		/// Takes builder parameters already structured by the caller, unlike GetDataSet2, which
		/// parses them from strings.
		/// </summary>
		[ WebMethod ] 
		public DataSet GetDataSet(string login, string password, string entryPoint, DataSetBuilderParams dsparams) 
		{
			// Must run first, because it sets the portal connection and main database name read on
			// the following lines.
			UserLight user = Authenticate(login, password); 

			NameValueCollection parameters = new NameValueCollection(); 
			parameters["PortalConnectionString"] = Mediachase.Ibn.Security.PortalConnection;
			parameters["TimeZoneId"] = user.TimeZoneId.ToString();
			parameters["LanguageId"] = user.LanguageId.ToString();
			parameters["MainDB"] = Mediachase.Ibn.Security.MainDB;
			return _config.GetDataSet(entryPoint, dsparams, parameters); 
		}

		/// <summary>
		/// Same as GetDataSet, except the DataSetBuilderParams are parsed from a filter string and
		/// a deep string; DL forms of the deep string need the entry point and parameters to find
		/// the root table.
		/// </summary>
		[ WebMethod ] 
		public DataSet GetDataSet2(string login, string password, string entryPoint, string filters, string deeps) 
		{

			try
			{
				UserLight user = Authenticate(login, password); 

				NameValueCollection parameters = new NameValueCollection(); 
				parameters["PortalConnectionString"] = Mediachase.Ibn.Security.PortalConnection;
				parameters["TimeZoneId"] = user.TimeZoneId.ToString();
				parameters["LanguageId"] = user.LanguageId.ToString();
				parameters["MainDB"] = Mediachase.Ibn.Security.MainDB;
				return _config.GetDataSet(entryPoint, CreateDataSetBuilderParams(filters, deeps, entryPoint, parameters), parameters);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		// parse the provided filters 
		protected DataSetBuilderParams CreateDataSetBuilderParams(string filters, string deeps) 
		{ 
			DataSetBuilderParams retVal = new DataSetBuilderParams(); 
			// parse filters 
			String felementPattern = @"(?<felement>((\x28[^\x29]*\x29)|(\x5B[^\x5D]*\x5D)|(\x27[^\x27]*\x27)|[^,])*)"; 
			// Splits filters at commas outside parentheses, square brackets and single quotes; for
			// example "a=1, b in (1,2), c like 'x,y'" yields three elements. The pattern also
			// matches empty strings, which the Empty check drops.
			Regex rg = new Regex(felementPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline); 
			foreach (Match m in rg.Matches(filters)) 
			{ 
				string strFilter = m.Groups["felement"].Value.Trim(); 
				// we have found possible filter 
				if (strFilter != string.Empty) { 
					retVal.Filters.Add(FilterElement.Parse(strFilter)); 
				} 
			} 

			return retVal; 
		}
		/// <summary>
		/// Builds filters as the two-argument overload does, then reads one deep specification:
		/// either a DL or DLD form that walks the entry point's table hierarchy, or a list form
		/// that names tables explicitly.
		/// </summary>
		protected DataSetBuilderParams CreateDataSetBuilderParams(string filters, string deeps, string entryPoint, NameValueCollection parameters) 
		{
			DataSetBuilderParams retVal = new DataSetBuilderParams();

			// parse filters 
			String felementPattern = @"(?<felement>((\x28[^\x29]*\x29)|(\x5B[^\x5D]*\x5D)|(\x27[^\x27]*\x27)|[^,])*)"; 
			Regex rg = new Regex(felementPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline); 
			foreach (Match m in rg.Matches(filters)) 
			{ 
				string strFilter = m.Groups["felement"].Value.Trim(); 
				// we have found possible filter 
				if (strFilter != string.Empty) { 
					retVal.Filters.Add(FilterElement.Parse(strFilter)); 
				} 
			} 


			// parse deeps reference 
			string deepElementPattern = @"(?<deep>deep\x20*=\x20*)?(?<value>.*)"; 
			// Strips an optional "deep =" prefix, with spaces allowed around the equals sign:
			// "deep = DL2info" leaves "DL2info", and a string without the prefix is taken whole.
			Match m_deep = Regex.Match(deeps, deepElementPattern); 
			string firstDeepValue = null; 
			try 
			{ 
				firstDeepValue = m_deep.Groups["value"].Value.Trim(); 
			} 	
			catch 
			{ 
				throw new ArgumentException("Invalid argument!", "Deep value"); 
			} 

			// An empty or all-blank deep string adds no deep elements.
			if (firstDeepValue != string.Empty) 
			{
				//If deep==dl check 'DL' deeps collection
				if  (firstDeepValue.ToUpper().StartsWith("DL"))
				{
					// get DataTableInfo - it should contain all hierarchical information 
					DataTableInfo rootDataTableInfo = _config.GetRootTableInfo(entryPoint, parameters); 
					// parse deeps 
					string deepPattern = @"(?<type>DL[D]?)(?<level>[0-9]|[nN])(?<mode>info|fullinfo|metafield|none)"; 
					// The pattern takes DL or DLD, then a single digit or n as the level, then a
					// mode, so "DLD3fullinfo" gives type DLD, level 3 and mode fullinfo.
					string deeptype = Regex.Match(firstDeepValue, deepPattern, RegexOptions.IgnoreCase).Groups["type"].Value;
					// The level letter n or N gives every level below the root.
					string levelValue = Regex.Match(firstDeepValue, deepPattern, RegexOptions.IgnoreCase).Groups["level"].Value;
					// int.MaxValue means the recursion stops only where the hierarchy runs out of
					// child tables.
					int level = levelValue.ToUpper() == "N" ? int.MaxValue : int.Parse(levelValue);
					string mode = Regex.Match(firstDeepValue, deepPattern, RegexOptions.IgnoreCase).Groups["mode"].Value;
					// DL applies the same mode to the root and to every table down to the given
					// depth: DL1info marks the root and its direct children as Info.
					if (deeptype.ToUpper()=="DL")
					{
						ApplyDeepRecursive(mode, level, rootDataTableInfo, retVal);
					}
					else
					{
						// DLD gives the root the requested mode; a none mode is rejected with
						// ArgumentException.
						DeepElement de = new DeepElement( rootDataTableInfo.TableName, (DeepLevel)Enum.Parse(typeof(DeepLevel), mode,true));
						if (de.Level == DeepLevel.None) throw new ArgumentException("Invalid argument!", "Deep value");
						retVal.Deeps.Add(de);
						// Uses the enum's numeric values: FullInfo (2) gives Info (1), Info (1)
						// gives None (0); MetaField (4) gives FullInfo.
						string applyDeeplevel = de.Level == DeepLevel.MetaField ? DeepLevel.FullInfo.ToString() : Enum.GetName(typeof(DeepLevel), (int)de.Level - 1);
						// Level 0 keeps only the root. Otherwise descendants start one level down,
						// and the reduced mode is computed once for all of them. DLD2fullinfo
						// therefore marks the root FullInfo and both children and grandchildren
						// Info, while DLD1info gives the children None.
						if (level != 0)
						{
							foreach (DataTableInfo dti in rootDataTableInfo.ChildTables)
							{
								ApplyDeepRecursive(applyDeeplevel, level-1, dti, retVal);
							}
						}
					}
					
				}
				else
				{
				// List form, for example "info(Task, Project);fullinfo(Issue)", gives one
				// DeepElement per comma-separated table name.
				Regex r = new Regex(@"(?<mode>info|fullinfo|metafield|none)\((?<value>[\x20\w,]*)\);?", RegexOptions.IgnoreCase);
				foreach (Match m in r.Matches(firstDeepValue))
				{
					string mode = m.Groups["mode"].Value;
					string value = m.Groups["value"].Value;
					// Mode names parse case-insensitively into DeepLevel; an empty group such as
					// info() still yields one element with an empty table name.
					string[] tableNames = value.Split(",".ToCharArray());
					foreach (string item in tableNames)
					{
						retVal.Deeps.Add(new DeepElement(item.Trim(), (DeepLevel)Enum.Parse(typeof(DeepLevel), mode,true)));
					}
				}
				}

			} 
			return retVal; 
		}
		/// <summary>
		/// Adds dti at the given mode, then recurses into each child with one level less, so level
		/// 0 adds only dti and level 2 covers three generations. The mode string must parse
		/// case-insensitively as a DeepLevel name.
		/// </summary>
		public void ApplyDeepRecursive(string mode, int level, DataTableInfo dti, DataSetBuilderParams retVal)
		{
			retVal.Deeps.Add(new DeepElement(dti.TableName, (DeepLevel)Enum.Parse(typeof(DeepLevel), mode, true)));
			if (level == 0) return;
			foreach (DataTableInfo d in dti.ChildTables)
			{
				ApplyDeepRecursive(mode, level-1, d, retVal);
			}
		}
	}

	/// <summary>
	/// Holds the control registrations read from configuration and hands each request to an
	/// IbnPortalModulesWrapper chosen by portal connection string, so one service can serve several
	/// portal databases.
	/// </summary>
	public class ReportDataSourceConfiguration 
	{ 
		//Hash - referent for registred controls 
		private Hashtable _controlHash = new Hashtable(); 
		//Hash - referent for registred modules 
		private Hashtable _modulesHash = new Hashtable(); 
		public ReportDataSourceConfiguration() 
		{ 
		} 

		/// <summary>
		/// Hashtable.Add throws on a duplicate key, so a section that adds the same name twice
		/// without a remove in between fails while it is being read.
		/// </summary>
		internal void Add(string name, string type)
		{ 
			_controlHash.Add(name, type); 
		}

		/// <summary>
		/// Drops the name both from the registrations and from each wrapper held in the module
		/// table.
		/// </summary>
		internal void Remove(string name) 
		{ 
			// remove from control hash 
			_controlHash.Remove(name); 
			// remove from module hash 
			foreach (IbnPortalModulesWrapper epm in _modulesHash.Values) 
			{ 
				epm.Remove(name); 
			} 
		}

		internal void Clear()
		{ 
			_controlHash.Clear(); 
			_modulesHash.Clear(); 
		}

		/// <summary>
		/// Looks up the wrapper for the request's portal connection string; when none is in the
		/// table, a new wrapper is created and initialized from the registered controls and these
		/// parameters.
		/// </summary>
		private IbnPortalModulesWrapper GetEntryPointModules(NameValueCollection parameters)
		{
			// provide support for many connections 
			string portalConnectionString = parameters["PortalConnectionString"]; 
			IbnPortalModulesWrapper ibnModule = (IbnPortalModulesWrapper)_modulesHash[portalConnectionString]; 
			// initialize EntryPointModules dependently on connection string 
			if (ibnModule == null) 
			{ 
				ibnModule = new IbnPortalModulesWrapper(); 
				ibnModule.Init(_controlHash, parameters); 
			}
			return ibnModule;
		}

		public string[] GetEntryPoints(NameValueCollection parameters) 
		{ 
			return GetEntryPointModules(parameters).GetEntryPoints();
		}
		public DataSet GetDataSet(string entryPoint, DataSetBuilderParams dsparams, NameValueCollection parameters) 
		{ 
			return GetEntryPointModules(parameters).GetDataSet(entryPoint, dsparams, parameters);
		}

		/// <summary> 
		/// Depending on the incoming entryPoint, we should create 
		/// DataTableInfo with the hierarchical information 
		/// </summary> 
		/// <param name="entryPoint"></param> 
		/// <param name="parameters"></param> 
		/// <returns></returns> 
		public DataTableInfo GetRootTableInfo(string entryPoint, NameValueCollection parameters) 
		{ 
			return GetEntryPointModules(parameters).GetRootTableInfo(entryPoint);
		}
	}

	public class ReportDataSourceConfigurationHandle : IConfigurationSectionHandler { 
		public ReportDataSourceConfigurationHandle() 
		{ 
		} 

		#region IConfigurationSectionHandler Members 
		/// <summary>
		/// Applies add, remove and clear elements in document order, so a clear discards every
		/// earlier add; other child nodes are ignored. Add reads the name and type attributes, and
		/// remove reads the name attribute.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section) { 
			ReportDataSourceConfiguration configuration = new ReportDataSourceConfiguration(); 
			foreach(XmlNode node in section.ChildNodes) { 
				if (node.Name == "add" ) { 
					// add control to list 
					configuration.Add(node.Attributes["name"].Value, node.Attributes["type"].Value);
				} else if (node.Name == "remove" ) { 
					// remove control from list 
					configuration.Remove(node.Attributes["name"].Value); 
				} else if (node.Name == "clear") { 
					// clear all controls 
					configuration.Clear(); 
				} 
			} 
			return configuration; 
		} 
		#endregion 
	}

	/// <summary> 
	/// Класс содержит Datareader'ы для работы с данными пользователя 
	/// </summary> 
	internal class DBUser {
		/// <summary>
		/// Every stored procedure here runs against Security.PortalConnection, which is empty until
		/// SetPortalConnection has run on the same thread.
		/// </summary>
		public static IDataReader GetUserInfoByLogin(string Login)
		{
			return Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteReader (Mediachase.Ibn.Security.PortalConnection, CommandType.StoredProcedure, "UserGetInfoByLogin",
				new SqlParameter("@Login", Login)
				); 
		} 

		// возвращает preferences 
		public static IDataReader GetUserPreferences(int UserId) { 
			return Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteReader (Mediachase.Ibn.Security.PortalConnection, CommandType.StoredProcedure, "UserPreferencesGet",
				new SqlParameter("@UserId", UserId)
				); 
		} 

		/// <summary>
		/// The time zone id comes back through the output parameter, not a result set.
		/// </summary>
		public static int GetTimeZoneByBias(int Bias)
		{
			SqlParameter sqlParam = new SqlParameter("@retVal", SqlDbType.Int);
			sqlParam.Direction = ParameterDirection.Output;

			Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteNonQuery (Mediachase.Ibn.Security.PortalConnection, CommandType.StoredProcedure, "TimeZoneGetByBias",
				new SqlParameter("@Bias", Bias), 
				sqlParam
				);
			return (int)sqlParam.Value;
		}

		/// <summary>
		/// Returns the procedure's output value: a user id, or a negative code that
		/// Security.UserLogin turns into an exception.
		/// </summary>
		public static int UserLogin(string Login, string Password)
		{
			SqlParameter sqlParam = new SqlParameter("@retVal", SqlDbType.Int);
			sqlParam.Direction = ParameterDirection.Output;

			Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteNonQuery (Mediachase.Ibn.Security.PortalConnection, CommandType.StoredProcedure, "UserLogin",
				new SqlParameter("@Login", Login), 
				new SqlParameter("@Password", Password),
				sqlParam
				);
			return (int)sqlParam.Value;
		}

		public static IDataReader GetUserInfo(int UserId)
		{
			return Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteReader (Mediachase.Ibn.Security.PortalConnection, CommandType.StoredProcedure, "UserGet",
				new SqlParameter("@PrincipalId", UserId)
				); 
		} 
	}

	/// <summary> 
	/// Пользовательские настройки 
	/// </summary> 
	public class UserLight { 
		#region  variables and properties 
		internal int m_UserID = 0; 
		internal int m_TimeZoneId = 0;
		/// <summary>
		/// Stays 0 when the user has no preferences row; only the time zone gets a fallback.
		/// </summary>
		internal int m_LanguageId = 0;
		// Login 
		internal string m_Login = null; 
		// TimeZone 
		public int TimeZoneId
		{
			get { return m_TimeZoneId; }
		}
		// LanguageId 
		public int LanguageId 
		{ 
			get { return m_LanguageId; } 
		}

		// Login 
		public string Login 
		{ 
			get { return m_Login; } 
		}
		#endregion 

		// создает объект из логина 
		public static UserLight Load(string Login)
		{
			using (IDataReader reader = DBUser.GetUserInfoByLogin(Login))
				return UserLight.Load(reader);
		}

		// создает объект из идентификатора пользователя 
		public static UserLight Load(int UserId)
		{
			using (IDataReader reader = DBUser.GetUserInfo(UserId))
				return UserLight.Load(reader);
		}

		// gets TimeZoneId by Bias
		public static int GetTimeZoneByBias(int Bias)
		{
			int res = DBUser.GetTimeZoneByBias(Bias);
			// Any result of 0 or below becomes 0.
			if (res<=0) res = 0;
			return res;
		}

		// создает экземпляр объекта из считывателя
		public static UserLight Load(IDataReader reader)
		{
			UserLight user = null;
			// Returns null when the reader has no row. The user reader is closed before the
			// preferences query opens a second one.
			if(reader.Read())
			{
				user = new UserLight();
				user.m_UserID = (int)reader["UserId"];
				user.m_Login = reader["Login"].ToString();
				reader.Close();

				using (IDataReader preferenceReader = DBUser.GetUserPreferences(user.m_UserID))
				{
					// Without a preferences row, the time zone comes from the server's current UTC
					// offset in whole hours, negated into a bias: a UTC+3 server looks up bias -3.
					if(preferenceReader.Read())
					{
						user.m_TimeZoneId = (int)preferenceReader["TimeZoneId"];
						user.m_LanguageId = (int)preferenceReader["LanguageId"];
					}
					else
						user.m_TimeZoneId = UserLight.GetTimeZoneByBias(-System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours);
				}
			}
			return user;
		}
	}

	/// <summary> 
	/// Класс содержит основные функции проверки прав 
	/// </summary> 
	public class Security 
	{ 
		/// <summary> 
		/// Ссылка на инициализированный портал. 
		/// </summary> 
		[ThreadStatic]
		private static string _portalConnection;
		/// <summary>
		/// Per-thread value, so each request thread sees the portal it set itself; it reads as
		/// empty until SetPortalConnection runs on that thread.
		/// </summary>
		public static string PortalConnection 
		{ 
			get { return _portalConnection == null ? string.Empty : _portalConnection; } 
		} 

		// Main Portal Database Name 
		private static string _mainDBName = string.Empty;
		/// <summary>
		/// Unlike the portal connection, this is one static value shared by all threads and
		/// overwritten by each SetPortalConnection call.
		/// </summary>
		public static string MainDB 
		{ 
			get { return _mainDBName; } 
		}

		/// <summary>
		/// Everything from the first @ onward is dropped before checking, so "name@host" logs in as
		/// "name". Load returns null if no user row matches the id.
		/// </summary>
		public static UserLight GetUser(string login, string password)
		{
			if (login.IndexOf("@")>=0)
				login = login.Substring(0,login.IndexOf("@"));
			int userId = UserLogin(login, password);
			return UserLight.Load(userId); 
		} 

		// try to authentificate user 
		public static int UserLogin(string login, string password) 
		{ 
			if (login.IndexOf("@")>=0)
				login = login.Substring(0,login.IndexOf("@"));
			int userId = DBUser.UserLogin(login, password);

			// Each negative code from the login procedure maps to a distinct exception; any other
			// value, including 0, is returned as a user id.
			switch(userId)
			{
			case -1:
				throw new Exception("Invalid Account");
			case -2:
				throw new Exception("Invalid Password");
			case -3:
				throw new Exception("Not Active Account");
			case -4:
				throw new Exception("External Or Pending Account");
			default:
				return userId;
			}
		} 

		private const string sInitialCatalog = "initial catalog=";
		private const string sDatabase = "database=";

		/// <summary>
		/// Finds the database key case-insensitively, trying "initial catalog=" before "database=",
		/// and records its value as the main database name. It then replaces that value with the
		/// portal database looked up for the domain. For "server=s;Initial Catalog=Main;uid=u",
		/// MainDB becomes "Main" and the result is "server=s;Initial Catalog=" + db_name +
		/// ";uid=u".
		/// </summary>
		public static void SetPortalConnection(string domain) 
		{
			string connection = ConfigurationSettings.AppSettings["ConnectionString"];
			string connL = connection.ToLower();
			
			// init main db name 
			string sDB = sInitialCatalog;
			int iName = connL.IndexOf(sDB);

			if (iName<0)
			{
				sDB = sDatabase;
				iName = connL.IndexOf(sDB);
			}

			if (iName<0)
				throw new Exception("Invalid connection string.");

			iName = (iName + sDB.Length);
			int iEnd = connL.IndexOf(';', iName); 
			// Without a following semicolon the value runs to the end of the string.
			if (iEnd<0) iEnd = connL.Length;
			// Positions are found in the lowercased copy but the name is cut from the original
			// string, keeping its case.
			_mainDBName = connection.Substring(iName, iEnd - iName);
			
			// get portal db_name 
			string db_name = (string) Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteScalar(connection, CommandType.Text, "SELECT db_name FROM COMPANIES WHERE domain=@domain", 
				new SqlParameter("@domain", domain)); 

			_portalConnection = connection.Substring(0, iName) + db_name + connection.Substring(iEnd);
		} 
	} 
}
