/*
 * Describes a control that is created from a user control file at a virtual path, loaded through
 * the owner page of the given PageView. It can have a second path for a property-editing control,
 * and HasPropertyControl is true only when that second path is non-empty.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Web.UI;

	public class TemplateControlInfo : BaseWebControlInfo
	{
		private string _controlPath = String.Empty;
		private string _controlPropertyPagePath = String.Empty;

		/// <summary>
		/// Leaves the property control path empty, so HasPropertyControl is false.
		/// </summary>
		public TemplateControlInfo (string uid, string name, string description, string virtualPath) : base (uid, name, description)
		{
			_controlPath = virtualPath;
		}
		public TemplateControlInfo (string uid, string name, string description, string virtualPath, string propertyControlVirtualPath) : base (uid, name, description)
		{
			_controlPath = virtualPath;
			_controlPropertyPagePath = propertyControlVirtualPath;
		}

		public override Control Create (PageView pageView, string ControlPlaceId, int index)
		{
			// The place id and index are not used here.
			return pageView.OwnerPage.LoadControl (_controlPath);
		}

		public override bool HasPropertyControl
		{
			get
			{
				return (_controlPropertyPagePath != String.Empty);
			}
		}

		public override Control CreatePropertyControl (PageView pageView, string ControlPlaceId, int index)
		{
			// Meant for use when HasPropertyControl is true. The path comes from the five-argument
			// constructor or from PropertyPageVirtualPath.
			return pageView.OwnerPage.LoadControl (_controlPropertyPagePath);
		}

		public string VirtualPath
		{
			get { return _controlPath; }
			set { _controlPath = value; }
		}
		public string PropertyPageVirtualPath
		{
			get { return _controlPropertyPagePath; }
			set { _controlPropertyPagePath = value; }
		}
	}
}
