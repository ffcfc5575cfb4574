using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents meta field of IBN object.
	/// <seealso cref="IbnObject"/>
	/// </summary>
	[Serializable]
	public class MetaField
	{
		public string Name;
		public MetaType Type;
		/// <summary>
		/// Value is plain text whatever Type says; nothing here converts or checks it.
		/// </summary>
		public string Value;

		public MetaField()
		{
		}
	}
}
