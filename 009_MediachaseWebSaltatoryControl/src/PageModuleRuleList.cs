/*
 * Typed wrapper over CollectionBase that keeps PageModuleRule items in insertion order. Add
 * returns the new item's index, and IndexOf and Remove match items by the underlying list's
 * equality.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Collections;

	public class PageModuleRuleList : CollectionBase
	{
		public PageModuleRuleList ()
		{
		}

		public int Add (PageModuleRule rule)
		{
			return List.Add (rule);
		}

		public int IndexOf (PageModuleRule rule)
		{
			return List.IndexOf (rule);
		}
		public void Remove (PageModuleRule rule)
		{
			List.Remove (rule);
		}

		public PageModuleRule this[int index]
		{
			get { return (PageModuleRule) List[index]; }
		}
	}
}
