// 可编辑列表：ListEditPage（CreateEditPage）和 FullEditPage（CreateFullEditPage，NorviviaEditPage.js）共用。
// 模板表格最后 nCtrlRows 行是编辑行：[SELECT] 标签格为批量选择，[INDEX] 标签格为序号，其它格的第一个控件绑定一列，
// 最后一格放按钮（其中 id 为 btnlistmove 的控件表示有顺序列）。记录 [列值..., 主键] 按格的顺序显示。
function EditList(strName, strTableId, nCols, nCtrlRows, arrArgs, oAjax, bFull)
{
    this.name = strName;
    this.table = document.getElementById(strTableId);
    this.nCols = nCols;
    this.arrArgs = arrArgs;
    this.ajax = oAjax;
    this.bFull = bFull;          // FullEditPage 只传绑定列的值，ListEditPage 按格传
    this.pageCount = 10;         // 每页行数
    this.disabled = false;
    this.nModifyMode = 0;        // 4：逐行上移、下移
    this.nPage = 1;
    this.arrDataRows = [];
    this.arrRecords = [];
    this.trPager = null;
    this.arrCtrlRows = [];
    this.arrCells = [];          // { kind: "select" | "index" | "data", ctrl, def }
    var rows = this.table.rows;
    for (var i = rows.length - nCtrlRows; i < rows.length; i++) this.arrCtrlRows.push(rows[i]);
    var trLast = this.arrCtrlRows[nCtrlRows - 1];
    this.tdButton = trLast.cells[trLast.cells.length - 1];
    this.bMove = false;
    for (var c = this.tdButton.firstChild; c; c = c.nextSibling)
    {
        if (c.nodeType != 1) continue;
        if (/btnlistmove$/i.test(c.id)) this.bMove = true;
        c.style.display = "none";
    }
    for (var r = 0; r < this.arrCtrlRows.length; r++)
    {
        var cells = this.arrCtrlRows[r].cells;
        for (var j = 0; j < cells.length; j++)
        {
            if (cells[j] == this.tdButton) continue;
            var ctrl = cells[j].querySelector("input,select,textarea") || cells[j].querySelector("span");
            var strText = ctrl ? ctrl.textContent : "";
            var kind = strText == "[SELECT]" ? "select" : (strText == "[INDEX]" ? "index" : "data");
            this.arrCells.push({ td: cells[j], kind: kind, ctrl: ctrl, def: this.getValue(ctrl) });
            if (kind == "select") this.bBatch = true;
            if (kind != "data") ctrl.style.display = "none";
        }
    }
    this.tdButton.appendChild(this.button("保存", "save()"));
    this.tdButton.appendChild(this.button("取消", "Refresh(" + this.name + ".nPage)"));
}

EditList.prototype.button = function (strText, strCall)
{
    var b = document.createElement("input");
    b.type = "button";
    b.value = strText;
    b.setAttribute("onclick", this.name + "." + strCall);
    return b;
};

EditList.prototype.getValue = function (ctrl)
{
    if (!ctrl) return "";
    if (ctrl.type == "checkbox") return ctrl.checked;
    return ctrl.tagName == "SPAN" ? ctrl.textContent : ctrl.value;
};

EditList.prototype.setValue = function (ctrl, v)
{
    if (!ctrl || ctrl.tagName == "SPAN") return;
    if (v instanceof Array) v = v[0];
    if (ctrl.type == "checkbox") ctrl.checked = v === true || v == "True" || v == "true" || v == "1";
    else ctrl.value = v == null ? "" : v;
};

// 显示的文本：select 取选项文本
EditList.prototype.getText = function (ctrl, v)
{
    if (v instanceof Array) return v[1];
    if (ctrl && ctrl.tagName == "SELECT")
    {
        for (var i = 0; i < ctrl.options.length; i++)
            if (ctrl.options[i].value == v) return ctrl.options[i].text;
    }
    if (ctrl && ctrl.type == "checkbox") return v == "True" || v == "1" ? "√" : "";
    return v == null ? "" : v;
};

