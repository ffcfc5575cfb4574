using System;

namespace Mediachase.WebSaltatoryControl.SqlClient
{
	/// <summary>
	/// Summary description for SqlBlobAccess.
	/// </summary>
	[Flags]
	public enum SqlBlobAccess
	{
		/// <summary>
		/// Flags values; ReadWrite equals Read combined with Write.
		/// </summary>
		Read = 1,
		Write = 2,
		ReadWrite = 3
	}
}
