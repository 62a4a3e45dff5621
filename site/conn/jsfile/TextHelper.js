// 文本框：输入时提示 optionlist 里的选项（jquery-ui 自动完成）
NorviviaCtrl.prototype.BindShowOptions = function ()
{
    $(this.ctrl).autocomplete({ source: this.ctrl.getAttribute("optionlist").split(","), minLength: 0 });
};
