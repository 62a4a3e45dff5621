using System;
using System.Collections.Generic;

namespace SolteTec
{
    /// <summary>
    /// 字段名-值的一行，以对象形式返回前台
    /// </summary>
    public class MyAjaxObject : Dictionary<string, string>
    {
    }
}
