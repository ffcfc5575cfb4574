/*
 * Holds product name, version and identity strings as compile-time constants for use inside the
 * assembly. AssemblyVersion repeats the wildcard version set in the assembly attributes.
 */
namespace Mediachase.IBN
{
	/// <summary>
	/// Summary description for IbnConst.
	/// </summary>
	internal class IbnConst
	{
		internal const string		Version1		= "4.1";
		internal const string		Version2		= "41";
		internal const string		ProductName1	= "IBN 4.1";
		internal const string		ProductName		= "IBN 4.1 Server";
		internal const string		AssemblyVersion	= "4.1.24.*";
		internal const string		EventLogName	= "IBN 4.1 Server";
		internal const string		ProductGuid		= "{8daab580-4b44-4906-ad88-c6d5c898119d}";
	}
}
