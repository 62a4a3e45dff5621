// 时间控件：输入框（名称即控件的 ClientID）加 jquery-ui 日期选择
// disstyle 六位依次为年、月、日、时、分、秒是否显示；值为 yyyy-MM-dd HH:mm:ss，截到最后显示的一项
function show_input_datetime(id, val, dtstyle, disstyle)
{
    val = val.substr(0, [4, 7, 10, 13, 16, 19][disstyle.lastIndexOf("1")]);
    return "<input type=\"text\" id=\"" + id + "\" name=\"" + id + "\" value=\"" + val + "\" />";
}

// 选日期时保留原来的时分秒（日期后面带时间时日期选择解析不了，打开时的日期另给）
function show_picker_datetime(id, val, dtstyle, disstyle, readonly)
{
    document.write(show_input_datetime(id, val, dtstyle, disstyle));
    var input = document.getElementById(id);
    input.readOnly = readonly;
    if (readonly)
        return;
    $(input).datepicker({
        dateFormat: "yy-mm-dd",
        beforeShow: function (el) { el._time = el.value.substr(10); return { defaultDate: el.value.substr(0, 10) }; },
        onSelect: function (d) { this.value = d + this._time; }
    });
}
