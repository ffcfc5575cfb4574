/*
 * Keeps the version strings, product names, event log name and product GUID as compile-time
 * constants visible only inside this assembly.
 */
namespace Mediachase.IBN
{
	class IbnConst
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
