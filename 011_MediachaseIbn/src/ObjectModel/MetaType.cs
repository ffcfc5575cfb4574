/*
 * Kinds of meta field value, each with a fixed integer value.
 */
namespace Mediachase.Ibn.ObjectModel
{
	public enum MetaType
	{
		String = 0,
		Integer = 1,
		Float = 2,
		Boolean = 3,
		DateTime = 4,
		Money = 5,
		Dictionary = 6,
		MultiDictionary = 7,
		File = 8
	}
}
