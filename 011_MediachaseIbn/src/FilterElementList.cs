/*
 * A typed list of FilterElement items, added and read by index in adding order.
 */
using System;
using System.Collections;

namespace Mediachase.Ibn
{
	public class FilterElementList : CollectionBase
	{
		public FilterElementList()
		{
		}

		public int Add(FilterElement item)
		{
			return this.List.Add(item);
		}

		public FilterElement this[int index]
		{
			get { return (FilterElement)this.List[index]; }
		}
	}
}
