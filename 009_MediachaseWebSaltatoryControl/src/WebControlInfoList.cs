/*
 * Read-only list of control infos, indexed both by position and by UID through a parallel
 * Hashtable. Only code in this assembly can add entries.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System.Collections;

	public class WebControlInfoList : ReadOnlyCollectionBase
	{
		private Hashtable _controlsByUID = new Hashtable ();

		public WebControlInfoList ()
		{
		}

		internal int Add (IWebControlInfo ctlInfo)
		{
			// The UID map is updated first, so a duplicate UID throws before the item reaches the
			// positional list.
			_controlsByUID.Add (ctlInfo.UID, ctlInfo);
			return InnerList.Add (ctlInfo);
		}

		internal void AddRange (params IWebControlInfo[] ctlInfos)
		{
			foreach (IWebControlInfo ctlInfo in ctlInfos)
				this.Add (ctlInfo);
		}

		public IWebControlInfo this[int index]
		{
			get {return (IWebControlInfo) InnerList[index];}
		}
		public IWebControlInfo this[string ctrlUID]
		{
			// An unknown UID returns null rather than throwing.
			get {return (IWebControlInfo) _controlsByUID[ctrlUID];}
		}
	}
}
