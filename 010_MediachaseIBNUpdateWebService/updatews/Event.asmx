<%@ WebService Language="c#" Codebehind="Event.asmx.cs" Class="Mediachase.IBN.UpdateWebService.Event" %>
