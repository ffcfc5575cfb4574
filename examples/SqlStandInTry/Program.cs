using System;
using System.Data;
using System.Data.SqlClient;

namespace SqlStandInTry
{
	/// <summary>
	/// Runs a database, a table and a procedure with an OUTPUT parameter through System.Data.SqlClient
	/// against the server given as the first argument (default 127.0.0.1,14330).
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			string server = args.Length > 0 ? args[0] : "127.0.0.1,14330";
			string master = string.Format("Data Source={0};Initial Catalog=master;User ID=sa;Password=sa;Pooling=false", server);
			using (SqlConnection con = new SqlConnection(master))
			{
				con.Open();
				Console.WriteLine("Server version: {0}", new SqlCommand("SELECT SERVERPROPERTY('productversion')", con).ExecuteScalar());
				SqlCommand exists = new SqlCommand("SELECT name FROM sysdatabases WHERE name = @name", con);
				exists.Parameters.AddWithValue("@name", "StandInTry");
				if (exists.ExecuteScalar() != null)
					new SqlCommand("DROP DATABASE [StandInTry]", con).ExecuteNonQuery();
				new SqlCommand("CREATE DATABASE [StandInTry]", con).ExecuteNonQuery();
				con.ChangeDatabase("StandInTry");

				new SqlCommand("CREATE TABLE Notes (NoteId INT IDENTITY(1,1) PRIMARY KEY, Title NVARCHAR(100) NOT NULL, Body NTEXT, Done BIT, Created DATETIME)", con).ExecuteNonQuery();
				new SqlCommand(@"CREATE PROCEDURE NoteAdd @Title NVARCHAR(100), @Body NTEXT = NULL, @NoteId INT OUTPUT AS
INSERT INTO Notes (Title, Body, Done, Created) VALUES (@Title, @Body, 0, GETUTCDATE())
SELECT @NoteId = SCOPE_IDENTITY()
RETURN 0", con).ExecuteNonQuery();

				SqlCommand insert = new SqlCommand("INSERT INTO Notes (Title, Body, Done, Created) VALUES (@Title, @Body, @Done, @Created)", con);
				insert.Parameters.Add("@Title", SqlDbType.NVarChar, 100);
				insert.Parameters.Add("@Body", SqlDbType.NText);
				insert.Parameters.Add("@Done", SqlDbType.Bit);
				insert.Parameters.Add("@Created", SqlDbType.DateTime);
				for (int i = 1; i <= 2; i++)
				{
					insert.Parameters["@Title"].Value = "Note " + i;
					insert.Parameters["@Body"].Value = new string('x', 5000 * i);
					insert.Parameters["@Done"].Value = i == 2;
					insert.Parameters["@Created"].Value = new DateTime(2020, 1, i, 12, 0, 0);
					Console.WriteLine("Inserted {0} row(s)", insert.ExecuteNonQuery());
				}

				SqlCommand add = new SqlCommand("NoteAdd", con);
				add.CommandType = CommandType.StoredProcedure;
				add.Parameters.AddWithValue("@Title", "From the procedure");
				add.Parameters.Add("@NoteId", SqlDbType.Int).Direction = ParameterDirection.Output;
				add.Parameters.Add("@ReturnValue", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
				add.ExecuteNonQuery();
				Console.WriteLine("NoteAdd: NoteId = {0}, return value = {1}", add.Parameters["@NoteId"].Value, add.Parameters["@ReturnValue"].Value);

				using (SqlDataReader reader = new SqlCommand("SELECT NoteId, Title, Body, Done, Created FROM Notes ORDER BY NoteId", con).ExecuteReader())
				{
					while (reader.Read())
						Console.WriteLine("Reader: {0} {1} body={2} chars done={3} created={4:u}", reader.GetInt32(0), reader.GetString(1),
							reader.IsDBNull(2) ? 0 : reader.GetString(2).Length, reader.IsDBNull(3) ? (object)"null" : reader.GetBoolean(3), reader.GetDateTime(4));
				}

				SqlDataAdapter adapter = new SqlDataAdapter("SELECT TOP 2 * FROM (SELECT NoteId, Title FROM Notes) _t ORDER BY NoteId DESC", con);
				adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
				DataTable table = new DataTable("Notes");
				adapter.Fill(table);
				foreach (DataRow row in table.Rows)
					Console.WriteLine("Adapter: {0} {1}", row["NoteId"], row["Title"]);
			}
			return 0;
		}
	}
}
