<%@ Application Codebehind="Global.asax.cs" Inherits="Mediachase.IBN.UpdateWebService.Global" %>
