/*
 * Copies a company between two installations. It reads two table lists from files beside the
 * program and finds each company's portal database through COMPANIES. It then copies the main
 * tables filtered by company_id, followed by the whole portal tables. For each table, the target's
 * rows are deleted first and the source rows are inserted one by one through a parameterised
 * INSERT built from the source schema, with progress reported through the Progress event.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Mediachase.Ibn.Converter
{
	/// <summary>
	/// Copies one company's rows from a source installation into a company of a target installation:
	/// the main tables by company_id, then every row of the portal tables.
	/// </summary>
	public class IbnConverter
	{
		/// <summary>
		/// Handlers receive each progress message and a cancel flag passed by reference.
		/// </summary>
		public delegate void OnProgress(string message, ref bool cancel);
		public event OnProgress Progress;

		/// <summary>
		/// Applied to every command the converter creates.
		/// </summary>
		private int _sqlCommandTimeout;
		private string _sourceConnectionString;
		private string _targetConnectionString;
		private string _mainTablesFileName;
		private string _portalTablesFileName;
		/// <summary>
		/// Chunk size in bytes for reading binary columns.
		/// </summary>
		private int _binaryBufferSize;

		public IbnConverter(int sqlCommandTimeout, string sourceConnectionString, string targetConnectionString, string mainTablesFileName, string portalTablesFileName, int binaryBufferSize)
		{
			_sqlCommandTimeout = sqlCommandTimeout;
			_sourceConnectionString = sourceConnectionString;
			_targetConnectionString = targetConnectionString;
			_mainTablesFileName = mainTablesFileName;
			_portalTablesFileName = portalTablesFileName;
			_binaryBufferSize = binaryBufferSize;
		}

		/// <summary>
		/// Both portal connection strings are resolved before any copying, so an unknown company
		/// fails before any rows are deleted.
		/// </summary>
		public void Convert(int sourceCompanyId, int targetCompanyId)
		{
			string[] mainTables = ReadTables(_mainTablesFileName);
			string[] portalTables = ReadTables(_portalTablesFileName);

			Report(string.Format("Reading portal databases of companies {0} and {1}", sourceCompanyId, targetCompanyId));
			string sourcePortal = GetPortalConnectionString(_sourceConnectionString, sourceCompanyId);
			string targetPortal = GetPortalConnectionString(_targetConnectionString, targetCompanyId);

			CopyTables(_sourceConnectionString, _targetConnectionString, mainTables, true, sourceCompanyId, targetCompanyId);
			CopyTables(sourcePortal, targetPortal, portalTables, false, sourceCompanyId, targetCompanyId);
			Report("Conversion completed");
		}

		private void Report(string message)
		{
			bool cancel = false;
			if(Progress != null)
				Progress(message, ref cancel);
		}

		/// <summary>
		/// Relative file names resolve against the program's base directory. Lines are trimmed and
		/// blank ones skipped, and their order sets the copy order.
		/// </summary>
		private static string[] ReadTables(string fileName)
		{
			ArrayList tables = new ArrayList();
			foreach(string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName)))
			{
				if(line.Trim().Length > 0)
					tables.Add(line.Trim());
			}
			return (string[])tables.ToArray(typeof(string));
		}

		private SqlCommand CreateCommand(string sql, SqlConnection connection)
		{
			SqlCommand command = new SqlCommand(sql, connection);
			command.CommandTimeout = _sqlCommandTimeout;
			return command;
		}

		/// <summary>
		/// Keeps the server and credentials of the main connection string and swaps only the
		/// database for the company's db_name; a missing row or a NULL name throws
		/// ArgumentException.
		/// </summary>
		private string GetPortalConnectionString(string mainConnectionString, int companyId)
		{
			object dbName;
			using(SqlConnection connection = new SqlConnection(mainConnectionString))
			{
				connection.Open();
				SqlCommand command = CreateCommand("SELECT db_name FROM COMPANIES WHERE company_id = @company_id", connection);
				command.Parameters.AddWithValue("@company_id", companyId);
				dbName = command.ExecuteScalar();
			}
			if(dbName == null || dbName == DBNull.Value)
				throw new ArgumentException(string.Format("Company {0} not found.", companyId));

			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(mainConnectionString);
			builder.InitialCatalog = (string)dbName;
			return builder.ConnectionString;
		}

		/// <summary>
		/// With byCompany true, delete and select are limited to company_id and identity columns
		/// are left out; with false, every row and column is copied.
		/// </summary>
		private void CopyTables(string sourceConnectionString, string targetConnectionString, string[] tables, bool byCompany, int sourceCompanyId, int targetCompanyId)
		{
			using(SqlConnection source = new SqlConnection(sourceConnectionString))
			using(SqlConnection target = new SqlConnection(targetConnectionString))
			{
				source.Open();
				target.Open();
				foreach(string table in tables)
				{
					// Doubling ] keeps the name a single bracketed identifier, e.g. a]b becomes
					// [a]]b].
					string name = "[" + table.Replace("]", "]]") + "]";
					string filter = byCompany ? " WHERE company_id = @company_id" : "";

					Report(string.Format("Copying {0} from {1} to {2}", table, source.Database, target.Database));

					// The target's rows are removed first, so the copy replaces them rather than
					// adding to them.
					SqlCommand delete = CreateCommand("DELETE FROM " + name + filter, target);
					if(byCompany)
						delete.Parameters.AddWithValue("@company_id", targetCompanyId);
					delete.ExecuteNonQuery();

					SqlCommand select = CreateCommand("SELECT * FROM " + name + filter, source);
					if(byCompany)
						select.Parameters.AddWithValue("@company_id", sourceCompanyId);
					int rows = 0;
					// SequentialAccess requires columns to be read in ascending order, which the
					// copied list keeps, and lets large binary values be read in chunks.
					using(SqlDataReader reader = select.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						DataTable schema = reader.GetSchemaTable();
						ArrayList copied = new ArrayList();
						bool identity = false;
						string columns = "";
						string values = "";
						SqlCommand insert = CreateCommand(null, target);
						for(int i = 0; i < reader.FieldCount; i++)
						{
							// In main tables, identity columns are skipped so the target assigns
							// new ids; in portal tables, they are copied with IDENTITY_INSERT
							// switched on.
							if(true.Equals(schema.Rows[i]["IsIdentity"]))
							{
								identity = true;
								if(byCompany)
									continue;
							}
							columns += (copied.Count > 0 ? ", " : "") + "[" + reader.GetName(i).Replace("]", "]]") + "]";
							// Parameter names follow the reader's column index, so skipping column
							// 0 leaves @p1, @p2 and so on.
							values += (copied.Count > 0 ? ", " : "") + "@p" + i;
							SqlParameter parameter = insert.Parameters.AddWithValue("@p" + i, DBNull.Value);
							// Binary columns get an explicit Image type because the initial DBNull
							// value gives no type to infer.
							if(reader.GetFieldType(i) == typeof(byte[]))
								parameter.SqlDbType = SqlDbType.Image;
							copied.Add(i);
						}
						insert.CommandText = "INSERT INTO " + name + " (" + columns + ") VALUES (" + values + ")";
						if(identity && !byCompany)
							CreateCommand("SET IDENTITY_INSERT " + name + " ON", target).ExecuteNonQuery();

						while(reader.Read())
						{
							foreach(int i in copied)
							{
								SqlParameter parameter = insert.Parameters["@p" + i];
								// In main tables, company_id (matched case-insensitively) is
								// replaced by the target company's id.
								if(byCompany && string.Compare(reader.GetName(i), "company_id", true) == 0)
									parameter.Value = targetCompanyId;
								else if(reader.IsDBNull(i))
									parameter.Value = DBNull.Value;
								else if(reader.GetFieldType(i) == typeof(byte[]))
									parameter.Value = ReadBinary(reader, i);
								else
									parameter.Value = reader.GetValue(i);
							}
							insert.ExecuteNonQuery();
							rows++;
						}

						if(identity && !byCompany)
							CreateCommand("SET IDENTITY_INSERT " + name + " OFF", target).ExecuteNonQuery();
					}
					Report(string.Format("{0} rows of {1} copied", rows, table));
				}
			}
		}

		/// <summary>
		/// Reads the value in buffer-sized pieces until GetBytes returns 0. With a 4096-byte
		/// buffer, a 10000-byte value takes reads of 4096, 4096, 1808 and then 0.
		/// </summary>
		private byte[] ReadBinary(SqlDataReader reader, int column)
		{
			byte[] buffer = new byte[_binaryBufferSize];
			using(MemoryStream stream = new MemoryStream())
			{
				long offset = 0;
				long read;
				while((read = reader.GetBytes(column, offset, buffer, 0, buffer.Length)) > 0)
				{
					stream.Write(buffer, 0, (int)read);
					offset += read;
				}
				return stream.ToArray();
			}
		}
	}
}
