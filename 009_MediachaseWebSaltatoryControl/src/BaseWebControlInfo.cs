namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Web.UI;

	/// <summary>
	/// Holds the UID, name and description of a control; creating it is left to the derived class.
	/// </summary>
	public abstract class BaseWebControlInfo : IWebControlInfo
	{
		private string _uid;
		private string _name;
		private string _description;

		protected BaseWebControlInfo (string uid, string name, string description)
		{
			_uid = uid;
			_name = name;
			_description = description;
		}

		public string UID
		{
			get { return _uid; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string Description
		{
			get { return _description; }
		}

		public abstract Control Create (PageView pageView, string controlPlaceId, int index);

		public abstract bool HasPropertyControl { get; }

		public abstract Control CreatePropertyControl (PageView pageView, string controlPlaceId, int index);
	}
}
