/*
 * Parses filter text into a column, an operator and values, and turns the filters of a request
 * into a SQL condition for one table of the data set builder. Parse matches the whole text against
 * one pattern, unquotes the values and splits an in list. GetFilterString keeps only the filters
 * whose column the table holds and maps meta data columns to SQL expressions. It then joins the
 * conditions with AND. A value that looks numeric is written bare, and any other value is written
 * as an N'...' literal with its quotes doubled.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

using Mediachase.MetaDataPlus.Configurator;

namespace Mediachase.Ibn
{
	/// <summary>
	/// One element of a filter list, e.g. "Login like 'a%'", "Users.UserId in (1, 2)" or
	/// "LastName is not null". The column may name its table ("Table.Column").
	/// </summary>
	public class FilterElement
	{
		private string _column;
		private FilterType _type;
		private string[] _values = new string[0];

		/// <summary>
		/// The column is either bracketed, allowing any character but ], or a run of word
		/// characters and dots. Symbol operators may have spaces around them, while in, like and is
		/// null need whitespace before them. Because &lt;&gt; and &lt;= come before &lt;,
		/// "Age&lt;=30" gives op &lt;= and value 30.
		/// </summary>
		private static readonly Regex _pattern = new Regex(
			@"^(?<column>\[[^\]]+\]|[\w\.]+)(\s*(?<op><>|<=|>=|=|<|>)\s*(?<value>.+)|\s+(?<op>in|like)\s*(?<value>.+)|\s+(?<op>is\s+not\s+null|is\s+null))$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		/// <summary>
		/// Matches one item of an in list. This is either a quoted string in which '' stands for a
		/// quote, so commas inside it stay, or an unquoted run up to the next comma.
		/// </summary>
		private static readonly Regex _valuePattern = new Regex(@"'(?:[^']|'')*'|[^,\s][^,]*");

		public FilterElement()
		{
		}

		/// <summary>
		/// With no values passed, as for IsNull, Values is an empty array.
		/// </summary>
		public FilterElement(string column, FilterType type, params string[] values)
		{
			_column = column;
			_type = type;
			_values = values;
		}

		public string Column
		{
			get { return _column; }
			set { _column = value; }
		}

		public FilterType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public string[] Values
		{
			get { return _values; }
			set { _values = value; }
		}

		public static FilterElement Parse(string filter)
		{
			// The text is trimmed first, so that surrounding spaces don't defeat the ^ and $
			// anchors.
			Match m = _pattern.Match(filter.Trim());
			if (!m.Success)
				throw new ArgumentException("Invalid filter " + filter, "filter");
			// Trim drops all leading and trailing brackets, so "[Last Name]" becomes "Last Name".
			string column = m.Groups["column"].Value.Trim('[', ']');
			// The operator is lowered and its inner whitespace collapsed, so "IS   NOT Null"
			// becomes "is not null" and meets its case label.
			string op = Regex.Replace(m.Groups["op"].Value.ToLower(), @"\s+", " ");
			string value = m.Groups["value"].Value.Trim();
			switch (op)
			{
				case "=": return new FilterElement(column, FilterType.Equal, ParseValue(value));
				case "<>": return new FilterElement(column, FilterType.NotEqual, ParseValue(value));
				case "<": return new FilterElement(column, FilterType.Less, ParseValue(value));
				case "<=": return new FilterElement(column, FilterType.LessOrEqual, ParseValue(value));
				case ">": return new FilterElement(column, FilterType.Great, ParseValue(value));
				case ">=": return new FilterElement(column, FilterType.GreatOrEqual, ParseValue(value));
				case "like": return new FilterElement(column, FilterType.Like, ParseValue(value));
				case "is null": return new FilterElement(column, FilterType.IsNull);
				case "is not null": return new FilterElement(column, FilterType.IsNotNull);
			}
			// Only the in operator reaches this point, and its value must be wrapped in
			// parentheses.
			if (!value.StartsWith("(") || !value.EndsWith(")"))
				throw new ArgumentException("Invalid filter " + filter, "filter");
			ArrayList values = new ArrayList();
			// For example, "(1, 'O''Brien')" yields the items "1" and "'O''Brien'", which
			// ParseValue turns into 1 and O'Brien.
			foreach (Match v in _valuePattern.Matches(value.Substring(1, value.Length - 2)))
			{
				values.Add(ParseValue(v.Value.Trim()));
			}
			// An empty list such as "()" or "( )" is rejected.
			if (values.Count == 0)
				throw new ArgumentException("Invalid filter " + filter, "filter");
			return new FilterElement(column, FilterType.In, (string[])values.ToArray(typeof(string)));
		}

		private static string ParseValue(string value)
		{
			// Only a value that both starts and ends with a quote is unquoted, so "'abc" stays as
			// written. A lone "'" is kept as well, because of the length test.
			if (value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
				return value.Substring(1, value.Length - 2).Replace("''", "'");
			return value;
		}

		private static string Literal(string value)
		{
			// For example, "-12.5" stays bare, while "1e3" or "12." becomes N'1e3' or N'12.'.
			if (Regex.IsMatch(value, @"^-?\d+(\.\d+)?$"))
				return value;
			return "N'" + value.Replace("'", "''") + "'";
		}

		/// <summary>
		/// Finds the column this filter names in the table, or null when the filter concerns
		/// another table.
		/// </summary>
		private ColumnInfo FindColumn(DataTableInfo tableinfo)
		{
			// The full name is tried first, such as "Users.Login". If that gives null and the part
			// before the last dot equals the table name, ignoring case, the part after the dot is
			// tried. So "users.Login" finds Login in Users, and "Preferences.UserId" finds nothing
			// there.
			ColumnInfo column = tableinfo.Columns[_column];
			int dot = _column.LastIndexOf('.');
			if (column == null && dot > 0 && String.Compare(_column.Substring(0, dot), tableinfo.TableName, true) == 0)
				column = tableinfo.Columns[_column.Substring(dot + 1)];
			return column;
		}

		private string GetCondition(string expression)
		{
			// The types other than In and the null tests use only _values[0]. Equal and any type
			// not listed fall to the default, which compares with =.
			switch (_type)
			{
				case FilterType.IsNull: return expression + " IS NULL";
				case FilterType.IsNotNull: return expression + " IS NOT NULL";
				case FilterType.In:
					string[] literals = new string[_values.Length];
					for (int i = 0; i < _values.Length; i++)
						literals[i] = Literal(_values[i]);
					return expression + " IN (" + String.Join(",", literals) + ")";
				case FilterType.Like: return expression + " LIKE " + Literal(_values[0]);
				case FilterType.NotEqual: return expression + "<>" + Literal(_values[0]);
				case FilterType.Less: return expression + "<" + Literal(_values[0]);
				case FilterType.LessOrEqual: return expression + "<=" + Literal(_values[0]);
				case FilterType.Great: return expression + ">" + Literal(_values[0]);
				case FilterType.GreatOrEqual: return expression + ">=" + Literal(_values[0]);
				default: return expression + "=" + Literal(_values[0]);
			}
		}

		public static string GetFilterString(DataTable table, DataTableInfo tableinfo, DataSetBuilderParams dsparams)
		{
			return GetFilterString(table, tableinfo, null, dsparams);
		}

		/// <summary>
		/// Gives the SQL condition of the filters that concern the table; meta fields not
		/// attached to the meta class compare as NULL.
		/// </summary>
		public static string GetFilterString(DataTable table, DataTableInfo tableinfo, MetaClass metaclass, DataSetBuilderParams dsparams)
		{
			StringBuilder result = new StringBuilder();
			foreach (FilterElement filter in dsparams.Filters)
			{
				ColumnInfo column = filter.FindColumn(tableinfo);
				// Multivalue dictionary and enum columns take no condition, so such a filter is
				// dropped rather than failing.
				if (column == null || column.MDType == MetaDataType.DictionaryMultivalue || column.MDType == MetaDataType.EnumMultivalue)
					continue;
				string expression = column.Value;
				if (column.IsMetaDataColumn)
				{
					// An unattached field compares as NULL, so "= 5" matches no row and "is null"
					// matches every row.
					if (metaclass == null || !column.IsAttached(metaclass.Name))
						expression = "NULL";
					else if (column.MDType == MetaDataType.DictionarySingleValue || column.MDType == MetaDataType.EnumSingleValue)
						expression = String.Format("(SELECT Value FROM MetaDictionary WHERE MetaDictionaryId={0})", column.Value);
				}
				if (result.Length > 0)
					result.Append(" AND ");
				result.Append("(" + filter.GetCondition(expression) + ")");
			}
			// With no filter for this table, "1=1" keeps a "WHERE (...)" template valid.
			return result.Length > 0 ? result.ToString() : "1=1";
		}
	}
}
