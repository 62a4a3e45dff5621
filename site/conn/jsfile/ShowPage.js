// 分页列表（ShowPage.RegisterClientScript 生成的 updateList_<ID> 调用）

// 删除表格标题行之后的行，每条记录一行 nCols 个单元格；值为 [值,文本] 时显示文本
function SP_UpdateList(table, nTitleRows, nCols, arrRows)
{
    while (table.rows.length > nTitleRows) table.deleteRow(table.rows.length - 1);
    for (var i = 0; i < arrRows.length; i++)
    {
        var tr = table.insertRow(-1);
        for (var j = 0; j < nCols; j++)
        {
            var v = arrRows[i][j];
            tr.insertCell(-1).textContent = v instanceof Array ? v[1] : (v == null ? "" : v);
        }
    }
}

function SP_PageLink(n, strText, strFunc)
{
    return "<a href=\"javascript:void(0)\" onclick=\"" + strFunc + "(" + n + ");return false;\">" + strText + "</a> ";
}

// 全部页码；nIndex 从0开始，strFunc(页号) 翻页，页号从1开始
function SP_GetPageNoHTML(nPageCount, nIndex, strFunc)
{
    var s = "";
    for (var i = 0; i < nPageCount; i++)
        s += i == nIndex ? "<b>" + (i + 1) + "</b> " : SP_PageLink(i + 1, i + 1, strFunc);
    return s;
}

// 当前页前后 nShow 个页码，加首页、尾页
function SP_PageIndexsHTML(nPageCount, nIndex, nShow, strFunc)
{
    if (nPageCount <= 1) return "";
    var nBegin = Math.max(0, nIndex - nShow), nEnd = Math.min(nPageCount - 1, nIndex + nShow);
    var s = nIndex > 0 ? SP_PageLink(1, "首页", strFunc) : "";
    for (var i = nBegin; i <= nEnd; i++)
        s += i == nIndex ? "<b>" + (i + 1) + "</b> " : SP_PageLink(i + 1, i + 1, strFunc);
    return s + (nIndex < nPageCount - 1 ? SP_PageLink(nPageCount, "尾页", strFunc) : "");
}
