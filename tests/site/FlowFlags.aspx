<%@ Page Language="C#" MasterPageFile="~/FlowFlags.master" Inherits="FlowItemPage" %>
<asp:Content ContentPlaceHolderID="main" runat="server" />
