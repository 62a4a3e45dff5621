<%@ Page Language="C#" MasterPageFile="~/Flow.master" Inherits="FlowItemPage" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
<p id="errmsg" style="color: red"><%= HttpUtility.HtmlEncode(strErrMsg) %></p>
<%= strFields %>
<p><%= strHTMLButton %></p>
</asp:Content>
