#region

using System;
using System.Collections;

#endregion

namespace Mediachase.Ibn
{
    /// <summary>
    /// Represents collection of schema table objects.
    /// </summary>
    public class DataTableInfoList : CollectionBase
    {
        /// <summary>
        /// The table whose children this list holds; assigned as ParentTable to every inserted
        /// item.
        /// </summary>
        private DataTableInfo _ownerTable = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTableInfoList"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public DataTableInfoList(DataTableInfo owner)
        {
            _ownerTable = owner;
        }

        /// <summary>
        /// Gets the owner table.
        /// </summary>
        /// <value>The owner table.</value>
        protected DataTableInfo OwnerTable
        {
            get
            {
                return _ownerTable;
            }
        }

        /// <summary>
        /// Adds the range.
        /// </summary>
        /// <param name="items">The items.</param>
        public void AddRange(params DataTableInfo[] items)
        {
            // Adds one at a time so each item passes through the insert hook and gets its parent
            // set.
            foreach (DataTableInfo info in items)
            {
                Add(info);
            }
        }

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public int Add(DataTableInfo item)
        {
            return List.Add(item);
        }

        /// <summary>
        /// Inserts the specified item.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        public void Insert(int index, DataTableInfo item)
        {
            List.Insert(index, item);
        }

        /// <summary>
        /// Gets the <see cref="Mediachase.Ibn.DataTableInfo"/> at the specified index.
        /// </summary>
        /// <value></value>
        public DataTableInfo this[int index]
        {
            get
            {
                return (DataTableInfo)List[index];
            }
        }

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        public void Remove(DataTableInfo item)
        {
            // Removal does not clear the removed table's parent link; only replacement through the
            // indexer does.
            List.Remove(item);
        }

        /// <summary>
        /// Determines whether the specified item contains.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        /// 	<c>true</c> if the specified item contains; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(DataTableInfo item)
        {
            return List.Contains(item);
        }

        /// <summary>
        /// Indexes the of.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public int IndexOf(DataTableInfo item)
        {
            return List.IndexOf(item);
        }

        /// <summary>
        /// Performs additional custom processes after inserting a new element into the <see cref="T:System.Collections.CollectionBase"></see> instance.
        /// </summary>
        /// <param name="index">The zero-based index at which a new element was inserted in the collection of type <see cref="T:System.Collections.CollectionBase">CollectionBase</see>.</param>
        /// <param name="value">The value of the element to insert.</param>
        protected override void OnInsertComplete(int index, object value)
        {
            ((DataTableInfo)value).SetParentTable(OwnerTable);
        }

        /// <summary>
        /// When overridden in a derived class, performs additional custom processes after setting a value in the <see cref="T:System.Collections.CollectionBase"></see> instance.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="oldValue"></paramref> can be found.</param>
        /// <param name="oldValue">The value to replace with <paramref name="newValue"></paramref>.</param>
        /// <param name="newValue">The new value of the element at index.</param>
        protected override void OnSetComplete(int index, object oldValue, object newValue)
        {
            ((DataTableInfo)oldValue).SetParentTable(null);
            ((DataTableInfo)newValue).SetParentTable(OwnerTable);
        }

    }
}
