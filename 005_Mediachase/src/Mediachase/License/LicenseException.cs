/*
 * License error types. LicenseException passes an optional message and inner exception to
 * Exception. Its two subclasses fix their messages, one for an invalid license and one for an
 * expired license. McLicense throws them, and MainForm shows the message as the Error value.
 */
using System;

namespace Mediachase.License {
	[Serializable()]
	public class LicenseException : Exception {
		public LicenseException() : this((string)null, (System.Exception) null) {}
		public LicenseException(string ErrMgs) : this(ErrMgs, (System.Exception) null) {}
		public LicenseException(string ErrMgs, System.Exception innerException) : base(ErrMgs, innerException) {}
	}

	[Serializable()]
	public class InvalidLicenseException : LicenseException {
		public InvalidLicenseException() : this((System.Exception) null) {}
		public InvalidLicenseException(System.Exception innerException) : base("Invalid License's Format.", innerException) {}
	}

	[Serializable()]
	public class LicenseExpiredException : LicenseException {
		public LicenseExpiredException() : this((System.Exception) null) {}
		public LicenseExpiredException(System.Exception innerException) : base("License has expired.", innerException) {}
	}
}
