namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Collections;

	public class ControlManagerConfiguration
	{
		private ISettingsStorage _settingsStorage = null;
		private ArrayList _moduleTypes = new ArrayList ();
		private IControlModule[] _modules = null;

		public ControlManagerConfiguration ()
		{
		}

		public ISettingsStorage SettingsStorage
		{
			get { return _settingsStorage; }
		}

		internal void SetSettingsStorage (ISettingsStorage storage)
		{
			_settingsStorage = storage;
		}

		internal void AddModule (Type moduleType)
		{
			_moduleTypes.Add (moduleType);
		}

		/// <summary>
		/// The modules are created on first use, so a module may read its own section in its
		/// constructor.
		/// </summary>
		public IControlModule[] Modules
		{
			get
			{
				lock (this)
				{
					if (_modules == null)
					{
						_modules = new IControlModule [_moduleTypes.Count];
						for (int i = 0; i < _modules.Length; i++)
							_modules[i] = (IControlModule) Activator.CreateInstance ((Type) _moduleTypes[i]);
					}
				}
				return _modules;
			}
		}
	}
}
