/*
 * Holds control definitions keyed by id, built by the section handler through its internal Add,
 * Remove and Clear. LoadControls returns a fresh array of all definitions in Hashtable order and
 * does not use the page view.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System;
	using System.Collections;

	public class WebConfigControlModuleConfiguration
	{
		private Hashtable _controls = new Hashtable ();

		public WebConfigControlModuleConfiguration ()
		{
		}

		internal void Add (string uid, string name, string description, string path, string controlPropertyPath)
		{
			// A repeated id throws, since Hashtable.Add rejects duplicate keys.
			_controls.Add (uid, new TemplateControlInfo(uid, name, description, path, controlPropertyPath));
		}
		internal void Remove (string uid)
		{
			_controls.Remove (uid);
		}
		internal void Clear ()
		{
			_controls.Clear ();
		}

		public IWebControlInfo[] LoadControls (PageView pageView)
		{
			IWebControlInfo[] ret = new IWebControlInfo [_controls.Count];
			_controls.Values.CopyTo (ret, 0);
			return ret;
		}
	}
}
