/*
 * Defines the product's version strings, display names, event log name, assembly version pattern
 * and product GUID as compile-time constants.
 */
namespace Mediachase.IBN
{
	internal class IbnConst
	{
		internal const string Version1 = "4.1";
		internal const string Version2 = "41";

		internal const string ProductName1 = "IBN 4.1";
		internal const string ProductName = "IBN 4.1 Server";

		internal const string AssemblyVersion = "4.1.24.*";

		internal const string EventLogName = "IBN 4.1 Server";

		internal const string ProductGuid = "{8daab580-4b44-4906-ad88-c6d5c898119d}"; 
	}
}
