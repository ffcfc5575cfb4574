/*
 * Keeps a typed list of ControlWrapper items and reports whether the list or any item in it has
 * changed. Every clear, insert, remove or replace made through the base collection sets a private
 * flag, which assembly code can set or reset through ForceChanged.
 */
using System;
using System.Collections;

namespace Mediachase.WebSaltatoryControl
{
    public class ControlWrapperCollection: CollectionBase
	{
		private bool CollectionChanged = false;

		public ControlWrapperCollection() 
		{
		}

		/// <summary>
		/// Passing false is the only shown way to clear the flag after a change.
		/// </summary>
		internal void ForceChanged( bool b )
		{
			CollectionChanged = b;
		}

		public int Add( ControlWrapper cw )
		{
			return List.Add( cw );
		}

		public void Insert( int index, ControlWrapper cw )
		{
			List.Insert( index, cw );
		}

		public int IndexOf( ControlWrapper cw )
		{
			return List.IndexOf( cw );
		}

		public ControlWrapper this[ int index ]
		{
			get
			{
				return (ControlWrapper)InnerList[index];
			}
		}

		public bool IsChanged
		{
			get
			{
				// An empty, unchanged collection falls through to false; otherwise the first item
				// reporting a change returns true.
				if ( this.CollectionChanged ) 
					return true;

				foreach (ControlWrapper cw in List)
					if (cw.IsChanged)
						return true;

				return false;
			}
		}

		protected override void OnClearComplete()
		{
			CollectionChanged = true;
		}

		protected override void OnInsertComplete(int index, object value)
		{
			CollectionChanged = true;
		}

		protected override void OnRemoveComplete(int index, object value)
		{
			CollectionChanged = true;
		}

		protected override void OnSetComplete(int index, object oldValue, object newValue)
		{
			CollectionChanged = true;
		}
	}
}
