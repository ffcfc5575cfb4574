/*
 * Loads a product's license text from a native verification library and exposes it together with
 * its parsed params. The constructor gets the text from GetLicenseData. It throws
 * LicenseExpiredException on reported expiry, and InvalidLicenseException when no text came back
 * or parsing fails. Otherwise LicenseText and Property hold the result, and LoadedDate records
 * construction time in UTC for McLicenseProvider's cache.
 */
using System;
using System.ComponentModel;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Mediachase.License
{
	public class McLicense : System.ComponentModel.License
	{
		[DllImport(@"McLicenseVerify2.dll", EntryPoint="GetLicenseDataSize", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true, CallingConvention=CallingConvention.StdCall)]
		static extern uint extGetLicenseDataSize(string szLicenseFile, string szProductGuid, out uint pcbLicenseData);

		[DllImport(@"McLicenseVerify2.dll", EntryPoint="GetLicenseData", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true, CallingConvention=CallingConvention.StdCall)]
		static extern uint extGetLicenseData(string szLicenseFile, string szProductGuid, string szContainer, byte[] pLicenseData, ref uint pcbLicenseData);

		#region GetLicenseData
		/// <summary>
		/// Two-call pattern: the first call reports the buffer size, and the second fills a buffer
		/// of that size, which is decoded as UTF-8. Any non-zero code yields null. The one
		/// exception is 0x800900FF, which is treated as expiry and reported through Expired.
		/// </summary>
		private static string GetLicenseData(string ProductGuid, string CallerName, out bool Expired)
		{
			string licenseData = null;
			Expired = false;

			uint retVal, dataSize;
			retVal = extGetLicenseDataSize(null, ProductGuid, out dataSize);
			if (retVal == 0)
			{
				byte[] buff = new byte[dataSize];
				retVal = extGetLicenseData(null, ProductGuid, CallerName, buff, ref dataSize);
				if (retVal == 0)
				{
					licenseData = System.Text.Encoding.UTF8.GetString(buff);
				}
				else if (retVal == 0x800900FF) // time expired
				{
					Expired = true;
				}
			}

			return licenseData;
		}
		#endregion

		#region Fields
		private bool _Expired = true;
		private Type _Type = null;
		private string _ProductGUID = null;
		private LicensePropertyCollection _Property = null;
		private string _LicenseText = null;
		private DateTime _LoadedDate = DateTime.UtcNow;
		#endregion

		internal McLicense(Type type, string ProductGUID)
		{
			_Type = type;
			_ProductGUID = ProductGUID;

			// The caller type's name, or this class's name when type is null, is passed as the
			// library's container argument.
			_LicenseText = GetLicenseData(_ProductGUID, (_Type == null) ? this.GetType().ToString() : _Type.ToString(), out _Expired);

			if (_Expired)
				throw new LicenseExpiredException();

			if (_LicenseText != null) {
				try {
					_Property = new LicensePropertyCollection(_LicenseText);
				}
				catch (Exception) {
					throw new InvalidLicenseException();
				}
			}
			else
				throw new InvalidLicenseException();
		}

		#region Internal Properties
		internal DateTime LoadedDate
		{
			get
			{
				return _LoadedDate;
			}
		}
		#endregion

		#region Public Overrides
		public override void Dispose()
		{
			// nothing to do
		}

		public override string LicenseKey
		{
			get {
				// Comes from the property collection object's hash code rather than from the
				// license text. _Property is set whenever construction succeeds.
				return _Property.GetHashCode().ToString();
			}
		}
		#endregion
	
		#region Public properties
		public string LicenseText
		{
			get 
			{
				return _LicenseText;
			}
		}

		public LicensePropertyCollection Property
		{
			get 
			{
				return _Property;
			}
		}
		#endregion

	}
}
