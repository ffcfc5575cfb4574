// Stand-in for the MetaDataPlus library's SqlHelper: runs one command with its parameters
// against the given connection string (System.Data.SqlClient).
using System;
using System.Data;
using System.Data.SqlClient;

namespace Mediachase.MetaDataPlus.Common
{
	public sealed class SqlHelper
	{
		private SqlHelper()
		{
		}

		private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
		{
			SqlCommand command = new SqlCommand(commandText, connection);
			command.CommandType = commandType;
			if (commandParameters != null)
			{
				foreach (SqlParameter p in commandParameters)
				{
					if (p.Value == null && p.Direction == ParameterDirection.Input)
						p.Value = DBNull.Value;
					command.Parameters.Add(p);
				}
			}
			return command;
		}

		public static IDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			SqlConnection connection = new SqlConnection(connectionString);
			connection.Open();
			try
			{
				SqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters);
				return command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				connection.Close();
				throw;
			}
		}

		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();
				SqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters);
				int result = command.ExecuteNonQuery();
				command.Parameters.Clear();
				return result;
			}
		}

		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();
				SqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters);
				object result = command.ExecuteScalar();
				command.Parameters.Clear();
				return result;
			}
		}
	}
}
