// 甘特图替身（~/UserControl/GantteGraph.ascx）的客户端对象，由 tbCtrlInfo 的 jsclass 建立：
// 双击行（strIsDbl 成立时）执行 DblFunction，右键列出 ShowFilter 成立的菜单，点菜单执行 MenuFunction
function NorviviaGantte(o)
{
    NorviviaCtrl.call(this, o);
    var t = this, g = this.ctrl.gantte;
    this.menu = document.createElement("div");
    this.menu.style.cssText = "position:absolute;display:none;background:#fff;border:1px solid #999;padding:2px";
    document.body.appendChild(this.menu);
    document.addEventListener("click", function () { t.menu.style.display = "none"; });
    this.ctrl.addEventListener("dblclick", function (e)
    {
        var tr = Norvivia.Web.getParent(e.target, "TR");
        if (tr && tr.hasAttribute("data-id") && g.isDbl(tr.getAttribute("data-id"), tr.getAttribute("data-g")))
            g.dbl(tr.getAttribute("data-id"), tr.getAttribute("data-g"));
    });
    this.ctrl.addEventListener("contextmenu", function (e)
    {
        var tr = Norvivia.Web.getParent(e.target, "TR");
        if (!tr || !tr.hasAttribute("data-id") || g.menus.length == 0)
            return;
        e.preventDefault();
        t.menu.innerHTML = "";
        g.menus.forEach(function (m)
        {
            var id = tr.getAttribute("data-id"), gid = tr.getAttribute("data-g");
            if (!m.show(id, gid))
                return;
            var a = document.createElement("div");
            a.textContent = m.name;
            a.style.cursor = "pointer";
            a.onclick = function () { m.run(id, gid); };
            t.menu.appendChild(a);
        });
        t.menu.style.left = e.pageX + "px";
        t.menu.style.top = e.pageY + "px";
        t.menu.style.display = "";
    });
}
