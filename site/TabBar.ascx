<%@ Control Language="C#" Inherits="NorviviaTabBarControl" %>
<style type="text/css">
    .ntabbar span { display: inline-block; padding: 3px 10px; margin-right: 2px; border: 1px solid #999; border-bottom: none; border-radius: 6px 6px 0 0; cursor: pointer; }
    .ntabbar span.on { background: #cde; font-weight: bold; }
    .ntabbar.rev span { border-top: none; border-bottom: 1px solid #999; border-radius: 0 0 6px 6px; }
</style>
<div id="<%= ClientID %>" class="ntabbar<%= ReverseImg ? " rev" : "" %>"<%= Border == "" ? "" : " style=\"border:" + HttpUtility.HtmlAttributeEncode(Border) + "\"" %>>
<% foreach (ListItem li in Items) { %><span data-v="<%= HttpUtility.HtmlAttributeEncode(li.Value) %>"><%= HttpUtility.HtmlEncode(li.Text) %></span><% } %>
</div>
<script type="text/javascript">
    // 标签条的客户端对象（tbCtrlInfo 的 jsclass）：beforeclick 返回 false 时不切换；onclick 的参数为 value、text；
    // autoselect 时点击即选中，并在页面的控件对象都建好后选中第一项
    document.getElementById("<%= ClientID %>").tabFuncs = ['<%= BeforeClickFunc %>', '<%= ClickFunc %>', <%= AutoSelect ? "true" : "false" %>];
    function NorviviaTabBarCtrl(o)
    {
        NorviviaCtrl.call(this, o);
        var t = this, f = this.ctrl.tabFuncs, spans = this.ctrl.getElementsByTagName("span");
        this.beforeclick = new Function("value", "text", f[0]);
        this.onclick = new Function("value", "text", f[1]);
        this.value = null;
        this.ctrl.onclick = function (e) { if (e.target.tagName == "SPAN") t.select(e.target); };
        if (f[2] && spans.length > 0)
            setTimeout(function () { t.select(spans[0]); }, 0);
    }
    NorviviaTabBarCtrl.prototype.select = function (span)
    {
        var v = span.getAttribute("data-v");
        if (this.beforeclick.call(this, v, span.textContent) === false)
            return;
        if (this.ctrl.tabFuncs[2])
        {
            var spans = this.ctrl.getElementsByTagName("span");
            for (var i = 0; i < spans.length; i++)
                spans[i].className = spans[i] == span ? "on" : "";
        }
        this.value = v;
        this.onclick.call(this, v, span.textContent);
    };
</script>
