<%@ Control Language="C#" %>
<i class="today"><%= DateTime.Today.ToString("yyyy-MM-dd") %></i>
