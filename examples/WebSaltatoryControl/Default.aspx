<%@ Page Language="C#" %>
<%@ Import Namespace="System.Xml" %>
<%@ Import Namespace="Mediachase.WebSaltatoryControl" %>
<%@ Register TagPrefix="wsc" TagName="Place" Src="~/Place.ascx" %>
<script runat="server">
	PageView view;

	protected override void OnInit(EventArgs e)
	{
		base.OnInit(e);
		view = new PageView(true, PageViewType.Static, String.Empty, this, "default");
		ControlManager.CurrentView = view;
		view.Init();
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		string place = Request.QueryString["place"];
		int i = Request.QueryString["i"] == null ? 0 : int.Parse(Request.QueryString["i"]);
		int to = Request.QueryString["to"] == null ? int.MaxValue : int.Parse(Request.QueryString["to"]);
		switch (Request.QueryString["do"])
		{
			case "add":
				view.AddControl(place, to, view.AvailableControls[Request.QueryString["uid"]]);
				break;
			case "move":
				view.MoveControl(place, i, Request.QueryString["dest"], to);
				break;
			case "remove":
				view.RemoveControl(place, i);
				break;
			case "edit":
				XmlDocument settings = view.GetSettings(place, i);
				Control editor = view.ControlPlaces[place].ControlWrappers[i].Info.CreatePropertyControl(view, place, i);
				if (Request.HttpMethod == "POST")
				{
					((IPersistPropertyControl) editor).SaveSettings(settings);
					view.SetSettings(place, i, settings);
				}
				((IPersistPropertyControl) editor).LoadSettings(settings);
				Editor.Controls.Add(editor);
				break;
		}
	}
</script>
<html>
<head><title>Control places</title></head>
<body>
	<p><a href="Default.aspx">Reload</a>. Each link below makes one change; the layout is kept in App_Data/layout.xml.</p>
	<table border="1" cellpadding="8"><tr>
		<td valign="top"><wsc:Place id="Left" runat="server" /></td>
		<td valign="top"><wsc:Place id="Right" runat="server" /></td>
	</tr></table>
	<asp:PlaceHolder id="Editor" runat="server" />
</body>
</html>
