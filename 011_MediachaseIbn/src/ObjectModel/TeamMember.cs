using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents team member of project.
	/// <seealso cref="User">
	/// </summary>
	[Serializable]
	public class TeamMember : User
	{
		/// <summary>
		/// The serializer writes these after all inherited User members.
		/// </summary>
		public string Code;
		public float Rate;

		public TeamMember() : base()
		{
		}
	}
}
