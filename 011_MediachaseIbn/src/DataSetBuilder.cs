/*
 * Builds an ADO.NET DataSet by cloning an XSD schema, adding columns for the user meta fields of
 * each table's meta classes, and filling every table from SQL Server. GetSchema loads meta field
 * ColumnInfo entries into the DataTableInfo tree once, then adds typed columns and multivalue
 * dictionary tables to a fresh clone. FillDataSet walks the tree depth-first from the root. For
 * each table it turns its SqlTemplate into a query by replacing <%=Name%> markers, first from a
 * per-call Hashtable and then from CustomActiveMarkers. Deep levels from the parameters decide
 * which tables and columns are selected. Parent restrictions nest the parent's own query in an IN
 * clause.
 */
#region

using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

using Mediachase.MetaDataPlus.Configurator;

using MetaClass = Mediachase.MetaDataPlus.Configurator.MetaClass;

#endregion

namespace Mediachase.Ibn
{
    /// <summary>
    /// Builds DataSet objects for Data Export System in IbnNext CP.
    /// </summary>
    public class DataSetBuilder
    {
        /// <summary>
        /// Set only by the parameterless ReLoadMetaFields. GetSchema checks it, so meta fields are
        /// loaded into the table tree on the first schema request only; later changes to RootTable
        /// need an explicit reload.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Turns on the conversion pass in FillDataTable, which rewrites every column marked with
        /// the UTC extended property.
        /// </summary>
        private bool _convertUTC = false;
        /// <summary>
        /// Only marks meta field DateTime and SmallDateTime columns for conversion, and only when
        /// _convertUTC is also set; on its own it has no effect.
        /// </summary>
        private bool _convertUTC4MDP = false;
        /// <summary>
        /// Root of the DataTableInfo tree; every load, schema and fill step recurses from here
        /// through ChildTables.
        /// </summary>
        private DataTableInfo _rootTable;
        /// <summary>
        /// Template schema. GetSchema clones it on each call, so meta columns and data go into the
        /// copy and this DataSet keeps only the XSD tables.
        /// </summary>
        private DataSet _xsd = null;
        /// <summary>
        /// With MergeMetaFields set, user meta fields that share a name across the meta classes of
        /// one table share a single column instead of getting suffixed copies.
        /// </summary>
        private DataSetBuilderFlags _flags = DataSetBuilderFlags.MergeMetaFields;
        /// <summary>
        /// Fallback source for template markers when the per-call values lack a key. FillDataTable
        /// reads TimeZoneId from it. ParseUnion overwrites MetaClassId and MetaTableJoin for each
        /// meta class, so those values stay here after a fill.
        /// </summary>
        private NameValueCollection _customActiveMarkers = new NameValueCollection();
        private string _connectionString = String.Empty;

        /// <summary>
        /// Bit flags; MergeMetaFields is the only bit defined and the only one tested.
        /// </summary>
        [Flags]
        private enum DataSetBuilderFlags : int
        {
            MergeMetaFields = 1
        }

