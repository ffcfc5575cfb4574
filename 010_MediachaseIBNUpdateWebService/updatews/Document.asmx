<%@ WebService Language="c#" Codebehind="Document.asmx.cs" Class="Mediachase.IBN.UpdateWebService.Document" %>
