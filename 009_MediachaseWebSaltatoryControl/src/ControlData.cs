using System;

namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// A stored control: its UID and its settings as an XML fragment.
	/// </summary>
	public class ControlData
	{
		private string _controlUID = String.Empty;
		private string _settings = String.Empty;

		public ControlData()
		{
		}

		public ControlData(string controlUID, string settings)
		{
			_controlUID = controlUID;
			_settings = settings;
		}

		public string ControlUID
		{
			get { return _controlUID; }
			set { _controlUID = value; }
		}

		public string Settings
		{
			get { return _settings; }
			set { _settings = value; }
		}
	}
}
