using System;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents Currency.
	/// </summary>
	[Serializable]
	public class Currency
	{
		/// <summary>
		/// With no members this serializes as an empty element; Project.Currency uses
		/// DictionaryItem instead.
		/// </summary>
		public Currency()
		{
		}
	}
}
