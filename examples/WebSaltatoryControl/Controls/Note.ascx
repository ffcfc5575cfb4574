<%@ Control Language="C#" %>
<%@ Implements Interface="Mediachase.WebSaltatoryControl.IPersistControl" %>
<script runat="server">
	string text = "Note";

	void Mediachase.WebSaltatoryControl.IPersistControl.LoadSettings(System.Xml.XmlDocument settings)
	{
		if (settings.DocumentElement != null)
			text = settings.DocumentElement.InnerText;
	}
</script>
<b class="note"><%= Server.HtmlEncode(text) %></b>
