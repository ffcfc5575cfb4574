<%@ Control Language="C#" %>
<%@ Implements Interface="Mediachase.WebSaltatoryControl.IWebControlPlace" %>
<%@ Import Namespace="Mediachase.WebSaltatoryControl" %>
<script runat="server">
	void IWebControlPlace.Init(ControlPlace cp, bool bFirstRun)
	{
		PageView view = ControlManager.CurrentView;
		Controls.Clear();
		Controls.Add(new LiteralControl("<h3>" + cp.Id + "</h3><ol id=\"" + cp.Id + "\">"));
		for (int i = 0; i < cp.ControlWrappers.Count; i++)
		{
			IWebControlInfo info = cp.ControlWrappers[i].Info;
			Control ctl = info.Create(view, cp.Id, i);
			if (ctl is IPersistControl)
				((IPersistControl) ctl).LoadSettings(view.GetSettings(cp.Id, i));
			Controls.Add(new LiteralControl("<li data-uid=\"" + info.UID + "\">"));
			Controls.Add(ctl);
			string at = "?place=" + cp.Id + "&i=" + i;
			string links = " <a href=\"" + at + "&do=move&dest=" + cp.Id + "&to=" + Math.Max(i - 1, 0) + "\">up</a>"
				+ " <a href=\"" + at + "&do=move&dest=" + cp.Id + "&to=" + (i + 2) + "\">down</a>";
			foreach (ControlPlace other in view.ControlPlaces)
				if (other.Id != cp.Id)
					links += " <a href=\"" + at + "&do=move&dest=" + other.Id + "\">to " + other.Id + "</a>";
			links += " <a href=\"" + at + "&do=remove\">remove</a>";
			if (info.HasPropertyControl)
				links += " <a href=\"" + at + "&do=edit\">settings</a>";
			Controls.Add(new LiteralControl(links + "</li>"));
		}
		string add = "</ol>Add:";
		foreach (IWebControlInfo info in view.AvailableControls)
			add += " <a href=\"?place=" + cp.Id + "&do=add&uid=" + info.UID + "\" title=\"" + info.Description + "\">" + info.Name + "</a>";
		Controls.Add(new LiteralControl(add));
	}
</script>
