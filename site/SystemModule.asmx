<%@ WebService Language="C#" Class="SystemModule" %>
