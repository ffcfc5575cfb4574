<%@ WebService Language="c#" Class="Mediachase.Ibn.ReportDataSource" %>
