using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents resource in IBN.
	/// <seealso cref="State">
	/// <seealso cref="ResourceType">
	/// <seealso cref="Task">
	/// <seealso cref="Todo">
	/// <seealso cref="Issue">
	/// <seealso cref="Event">
	/// </summary>
	[Serializable]
	public class Resource : IbnObject
	{
		public ResourceType ResourceType;
		public User User;
		/// <summary>
		/// Progress and the two flags are value types, always written and defaulting to 0 and
		/// false.
		/// </summary>
		public int Progress;
		public bool CanManage;
		public bool Facultative;
		public ResourceState State;

		public Resource()
		{
		}
	}
}
