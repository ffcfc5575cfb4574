<%@ Control Language="C#" %>
<%@ Implements Interface="Mediachase.WebSaltatoryControl.IPersistPropertyControl" %>
<%@ Import Namespace="System.Xml" %>
<script runat="server">
	string text = String.Empty;

	void Mediachase.WebSaltatoryControl.IPersistPropertyControl.LoadSettings(XmlDocument settings)
	{
		if (settings.DocumentElement != null)
			text = settings.DocumentElement.InnerText;
	}

	void Mediachase.WebSaltatoryControl.IPersistPropertyControl.SaveSettings(XmlDocument settings)
	{
		settings.LoadXml("<text/>");
		settings.DocumentElement.InnerText = HttpContext.Current.Request.Form["text"];
	}
</script>
<form method="post">
	Note text: <input name="text" value="<%= Server.HtmlEncode(text) %>" /> <input type="submit" value="Save" />
</form>
