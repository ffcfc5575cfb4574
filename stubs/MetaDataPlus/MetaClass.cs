// Stand-in for the MetaDataPlus library's meta classes: reads a class and its fields from the
// MetaClass and MetaField tables of the database named by MetaDataContext.ConnectionString.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Mediachase.MetaDataPlus.Common;

namespace Mediachase.MetaDataPlus
{
	public sealed class MetaDataContext
	{
		[ThreadStatic]
		private static string _connectionString;

		private MetaDataContext()
		{
		}

		public static string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}
	}
}

namespace Mediachase.MetaDataPlus.Configurator
{
	public enum MetaDataType
	{
		None, BigInt, Binary, Bit, Boolean, Char, Date, DateTime, Decimal, DictionaryMultivalue,
		DictionarySingleValue, Email, EnumMultivalue, EnumSingleValue, File, Float, Image, ImageFile,
		Int, Integer, LongHtmlString, LongString, Money, NChar, NText, Numeric, NVarChar, Real,
		ShortString, SmallDateTime, SmallInt, SmallMoney, StringDictionary, Sysname, Text, Timestamp,
		TinyInt, UniqueIdentifier, Url, VarBinary, VarChar, Variant
	}

	public class MetaClass
	{
		private int _id;
		private string _name;
		private string _tableName;
		private MetaField[] _metaFields;

		private MetaClass()
		{
		}

		public int Id
		{
			get { return _id; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string TableName
		{
			get { return _tableName; }
		}

		public MetaField[] MetaFields
		{
			get { return _metaFields; }
		}

		public static MetaClass Load(string name)
		{
			string connection = MetaDataContext.ConnectionString;
			MetaClass mc = null;
			using (IDataReader reader = SqlHelper.ExecuteReader(connection, CommandType.Text,
				"SELECT MetaClassId, Name, TableName FROM MetaClass WHERE Name=@Name", new SqlParameter("@Name", name)))
			{
				if (!reader.Read())
					return null;
				mc = new MetaClass();
				mc._id = Convert.ToInt32(reader["MetaClassId"]);
				mc._name = (string)reader["Name"];
				mc._tableName = (string)reader["TableName"];
			}
			ArrayList fields = new ArrayList();
			using (IDataReader reader = SqlHelper.ExecuteReader(connection, CommandType.Text,
				"SELECT Name, DataType, IsUser FROM MetaField WHERE MetaClassId=@MetaClassId ORDER BY MetaFieldId", new SqlParameter("@MetaClassId", mc._id)))
			{
				while (reader.Read())
				{
					MetaDataType type = (MetaDataType)Enum.Parse(typeof(MetaDataType), (string)reader["DataType"], true);
					fields.Add(new MetaField((string)reader["Name"], type, Convert.ToBoolean(reader["IsUser"]), mc));
				}
			}
			mc._metaFields = (MetaField[])fields.ToArray(typeof(MetaField));
			return mc;
		}
	}

	public class MetaField
	{
		private string _name;
		private MetaDataType _dataType;
		private bool _isUser;
		private MetaClass _ownerMetaClass;

		internal MetaField(string name, MetaDataType dataType, bool isUser, MetaClass ownerMetaClass)
		{
			_name = name;
			_dataType = dataType;
			_isUser = isUser;
			_ownerMetaClass = ownerMetaClass;
		}

		public string Name
		{
			get { return _name; }
		}

		public MetaDataType DataType
		{
			get { return _dataType; }
		}

		public bool IsUser
		{
			get { return _isUser; }
		}

		public MetaClass OwnerMetaClass
		{
			get { return _ownerMetaClass; }
		}
	}
}
