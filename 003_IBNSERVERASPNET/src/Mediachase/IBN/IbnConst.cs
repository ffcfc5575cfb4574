namespace Mediachase.IBN {
	using System;
	
	// Const
	internal class IbnConst{
		/// <summary>
		/// Product version.
		/// Пример: 4.1
		/// </summary>
		internal const string Version1	= "4.1";

		/// <summary>
		/// Product version.
		/// Пример: 41
		/// </summary>
		internal const string Version2	= "41";

		/// <summary>
		/// Product name.
		/// Пример: IBN 4.1
		/// </summary>
		internal const string ProductName1	= "IBN 4.1";


		/// <summary>
		/// Product name.
		/// Пример: IBN 4.1 Server
		/// </summary>
		internal const string ProductName	= "IBN 4.1 Server";

		/// <summary>
		/// Product version.
		/// Пример: 4.1.7.0
		/// </summary>
		internal const string AssemblyVersion = "4.1.24.*";

		/// <summary>
		/// Event Log.
		/// Пример: IBN 4.1 Server
		/// </summary>
		internal const string EventLogName	= "IBN 4.1 Server";

		/// <summary>
		/// Product Guid.
		/// Пример: CE49781F-CF10-4d7e-900B-59630BE3BA13
		/// </summary>
		internal const string ProductGuid	= "{8daab580-4b44-4906-ad88-c6d5c898119d}";
	}
}
