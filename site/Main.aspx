<%@ Page Language="C#" Inherits="MainPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Norvivia</title>
<style type="text/css">
#menu { padding: 4px; border-bottom: 1px solid #999; }
#tree { float: left; width: 220px; margin: 0; padding-left: 16px; }
#main { width: calc(100% - 250px); height: 600px; border: 0; }
</style>
<script type="text/javascript">
// 模块树：NorviviaModule.GetTreeScript 的输出调用的函数
var tree = {
    nodes: [],
    getNodeByData: function (data) {
        for (var i = 0; i < this.nodes.length; i++) if (this.nodes[i].data == data) return this.nodes[i];
        return null;
    }
};
function addTreeNode(text, parent, url, data, bFold) {
    var li = document.createElement("li");
    var a = document.createElement(url ? "a" : "span");
    a.appendChild(document.createTextNode(text));
    if (url) { a.href = url; a.target = "main"; }
    li.appendChild(a);
    var node = { data: data, ul: null, isLoaded: false };
    if (bFold) { node.ul = document.createElement("ul"); li.appendChild(node.ul); }
    (parent && parent.ul ? parent.ul : document.getElementById("tree")).appendChild(li);
    tree.nodes.push(node);
    return node;
}
function addMenuFolderItem(text, parent, id, url) { return addTreeNode(text, parent, url, id, true); }
function addMenuItem(text, parent, url, data) { return addTreeNode(text, parent, url, data, false); }
</script>
</head>
<body>
<div id="menu"><%= strMenu %> | <%= HttpUtility.HtmlEncode(strUserName) %> <a href="Logout.aspx">退出</a></div>
<ul id="tree"></ul>
<script type="text/javascript"><%= strTree %></script>
<iframe id="main" name="main" src="<%= HttpUtility.HtmlAttributeEncode(strFirstUrl) %>"></iframe>
<form id="form1" runat="server"></form>
</body>
</html>
