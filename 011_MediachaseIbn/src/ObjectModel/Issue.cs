/*
 * Serializable issue record with people, audit dates, classifications as dictionary items,
 * resolution and workaround text, and links to resources, related issues, comments and to-dos. The
 * identity fields come from IbnObject.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents Issue in IBN.
	/// <seealso cref="Resource"/>
	/// <seealso cref="Comment"/>
	/// <seealso cref="Todo"/>
	/// <seealso cref="Project"/>
	///</summary>
	[Serializable]
    public class Issue : IbnObject
	{
		public Resource Manager;
		public string Description;
		public User CreatedBy;
		public IbnDateTime CreatedDate;
		public User UpdatedBy;
		public IbnDateTime UpdatedDate;
		public User ActivatedBy;
		public IbnDateTime ActivatedDate;
		public DictionaryItem Priority;
		public DictionaryItem Status;
		public Project Project;
		public DictionaryItem IssueType;
		public DictionaryItem Severity;
		public DictionaryItem[] GeneralCategories;
		public DictionaryItem[] IssueCategories;
		public string Resolution;
		public string Workaround;
		public Resource[] Resources;
		public Issue[] RelatedIssues;
		public Comment[] Comments;
		public Todo[] Todos;

		public Issue()
		{
		}

	}
}
