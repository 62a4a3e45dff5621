<%@ Page Language="C#" Inherits="ListShowPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>列表</title></head>
<body>
<form id="form1" runat="server">
<div id="conds"><%= strCondHtml %>
  <% if (Request.QueryString["flowid"] != null) { %>
  <select id="state"><option value="">全部</option><option value="my">待我处理</option><option value="mynode">在节点（我的）</option>
    <option value="state">在节点</option><option value="deal">我处理过（天数,操作）</option><option value="end">已归档（起,止）</option>
    <option value="Invalid">已作废（起,止）</option></select><input type="text" id="arg" />
  <% } %>
  <span>排序</span><input type="text" id="order" />
  <input type="button" value="查询" onclick="load()" />
  <a href="ListShow.aspx?excel=1&amp;x=<%= HttpUtility.UrlEncode(Request.QueryString["x"]) %>">导出Excel</a>
</div>
<table border="1"><thead><tr><%= strHeadHtml %></tr></thead><tbody id="rows"></tbody></table>
</form>
<script type="text/javascript">
var x = '<%= HttpUtility.JavaScriptStringEncode(Request.QueryString["x"]) %>', flow = '<%= HttpUtility.JavaScriptStringEncode(Request.QueryString["flowid"]) %>';
function el(id) { return document.getElementById(id); }
function esc(s) { return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/"/g, '&quot;'); }
function load() {
    var conds = [], by = {}, ins = document.querySelectorAll('#conds input[name]');
    for (var i = 0; i < ins.length; i++) {
        if (!by[ins[i].name]) conds.push(by[ins[i].name] = { id: ins[i].name, value: [] });
        by[ins[i].name].value.push(encodeURIComponent(ins[i].value));
    }
    var state = null;
    if (flow) {
        state = [{ type: 'flowid', arg: flow }];
        if (el('state').value) state.push({ type: el('state').value, arg: el('arg').value });
    }
    var rows = ListShowPage.GetAllListObject(x, conds, [{ id: 'order', value: [encodeURIComponent(el('order').value)] }], state, '', '', 'true');
    var ths = document.querySelectorAll('thead th'), h = '';
    for (var r = 0; r < rows.length; r++) {
        h += '<tr>';
        for (var j = 0; j < ths.length; j++) {
            var v = rows[r][ths[j].getAttribute('data-id')], m = /^([^,]+),([^,]+),$/.exec(v || '');
            h += '<td>' + (m ? '<a href="' + esc(m[2]) + '">' + esc(m[1]) + '</a>' : esc(v == null ? '' : v)) + '</td>';
        }
        h += '</tr>';
    }
    el('rows').innerHTML = h;
}
if (flow) {
    el('state').value = '<%= HttpUtility.JavaScriptStringEncode(Request.QueryString["state"]) %>';
    el('arg').value = '<%= HttpUtility.JavaScriptStringEncode(Request.QueryString["arg"]) %>';
}
load();
</script>
</body>
</html>
