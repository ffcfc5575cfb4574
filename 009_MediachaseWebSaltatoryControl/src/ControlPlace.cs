using System;
using System.Web.UI;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// A place of the page, named by its id, holding an ordered list of controls.
	/// </summary>
	public class ControlPlace
	{
		private string _id;
		private Control _ownerControl;
		private ControlWrapperCollection _controlWrappers = new ControlWrapperCollection();

		public ControlPlace(string id, Control ownerControl)
		{
			_id = id;
			_ownerControl = ownerControl;
		}

		public string Id
		{
			get { return _id; }
		}

		public Control OwnerControl
		{
			get { return _ownerControl; }
		}

		public ControlWrapperCollection ControlWrappers
		{
			get { return _controlWrappers; }
		}
	}
}
