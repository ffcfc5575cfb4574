/*
 * Describes the Users entry point as a tree of table infos and fills a DataSet from it. Init
 * stores the portal connection string, which GetDataSet needs afterwards. Each GetDataSet call
 * loads the XSD schema from the assembly's resources, builds the table tree anew and hands both to
 * a new DataSetBuilder. The builder also gets the caller's TimeZoneId and the filters.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;

using Mediachase.MetaDataPlus;

namespace Mediachase.Ibn
{
	/// <summary>
	/// Entry point "Users": the portal's users with their preferences as child rows, extended by
	/// the meta class UserExtra. The DataSet schema is UsersEntryPointModule.xsd.
	/// </summary>
	public class UsersEntryPointModule : IDataSetBuilderEntryPointModule
	{
		private const string EntryPoint = "Users";
		private string _connectionString = String.Empty;

		public UsersEntryPointModule()
		{
		}

		public void Init(NameValueCollection parameters)
		{
			_connectionString = parameters["PortalConnectionString"];
		}

		public string[] GetEntryPoints()
		{
			return new string[] { EntryPoint };
		}

		public bool ContainsEntryPoint(string entryPoint)
		{
			// Entry point names match ignoring case.
			return String.Compare(entryPoint, EntryPoint, true) == 0;
		}

		public DataTableInfo GetRootTableInfo(string entryPoint)
		{
			// The <%=...%> markers are left for DataSetBuilder to fill. The Filters slot fits
			// FilterElement.GetFilterString, whose "1=1" keeps the WHERE valid when no filter
			// applies.
			DataTableInfo preferences = new DataTableInfo("Preferences", "UserPreferences", "UserId",
				"SELECT <%=Columns%> FROM UserPreferences WHERE (<%=Filters%>) AND (<%=ParentTableRef%>)",
				null,
				new ColumnInfo[] {
					new ColumnInfo("UserId", "UserId", ColumnType.PrimaryKey),
					new ColumnInfo("TimeZoneId", "TimeZoneId", ColumnType.Info),
					new ColumnInfo("LanguageId", "LanguageId")
				},
				null);
			// The FROM clause and every column expression use the alias u, and SqlTableAlias below
			// is set to the same alias.
			DataTableInfo users = new DataTableInfo("Users", "Users", null,
				"SELECT <%=Columns%> FROM Users u <%=MetaTableJoin%> WHERE (<%=Filters%>) AND (<%=ParentTableRef%>)",
				new string[] { "UserExtra" },
				new ColumnInfo[] {
					new ColumnInfo("UserId", "u.UserId", ColumnType.PrimaryKey),
					new ColumnInfo("Login", "u.Login", ColumnType.Info),
					new ColumnInfo("FirstName", "u.FirstName", ColumnType.Info),
					new ColumnInfo("LastName", "u.LastName", ColumnType.Info),
					new ColumnInfo("Email", "u.Email"),
					new ColumnInfo("IsActive", "u.IsActive")
				},
				new DataTableInfo[] { preferences });
			users.SqlTableAlias = "u";
			return users;
		}

		public DataSet GetDataSet(string entryPoint, DataSetBuilderParams dsparams, NameValueCollection parameters)
		{
			// ConnectionString is a static member, so this setting is shared by all other
			// MetaDataContext users in the process.
			MetaDataContext.ConnectionString = _connectionString;
			DataSet schema = new DataSet();
			// The resource must be embedded under exactly this name, with no namespace prefix.
			using (Stream stream = typeof(UsersEntryPointModule).Assembly.GetManifestResourceStream("UsersEntryPointModule.xsd"))
			{
				schema.ReadXmlSchema(stream);
			}
			DataSetBuilder builder = new DataSetBuilder(GetRootTableInfo(entryPoint), schema, _connectionString);
			builder.ConvertDateToUTC = true;
			builder.ConvertMetaDateToUTC = true;
			// The value is copied from the request parameters on each call, so different callers
			// can pass different time zones.
			builder.CustomActiveMarkers["TimeZoneId"] = parameters["TimeZoneId"];
			return builder.FillDataSet(dsparams);
		}
	}
}