// Ajax 调用，失败时已提示并返回 null
EditList.prototype.call = function (strMethod, arr)
{
    var r;
    try { r = GetBkData(this.ajax[strMethod].apply(this.ajax, arr)); } catch (e) { DoBkDataTimeOut(); return null; }
    return r.check() ? r.value : null;
};

EditList.prototype.Refresh = function (nIndex)
{
    var v = this.call("GetList", [this.arrArgs, this.pageCount, nIndex]);
    if (v == null) return;
    this.nPage = v[2];
    this.UpdateList(0, v[3] || [], v[2]);
    this.addPageNoRow(v[1], v[2] - 1, this.name + ".Refresh", this.disabled ? "" : this.name + ".addNewRow()");
};

EditList.prototype.SortByCol = function (strCol)
{
    var s = this.arrArgs[2] && this.arrArgs[2][0];
    this.arrArgs[2] = [{ c: strCol, s: s && s.c == strCol && s.s != "1" ? "1" : "0" }];
    this.Refresh(1);
};

// 重画记录行，编辑行隐藏在记录之后
EditList.prototype.UpdateList = function (nTitleRows, arrRows, nIndex)
{
    var tbody = this.arrCtrlRows[0].parentNode;
    for (var i = 0; i < this.arrDataRows.length; i++) tbody.removeChild(this.arrDataRows[i]);
    if (this.trPager) tbody.removeChild(this.trPager);
    this.arrDataRows = [];
    this.trPager = null;
    this.arrRecords = arrRows;
    for (var r = 0; r < this.arrCtrlRows.length; r++)
    {
        this.arrCtrlRows[r].style.display = "none";
        tbody.appendChild(this.arrCtrlRows[r]);
    }
    for (var n = 0; n < arrRows.length; n++)
    {
        var row = arrRows[n], nData = 0, nCell = 0;
        var id = row[row.length - 1];
        row.trs = [];
        for (r = 0; r < this.arrCtrlRows.length; r++)
        {
            var tr = document.createElement("tr");
            var cells = this.arrCtrlRows[r].cells;
            for (var j = 0; j < cells.length; j++)
            {
                var td = tr.insertCell(-1);
                td.colSpan = cells[j].colSpan;
                if (cells[j] == this.tdButton) { this.addRowButtons(td, n); continue; }
                var cell = this.arrCells[nCell++];
                if (cell.kind == "select") td.innerHTML = "<input type=\"checkbox\" name=\"" + this.name + "_sel\" />";
                else if (cell.kind == "index") td.textContent = (nIndex - 1) * Math.max(this.pageCount, 0) + n + 1;
                else td.textContent = this.getText(cell.ctrl, row[nData++]);
            }
            if (tr.querySelector("input[type=checkbox]")) tr.querySelector("input[type=checkbox]").value = id;
            tbody.insertBefore(tr, this.arrCtrlRows[0]);
            this.arrDataRows.push(tr);
            row.trs.push(tr);
        }
    }
};

EditList.prototype.addRowButtons = function (td, n)
{
    if (this.disabled) return;
    td.appendChild(this.button("修改", "edit(" + n + ")"));
    td.appendChild(this.button("删除", "del(" + n + ")"));
    if (!this.bMove) return;
    td.appendChild(this.button("插入", "addNewRow(" + n + ")"));
    if (this.nModifyMode != 4) return;
    td.appendChild(this.button("↑", "move(" + n + ",true)"));
    td.appendChild(this.button("↓", "move(" + n + ",false)"));
};

// 翻页行：页码、新增，有 [SELECT] 列时批量上移、下移、删除
EditList.prototype.addPageNoRow = function (nPageCount, nIndex, strFunc, strAddNew)
{
    var tbody = this.arrCtrlRows[0].parentNode;
    if (this.trPager) tbody.removeChild(this.trPager);
    this.trPager = document.createElement("tr");
    var td = this.trPager.insertCell(-1);
    td.colSpan = this.nCols;
    td.innerHTML = SP_PageIndexsHTML(nPageCount, nIndex, 5, strFunc);
    if (strAddNew) td.appendChild(this.button("新增", strAddNew.substring(this.name.length + 1)));
    if (this.bBatch && !this.disabled)
    {
        if (this.bMove) td.appendChild(this.button("选中上移", "batchMove(true)"));
        if (this.bMove) td.appendChild(this.button("选中下移", "batchMove(false)"));
        td.appendChild(this.button("删除选中", "batchDelete()"));
    }
    tbody.appendChild(this.trPager);
};

