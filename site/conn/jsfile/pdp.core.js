// 模板页的客户端核心：g_norviviaFactory.Create 按服务器给出的 {tag,id,dom,data} 建控件对象，$Y(ClientID) 取

// 控件对象：ctrl 为网页元素，relates 为相关控件（AddRelate）
function NorviviaCtrl(o)
{
    this.tag = o.tag;
    this.id = o.id;
    this.data = o.data;
    this.ctrl = document.getElementById(o.dom);
    this.relates = [];
}

NorviviaCtrl.prototype.AddRelate = function (y)
{
    this.relates.push(y);
};

// name 如 "onchange"
NorviviaCtrl.prototype.AttachEvent = function (name, f)
{
    this.ctrl.addEventListener(name.replace(/^on/, ""), f);
};

var g_norviviaFactory =
{
    classes: {},
    objs: {},
    // tbCtrlInfo.jsclass：该标签的客户端类，为 null 时用 NorviviaCtrl
    BindClass: function (tag, cls)
    {
        this.classes[tag] = cls;
    },
    Create: function (arr)
    {
        for (var i = 0; i < arr.length; i++)
        {
            var C = this.classes[arr[i].tag] || NorviviaCtrl;
            var y = this.objs[arr[i].id] = new C(arr[i]);
            if (y.ctrl && y.ctrl.style.backgroundImage.indexOf("/tb.aspx") >= 0)
            {
                // 提示背景：onpropertychange 只有 IE 有，这里按输入事件
                y.ctrl.addEventListener("input", function () { Norvivia.Web.Text.ResetBkImage(this); });
                Norvivia.Web.Text.ResetBkImage(y.ctrl);
            }
            if (y.tag == "tab" && y.ctrl)
                TabEvent.binding(y.ctrl.getElementsByTagName("span")[0]);
        }
    }
};

function $Y(id)
{
    return g_norviviaFactory.objs[id];
}

var Norvivia =
{
    Web:
    {
        // 最近的 tagName 上级元素
        getParent: function (el, tagName)
        {
            while (el && el.tagName != tagName)
                el = el.parentNode;
            return el;
        },
        Text:
        {
            // 空文本显示提示背景图（宽度填入 {0}），有文字时不显示
            ResetBkImage: function (el)
            {
                el = el || window.event.srcElement;
                if (el._bkImg == null)
                    el._bkImg = el.style.backgroundImage;
                el.style.backgroundImage = el.value ? "none" : el._bkImg.replace(/\{0\}|%7B0%7D/, el.offsetWidth);
            }
        }
    }
};

// 标签页：点标题显示同序号的内容块
var TabEvent =
{
    binding: function (lbl)
    {
        var li = lbl.parentNode, ul = li.parentNode;
        var lis = ul.children, divs = ul.nextElementSibling.children;
        for (var i = 0; i < lis.length; i++)
        {
            lis[i].style.display = "inline-block";
            lis[i].style.fontWeight = lis[i] == li ? "bold" : "";
            divs[i].style.display = lis[i] == li ? "" : "none";
        }
    },
    change: function (id)
    {
        var div = document.getElementById(id), divs = div.parentNode.children;
        for (var i = 0; i < divs.length; i++)
            divs[i].style.display = divs[i] == div ? "" : "none";
    }
};