        #region Public methods
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetBuilder"/> class.
        /// </summary>
        public DataSetBuilder()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetBuilder"/> class.
        /// </summary>
        /// <param name="rootTable">The root table.</param>
        /// <param name="xsdFile">The demo XSD file.</param>
        public DataSetBuilder(DataTableInfo rootTable, string xsdFile)
            : this(rootTable, xsdFile, String.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetBuilder"/> class.
        /// </summary>
        /// <param name="rootTable">The root table.</param>
        /// <param name="xsdFile">The XSD file.</param>
        /// <param name="connectionString">The connection string.</param>
        public DataSetBuilder(DataTableInfo rootTable, string xsdFile, string connectionString)
        {
            _rootTable = rootTable;
            _connectionString = connectionString;
            _xsd = new DataSet();
            // The schema file is read at construction, so a missing or malformed XSD fails here
            // rather than in GetSchema.
            _xsd.ReadXmlSchema(xsdFile);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetBuilder"/> class.
        /// </summary>
        /// <param name="rootTable">The root table.</param>
        /// <param name="xsd">The XSD.</param>
        /// <param name="connectionString">The connection string.</param>
        public DataSetBuilder(DataTableInfo rootTable, DataSet xsd, string connectionString)
        {
            _rootTable = rootTable;
            _connectionString = connectionString;
            // Kept by reference; later changes the caller makes to this DataSet show up in schemas
            // cloned afterwards.
            _xsd = xsd;
        }


        /// <summary>
        /// Returns Active marker in text or null reference.
        /// Marker is a specil text format that will be replaced with appropriate value.
        /// <code>
        /// "Text with data &lt;%=ProjectId%&gt;"
        /// </code>
        /// Use wisely this method could consume unnesthessary performance.
        /// </summary>
        private MatchCollection FindActiveTextElement(string Text)
        {
            // Matches "<%=", any non-word characters, one run of word characters captured as
            // ActiveText, more non-word characters, then "%>". For example "<%= ProjectId %>"
            // yields ActiveText "ProjectId". A marker name must be a single word, so a dotted name
            // such as "A.B" does not match.
            string pattern = @"(?<FirstBrace><%=)(\W)*(?<ActiveText>\w+)(\W)*(?<LastBrace>%>)";
            return Regex.Matches(Text, pattern);
        }

        /// <summary>
        /// Gets root table.
        /// </summary>
        /// <value>The root table.</value>
        public DataTableInfo RootTable
        {
            get { return _rootTable; }
            set { _rootTable = value; }
        }

        /// <summary>
        /// Gets or sets the XSD.
        /// </summary>
        /// <value>The XSD.</value>
        public DataSet Xsd
        {
            get { return _xsd; }
            set { _xsd = value; }
        }

        /// <summary>
        /// Gets the custom active markers.
        /// </summary>
        /// <value>The custom active markers.</value>
        public NameValueCollection CustomActiveMarkers
        {
            get { return _customActiveMarkers; }
        }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether do convert date to utc.
        /// </summary>
        /// <value><c>true</c> if convert date to utc; otherwise, <c>false</c>.</value>
        public bool ConvertDateToUTC
        {
            get { return _convertUTC; }
            set { _convertUTC = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether do convert meta date to utc.
        /// </summary>
        /// <value><c>true</c> if convert meta date to utc; otherwise, <c>false</c>.</value>
        public bool ConvertMetaDateToUTC
        {
            get { return _convertUTC4MDP; }
            set { _convertUTC4MDP = value; }
        }

        /// <summary>
        /// Fills the data set.
        /// </summary>
        /// <returns></returns>
        public DataSet FillDataSet()
        {
            // A fresh parameter object has no deeps, so every table is read at MetaField level,
            // with TopLevel -1 and an empty Sort, so no TOP or ORDER BY wrapper is added.
            return FillDataSet(new DataSetBuilderParams());
        }

        /// <summary>
        /// Fills the data set.
        /// </summary>
        /// <param name="dsparams">The dsparams.</param>
        /// <returns></returns>
        public DataSet FillDataSet(DataSetBuilderParams dsparams)
        {
            // The schema must come first: filling looks tables up by name, including the
            // dictionary tables that exist only after AddMetaFields has run.
            DataSet dataset = GetSchema();
            FillDataTables(dataset, dsparams);
            return dataset;
        }

        /// <summary>
        /// Gets the schema.
        /// </summary>
        /// <returns></returns>
        public DataSet GetSchema()
        {
            // Lazy one-time load of meta field columns into the table tree before the first clone.
            if (!_initialized)
            {
                ReLoadMetaFields();
            }
            // Clone copies tables, columns, relations and constraints but no rows, so each schema
            // starts empty.
            DataSet dataset = _xsd.Clone();
            AddMetaFields(dataset);
            return dataset;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Keeps a per-name counter so repeated names get growing suffixes. First "Title" returns
        /// "Title" and stores 0; the second returns "Title0" and stores 1; the third returns
        /// "Title1".
        /// </summary>
        private string GetUniqueName(Hashtable names, string name)
        {
            if (names.ContainsKey(name))
            {
                int index = (int)names[name];
                names[name] = index + 1;
                name += index.ToString();
            }
            else
            {
                names.Add(name, 0);
            }
            return name;
        }

        /// <summary>
        /// Probes suffixes from 0 upward until the name is free. With "Name" and "Name0" present,
        /// "Name" becomes "Name1".
        /// </summary>
        private string GetUniqueName(DataColumnCollection list, string name)
        {
            if (list.Contains(name))
            {
                int index = 0;
                while (list.Contains(name + index.ToString()))
                {
                    index++;
                }
                name += index.ToString();
            }
            return name;
        }

        #endregion

        #region Protected interface
        /// <summary>
        /// Loads the meta fields.
        /// </summary>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="metaclass">The metaclass.</param>
        protected virtual void LoadMetaFields(DataTableInfo tableinfo, MetaClass metaclass)
        {
            // Only user meta fields (IsUser) become columns; the class's other fields are skipped.
            foreach (MetaField mf in metaclass.MetaFields)
            {
                if (mf.IsUser)
                {
                    // When merging, a field name already seen in this table (from an earlier meta
                    // class) only records one more owning class. GetColumnsString and
                    // GetUniqueMetaClasses later use this list to decide which UNION branch
                    // selects the real value.
                    if (tableinfo.MetaFieldNames.Contains(mf.Name) && 0 != (_flags & DataSetBuilderFlags.MergeMetaFields))
                    {
                        ColumnInfo column = (ColumnInfo)tableinfo.MetaFieldNames[mf.Name];
                        column.MetaDataClasses.Add(mf.OwnerMetaClass.Name);
                    }
                    else
                    {
                        // The unique name is checked against ColumnNames, which holds the XSD
                        // column names and earlier meta names. A meta field named like an existing
                        // "Title" column becomes "Title0". The column's Value becomes
                        // "ClassName.FieldName", the SQL expression selected for it.
                        string uniqueName = GetUniqueName(tableinfo.ColumnNames, mf.Name);
                        tableinfo.Columns.Add(new ColumnInfo(uniqueName, metaclass.Name + "." + mf.Name, ColumnType.MetaData, mf.DataType, metaclass.Name));
                        if (0 != (_flags & DataSetBuilderFlags.MergeMetaFields))
                        {
                            // Registered under the original field name, not the suffixed one, so a
                            // later class with the same field name finds and merges into this
                            // column.
                            tableinfo.MetaFieldNames.Add(mf.Name, tableinfo.Columns[uniqueName]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the meta fields.
        /// </summary>
        protected virtual void ReLoadMetaFields()
        {
            // Reloads the whole tree, then marks it loaded; if a meta class fails to load, the
            // exception leaves the flag unset.
            ReLoadMetaFields(RootTable);
            _initialized = true;
        }

        /// <summary>
        /// Reloads the meta fields.
        /// </summary>
        /// <param name="tableinfo">The tableinfo.</param>
        protected virtual void ReLoadMetaFields(DataTableInfo tableinfo)
        {
            // Tables without meta data extensions keep their columns untouched, but their children
            // are still visited below.
            if (tableinfo.HasMetaDataExtension)
            {
                #region ClearMetaData
                // Rebuilds the name tables from non-metadata columns only, so reloading gives the
                // same unique names as the first load.
                tableinfo.ColumnNames.Clear();
                tableinfo.MetaFieldNames.Clear();
                // No increment in the header: RemoveAt shifts the next column into index i, so i
                // advances only when a column is kept.
                for (int i = 0; i < tableinfo.Columns.Count; )
                {
                    if (tableinfo.Columns[i].IsMetaDataColumn)
                    {
                        tableinfo.Columns.RemoveAt(i);
                    }
                    else
                    {
                        // Guards against repeated fixed column names, since Hashtable.Add throws
                        // on a duplicate key.
                        if (!tableinfo.ColumnNames.ContainsKey(tableinfo.Columns[i].Name))
                            tableinfo.ColumnNames.Add(tableinfo.Columns[i].Name, 0);
                        i++;
                    }
                }
                #endregion

                // Extensions are loaded in list order. That order decides which class creates a
                // shared column and which names get numeric suffixes.
                foreach (string name in tableinfo.MetaDataExtensions)
                {
                    // An unknown class name throws ArgumentException after the table's meta
                    // columns have already been cleared.
                    MetaClass mc = MetaClass.Load(name);
                    if (null == mc)
                        throw new ArgumentException(String.Format("Unknown meta class name {0}", name), "MetaDataExtensions");
                    LoadMetaFields(tableinfo, mc);
                }
            }
            // process expandable meta data
            foreach (DataTableInfo child in tableinfo.ChildTables)
            {
                ReLoadMetaFields(child);
            }
        }

        /// <summary>
        /// Adds the meta field.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="table">The table.</param>
        protected virtual void AddMetaField(ColumnInfo column, DataTable table)
        {
            // The column takes the ColumnInfo's unique name. The switch maps the meta data type to
            // a CLR type, and any type that returns from the switch gets no column at all.
            DataColumn mfcolumn = new DataColumn(column.Name);
            switch (column.MDType)
            {
                case MetaDataType.BigInt:
                    mfcolumn.DataType = typeof(long);
                    break;
                case MetaDataType.Binary:
                case MetaDataType.Image:
                case MetaDataType.Timestamp:
                case MetaDataType.VarBinary:
                    // All binary kinds are typed as System.Array.
                    mfcolumn.DataType = typeof(Array);
                    break;
                case MetaDataType.Bit:
                case MetaDataType.Boolean:
                    mfcolumn.DataType = typeof(bool);
                    break;
                case MetaDataType.Char:
                case MetaDataType.NChar:
                case MetaDataType.NText:
                case MetaDataType.NVarChar:
                case MetaDataType.Text:
                case MetaDataType.VarChar:
                case MetaDataType.Url:
                case MetaDataType.ShortString:
                case MetaDataType.LongString:
                case MetaDataType.LongHtmlString:
                    mfcolumn.DataType = typeof(string);
                    break;
                case MetaDataType.DateTime:
                case MetaDataType.SmallDateTime:
                    mfcolumn.DataType = typeof(DateTime);
                    // mark this column as UTC date/time
                    if (_convertUTC && _convertUTC4MDP)
                    {
                        // This "UTC"="true" extended property is exactly what convertUTCDateTime
                        // looks for; Date columns are never marked, so date-only values are not
                        // shifted.
                        mfcolumn.ExtendedProperties.Add("UTC", "true");
                    }
                    break;
                case MetaDataType.Date:
                    mfcolumn.DataType = typeof(DateTime);
                    break;
                case MetaDataType.Decimal:
                case MetaDataType.Money:
                case MetaDataType.SmallMoney:
                    mfcolumn.DataType = typeof(decimal);
                    break;
                case MetaDataType.Float:
                    mfcolumn.DataType = typeof(double);
                    break;
                case MetaDataType.Int:
                case MetaDataType.Integer:
                    mfcolumn.DataType = typeof(int);
                    break;
                case MetaDataType.Real:
                    mfcolumn.DataType = typeof(float);
                    break;
                case MetaDataType.UniqueIdentifier:
                    mfcolumn.DataType = typeof(Guid);
                    break;
                case MetaDataType.SmallInt:
                    mfcolumn.DataType = typeof(short);
                    break;
                case MetaDataType.TinyInt:
                    mfcolumn.DataType = typeof(byte);
                    break;
                case MetaDataType.Variant:
                    mfcolumn.DataType = typeof(object);
                    break;
                // Multivalue fields have no column in the main table; AddMetaFields gives them a
                // separate dictionary table instead of calling this method.
                case MetaDataType.DictionaryMultivalue:
                case MetaDataType.EnumMultivalue:
                    return;
                case MetaDataType.DictionarySingleValue:
                case MetaDataType.EnumSingleValue:
                    // Single-value dictionary and enum fields hold display text, because
                    // GetColumnsString selects the dictionary Value for them at MetaField level.
                    mfcolumn.DataType = typeof(string);
                    break;
                case MetaDataType.File:
                case MetaDataType.ImageFile:
                    // File fields are typed as int.
                    mfcolumn.DataType = typeof(int);

                    break;
                // These kinds, and any type not listed, add no column.
                case MetaDataType.Numeric:
                case MetaDataType.Sysname:
                case MetaDataType.Email:
                case MetaDataType.StringDictionary:
                    return;
                default:
                    return;
            }
            table.Columns.Add(mfcolumn);
        }

        /// <summary>
        /// Adds the meta fields.
        /// </summary>
        /// <param name="dataset">The dataset.</param>
        protected virtual void AddMetaFields(DataSet dataset)
        {
            // Starts the recursion at the root table.
            AddMetaFields(dataset, RootTable);
        }

        /// <summary>
        /// Adds the meta fields.
        /// </summary>
        /// <param name="dataset">The dataset.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        protected virtual void AddMetaFields(DataSet dataset, DataTableInfo tableinfo)
        {
            // DataTableCollection returns null for an unknown name. The Contains check then skips
            // this table together with its whole subtree.
            DataTable table = dataset.Tables[tableinfo.TableName];
            if (dataset.Tables.Contains(tableinfo.TableName))
            {
                foreach (ColumnInfo column in tableinfo.Columns)
                {
                    if (column.IsMetaDataColumn)
                    {
                        if (column.MDType == MetaDataType.EnumMultivalue || column.MDType == MetaDataType.DictionaryMultivalue)
                        {
                            // column is a multivalue column then add separate table
                            string name = column.Value + "Dictionary";
                            // Keeps only the text after the first dot. Value "Incident.Categories"
                            // gives "Incident.CategoriesDictionary" and then
                            // "CategoriesDictionary". FillMetaDataDictionaries derives the same
                            // name to find this table.
                            if (name.IndexOf('.') != -1)
                            {
                                name = name.Substring(name.IndexOf('.') + 1);
                            }
                            DataTable dicttable = new DataTable(name);
                            // The three columns match the aliases [Key], Value and ParentId in the
                            // dictionary query of FillMetaDataDictionaries.
                            dicttable.Columns.Add("Key", typeof(int));
                            dicttable.Columns.Add("Value", typeof(string));
                            dicttable.Columns.Add("ParentId", typeof(int));

                            // DataSet.Tables.Add throws DuplicateNameException if two multivalue
                            // columns produce the same dictionary name.
                            dataset.Tables.Add(dicttable);
                            // Links the first primary key column of the owning table to ParentId,
                            // so the XSD table must define a primary key. Nested makes XML output
                            // place dictionary rows under their parent row.
                            DataRelation relation = dataset.Relations.Add(table.PrimaryKey[0], dicttable.Columns["ParentId"]);
                            relation.Nested = true;
                        }
                        else
                            AddMetaField(column, table);
                    }
                }
                // Child tables are processed only when this table exists in the dataset.
                foreach (DataTableInfo tableInfo in tableinfo.ChildTables)
                {
                    AddMetaFields(dataset, tableInfo);
                }
            }
        }

        /// <summary>
        /// Fills the data tables.
        /// </summary>
        /// <param name="dataset">The dataset.</param>
        /// <param name="dsparams">The dsparams.</param>
        protected void FillDataTables(DataSet dataset, DataSetBuilderParams dsparams)
        {
            // The root is filled first, then its children depth-first. Child restrictions are
            // built from the parent's SQL template, not from the rows already loaded.
            FillDataTable(dataset.Tables[RootTable.TableName], RootTable, dsparams);
            FillChildDataTables(dataset.Tables[RootTable.TableName], RootTable, dsparams);
        }

        /// <summary>
        /// Fills the meta data dictionaries.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="dsparams">The dsparams.</param>
        protected virtual void FillMetaDataDictionaries(DataTable table, DataTableInfo tableinfo, DataSetBuilderParams dsparams)
        {
            // Only multivalue meta columns have dictionary tables to fill.
            foreach (ColumnInfo column in tableinfo.Columns)
            {
                if (column.IsMetaDataColumn)
                {
                    if (column.MDType == MetaDataType.DictionaryMultivalue || column.MDType == MetaDataType.EnumMultivalue)
                    {
                        // Same name derivation as in AddMetaFields; a null result means no such
                        // table was created, and the column is skipped.
                        DataTable dicttable = table.DataSet.Tables[column.Value.Substring(column.Value.IndexOf('.') + 1) + "Dictionary"];
                        if (null != dicttable)
                        {
                            // Selects dictionary rows whose MetaKey is returned by the table's own
                            // templated query. That query is built with Columns preset to the
                            // column's Value.
                            string sqlcommand = "SELECT t1.MetaDictionaryId [Key], Value, MetaObjectId ParentId FROM MetaMultiValueDictionary t1 INNER JOIN MetaDictionary t2 ON t1.MetaDictionaryId = t2.MetaDictionaryId INNER JOIN MetaKey t3 ON t1.MetaKey=t3.MetaKey WHERE t1.MetaKey IN ";
                            Hashtable parameters = new Hashtable();
                            parameters["SqlTableName"] = tableinfo.SqlTableName;
                            parameters["Columns"] = column.Value;
                            // Because Columns is preset, ParseUnion selects this one expression in
                            // every meta class branch. The branches are joined with UNION ALL
                            // inside the IN list.
                            sqlcommand += "(" + ParseUnion(table, tableinfo, parameters, dsparams) + ")";
                            SqlDataAdapter cmd = new SqlDataAdapter(sqlcommand, _connectionString);
                            // AddWithKey lets Fill add columns and key information missing from
                            // the dictionary table before appending rows.
                            cmd.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                            cmd.Fill(dicttable);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the UTC date time.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="timeZone">The time zone.</param>
        protected virtual void convertUTCDateTime(DataTable table, McTimeZone2 timeZone)
        {
            // Visits every cell. Only non-null values in columns whose UTC property is "true" (any
            // letter case) are replaced with the GetLocalDate result.
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (
                        column.ExtendedProperties.ContainsKey("UTC")
                        && column.ExtendedProperties["UTC"].ToString().ToLower() == "true"
                        && (row[column.ColumnName] != DBNull.Value) // date is not null
                        )
                    {
                        row[column.ColumnName] = timeZone.GetLocalDate((DateTime)row[column.ColumnName]);
                    }
                }
            }
            // Accepts the rewritten values, so converted rows report Unchanged instead of
            // Modified.
            table.AcceptChanges();
        }

        /// <summary>
        /// Fills the data table.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="dsparams">The dsparams.</param>
        protected virtual void FillDataTable(DataTable table, DataTableInfo tableinfo, DataSetBuilderParams dsparams)
        {
            // An empty query means the table's deep level is None. The table stays empty, but
            // FillChildDataTables still visits its children.
            string sqlcommand = CreateSqlQuery(table, tableinfo, dsparams);
            if (sqlcommand == String.Empty)
            {
                return;
            }

            // Log generated SQL queries
            System.Diagnostics.Trace.WriteLine(sqlcommand, table.TableName);
            // The adapter opens and closes its own connection from the connection string.
            // AddWithKey adds any result columns and key info that the XSD lacks.
            SqlDataAdapter adapter = new SqlDataAdapter(sqlcommand, _connectionString);
            adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            adapter.Fill(table);

            // check is data conversion to UTC required.
            // we must check all Date and DateTime columns for conversion
            if (_convertUTC)
            {
                // An absent or empty TimeZoneId marker gives 0. A non-numeric value makes
                // int.Parse throw FormatException.
                int timeZoneId = 0;
                if (!String.IsNullOrEmpty(CustomActiveMarkers["TimeZoneId"]))
                {
                    timeZoneId = int.Parse(CustomActiveMarkers["TimeZoneId"]);
                }
                // The time zone is loaded again on each table fill while conversion is on.
                McTimeZone2 localTimeZone = McTimeZone2.Load(timeZoneId);
                convertUTCDateTime(table, localTimeZone);
            }

            // Dictionary tables are filled after the main rows, using the same deep levels and
            // filters.
            FillMetaDataDictionaries(table, tableinfo, dsparams);
        }

        /// <summary>
        /// Adds child data to the parent data row.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="dsparams">The dsparams.</param>
        protected virtual void FillChildDataTables(DataTable table, DataTableInfo tableinfo, DataSetBuilderParams dsparams)
        {
            // Preorder traversal: each child is filled, then its own subtree, before the next
            // sibling.
            foreach (DataTableInfo childinfo in tableinfo.ChildTables)
            {
                FillDataTable(table.DataSet.Tables[childinfo.TableName], childinfo, dsparams);
                FillChildDataTables(table.DataSet.Tables[childinfo.TableName], childinfo, dsparams);
            }
        }

        /// <summary>
        /// Parses the union.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="dsparams">The dsparams.</param>
        /// <returns></returns>
        protected string ParseUnion(DataTable table, DataTableInfo tableinfo, Hashtable parameters, DataSetBuilderParams dsparams)
        {
            // When the caller has already set Columns (dictionary and parent-reference queries),
            // every branch keeps it. Otherwise each class gets its own MetaField column list,
            // where fields of other classes become NULL AS name. This keeps the column count and
            // order equal across the UNION ALL branches.
            bool ContainsColumns = parameters.ContainsKey("Columns");
            // Qualifies a bare key with the table alias. Key "IncidentId" with alias "_ta" gives
            // "_ta.IncidentId"; a key that already contains a dot stays as it is.
            string primaryKey = tableinfo.PrimaryKey.Value;
            if (primaryKey.IndexOf('.') == -1 && tableinfo.SqlTableAlias != String.Empty && tableinfo.SqlTableAlias != null)
                primaryKey = tableinfo.SqlTableAlias + '.' + primaryKey;
            // One UNION branch per distinct owning class found on the columns. If no column names
            // a class, the first extension is used.
            string[] metaclasses = tableinfo.GetUniqueMetaClasses();
            string result = String.Empty;

            foreach (string metaclassname in metaclasses)
            {
                MetaClass metaclass = MetaClass.Load(metaclassname);
                if (!ContainsColumns)
                {
                    // Built at MetaField level whatever the table's computed level, since this
                    // path is reached only for MetaField queries or preset columns.
                    parameters["Columns"] = GetColumnsString(tableinfo, DeepLevel.MetaField, metaclass.Name);
                }
                parameters["Filters"] = FilterElement.GetFilterString(table, tableinfo, metaclass, dsparams);
                parameters["ParentTableRef"] = CreateSqlRefQuery(table, tableinfo, metaclass, dsparams);
                // Add indication of MetaClassId to CustomActiveMarkers 
                CustomActiveMarkers["MetaClassId"] = metaclass.Id.ToString();
                CustomActiveMarkers["MetaTableJoin"] = String.Format("LEFT JOIN {0} ON {1}={0}.ObjectId", metaclass.TableName, primaryKey);
                // Two classes give "branchA UNION ALL branchB"; duplicate rows across branches are
                // kept.
                if (result != String.Empty)
                {
                    result += " UNION ALL ";
                }
                result += Parse(tableinfo.SqlTemplate, parameters);
            }

            return result;
        }

        /// <summary>
        /// Example: template "SELECT &lt;%=Columns%&gt; FROM &lt;%=SqlTableName%&gt; WHERE
        /// &lt;%=ParentTableRef%&gt;" with values for all three keys yields a finished SELECT. With
        /// no matches the template is returned unchanged.
        /// </summary>
        private string Parse(string Template, Hashtable values)
        {
            // Matches are collected from the original template before any replacement is made.
            MatchCollection elements = FindActiveTextElement(Template);
            if (elements.Count > 0)
            {
                StringBuilder builder = new StringBuilder(Template);
                // Create builder object on Template
                foreach (Match m in elements)
                {
                    string text = m.Groups["ActiveText"].Value;
                    if (text != null)
                    {
                        object value = null;
                        if (null != values)
                        {
                            // Per-call values take priority over CustomActiveMarkers, so a
                            // Hashtable key shadows a custom marker of the same name.
                            value = values[text];
                        }
                        if (null == value)
                        {
                            value = _customActiveMarkers[text];
                        }
                        if (null != value)
                        {
                            // StringBuilder.Replace replaces every occurrence of the exact marker
                            // text, so a marker repeated in the template is substituted each time.
                            builder.Replace(m.Value, value.ToString());
                        }
                        else
                        {
                            // A marker with no value in either source is removed rather than left
                            // in the SQL.
                            builder.Replace(m.Value, "");
                        }
                    }
                }
                return builder.ToString();
            }

            return Template;
        }

        /// <summary>
        /// Creates the SQL ref query.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="dsparams">The dsparams.</param>
        /// <returns></returns>
        protected string CreateSqlRefQuery(DataTable table, DataTableInfo tableinfo, DataSetBuilderParams dsparams)
        {
            return CreateSqlRefQuery(table, tableinfo, null, dsparams);
        }

        /// <summary>
        /// Creates the SQL ref query.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="mc">The meta class.</param>
        /// <param name="dsparams">The dsparams.</param>
        /// <returns></returns>
        protected virtual string CreateSqlRefQuery(DataTable table, DataTableInfo tableinfo, MetaClass mc, DataSetBuilderParams dsparams)
        {
            // Only a child table gets a restriction. It becomes "ParentObjectColumnName IN (parent
            // query)", and that parent query selects the parent's key.
            if (null != tableinfo.ParentTable)
            {
                DataTableInfo parentinfo = tableinfo.ParentTable;
                DataTable parenttable = table.DataSet.Tables[parentinfo.TableName];
                Hashtable values = new Hashtable();
                // Finds the parent ColumnInfo named like the parent DataTable's first primary key
                // column and selects its SQL expression, so the parent query returns only key
                // values.
                values["Columns"] = parentinfo.Columns[parenttable.PrimaryKey[0].ColumnName].Value;
                values["SqlTableName"] = parentinfo.SqlTableName;
                values["Filters"] = FilterElement.GetFilterString(parenttable, parentinfo, mc, dsparams);
                // Recursion builds the parent's own restriction, so the nesting reaches up to the
                // root. For root Projects and child Tasks on "ProjectId" it gives "ProjectId IN
                // (SELECT ... WHERE 1=1 ...)", depending on the template.
                values["ParentTableRef"] = CreateSqlRefQuery(parenttable, parentinfo, dsparams);
                DeepLevel prntLevel = CalculateCurrentDeepLevel(parentinfo, dsparams.Deeps);
                // A parent with meta data read at MetaField level is queried as a union over its
                // meta classes. Since Columns is preset, each branch still selects only the key.
                if (parentinfo.HasMetaDataExtension
                    && prntLevel == DeepLevel.MetaField)
                {
                    return String.Format("{0} IN ({1})", tableinfo.ParentObjectColumnName, ParseUnion(parenttable, parentinfo, values, dsparams));
                }
                return String.Format("{0} IN ({1})", tableinfo.ParentObjectColumnName, Parse(parentinfo.SqlTemplate, values));
            }
            // The root's always-true predicate lets templates place ParentTableRef in a WHERE
            // clause unconditionally.
            return "1=1";
        }

        /// <summary>
        /// Creates the SQL query.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="dsparams">The dsparams.</param>
        /// <returns></returns>
        protected virtual string CreateSqlQuery(DataTable table, DataTableInfo tableinfo, DataSetBuilderParams dsparams)
        {
            // A table at level None yields an empty query, which FillDataTable treats as "do not
            // fill".
            DeepLevel level = CalculateCurrentDeepLevel(tableinfo, dsparams.Deeps);
            if (level == DeepLevel.None)
            {
                return String.Empty;
            }
            string sqlcommand;
            Hashtable values = new Hashtable();
            values["SqlTableName"] = tableinfo.SqlTableName;

            // One template parse is enough when there are no meta classes or the level is below
            // MetaField; meta columns then come out as NULL placeholders.
            if (!tableinfo.HasMetaDataExtension || level != DeepLevel.MetaField)
            {
                values["Columns"] = GetColumnsString(tableinfo, level);
                values["Filters"] = FilterElement.GetFilterString(table, tableinfo, dsparams);
                values["ParentTableRef"] = CreateSqlRefQuery(table, tableinfo, dsparams);
                sqlcommand = Parse(tableinfo.SqlTemplate, values);
            }
            else
            {
                // At MetaField level a table with extensions gets one SELECT per meta class,
                // joined with UNION ALL.
                sqlcommand = ParseUnion(table, tableinfo, values, dsparams);
            }

            // The same TopLevel and Sort apply to every table filled with these parameters, and
            // TOP limits the whole union output. TopLevel 10 with Sort "Title DESC" gives "SELECT
            // TOP 10 * FROM (query) _t ORDER BY Title DESC".
            if (dsparams.TopLevel != -1 || dsparams.Sort != String.Empty)
            {
                // We have to perform select by _t fake table because of Aggregates could be affected that will provide changes in paging behaviour.
                // Paging feature used in Deeps when PageSize is set for child elements
                if (dsparams.TopLevel != -1)
                    sqlcommand = "SELECT TOP " + dsparams.TopLevel.ToString() + " * FROM (" + sqlcommand + ") _t";
                else
                    sqlcommand = "SELECT * FROM (" + sqlcommand + ") _t";

                if (dsparams.Sort != String.Empty)
                {
                    // A sort expression may contain only word characters, dots, square brackets,
                    // whitespace and commas; anything else throws ArgumentException.
                    if (dsparams.Sort != null && !Regex.IsMatch(dsparams.Sort, @"^[\w\.\[\]\s,]+$"))
                        throw new ArgumentException("Invalid sort expression.", "dsparams");
                    sqlcommand += " ORDER BY " + dsparams.Sort;
                }
            }


            return sqlcommand;
        }

        /// <summary>
        /// Calculates the current deep level.
        /// </summary>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="deeps">The deeps.</param>
        /// <returns></returns>
        protected virtual DeepLevel CalculateCurrentDeepLevel(DataTableInfo tableinfo, DeepElementList deeps)
        {
            // With no deeps every table is read at MetaField level. Once any deep is given, tables
            // not listed in it get None and are not queried. For example, deeps listing only
            // "Projects" at Info fill Projects' info columns and leave its child tables empty.
            DeepLevel level = (deeps.Count == 0) ? DeepLevel.MetaField : DeepLevel.None;
            if (deeps.Contains(tableinfo.TableName))
            {
                level = deeps[tableinfo.TableName].Level;
            }
            return level;
        }

        /// <summary>
        /// Gets the columns string.
        /// </summary>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="level">The level.</param>
        /// <returns></returns>
        protected virtual string GetColumnsString(DataTableInfo tableinfo, DeepLevel level)
        {
            // An empty class name is passed for the single-query path.
            return GetColumnsString(tableinfo, level, String.Empty);
        }

        /// <summary>
        /// Gets the columns string.
        /// </summary>
        /// <param name="tableinfo">The tableinfo.</param>
        /// <param name="level">The level.</param>
        /// <param name="metadataclass">The meta data class.</param>
        /// <returns></returns>
        protected virtual string GetColumnsString(DataTableInfo tableinfo, DeepLevel level, string metadataclass)
        {
            StringBuilder Columns = new StringBuilder(255);
            bool first = true;
            foreach (ColumnInfo Column in tableinfo.Columns)
            {
                // Multivalue columns produce no select item, since their values go to dictionary
                // tables. The skip comes before the separator logic, so no empty slot or stray
                // comma appears.
                if (Column.IsMetaDataColumn && (Column.MDType == MetaDataType.EnumMultivalue || Column.MDType == MetaDataType.DictionaryMultivalue))
                    continue;

                if (!first)
                {
                    Columns.Append(",");
                }
                else
                {
                    first = false;
                }

                // A meta column owned by another class becomes a NULL placeholder, keeping this
                // UNION branch aligned with the others.
                if (Column.IsMetaDataColumn && !Column.IsAttached(metadataclass))
                {
                    Columns.AppendFormat("NULL AS {1}", Column.Value, Column.Name);
                    continue;
                }

                // Dictionary items selection
                if (level == DeepLevel.MetaField && Column.IsMetaDataColumn && (Column.MDType == MetaDataType.EnumSingleValue || Column.MDType == MetaDataType.DictionarySingleValue))
                {
                    // Resolves the stored dictionary id to its display text, matching the string
                    // type AddMetaField gives these columns.
                    Columns.AppendFormat("(SELECT Value FROM MetaDictionary WHERE MetaDictionaryId={0}) AS {1}", Column.Value, Column.Name);
                    continue;
                }

                // Each item is aliased with the DataTable column name, and NULL placeholders keep
                // every column present. At Info level, columns Id (key), Title (info) and Body
                // give "t.Id AS Id,t.Title AS Title,NULL AS Body".
                switch (level)
                {
                    case DeepLevel.None:
                        Columns.AppendFormat("NULL AS {1}", Column.Value, Column.Name);
                        break;
                    case DeepLevel.Info:
                        // Info selects only info and primary key columns, so related rows can
                        // still be matched by key.
                        if (Column.IsInfoColumn || Column.IsPrimaryKeyColumn)
                        {
                            Columns.AppendFormat("{0} AS {1}", Column.Value, Column.Name);
                        }
                        else
                        {
                            Columns.AppendFormat("NULL AS {1}", Column.Value, Column.Name);
                        }
                        break;
                    case DeepLevel.FullInfo:
                        // FullInfo selects every non-meta column and leaves meta fields as NULL.
                        if (!Column.IsMetaDataColumn)
                        {
                            Columns.AppendFormat("{0} AS {1}", Column.Value, Column.Name);
                        }
                        else
                        {
                            Columns.AppendFormat("NULL AS {1}", Column.Value, Column.Name);
                        }
                        break;
                    case DeepLevel.MetaField:
                        Columns.AppendFormat("{0} AS {1}", Column.Value, Column.Name);
                        break;
                }
            }
            return Columns.ToString();
        }

        #endregion

    }
}
