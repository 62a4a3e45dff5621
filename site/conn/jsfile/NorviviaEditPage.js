// FullEditPage.LoadList 的客户端（页面要同时引入 ShowPage.js、EditPage.js；Norvivia.Web.getParent 在 pdp.core.js）
// 表格到编辑对象：排序单元格的 onclick 用它找到对象
var FullEditPageObj = {
    arrObjs: [],
    getObjByCtrl: function (table)
    {
        for (var i = 0; i < this.arrObjs.length; i++)
            if (this.arrObjs[i].table == table) return this.arrObjs[i];
        return null;
    }
};

// 表格最后 nCtrlRows 行为编辑行；arrArgs 为 [模板, [请求初始值], [排序]]
function CreateFullEditPage(strName, strTableId, nCols, nCtrlRows, arrArgs)
{
    var o = new EditList(strName, strTableId, nCols, nCtrlRows, arrArgs, FullEditPage, true);
    for (var i = 0; i < o.arrCtrlRows.length; i++) o.arrCtrlRows[i].style.display = "none";
    FullEditPageObj.arrObjs.push(o);
    return o;
}