// 显示编辑行：n 为记录时修改它；nBefore 为记录时新记录插在它之前；都没有时新记录在最后
EditList.prototype.showEdit = function (n, nBefore)
{
    var row = this.arrRecords[n];
    var trAt = row ? row.trs[0] : (this.arrRecords[nBefore] ? this.arrRecords[nBefore].trs[0] : this.trPager);
    this.editId = row ? row[row.length - 1] : null;
    this.idGoal = row || !this.arrRecords[nBefore] ? null : this.arrRecords[nBefore][this.arrRecords[nBefore].length - 1];
    for (var r = 0; r < this.arrCtrlRows.length; r++)
    {
        this.arrCtrlRows[r].style.display = "";
        trAt.parentNode.insertBefore(this.arrCtrlRows[r], trAt);
    }
    for (var i = 0, nData = 0; i < this.arrCells.length; i++)
    {
        var cell = this.arrCells[i];
        if (cell.kind == "data") this.setValue(cell.ctrl, row ? row[nData++] : cell.def);
    }
    for (i = 0; row && i < row.trs.length; i++) row.trs[i].style.display = "none";
};

EditList.prototype.edit = function (n)
{
    this.showEdit(n, -1);
};

EditList.prototype.addNewRow = function (nBefore)
{
    this.showEdit(-1, nBefore);
};

EditList.prototype.getData = function ()
{
    var arr = [];
    for (var i = 0; i < this.arrCells.length; i++)
    {
        var cell = this.arrCells[i];
        if (cell.kind == "data") arr.push(this.getValue(cell.ctrl));
        else if (!this.bFull) arr.push("");
    }
    return arr;
};

EditList.prototype.save = function ()
{
    var arr = this.getData(), v;
    if (this.editId != null) v = this.call("Update", [this.arrArgs[0], this.arrArgs[1], this.editId, arr]);
    else if (this.idGoal != null) v = this.call("InsertTo", [this.arrArgs[0], this.arrArgs[1], arr, this.idGoal, true]);
    else v = this.call("Insert", [this.arrArgs[0], this.arrArgs[1], arr]);
    if (v == null) return;
    this.Refresh(this.editId != null || this.idGoal != null ? this.nPage : 0);
};

EditList.prototype.del = function (n)
{
    var row = this.arrRecords[n];
    if (!confirm("确定删除吗？")) return;
    if (this.call("Delete", [this.arrArgs[0], this.arrArgs[1], row[row.length - 1], null]) != null) this.Refresh(this.nPage);
};

EditList.prototype.move = function (n, bUp)
{
    var row = this.arrRecords[n];
    if (this.call("Move", [this.arrArgs[0], this.arrArgs[1], row[row.length - 1], bUp]) != null) this.Refresh(this.nPage);
};

EditList.prototype.getSelected = function ()
{
    var arr = [], boxes = this.table.querySelectorAll("input[name=" + this.name + "_sel]");
    for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) arr.push(boxes[i].value);
    return arr;
};

EditList.prototype.batchMove = function (bUp)
{
    var arr = this.getSelected();
    if (arr.length && this.call("BatchMove", [this.arrArgs[0], this.arrArgs[1], arr, bUp]) != null) this.Refresh(this.nPage);
};

EditList.prototype.batchDelete = function ()
{
    var arr = this.getSelected();
    if (!arr.length || !confirm("确定删除选中的 " + arr.length + " 条吗？")) return;
    if (this.call("BatchDelete", [this.arrArgs[0], this.arrArgs[1], arr]) != null) this.Refresh(this.nPage);
};

// ListEditPage.LoadList：表格最后一行为编辑行，nTitleRows 不用（编辑行之前的行都保留）
function CreateEditPage(strName, strTableId, nTitleRows, nCols, arrArgs)
{
    return new EditList(strName, strTableId, nCols, 1, arrArgs, ListEditPage, false);
}
