using System;
using System.Collections;

namespace Mediachase.Ibn
{
	/// <summary>
	/// Summary description for DeepElementList.
	/// </summary>
	public class DeepElementList : CollectionBase
	{
		public DeepElementList()
		{
		}

		/// <summary>
		/// Adds a range of items to the collection.
		/// </summary>
		/// <param name="items">The items.</param>
		public void AddRange(params DeepElement[] items)
		{
			foreach (DeepElement item in items)
			{
				// Adds one at a time, so if an add throws, the earlier items stay in the list.
				this.Add(item);
			}
		}

		/// <summary>
		/// Adds the element.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>The index of the added element.</returns>
		public int Add(DeepElement item)
		{
			return this.List.Add(item);
		}

		/// <summary>
		/// Adds the element at index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="item">The item.</param>
		public void Insert(int index, DeepElement item)
		{
			// Index may equal Count to append; beyond that it throws.
			this.List.Insert(index, item);
		}

		/// <summary>
		/// Gets the element specified by index.
		/// </summary>
		public DeepElement this[int index] 
		{
			get { return (DeepElement)this.List[index]; }
		}

		/// <summary>
		/// Gets the element specified by tableName.
		/// </summary>
		public DeepElement this[string tableName] 
		{
			get
			{
				// Linear scan, so every name lookup walks the list in insertion order.
				foreach (DeepElement deepEl in this.List)
				{
					// Case-insensitive, current-culture comparison; with duplicate table names the
					// earliest element wins.
					if (String.Compare(deepEl.TableName, tableName, true) == 0)
						return deepEl;
				}
				// Null means no match, which the name-based Contains relies on.
				return null;
			}
		}

		/// <summary>
		/// Contains DeepElement with tableName item?
		/// </summary>
		/// <param name="tableName">Name of the table.</param>
		/// <returns>True if an element with the table name exists.</returns>
		public bool Contains(string tableName)
		{
			return (this[tableName] != null);
		}

		/// <summary>
		/// Removes the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		public void Remove(DeepElement item)
		{
			// CollectionBase throws ArgumentException when the item is absent, rather than
			// ignoring it.
			this.List.Remove(item);
		}

		/// <summary>
		/// Contains the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>True if the item is in the collection.</returns>
		public bool Contains(DeepElement item)
		{
			// Matches by the element's Equals, not by table name; use Contains(string) for name
			// lookup.
			return this.List.Contains(item);
		}

		/// <summary>
		/// Indexes of.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>The index of the item, or -1.</returns>
		public int IndexOf(DeepElement item)
		{
			return this.List.IndexOf(item);
		}
	}
}
