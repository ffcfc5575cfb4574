using System;
using System.Collections.Specialized;
using Mediachase.MetaDataPlus.Common;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;

namespace Mediachase.Ibn
{
	/// <summary>
	/// Represents the information about table column.
	/// Value can be specified also.
	/// </summary>
	public class ColumnInfo
	{
		/// <summary>
		/// Column type and meta data type default to Ordinary and None, and the meta class list is
		/// never null; the parameterless constructor leaves only name and value null.
		/// </summary>
		private string _name;
		private string _value;
		private ColumnType _type = ColumnType.Ordinary;
		private MetaDataType _MDType = MetaDataType.None;
		private StringCollection _MetaDataClasses = new StringCollection();

        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnInfo"/> class.
        /// </summary>
        public ColumnInfo() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnInfo"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		public ColumnInfo(string name, string value)
			: this(name, value, ColumnType.Ordinary)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnInfo"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">Column type</param>
		public ColumnInfo(string name, string value, ColumnType type)
			: this(name, value, type, MetaDataType.None, string.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnInfo"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">Column type</param>
		/// <param name="MDType">Meta DataType.</param>
		/// <param name="metaClassName">Name of the meta class.</param>
		public ColumnInfo(string name, string value, ColumnType type, MetaDataType MDType, string metaClassName)
		{
			_name = name;
			_value = value;
			_type = type;
			_MDType = MDType;

			// An empty name adds nothing, so the shorter constructors start with no attached
			// classes; a null name is not equal to string.Empty and is added as a null entry.
			if (metaClassName != string.Empty)
			{
				_MetaDataClasses.Add(metaClassName);
			}
		}

		/// <summary>
		/// Returns the live collection; with no setter, callers attach or detach meta classes by
		/// changing it directly.
		/// </summary>
		public StringCollection MetaDataClasses
		{
			get { return _MetaDataClasses; }
		}
		
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <value>The value.</value>
		public string Value
		{
			get { return _value; }
			set { _value = value; }
		}

		/// <summary>
		/// Gets the type of the column.
		/// </summary>
		/// <value>The type of the column.</value>
		public ColumnType ColumnType
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// Gets the meta data type.
		/// </summary>
		/// <value>The MD type.</value>
		public MetaDataType MDType
		{
			// Read-only: only the five-argument constructor sets it.
			get { return _MDType; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is meta data column.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is meta data column; otherwise, <c>false</c>.
		/// </value>
		public bool IsMetaDataColumn
		{
			// All three checks read the one column type, so at most one is true, and setting
			// ColumnType changes them.
			get { return (_type == ColumnType.MetaData) ? true : false; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is primary key column.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is primary key column; otherwise, <c>false</c>.
		/// </value>
		public bool IsPrimaryKeyColumn
		{
			get { return (_type == ColumnType.PrimaryKey) ? true : false; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is info column.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is info column; otherwise, <c>false</c>.
		/// </value>
		public bool IsInfoColumn
		{
			get { return (_type == ColumnType.Info) ? true : false; }
		}

		/// <summary>
		/// Determines whether the specified meta class is attached.
		/// </summary>
		/// <param name="metadataclass">The meta class.</param>
		/// <returns>
		/// 	<c>true</c> if [is attached] [the specified meta class]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsAttached(string metadataclass)
		{
			// StringCollection matching is case-sensitive, unlike the name lookup in
			// ColumnInfoList.
			return this.MetaDataClasses.Contains(metadataclass);
		}
	}
}
