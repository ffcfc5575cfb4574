/*
 * Serializable portfolio with a description, creation and update audit fields, and the projects it
 * groups.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
		/// Represents Portfolio.
		/// </summary>
	[Serializable]
	public class Portfolio : IbnObject
	{
		public string Description;
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public Project[] Projects;

		public Portfolio()
		{
		}
	}
}
