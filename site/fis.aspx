<%@ Page Language="C#" Inherits="FlowListPage" %>
