using System;
using System.Collections;

namespace Mediachase.Ibn
{
	/// <summary>
	/// Summary description for ColumnInfoList.
	/// </summary>
	public class ColumnInfoList : CollectionBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnInfoList"/> class.
		/// </summary>
		public ColumnInfoList()
		{
		}

		/// <summary>
		/// Adds the range.
		/// </summary>
		/// <param name="items">The items.</param>
		public void AddRange(params ColumnInfo[] items)
		{
			// A null array throws; a null item is rejected by the base collection, leaving earlier
			// items already added.
			foreach (ColumnInfo c in items) {
				Add(c);
			}
		}

		/// <summary>
		/// Adds the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		public int Add(ColumnInfo item)
		{
			// Names are not checked, so duplicates are allowed; the name indexer returns the
			// first.
			return List.Add(item);
		}

		/// <summary>
		/// Inserts the specified index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="item">The item.</param>
		public void Insert(int index, ColumnInfo item)
		{
			List.Insert(index, item);
		}
		
		/// <summary>
		/// Gets the <see cref="Mediachase.Ibn.ColumnInfo"/> at the specified index.
		/// </summary>
		/// <value></value>
		public ColumnInfo this[int index] {
			get { return (ColumnInfo)List[index]; }
		}

		/// <summary>
		/// Gets the <see cref="Mediachase.Ibn.ColumnInfo"/> with the specified column name.
		/// </summary>
		/// <value></value>
		public ColumnInfo this[string columnName]
		{
			get
			{
				foreach (ColumnInfo c in List)
				{
					// Case-insensitive compare in the current culture; a null columnName matches a
					// column whose Name is null.
					if (string.Compare(c.Name, columnName, true) == 0)
					{
						return c;
					}
				}
				// No match gives null rather than throwing; Contains(string) relies on this.
				return null;
			}
		}

		/// <summary>
		/// Removes the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		public void Remove(ColumnInfo item)
		{
			// Matches by reference, since ColumnInfo does not override Equals; an item not in the
			// list throws.
			List.Remove(item);
		}

		/// <summary>
		/// Determines whether the specified item contains] contain.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>
		/// 	<c>true</c> if the specified item contains]; otherwise, <c>false</c>.
		/// </returns>
		public bool Contains(ColumnInfo item)
		{
			// By reference; an equal-named but distinct instance gives false, so use
			// Contains(string) to test by name.
			return List.Contains(item);
		}

		/// <summary>
		/// Determines whether the specified column name contains.
		/// </summary>
		/// <param name="columnName">Name of the column.</param>
		/// <returns>
		/// 	<c>true</c> if the specified column name contains; otherwise, <c>false</c>.
		/// </returns>
		public bool Contains(string columnName)
		{
			return (this[columnName] != null);
		}

		/// <summary>
		/// Returns the zero-based index of the first occurrence of the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		public int IndexOf(ColumnInfo item)
		{
			return List.IndexOf(item);
		}
	}
}
