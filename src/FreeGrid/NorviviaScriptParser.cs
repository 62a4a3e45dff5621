/*
 * Resolves $Y references in template text against one document. The same regex drives
 * client-script rewriting, value substitution, SQL substitution and finding referenced controls.
 * An id is looked up first in the main control tree and then among the request-initial values.
 * References that resolve to nothing stay in the text unchanged. NorviviaValueGetter reads a
 * single value by kind and name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

using DBAdapte;
using NorviviaClassExt;

namespace FreeGrid
{
    /// <summary>
    /// 模板里用 $Y("id") 或 $Y('id') 指一个控件（或一个请求初始值）：
    /// 脚本里换成客户端对象 $Y("ClientID")，取值和SQL里换成它的值
    /// </summary>
    public static class NorviviaScriptParser
    {
        /// <summary>
        /// The backreference requires matching quotes, so $Y('a') and $Y("a") match but $Y('a")
        /// does not; the id cannot contain either quote.
        /// </summary>
        private static readonly Regex regRef = new Regex("\\$Y\\((\"|')([^\"']*)\\1\\)");

        private static NorviviaControl FindControl(NorviviaDocument doc, string id)
        {
            NorviviaControl main = doc.GetMainControl();
            return main == null ? null : main.GetControlById(id);
        }

        /// <summary>
        /// 控件的值，不是控件时取同名的请求初始值；都没有时返回false
        /// </summary>
        private static bool GetValue(NorviviaDocument doc, string id, out object value)
        {
            NorviviaControl c = FindControl(doc, id);
            if (c != null)
            {
                NorviviaDataUnit u = c as NorviviaDataUnit;
                // A control that holds no data still counts as found, with a null value.
                value = u == null ? null : u.GetData();
                return true;
            }
            string strValue;
            // An id seeded by a w node but given no value is found with a null value.
            bool bFound = doc.GetRequestInit().TryGetValue(id, out strValue);
            value = strValue;
            return bFound;
        }

        public static string Parse(NorviviaDocument doc, string script)
        {
            return regRef.Replace(script ?? "", m =>
            {
                NorviviaControl c = FindControl(doc, m.Groups[2].Value);
                // Example: $Y('txtName') becomes $Y("ctl00_txtName") when that control's ClientID
                // is ctl00_txtName; request-initial ids are not rewritten.
                return c == null ? m.Value : "$Y(\"" + c.ClientID + "\")";
            });
        }

        public static string ParseValue(NorviviaDocument doc, string expr)
        {
            return regRef.Replace(expr ?? "", m =>
            {
                object o;
                return GetValue(doc, m.Groups[2].Value, out o) ? o.ToStr() : m.Value;
            });
        }

        /// <summary>
        /// 值按适配器的规则写成SQL常量
        /// </summary>
        public static string ParseSQL(DBAdapter da, NorviviaDocument doc, string sql)
        {
            return regRef.Replace(sql ?? "", m =>
            {
                object o;
                // The value goes through the adapter's {0} formatting, so it is written as an SQL
                // constant rather than as raw text.
                return GetValue(doc, m.Groups[2].Value, out o) ? da.GetSQL("{0}", o) : m.Value;
            });
        }

        /// <summary>
        /// 文本里引用到的控件
        /// </summary>
        public static List<NorviviaControl> ParseRelate(NorviviaDocument doc, string text)
        {
            List<NorviviaControl> lst = new List<NorviviaControl>();
            foreach (Match m in regRef.Matches(text ?? ""))
            {
                NorviviaControl c = FindControl(doc, m.Groups[2].Value);
                // Each control appears once, in order of first reference.
                if (c != null && !lst.Contains(c))
                    lst.Add(c);
            }
            return lst;
        }
    }

    /// <summary>
    /// 按"类型@名称"取值：ctrl控件的值、init请求初始值、req请求参数、cfg配置项
    /// </summary>
    public static class NorviviaValueGetter
    {
        public static object GetData(NorviviaDocument doc, string type, string name)
        {
            switch (type)
            {
                case "ctrl":
                    // The name must identify a data control, or the lookup or the cast throws.
                    return ((NorviviaDataUnit)doc.GetMainControl().GetControlById(name)).GetData();
                case "init":
                    // This uses the indexer, so a name that was never set throws
                    // KeyNotFoundException.
                    return doc.GetRequestInit()[name];
                case "req":
                    return HttpContext.Current.Request[name];
                case "cfg":
                    return ConfigHelper.GetConfig(name);
            }
            // Any other kind throws.
            throw new ArgumentException("未知的取值类型：" + type);
        }
    }
}
