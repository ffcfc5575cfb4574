/*
 * Stores documents and calendar entries through shared helpers. Each object is a row in Documents
 * or Events, and its categories, resources, files and timesheet rows sit in shared tables keyed by
 * ObjectTypeId and ObjectId. Every query opens its own connection to
 * Mediachase.Ibn.Security.PortalConnection, so a company must be selected before the first call.
 * Consecutive calls run as separate statements. Create and Update build their column lists from
 * the names of the parameters passed in, so a caller picks columns by naming parameters after them
 * with a leading @.
 */
namespace Mediachase.IBN.Business
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;
	using System.IO;
	using System.Web;
	using Mediachase.Ibn.ObjectModel;

	/// <summary>
	/// The numeric values are stored as ObjectTypeId in the shared tables, so existing rows depend
	/// on them staying the same.
	/// </summary>
	internal enum ObjectTypes
	{
		Document = 1,
		CalendarEntry = 2
	}

	/// <summary>
	/// What documents and calendar entries keep alike in the current company's portal database:
	/// their own row, general categories, resources, attached files and timesheet entries.
	/// </summary>
	internal class BusinessObject
	{
		/// <summary>
		/// Any value other than Document maps to the Events table, and Key follows the same split.
		/// </summary>
		private static string Table(ObjectTypes type)
		{
			return type == ObjectTypes.Document ? "Documents" : "Events";
		}

		private static string Key(ObjectTypes type)
		{
			return type == ObjectTypes.Document ? "DocumentId" : "EventId";
		}

		/// <summary>
		/// Null becomes DBNull.Value, so a null argument is written as SQL NULL rather than leaving
		/// the parameter without a value.
		/// </summary>
		internal static SqlParameter Param(string name, object value)
		{
			return new SqlParameter(name, value == null ? DBNull.Value : value);
		}

		private static SqlCommand Command(SqlConnection conn, string text, SqlParameter[] parameters)
		{
			SqlCommand cmd = new SqlCommand(text, conn);
			cmd.Parameters.AddRange(parameters);
			return cmd;
		}

		/// <summary>
		/// Returns the first column of the first row, or null when the command yields no rows.
		/// </summary>
		internal static object ExecuteScalar(CommandType type, string text, params SqlParameter[] parameters)
		{
			using (SqlConnection conn = new SqlConnection(Mediachase.Ibn.Security.PortalConnection))
			using (SqlCommand cmd = Command(conn, text, parameters))
			{
				cmd.CommandType = type;
				conn.Open();
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// The whole result is loaded into the DataTable before the connection closes, so the table
		/// stays usable after the call.
		/// </summary>
		internal static DataTable Select(CommandType type, string text, params SqlParameter[] parameters)
		{
			using (SqlConnection conn = new SqlConnection(Mediachase.Ibn.Security.PortalConnection))
			using (SqlCommand cmd = Command(conn, text, parameters))
			{
				cmd.CommandType = type;
				conn.Open();
				DataTable table = new DataTable();
				using (SqlDataReader reader = cmd.ExecuteReader())
					table.Load(reader);
				return table;
			}
		}

		internal static void Execute(string text, params SqlParameter[] parameters)
		{
			ExecuteScalar(CommandType.Text, text, parameters);
		}

		/// <summary>
		/// The user Authenticate signed in for this request.
		/// </summary>
		internal static int CurrentUserId
		{
			get
			{
				// Takes the light user object stored under "userlight" for this request and looks
				// up its UserId by login, reading the first row returned; this needs a current
				// HttpContext.
				Mediachase.Ibn.UserLight user = (Mediachase.Ibn.UserLight)HttpContext.Current.Items["userlight"];
				DataTable table = Select(CommandType.StoredProcedure, "UserGetInfoByLogin", Param("@Login", user.Login));
				return (int)table.Rows[0]["UserId"];
			}
		}

		internal static int Create(ObjectTypes type, DateTime creationDate, params SqlParameter[] values)
		{
			string columns = "CreationDate, CreatorId";
			string names = "@CreationDate, @CreatorId";
			foreach (SqlParameter p in values)
			{
				columns += ", " + p.ParameterName.Substring(1);
				names += ", " + p.ParameterName;
			}
			ArrayList parameters = new ArrayList(values);
			parameters.Add(Param("@CreationDate", creationDate));
			parameters.Add(Param("@CreatorId", CurrentUserId));
			return Convert.ToInt32(ExecuteScalar(CommandType.Text, "INSERT INTO " + Table(type) + " (" + columns + ") VALUES (" + names + "); SELECT SCOPE_IDENTITY()",
				(SqlParameter[])parameters.ToArray(typeof(SqlParameter))));
		}

		internal static void Update(ObjectTypes type, int objectId, params SqlParameter[] values)
		{
			string set = "";
			foreach (SqlParameter p in values)
				set += (set == "" ? "" : ", ") + p.ParameterName.Substring(1) + "=" + p.ParameterName;
			ArrayList parameters = new ArrayList(values);
			parameters.Add(Param("@ObjectId", objectId));
			Execute("UPDATE " + Table(type) + " SET " + set + " WHERE " + Key(type) + "=@ObjectId",
				(SqlParameter[])parameters.ToArray(typeof(SqlParameter)));
		}

		/// <summary>
		/// Child rows are deleted before the object's own row: Timesheets only when asked, then
		/// ObjectCategories, ObjectResources and ObjectFiles.
		/// </summary>
		internal static void Delete(ObjectTypes type, int objectId, bool deleteTimeSheet)
		{
			string where = " WHERE ObjectTypeId=@ObjectTypeId AND ObjectId=@ObjectId";
			if (deleteTimeSheet)
				Execute("DELETE FROM Timesheets" + where, Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId));
			foreach (string table in new string[] { "ObjectCategories", "ObjectResources", "ObjectFiles" })
				Execute("DELETE FROM " + table + where, Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId));
			Execute("DELETE FROM " + Table(type) + " WHERE " + Key(type) + "=@ObjectId", Param("@ObjectId", objectId));
		}

		/// <summary>
		/// With Set, all categories are cleared first, so a null list leaves none; with Add or
		/// Remove, a null list changes nothing.
		/// </summary>
		internal static void UpdateCategories(ObjectTypes type, ListAction action, int objectId, ArrayList categories)
		{
			string where = " WHERE ObjectTypeId=@ObjectTypeId AND ObjectId=@ObjectId";
			if (action == ListAction.Set)
				Execute("DELETE FROM ObjectCategories" + where, Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId));
			if (categories == null)
				return;
			foreach (object item in categories)
			{
				int categoryId = Convert.ToInt32(item);
				// Deleting the pair before inserting keeps one row per category. Add of [4, 4]
				// deletes and inserts 4 twice and ends with a single row, while Remove stops after
				// the delete.
				Execute("DELETE FROM ObjectCategories" + where + " AND CategoryId=@CategoryId",
					Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId), Param("@CategoryId", categoryId));
				if (action != ListAction.Remove)
					Execute("INSERT INTO ObjectCategories (ObjectTypeId, ObjectId, CategoryId) VALUES (@ObjectTypeId, @ObjectId, @CategoryId)",
						Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId), Param("@CategoryId", categoryId));
			}
		}

		/// <summary>
		/// New resources start as ResourceState.Waiting until the principal replies.
		/// </summary>
		internal static void AddResource(ObjectTypes type, int objectId, int principalId)
		{
			Execute("INSERT INTO ObjectResources (ObjectTypeId, ObjectId, PrincipalId, State) VALUES (@ObjectTypeId, @ObjectId, @PrincipalId, @State)",
				Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId), Param("@PrincipalId", principalId), Param("@State", (int)ResourceState.Waiting));
		}

		/// <summary>
		/// Makes the principals of the table's PrincipalId column the resources: principals kept
		/// keep their answer, new ones wait for it.
		/// </summary>
		internal static void UpdateResources(ObjectTypes type, int objectId, DataTable resources)
		{
			ArrayList principals = new ArrayList();
			foreach (DataRow row in resources.Rows)
				principals.Add(Convert.ToInt32(row["PrincipalId"]));

			// Compares stored principals with the wanted ones: wanted {1, 2} against stored {2, 3}
			// deletes 3, keeps 2 with its state and adds 1.
			DataTable current = Select(CommandType.Text, "SELECT PrincipalId FROM ObjectResources WHERE ObjectTypeId=@ObjectTypeId AND ObjectId=@ObjectId",
				Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId));
			foreach (DataRow row in current.Rows)
			{
				int principalId = Convert.ToInt32(row["PrincipalId"]);
				if (principals.Contains(principalId))
					principals.Remove(principalId);
				else
					Execute("DELETE FROM ObjectResources WHERE ObjectTypeId=@ObjectTypeId AND ObjectId=@ObjectId AND PrincipalId=@PrincipalId",
						Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId), Param("@PrincipalId", principalId));
			}
			// Only wanted principals that were not already stored are left in the list at this
			// point.
			foreach (int principalId in principals)
				AddResource(type, objectId, principalId);
		}

		/// <summary>
		/// Changes only the current user's resource row; if that user is not a resource of the
		/// object, no row changes.
		/// </summary>
		internal static void ReplyResource(ObjectTypes type, int objectId, ResourceState state)
		{
			Execute("UPDATE ObjectResources SET State=@State WHERE ObjectTypeId=@ObjectTypeId AND ObjectId=@ObjectId AND PrincipalId=@PrincipalId",
				Param("@State", (int)state), Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId), Param("@PrincipalId", CurrentUserId));
		}

		/// <summary>
		/// A null or empty file name stores nothing and leaves the stream unread.
		/// </summary>
		internal static void AddFile(ObjectTypes type, int objectId, string fileName, Stream data)
		{
			if (fileName == null || fileName == "")
				return;
			// The stream is copied from its current position into memory, so its whole remaining
			// content goes into one binary parameter.
			MemoryStream ms = new MemoryStream();
			data.CopyTo(ms);
			Execute("INSERT INTO ObjectFiles (ObjectTypeId, ObjectId, FileName, Data) VALUES (@ObjectTypeId, @ObjectId, @FileName, @Data)",
				Param("@ObjectTypeId", (int)type), Param("@ObjectId", objectId), Param("@FileName", fileName), Param("@Data", ms.ToArray()));
		}
	}
}
