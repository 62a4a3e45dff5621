// 下拉框：相关控件改变时按选项说明从服务器重取选项（NorviviaGrid.GetSelectItems），空值项保留
NorviviaCtrl.prototype.UpdateOption = function ()
{
    var values = {};
    for (var i = 0; i < this.relates.length; i++)
        values[this.relates[i].id] = this.relates[i].ctrl.value;
    var items = NorviviaGrid.GetSelectItems(this.data.type, this.data.options, values);
    var sel = this.ctrl, v = sel.value;
    for (var i = sel.options.length - 1; i >= 0; i--)
        if (sel.options[i].value != "")
            sel.remove(i);
    for (var i = 0; i < items.length; i++)
    {
        var opt = new Option(items[i][1], items[i][0]);
        opt.title = items[i][1];
        sel.add(opt);
    }
    sel.value = v;
    if (sel.selectedIndex < 0)
        sel.selectedIndex = 0;
    sel.dispatchEvent(new Event("change"));
};
