/*
 * Builds and manages a customizable page made of control places, each holding an ordered list of
 * wrapped controls. Init walks the owner page's control tree for IWebControlPlace controls and
 * loads each place's stored control list from the configured settings storage. It creates wrappers
 * for the UIDs found in AvailableControls, then initializes the place controls. AddControl,
 * RemoveControl and MoveControl edit a place's wrapper list and write the whole place back to
 * storage right away. A PreRender handler on the owner page reinitializes the places when
 * customization was toggled or any place reports a change.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Web.UI;
	using System.Xml;
	using System.Collections;

	public class PageView
	{
		/// <summary>
		/// Raised by OnCustomizeEnabledChanged only when CustomizeEnabled actually changes value.
		/// </summary>
		public event EventHandler CustomizeEnabledChanged = null;

		private PageViewType _type;
		private string _objectType;
		private ControlPlaceCollection _controlPlaces = new ControlPlaceCollection();
		private string _id;
		private Page _ownerPage;
		/// <summary>
		/// Built lazily by AvailableControls and then reused for the life of this view.
		/// </summary>
		private WebControlInfoList _controls = null;
		private bool _customizeEnabled = false;
		/// <summary>
		/// Set when customization is toggled, and combined with ControlPlaces.IsChanged to decide
		/// whether PreRender reinitializes the places.
		/// </summary>
		private bool _IsChanged = false;

		public PageView (bool bAllowCustomize, PageViewType type, string objectType, Page ownerPage, string pageId)
		{
			_type = type;
			_objectType = objectType;
			_ownerPage = ownerPage;
			_id = pageId;
			// Assigned directly, so the initial value raises no CustomizeEnabledChanged event.
			_customizeEnabled = bAllowCustomize;
		}

		/// <summary>
		/// Find control place , subscribing on events
		/// </summary>
		public void Init ()
		{
			// The order matters: places must be found before their stored controls are loaded, and
			// loaded before the place controls are initialized with them.
			SubscribeOnPreRenderingEvent ();
			FindControlPlaceElements ();
			LoadControlPlaceElements ();
			InitControlPlaceElements ();
		}

		/// <summary>
		/// Inits the specified control place identifier.
		/// </summary>
		/// <param name="controlPlaceId">The control place identifier.</param>
		public void Init (string controlPlaceId)
		{
			SubscribeOnPreRenderingEvent ();
			// The place is registered with no owner control, so InitControlPlaceElements skips it
			// and only its wrapper list is loaded.
			_controlPlaces.Add (new ControlPlace (controlPlaceId, null));
			LoadControlPlaceElements ();
			InitControlPlaceElements ();
		}

		/// <summary>
		/// Gets the page view id.
		/// </summary>
		/// <value>Id</value>
		public string Id
		{
			get { return _id; }
		}

		/// <summary>
		/// Changes the id.
		/// </summary>
		/// <param name="id">The id.</param>
		public void ChangeId (string id)
		{
			_id = id;
			// Existing wrappers are dropped so that reloading under the new id does not append to
			// the old ones. The places are then initialized with false rather than true.
			foreach (ControlPlace cp in ControlPlaces)
				cp.ControlWrappers.Clear ();
			LoadControlPlaceElements ();
			ReinitControlPlaceElements ();
		}

		/// <summary>
		/// Gets Type of PageView
		/// </summary>
		public PageViewType Type
		{
			get { return _type; }
		}

		/// <summary>
		/// Gets Object Type of context (it may be user login, group name, etc.)
		/// </summary>
		public string ObjectType
		{
			get { return _objectType; }
		}

		/// <summary>
		/// Gets Page that creates this view
		/// </summary>
		public Page OwnerPage
		{
			get { return _ownerPage; }
		}

		/// <summary>
		/// Gets Control Places which form PageView
		/// </summary>
		public ControlPlaceCollection ControlPlaces
		{
			get { return _controlPlaces; }
		}


		/// <summary>
		/// Finds server control elements on specified page
		/// </summary>
		protected virtual void FindControlPlaceElements ()
		{
			EnumControls (OwnerPage);
		}

		/// <summary>
		/// Finds control place child element.
		/// </summary>
		/// <param name="control">Web server control.</param>
		protected virtual void EnumControls (Control control)
		{
			// Depth-first walk: every IWebControlPlace at any depth is registered under its ID,
			// and its children are searched as well, so nested places are found.
			if (control.HasControls ())
			{
				foreach (Control item in control.Controls)
				{
					if (item is IWebControlPlace)
					{
						ControlPlaces.Add (new ControlPlace (item.ID, item));
					}
					EnumControls (item);
				}
			}
		}

		/// <summary>
		/// Loads the control place elements.
		/// </summary>
		protected virtual void LoadControlPlaceElements ()
		{
			foreach (ControlPlace cp in ControlPlaces)
				LoadControlPlaceElement (cp);
		}

		/// <summary>
		/// Inits the control place elements.
		/// </summary>
		protected virtual void InitControlPlaceElements ()
		{
			foreach (ControlPlace cp in ControlPlaces)
			{
				// Places registered without an owner control have nothing to initialize.
				if (cp.OwnerControl != null)
					((IWebControlPlace) cp.OwnerControl).Init(cp, true);
			}
		}

		protected virtual void ReinitControlPlaceElements ()
		{
			foreach (ControlPlace cp in ControlPlaces)
			{
				if (cp.OwnerControl != null)
					((IWebControlPlace) cp.OwnerControl).Init(cp, false);
			}
		}

		/// <summary>
		/// Loads child controls to control place element.
		/// </summary>
		/// <param name="cp">Control Place</param>
		protected virtual void LoadControlPlaceElement (ControlPlace cp)
		{
			ControlData[] ctlDatas = LoadControlPlaceControls (cp.Id);

			foreach (ControlData ctlData in ctlDatas)
			{
				// A UID missing from AvailableControls yields null and is skipped, so stored
				// entries for unknown controls do not appear in the loaded list.
				IWebControlInfo info = AvailableControls[ctlData.ControlUID];
				if (info != null)
				{
					CreateWebControl (cp, info, ctlData.Settings);
					cp.ControlWrappers.ForceChanged (false);
				}
			}
		}

		/// <summary>
		/// Creates the web control.
		/// </summary>
		/// <param name="cp">Control place.</param>
		/// <param name="info">Control info.</param>
		/// <param name="settings">Settings.</param>
		/// <returns>Return a control wrapper</returns>
		protected virtual ControlWrapper CreateWebControl (ControlPlace cp, IWebControlInfo info, string settings)
		{
			// int.MaxValue is at or beyond any count, so the control is appended.
			return CreateWebControl (cp, int.MaxValue, info, settings);
		}

		protected virtual ControlWrapper CreateWebControl (ControlPlace cp, int index, IWebControlInfo info, string settings)
		{
			ControlWrapper ctlWrapper = null;

			if (cp.ControlWrappers.Count == 0)
			{
				ctlWrapper = new ControlWrapper (cp.Id, info, settings);
				cp.ControlWrappers.Add (ctlWrapper);
			}
			else
			{
				// Any index at or past the end appends. For example, index 5 in a place holding 3
				// wrappers adds at position 3. A smaller index inserts before the wrapper already
				// there.
				if (index >= cp.ControlWrappers.Count)
				{
					ctlWrapper = new ControlWrapper (cp.Id, info, settings);
					cp.ControlWrappers.Add (ctlWrapper);
				}
				else
				{
					ctlWrapper = new ControlWrapper (cp.Id, info, settings);
					cp.ControlWrappers.Insert (index, ctlWrapper);
				}
			}
			return ctlWrapper;
		}

		protected virtual ControlData[] LoadControlPlaceControls (string controlPlaceId)
		{
			// With no settings storage configured, every place loads empty.
			if(ControlManager.Config.SettingsStorage != null)
				return ControlManager.Config.SettingsStorage.Load (this, controlPlaceId);
			else
				return new ControlData[0];
		}

		internal void SaveControlInternal (string controlPlaceId)
		{
			ControlPlace cp = ControlPlaces[controlPlaceId];
			SaveControlPlaceElement (cp);
		}

		protected virtual void SaveControlPlaceElement (ControlPlace cp)
		{
			// Wrappers are saved in list order as UID and settings pairs, which is the order
			// LoadControlPlaceElement recreates them in.
			ArrayList controls = new ArrayList ();
			foreach (ControlWrapper wrapper in cp.ControlWrappers)
			{
				ControlData ctlData = new ControlData ();
				ctlData.ControlUID = wrapper.Info.UID;
				ctlData.Settings = wrapper.Settings;
				controls.Add (ctlData);
			}
			SaveControlPlaceControls (cp.Id, (ControlData[]) controls.ToArray (typeof (ControlData)));
		}

		protected virtual void SaveControlPlaceControls (string controlPlaceId, ControlData[] data)
		{
			// Without settings storage, saving does nothing.
			if(ControlManager.Config.SettingsStorage != null)
				ControlManager.Config.SettingsStorage.Save(this, controlPlaceId, data);
		}

		public void MoveControl (string srcControlPlaceId, int srcControlIndex, string destControlPlaceId, int destControlIndex)
		{
			ControlPlace cpSrc = ControlPlaces[srcControlPlaceId];
			ControlPlace cpDest = ControlPlaces[destControlPlaceId];
			ControlWrapper ctlWrapper = cpSrc.ControlWrappers[srcControlIndex];
			// The wrapper is captured before removal. The move is persisted twice, once by
			// RemoveControl and once by AddControl.
			RemoveControl (srcControlPlaceId, srcControlIndex);

			// Removing from the same place shifts later items down by one. For example, moving
			// index 1 to index 3 in A B C D E inserts B at 2, giving A C B D E, so B lands between
			// the items originally at 2 and 3.
			if (srcControlPlaceId == destControlPlaceId)
				AddControl (destControlPlaceId, srcControlIndex < destControlIndex ? destControlIndex-1 : destControlIndex, ctlWrapper.Info, ctlWrapper.Settings);
			else
				AddControl (destControlPlaceId, destControlIndex, ctlWrapper.Info, ctlWrapper.Settings);
		}

		public void RemoveControl (string ControlPlaceId, int ControlIndex)
		{
			ControlPlace cp = ControlPlaces[ControlPlaceId];
			cp.ControlWrappers.RemoveAt (ControlIndex);
			SaveControlPlaceElement (cp);
		}

		public void AddControl (string ControlPlaceId, int index, IWebControlInfo info)
		{
			AddControl (ControlPlaceId, index, info, String.Empty);
		}

		public void AddControl (string ControlPlaceId, int index, IWebControlInfo info, string settings)
		{
			ControlPlace cp = ControlPlaces[ControlPlaceId];
			CreateWebControl (cp, index, info, settings);
			SaveControlPlaceElement (cp);
		}

		public WebControlInfoList AvailableControls
		{
			get
			{
				// The list is filled once, under a lock on this view, by merging the controls of
				// every module from ControlManager.GetModules. A UID repeated across modules makes
				// WebControlInfoList.Add throw.
				lock (this)
				{
					if (_controls == null)
					{
						_controls = new WebControlInfoList ();
						IControlModule[] modules = ControlManager.GetModules ();
						foreach (IControlModule module in modules)
						{
							IWebControlInfo[] ctlInfos = module.LoadControls (ControlManager.CurrentView);
							_controls.AddRange (ctlInfos);
						}
					}
				}
				return _controls;
			}
		}

		public bool CustomizeEnabled
		{
			get {return _customizeEnabled;}
			set
			{
				bool oldVal = _customizeEnabled;
				_customizeEnabled = value;
				// Only a real change marks the view as changed and raises the event; assigning the
				// current value does nothing.
				if (oldVal != _customizeEnabled)
					CustomizeEnabledChangedHandler ();
			}
		}
		internal void CustomizeEnabledChangedHandler ()
		{
			_IsChanged = true;
			OnCustomizeEnabledChanged ();
		}

		/// <summary>
		/// Rises CustomizeEnabledChanged event
		/// </summary>
		protected virtual void OnCustomizeEnabledChanged ()
		{
			if (CustomizeEnabledChanged != null)
				CustomizeEnabledChanged (this, EventArgs.Empty);
		}

		public XmlDocument GetSettings (string controlPlaceId, int controlIndex)
		{
			XmlDocument settings = new XmlDocument ();
			string sSettings = ControlPlaces[controlPlaceId].ControlWrappers[controlIndex].Settings;
			// An empty settings string yields an XmlDocument with no content. Otherwise the string
			// must be well-formed XML, or LoadXml throws.
			if (sSettings != String.Empty)
				settings.LoadXml (sSettings);
			return settings;
		}

		public void SetSettings (string controlPlaceId, int controlIndex, XmlDocument settings)
		{
			// The document's InnerXml becomes the stored string, so GetSettings can parse it back.
			// The wrapper then persists it through its own SaveSettings.
			ControlPlaces[controlPlaceId].ControlWrappers[controlIndex].Settings = settings.InnerXml;
			ControlPlaces[controlPlaceId].ControlWrappers[controlIndex].SaveSettings ();
		}

		/// <summary>
		/// Subscribing on PreRender event for getting the information about if PageView is changed
		/// </summary>
		protected virtual void SubscribeOnPreRenderingEvent ()
		{
			OwnerPage.PreRender += new EventHandler (OwnerPageOnPreRender);
		}
		private void OwnerPageOnPreRender (object sender, EventArgs e)
		{
			// Runs late in the page cycle, so changes made during event handling are reflected by
			// reinitializing the place controls before rendering.
			if (IsChanged)
				ReinitControlPlaceElements ();
		}

		public bool IsChanged
		{
			get 
			{
				return (_IsChanged || ControlPlaces.IsChanged);
			}
		}	

	}
}
