/*
 * Hands out one McLicense shared by every caller through a static cache, rebuilt when it is
 * missing or older than an hour. A failed rebuild rethrows when allowExceptions is true and
 * otherwise returns null, and any earlier cached license stays cached.
 */
using System;
using System.ComponentModel;

namespace Mediachase.License {
	public class McLicenseProvider : LicenseProvider {
		public static string ProductGUID = "TODO: Place Your Product GUID Here";
		private static McLicense _License = null;

		public McLicenseProvider() : base() {}

		#region GetLicense
		public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			System.ComponentModel.License lic = null;
			try {
				// Reload license only if it's more than 1 hour old
				if (_License == null || (DateTime.UtcNow - _License.LoadedDate).TotalHours > 1.0)
					_License = new McLicense(type, ProductGUID);
				lic = _License;
			}
			catch (Exception )
			{
				if (allowExceptions)
					throw;
			}

			return lic;
		}
		#endregion
	}
}
