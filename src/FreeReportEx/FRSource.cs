/*
 * Turns report XML into queries that can be run. FRCondition holds the values of a filter and can
 * render them as a SQL predicate. FRSource fills the {name} placeholders of its SQL text from the
 * document's conditions, and ReportSource runs the result once and keeps the rows in a ReportData.
 * Conditions must have their content set before GetReportSource is called, because the content is
 * read at that moment and copied into the SQL text or the argument array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml;
using DBAdapte;
using SolteTec;

namespace FreeReportEx
{
    /// <summary>
    /// 条件：type 为 text/search/list/date/sql，desc 为条件作用的列（逗号分隔），元素文本为默认内容
    /// </summary>
    public class FRCondition : FRObject
    {
        /// <summary>
        /// The member names are matched against the type attribute without regard to case, so
        /// "date" and "Date" both give Date.
        /// </summary>
        public enum eFilterType
        {
            Text,
            Search,
            List,
            Date,
            Sql
        }

        /// <summary>
        /// Content values of the condition. It starts with the element text only when that text is
        /// non-empty, so a condition without a default has a count of zero.
        /// </summary>
        private List<object> lstContent = new List<object>();

        public FRCondition(XmlElement e) : base(e)
        {
            if (e.InnerText != "") lstContent.Add(e.InnerText);
        }

        public string Descrptn
        {
            get { return Attr("desc"); }
        }

        public string Title
        {
            get { return Attr("title"); }
        }

        public eFilterType GetFilterType()
        {
            string str = Attr("type");
            if (str == "") return eFilterType.Text;
            // An empty attribute means Text. Any other value must name a member, or Enum.Parse
            // throws.
            return (eFilterType)Enum.Parse(typeof(eFilterType), str, true);
        }

        public void SetConditionContent(params object[] arrValue)
        {
            // Replaces all earlier content. Date conditions read position 0 as the start and
            // position 1 as the end.
            lstContent = new List<object>(arrValue);
        }

        public object GetConditionContent(int nIndex)
        {
            // An index past the end gives null instead of throwing, so callers can ask for the end
            // value of a single-value condition.
            return nIndex < lstContent.Count ? lstContent[nIndex] : null;
        }

        public int GetContentCount()
        {
            return lstContent.Count;
        }

        /// <summary>
        /// 由已设的内容生成列 strCol 的条件；日期为区间（起、止，空时间不限），其他为 列 op 值；没有内容为空串
        /// </summary>
        public string GetSQL(string strCol, string strOp, DBAdapter db)
        {
            if (GetFilterType() == eFilterType.Date)
            {
                List<string> lst = new List<string>();
                // Only the first two positions count, and each one that is a DateTime other than
                // DataConst.NULLTime becomes one clause: a start alone gives "col >= v", and both
                // give "col >= v1 AND col <= v2".
                for (int i = 0; i < lstContent.Count && i < 2; i++)
                {
                    if (lstContent[i] is DateTime && (DateTime)lstContent[i] != DataConst.NULLTime)
                        lst.Add(strCol + (i == 0 ? " >= " : " <= ") + db.GetSQL("{0}", lstContent[i]));
                }
                return lst.LinkArray(" AND ");
            }
            object o = GetConditionContent(0);
            // Null or empty-text content gives no predicate, so an unfilled condition does not
            // narrow the query.
            if (o == null || o.ToString() == "") return string.Empty;
            return strCol + " " + strOp + " " + db.GetSQL("{0}", o);
        }
    }

    /// <summary>
    /// 数据源：元素文本为 SQL，{条件名} 处填条件内容（sql、list 类原样写入，其他作参数）；db 为连接名，orderby 为取数后排序的列
    /// </summary>
    public class FRSource : FRObject
    {
        /// <summary>
        /// Matches {name} where the name is letters, digits or underscores.
        /// </summary>
        private static readonly Regex regCond = new Regex(@"\{(\w+)\}");

        public FRSource(XmlElement e) : base(e)
        {
        }

        public string OrderBy
        {
            get { return Attr("orderby"); }
        }

        public ReportSource GetReportSource(DBAdapterManager m, FRDoc doc)
        {
            return GetReportSource(m.GetDBAdapter(Attr("db")), doc);
        }

        public ReportSource GetReportSource(DBAdapter db, FRDoc doc)
        {
            List<object> lstArg = new List<object>();
            string strSql = regCond.Replace(e.InnerText, m =>
            {
                FRCondition c = doc.GetObject("condition", m.Groups[1].Value) as FRCondition;
                // A name that is not a condition stays in the SQL text unchanged.
                if (c == null) return m.Value;
                object o = c.GetConditionContent(0);
                FRCondition.eFilterType t = c.GetFilterType();
                // Sql and List content goes into the SQL text itself, and null becomes an empty
                // string.
                if (t == FRCondition.eFilterType.Sql || t == FRCondition.eFilterType.List) return o == null ? "" : o.ToString();
                lstArg.Add(o);
                // Other types add their content, even null, to the argument list and leave its
                // index. For example, "a={dept} AND {extra}", with dept of type Text and extra of
                // type Sql holding "b>1", gives "a={0} AND b>1" with arguments [dept content].
                return "{" + (lstArg.Count - 1) + "}";
            });
            return new ReportSource(db, strSql, lstArg.ToArray());
        }
    }

    /// <summary>
    /// 一个数据源的查询，GetData 时执行
    /// </summary>
    public class ReportSource
    {
        private DBAdapter db;
        private string strSql;
        private object[] arrArg;
        private ReportData data;

        public ReportSource(DBAdapter db, string strSql, object[] arrArg)
        {
            this.db = db;
            this.strSql = strSql;
            this.arrArg = arrArg;
        }

        public ReportData GetData()
        {
            // The first call runs the query, and later calls return the same cached object without
            // running it again.
            if (data != null) return data;
            data = new ReportData();
            using (IDataReader dr = db.ExecuteReader(strSql, arrArg))
            {
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    data.Columns.Add(dr.GetName(i));
                    data.Types.Add(dr.GetFieldType(i));
                }
                while (dr.Read())
                {
                    List<object> row = new List<object>();
                    // DBNull becomes null, so show functions and sorting only have to handle null.
                    for (int i = 0; i < dr.FieldCount; i++) row.Add(dr.IsDBNull(i) ? null : dr.GetValue(i));
                    data.Data.Add(row);
                }
            }
            return data;
        }
    }

    /// <summary>
    /// Columns[i], Types[i] and each row's item i all describe the same column position.
    /// </summary>
    public class ReportData
    {
        public List<string> Columns = new List<string>();
        public List<Type> Types = new List<Type>();
        public List<List<object>> Data = new List<List<object>>();
    }
}
