<%@ Page Language="C#" Inherits="TextImagePage" %>
