using System;
using System.Data;
using System.Data.SqlClient;

namespace Mediachase.Ibn
{
	/// <summary>
	/// A time zone of the portal database (TimeZones): its bias in minutes, UTC = local + bias.
	/// </summary>
	public class McTimeZone2
	{
		private int _bias;

		private McTimeZone2()
		{
		}

		/// <summary>
		/// An id the portal does not hold gives UTC.
		/// </summary>
		public static McTimeZone2 Load(int timeZoneId)
		{
			McTimeZone2 zone = new McTimeZone2();
			object bias = Mediachase.MetaDataPlus.Common.SqlHelper.ExecuteScalar(Security.PortalConnection, CommandType.Text,
				"SELECT Bias FROM TimeZones WHERE TimeZoneId=@TimeZoneId", new SqlParameter("@TimeZoneId", timeZoneId));
			if (bias != null && bias != DBNull.Value)
				zone._bias = Convert.ToInt32(bias);
			return zone;
		}

		public DateTime GetLocalDate(DateTime utcDate)
		{
			return utcDate.AddMinutes(-_bias);
		}
	}
}
