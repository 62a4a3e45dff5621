// 流程项目页按钮的提交（FlowMaster）：n 为 flow_type（2 保存 3 提交 4 删除 5 打回 6 作废 7 取回），
// args 为 [流程目录, 流程, 节点, 项目]。打回时选择节点并填写原因，作废时填写原因
function FlowSubmit(n, args) {
    var f = document.getElementById('flow_type').form;
    if (n == 4 && !confirm('确定删除？')) return false;
    if (n == 5) {
        var k = prompt('打回到：1 上一节点，2 开始节点，或输入节点编号（' + FlowNodes(args) + '）', '1');
        if (k == null) return false;
        f.flow_kicktype.value = (k == '1' || k == '2') ? k : '0';
        f.flow_kicknode.value = k;
    }
    if (n == 5 || n == 6) {
        var r = prompt(n == 5 ? '打回原因' : '作废原因', '');
        if (r == null) return false;
        f[n == 5 ? 'flow_kickreason' : 'flow_invalidreason'].value = r;
    }
    f.flow_type.value = n;
    f.submit();
    return false;
}

// 流程文件中本节点以外的节点：编号 名称
function FlowNodes(args) {
    var x = new XMLHttpRequest();
    x.open('GET', args[0] + args[1] + '.xml', false);
    x.send();
    var a = [], c = x.responseXML ? x.responseXML.getElementsByTagName('node') : [];
    for (var i = 0; i < c.length; i++) {
        if (c[i].getAttribute('id') != args[2]) a.push(c[i].getAttribute('id') + ' ' + c[i].getAttribute('name'));
    }
    return a.join('，');
}
