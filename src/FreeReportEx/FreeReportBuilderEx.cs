/*
 * Turns report data into display text for pages. FreeReportBuilderEx keeps an ordered list of
 * id/value pairs. Its source overload runs a ReportSource, sorts a copy of the rows and stores one
 * text list per FreeFieldInfo under the field's ID. A cell's text comes from the field's format
 * string, or else its own Show function, or else the column type and the show functions set by
 * SetMode, so SetMode must run before content is added. FRHelper renders input boxes for the
 * titled conditions of a report document.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using DBAdapte;

namespace FreeReportEx
{
    public class ReportShow
    {
        /// <summary>
        /// 单元格值的显示文本
        /// </summary>
        public delegate string ShowFunc(object o);
    }

    /// <summary>
    /// 一个字段的取数方式：数据源的列，显示函数（null 为按列类型的默认显示）和显示格式
    /// </summary>
    public class FreeFieldInfo
    {
        public string ID;
        public string Source;
        public string Column;
        public ReportShow.ShowFunc Show;
        /// <summary>
        /// A composite format string applied with the cell value as {0}. When it is set, it is used
        /// instead of Show.
        /// </summary>
        public string Filter;

        public FreeFieldInfo(string strId, string strSource, string strColumn, ReportShow.ShowFunc fShow, string strFilter)
        {
            ID = strId;
            Source = strSource;
            Column = strColumn;
            Show = fShow;
            Filter = strFilter;
        }
    }

    /// <summary>
    /// 报表内容：字段 id → 值（数据源字段为每行一个文本的 List&lt;string&gt;）
    /// </summary>
    public class FreeReportBuilderEx
    {
        /// <summary>
        /// Client：值写成 JavaScript 字面量（前台分页列表）；Server：值为原文
        /// </summary>
        public enum ContentMode
        {
            Client,
            Server
        }

        /// <summary>
        /// Show functions that GetShowFunc picks by column type for fields without their own Show.
        /// SetMode overwrites all four.
        /// </summary>
        public ReportShow.ShowFunc ShowStringFunc;
        public ReportShow.ShowFunc ShowDoubleFunc;
        public ReportShow.ShowFunc ShowTimeFunc;
        public ReportShow.ShowFunc ShowSpecialFunc;

        /// <summary>
        /// A list rather than a dictionary, so values keep the order in which their ids were first
        /// added.
        /// </summary>
        private List<KeyValuePair<string, object>> lstContent = new List<KeyValuePair<string, object>>();

        public FreeReportBuilderEx()
        {
            SetMode(ContentMode.Server);
        }

        public void SetMode(ContentMode mode)
        {
            if (mode == ContentMode.Server)
            {
                // Server mode: every type becomes its plain value text.
                ShowStringFunc = ShowDoubleFunc = ShowTimeFunc = ShowSpecialFunc = DBAdapter.ValueText;
                return;
            }
            // Client mode: text-like values become double-quoted JavaScript string literals, while
            // numbers stay bare and null becomes the literal null.
            ShowStringFunc = ShowTimeFunc = ShowSpecialFunc = o => HttpUtility.JavaScriptStringEncode(DBAdapter.ValueText(o), true);
            ShowDoubleFunc = o => o == null ? "null" : DBAdapter.ValueText(o);
        }

        /// <summary>
        /// 同一 id 再加时替换
        /// </summary>
        public void AddContent(string strId, object value)
        {
            int n = lstContent.FindIndex(x => x.Key == strId);
            KeyValuePair<string, object> kv = new KeyValuePair<string, object>(strId, value);
            // A repeated id is replaced in place and keeps its original position.
            if (n >= 0) lstContent[n] = kv;
            else lstContent.Add(kv);
        }

        /// <summary>
        /// 数据源的各字段：按 strOrderBy（列名，可带 desc，逗号分隔）排序后，每行按列类型的显示函数取文本
        /// </summary>
        public void AddContent(ReportSource src, List<FreeFieldInfo> lstField, string strOrderBy)
        {
            ReportData data = src.GetData();
            // Sorting a copy leaves the row order of the ReportSource's cached data unchanged for
            // other callers.
            List<List<object>> lstRow = new List<List<object>>(data.Data);
            if (!string.IsNullOrEmpty(strOrderBy))
                lstRow.Sort((a, b) => CompareRow(data, a, b, strOrderBy));

            foreach (FreeFieldInfo fi in lstField)
            {
                int n = ColumnIndex(data, fi.Column);
                // A missing column throws in ColumnIndex before any text is produced for the
                // field.
                ReportShow.ShowFunc f = fi.Show ?? GetShowFunc(data.Types[n]);
                List<string> lst = new List<string>();
                foreach (List<object> row in lstRow)
                    lst.Add(string.IsNullOrEmpty(fi.Filter) ? f(row[n]) : string.Format(fi.Filter, row[n]));
                AddContent(fi.ID, lst);
            }
        }

        private static int ColumnIndex(ReportData data, string strCol)
        {
            // Column names are matched without regard to case.
            int n = data.Columns.FindIndex(x => string.Equals(x, strCol, StringComparison.OrdinalIgnoreCase));
            if (n < 0) throw new Exception(string.Format("数据源没有列{0}！", strCol));
            return n;
        }

        /// <summary>
        /// For "dept, amount desc", rows are compared on dept first and only on a tie by amount,
        /// reversed. Direction comes from the last word, compared in lower case, and
        /// Comparer&lt;object&gt;.Default puts null before any non-null value.
        /// </summary>
        private static int CompareRow(ReportData data, List<object> a, List<object> b, string strOrderBy)
        {
            foreach (string str in strOrderBy.Split(','))
            {
                string[] arr = str.Trim().Split(' ');
                int n = ColumnIndex(data, arr[0]);
                int r = Comparer<object>.Default.Compare(a[n], b[n]);
                if (r != 0) return arr[arr.Length - 1].ToLower() == "desc" ? -r : r;
            }
            return 0;
        }

        private ReportShow.ShowFunc GetShowFunc(Type t)
        {
            if (t == typeof(string)) return ShowStringFunc;
            if (t == typeof(DateTime)) return ShowTimeFunc;
            // Integer and floating-point types share the numeric function. Any other type, for
            // example bool, uses the special function.
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal) || t == typeof(long) || t == typeof(int) || t == typeof(short))
                return ShowDoubleFunc;
            return ShowSpecialFunc;
        }

        /// <summary>
        /// id 的每行文本；没有时为空表
        /// </summary>
        public List<string> GetContent(string strId)
        {
            foreach (KeyValuePair<string, object> kv in lstContent)
            {
                // Returns the stored list itself, so changes to it change the content. An unknown
                // id, or a value that is not a List<string>, gives a new empty list.
                if (kv.Key == strId && kv.Value is List<string>) return (List<string>)kv.Value;
            }
            return new List<string>();
        }

        public List<KeyValuePair<string, object>> GetAllFieldValues()
        {
            // The live internal list, not a copy.
            return lstContent;
        }
    }

    /// <summary>
    /// 条件输入的 HTML
    /// </summary>
    public class FRHelper
    {
        /// <summary>
        /// 先执行各初始化，再为每个有 title 的条件生成输入框（name 为条件名，值为当前内容；日期为起、止两个）
        /// </summary>
        public string GetConditionHTML(DBAdapter db, IFRDoc doc, InitConditionFunc[] arrInit)
        {
            // Initializers run first so they can set condition content before it is written into
            // the inputs.
            foreach (InitConditionFunc f in arrInit) f(db, doc);

            StringBuilder sb = new StringBuilder();
            // The document must be an FRDoc at run time, or the cast throws.
            foreach (FRCondition c in ((FRDoc)doc).GetList<FRCondition>("condition"))
            {
                string strTitle = c.Title;
                if (strTitle == "") continue;
                sb.AppendFormat("<span>{0}</span>", HttpUtility.HtmlEncode(strTitle));
                // A Date condition gets two inputs with the same name, holding content 0 and 1.
                // Missing content renders an empty value, because Convert.ToString(null) is "".
                int n = c.GetFilterType() == FRCondition.eFilterType.Date ? 2 : 1;
                for (int i = 0; i < n; i++)
                    sb.AppendFormat("<input type=\"text\" name=\"{0}\" value=\"{1}\" />", c.Name, HttpUtility.HtmlAttributeEncode(Convert.ToString(c.GetConditionContent(i))));
            }
            return sb.ToString();
        }
    }
}
