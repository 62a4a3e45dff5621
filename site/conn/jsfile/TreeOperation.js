// 树（~/Tree.ascx）的客户端对象，由 tbCtrlInfo 的 jsclass 建立。节点为 {value,name,folder,li,selected}；
// 事件 this.<事件>.add(function(node){...})（或脚本文字，参数名 node）
function TreeEvent()
{
    this.fns = [];
}

TreeEvent.prototype.add = function (f)
{
    this.fns.push(typeof f == "string" ? new Function("node", f) : f);
};

TreeEvent.prototype.fire = function (tree, node)
{
    for (var i = 0; i < this.fns.length; i++)
        this.fns[i].call(tree, node);
};

function NorviviaTree(o)
{
    NorviviaCtrl.call(this, o);
    var t = this, el = this.ctrl, i;
    var arrEvt = ["onactive", "onclick", "onfocus", "ondblclick", "onpostinit", "ondeactive", "onselect", "onexpand", "oncreate"];
    for (i = 0; i < arrEvt.length; i++)
        this[arrEvt[i]] = new TreeEvent();
    this.active = null;
    if (el.initTree)
        el.initTree.call(this);
    var lis = el.getElementsByTagName("li");
    for (i = 0; i < lis.length; i++)
        this.oncreate.fire(this, this.getNode(lis[i]));
    el.addEventListener("click", function (e) { t.mouse(e, "1"); });
    el.addEventListener("dblclick", function (e) { t.mouse(e, "2"); });
    el.addEventListener("contextmenu", function (e) { t.mouse(e, "3"); });
    el.addEventListener("focusin", function (e) { t.onfocus.fire(t, t.getNode(e.target.parentNode)); });

    // 页面的控件对象都建好后：默认节点（值相同时先找项目）展开到它并激活，然后 onpostinit
    setTimeout(function ()
    {
        var dn = el.getAttribute("data-dn");
        var li = dn && (el.querySelector("li[data-v='" + dn + "']:not([data-f])") || el.querySelector("li[data-v='" + dn + "']"));
        if (li)
        {
            for (var p = li.parentNode; p != el; p = p.parentNode)
                if (p.tagName == "UL")
                    p.style.display = "";
            t.activate(t.getNode(li));
        }
        t.onpostinit.fire(t, null);
    }, 0);
}

NorviviaTree.prototype.getNode = function (li)
{
    if (!li.node)
        li.node = { value: li.getAttribute("data-v"), name: li.querySelector("a").textContent, folder: li.hasAttribute("data-f"), li: li, selected: false };
    return li.node;
};

// 点 +/- 展开收起，点复选框选中与否；data-cmd（1单击 2双击 3右键）为激活节点的操作
NorviviaTree.prototype.mouse = function (e, mode)
{
    var li = Norvivia.Web.getParent(e.target, "LI");
    if (!li)
        return;
    var node = this.getNode(li);
    if (mode == "1" && e.target.tagName == "B")
        return this.expand(node);
    if (mode == "1" && e.target.tagName == "INPUT")
        return this.select(node, e.target.checked);
    if (mode == "1")
        this.onclick.fire(this, node);
    if (mode == "2")
        this.ondblclick.fire(this, node);
    if (mode == this.ctrl.getAttribute("data-cmd"))
    {
        if (mode == "3")
            e.preventDefault();
        this.activate(node);
    }
};

NorviviaTree.prototype.expand = function (node)
{
    var ul = node.li.querySelector(":scope > ul");
    var bOpen = ul.style.display == "none";
    if (bOpen && node.li.hasAttribute("data-l"))
        this.load(node, ul);
    ul.style.display = bOpen ? "" : "none";
    node.li.querySelector(":scope > b").innerHTML = bOpen ? "-" : "+";
    this.onexpand.fire(this, node);
};

// 懒加载（data-l）的文件夹第一次展开：向服务器取下级文件夹和项目，建成与服务器输出相同的节点
NorviviaTree.prototype.load = function (node, ul)
{
    var el = this.ctrl, arr = NorviviaWebUI.GetLazyScript(el.id + "," + node.value);
    node.li.removeAttribute("data-l");
    for (var i = 0; i < arr.length; i++)
    {
        var n = arr[i], li = document.createElement("li");
        li.setAttribute("data-v", n.nodekey);
        if (n.lazy)
        {
            li.setAttribute("data-f", "1");
            li.setAttribute("data-l", "1");
        }
        li.innerHTML = (n.lazy ? "<b>+</b>" : "") + (el.getAttribute("data-scb") && (!n.lazy || el.getAttribute("data-csf")) ? "<input type=\"checkbox\" />" : "")
            + (n.icon ? "<img />" : "") + "<a tabindex=\"0\"></a>" + (n.lazy ? "<ul style=\"display:none\"></ul>" : "");
        if (n.icon)
            li.querySelector("img").src = n.icon;
        li.querySelector("a").textContent = n.name;
        ul.appendChild(li);
        this.oncreate.fire(this, this.getNode(li));
    }
};

// 激活：文件夹展开收起，项目和可选的文件夹（csf）选中，有地址（fou/fiu 加节点值）时在 frm 框架中打开
NorviviaTree.prototype.activate = function (node)
{
    var el = this.ctrl, bGroup = node.li.hasAttribute("data-g");
    if (this.active)
    {
        this.active.li.querySelector(":scope > a").className = "";
        this.ondeactive.fire(this, this.active);
    }
    this.active = node;
    node.li.querySelector(":scope > a").className = "on";
    this.onactive.fire(this, node);
    if (node.folder)
        this.expand(node);
    if (!node.folder || el.getAttribute("data-csf") && !bGroup)
        this.select(node, true);
    var url = el.getAttribute(node.folder ? "data-fou" : "data-fiu");
    if (url && !bGroup)
        window.open(url + encodeURIComponent(node.value), el.getAttribute("data-frm") || "_self");
};

// 选中或取消；不能多选（csm）时选中一个即取消其它
NorviviaTree.prototype.select = function (node, b)
{
    var lis = this.ctrl.getElementsByTagName("li");
    for (var i = 0; i < lis.length; i++)
    {
        if (lis[i] != node.li && (!b || this.ctrl.getAttribute("data-csm")))
            continue;
        var n = this.getNode(lis[i]), chk = lis[i].querySelector(":scope > input");
        n.selected = lis[i] == node.li && b;
        lis[i].className = n.selected ? "sel" : "";
        if (chk)
            chk.checked = n.selected;
    }
    this.onselect.fire(this, node);
};
