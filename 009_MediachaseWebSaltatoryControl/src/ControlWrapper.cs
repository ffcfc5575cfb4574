/*
 * Pairs one control of a place with its settings string and records any later change. SaveSettings
 * asks the page view of the current request to save the whole place, named by its id.
 */
using System;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// One control of a control place: its info and its settings.
	/// </summary>
	public class ControlWrapper
	{
		private string _controlPlaceId;
		private IWebControlInfo _info;
		private string _settings;
		private bool _isChanged = false;

		public ControlWrapper(string controlPlaceId, IWebControlInfo info, string settings)
		{
			_controlPlaceId = controlPlaceId;
			_info = info;
			_settings = settings;
		}

		public IWebControlInfo Info
		{
			get { return _info; }
		}

		public string Settings
		{
			get { return _settings; }
			set
			{
				_settings = value;
				// Any assignment marks the wrapper changed, even of an equal value.
				_isChanged = true;
			}
		}

		public bool IsChanged
		{
			get { return _isChanged; }
		}

		public void SaveSettings()
		{
			ControlManager.CurrentView.SaveControlInternal(_controlPlaceId);
		}
	}
}
