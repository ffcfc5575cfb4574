/*
 * Defines the exception thrown for a failed company operation. It carries an IBNError naming the
 * failed step, and the message starts with that step's name, so AddHostHeader with "busy" reads
 * "AddHostHeader: busy".
 */
using System;

namespace Mediachase.Ibn.Configuration
{
	/// <summary>
	/// The step of a company operation that failed.
	/// </summary>
	public enum IBNError
	{
		Config,
		CompanyExists,
		AddCompanyRecord,
		AddHostHeader,
		AddVirtualDir,
		CreatePortalDB,
		AddSchedulerRecord,
		AddData
	}

	public class IBNConfigurationException : Exception
	{
		private IBNError m_Error;

		public IBNConfigurationException(IBNError error, string message)
			: this(error, message, null)
		{
		}

		public IBNConfigurationException(IBNError error, string message, Exception innerException)
			: base(string.Format("{0}: {1}", error, message), innerException)
		{
			m_Error = error;
		}

		public IBNError IBN_Error
		{
			get { return m_Error; }
		}
	}
}
