#region

using System;
using System.Collections;
using System.Collections.Specialized;

#endregion

namespace Mediachase.Ibn
{
    /// <summary>
    /// Represents info about data table for DataSetBuilder.
    /// </summary>
    public class DataTableInfo
    {
        private string _tableName;
        private string _parentObjectColumnName;
        private DataTableInfoList _childTables;
        /// <summary>
        /// Set by the owning DataTableInfoList; null for the root, which CreateSqlRefQuery treats
        /// as no parent filter.
        /// </summary>
        private DataTableInfo _parenTable;
        private ColumnInfoList _columns = new ColumnInfoList();
        private string _sqlTableName;
        /// <summary>
        /// Empty means no alias; when set it qualifies an unqualified primary key column in the
        /// metadata join.
        /// </summary>
        private string _sqlTableAlias = String.Empty;
        private string _sqlTemplate;

        // contains collection of metaclasses names e.g. IbnMetaData.Incident
        private StringCollection _metaDataExtensions = new StringCollection();
        // contains metafield names info for merging duplicate names
        private Hashtable _metaFieldNames = new Hashtable();
        // contains xml schema table column names
        private Hashtable _columnNames = new Hashtable();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTableInfo"/> class.
        /// </summary>
        public DataTableInfo()
        {
            // The child list is created with this table as owner, so anything added to it gets its
            // parent link set.
            _childTables = new DataTableInfoList(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTableInfo"/> class.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="sqlTableName">Name of the SQL table.</param>
        /// <param name="parentObjectColumnName">Name of the parent object column.</param>
        /// <param name="sqlTemplate">The SQL template.</param>
        /// <param name="metaDataExtensions">The meta data extensions.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="childTables">The child tables.</param>
        public DataTableInfo(string tableName, string sqlTableName, string parentObjectColumnName, string sqlTemplate, string[] metaDataExtensions, ColumnInfo[] columns, DataTableInfo[] childTables)
            : this()
        {
            _tableName = tableName;
            _sqlTableName = sqlTableName;
            _parentObjectColumnName = parentObjectColumnName;
            _sqlTemplate = sqlTemplate;
            if (metaDataExtensions != null)
            {
                _metaDataExtensions.AddRange(metaDataExtensions);
            }
            if (columns != null)
            {
                this.Columns.AddRange(columns);
            }
            // Goes through the owned list, so each child's ParentTable points back here.
            if (childTables != null)
            {
                this.ChildTables.AddRange(childTables);
            }
        }

        /// <summary>
        /// Called only by the owning child list on insert or replace; keeps ParentTable in step
        /// with membership.
        /// </summary>
        internal void SetParentTable(DataTableInfo table)
        {
            _parenTable = table;
        }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
        public string TableName
        {
            get
            {
                return _tableName;
            }
            set
            {
                _tableName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the SQL table.
        /// </summary>
        /// <value>The name of the SQL table.</value>
        public string SqlTableName
        {
            get
            {
                return _sqlTableName;
            }
            set
            {
                _sqlTableName = value;
            }
        }

        /// <summary>
        /// Gets or sets the SQL name alias if table has name alias assigned e.g. with FROM table_name as _ta
        /// </summary>
        /// <value>The name of the SQL table.</value>
        public string SqlTableAlias
        {
            get
            {
                return _sqlTableAlias;
            }
            set
            {
                _sqlTableAlias = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has meta data extension.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has meta data extension; otherwise, <c>false</c>.
        /// </value>
        public bool HasMetaDataExtension
        {
            get
            {
                return _metaDataExtensions.Count > 0;
            }
        }

        /// <summary>
        /// Gets the meta data extensions.
        /// </summary>
        /// <value>The meta data extensions.</value>
        public StringCollection MetaDataExtensions
        {
            get
            {
                return _metaDataExtensions;
            }
        }

        /// <summary>
        /// Gets or sets the name of the parent object column.
        /// </summary>
        /// <value>The name of the parent object column.</value>
        public string ParentObjectColumnName
        {
            get
            {
                return _parentObjectColumnName;
            }
            set
            {
                _parentObjectColumnName = value;
            }
        }

        /// <summary>
        /// Gets or sets the SQL template.
        /// </summary>
        /// <value>The SQL template.</value>
        public string SqlTemplate
        {
            get
            {
                return _sqlTemplate;
            }
            set
            {
                _sqlTemplate = value;
            }
        }

        /// <summary>
        /// Gets the child tables.
        /// </summary>
        /// <value>The child tables.</value>
        public DataTableInfoList ChildTables
        {
            get
            {
                return _childTables;
            }
        }

        /// <summary>
        /// Gets the columns.
        /// </summary>
        /// <value>The columns.</value>
        public ColumnInfoList Columns
        {
            get
            {
                return _columns;
            }
        }

        /// <summary>
        /// Gets the parent table.
        /// </summary>
        /// <value>The parent table.</value>
        public DataTableInfo ParentTable
        {
            get
            {
                return _parenTable;
            }
        }

        /// <summary>
        /// Gets the primary key.
        /// </summary>
        /// <value>The primary key.</value>
        public ColumnInfo PrimaryKey
        {
            // Returns the first primary key column only; null when none is marked, which breaks
            // union and reference query building that dereference it.
            get
            {
                foreach (ColumnInfo column in Columns)
                {
                    if (column.IsPrimaryKeyColumn)
                    {
                        return column;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the info columns.
        /// </summary>
        /// <value>The info columns.</value>
        public ColumnInfo[] InfoColumns
        {
            get
            {
                ArrayList list = new ArrayList();
                foreach (ColumnInfo column in Columns)
                {
                    if (column.IsInfoColumn)
                    {
                        list.Add(column);
                    }
                }
                return (ColumnInfo[])list.ToArray(typeof(ColumnInfo));
            }
        }

        /// <summary>
        /// Gets the meta data columns.
        /// </summary>
        /// <value>The meta data columns.</value>
        public ColumnInfo[] MetaDataColumns
        {
            get
            {
                ArrayList list = new ArrayList();
                foreach (ColumnInfo column in Columns)
                {
                    if (column.IsMetaDataColumn)
                    {
                        list.Add(column);
                    }
                }
                return (ColumnInfo[])list.ToArray(typeof(ColumnInfo));
            }
        }

        /// <summary>
        /// Gets the column names.
        /// </summary>
        /// <value>The column names.</value>
        public Hashtable ColumnNames
        {
            get
            {
                return _columnNames;
            }
        }

        /// <summary>
        /// Gets the meta field names.
        /// </summary>
        /// <value>The meta field names.</value>
        public Hashtable MetaFieldNames
        {
            get
            {
                return _metaFieldNames;
            }
        }


        /// <summary>
        /// Gets the unique meta classes.
        /// </summary>
        /// <returns></returns>
        public string[] GetUniqueMetaClasses()
        {
            StringCollection result = new StringCollection();
            // Collects classes in first-seen column order without duplicates, so each class yields
            // one branch of the UNION built from this list.
            foreach (ColumnInfo column in _columns)
            {
                foreach (string mc in column.MetaDataClasses)
                {
                    if (!result.Contains(mc))
                        result.Add(mc);
                }
            }
            if (result.Count == 0)
                result.Add(_metaDataExtensions[0]);
            string[] res = new String[result.Count];
            result.CopyTo(res, 0);

            return res;
        }


    }
}
