/*
 * Holds the control places of a page, found by id, and tells whether any place's control list has
 * changed.
 */
using System;
using System.Collections;

namespace Mediachase.WebSaltatoryControl
{
	public class ControlPlaceCollection: CollectionBase
	{
		public ControlPlaceCollection()
		{
		}

		public int Add(ControlPlace cp)
		{
			return List.Add(cp);
		}

		/// <summary>
		/// A linear search by exact, case-sensitive id, where the first match wins and an unknown
		/// id gives null.
		/// </summary>
		public ControlPlace this[string controlPlaceId]
		{
			get
			{
				foreach (ControlPlace cp in List)
					if (cp.Id == controlPlaceId)
						return cp;
				return null;
			}
		}

		public bool IsChanged
		{
			get
			{
				foreach (ControlPlace cp in List)
					if (cp.ControlWrappers.IsChanged)
						return true;
				return false;
			}
		}
	}
}
