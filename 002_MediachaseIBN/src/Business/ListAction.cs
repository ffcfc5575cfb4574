/*
 * Add and Remove change listed items; Set replaces the whole list.
 */
namespace Mediachase.IBN.Business
{
	public enum ListAction
	{
		Add,
		Remove,
		Set
	}
}
