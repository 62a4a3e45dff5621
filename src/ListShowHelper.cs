/*
 * Turns client filter, paging and workflow-state arrays into a SQL filter for a report definition,
 * then runs the report. GetReport passes ListShowBase.GetReport two callbacks. The first builds
 * fragments with GetConditionStrList, narrows rows to item ids from GetStateItemList, appends
 * extra SQL and stores the result in the report's conds condition. The second sets client or
 * server content mode. GetListShow picks a flow-aware list when one flow id is named, and
 * GetAllListObject runs in server mode and pivots per-field value lists into one object per row.
 */
using System;
using System.Web;
using FreeReportEx;
using FlowServer;
using DBSearch;
using SolteTec;
using System.Collections.Generic;
using System.Collections;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using Linger.Common;
using AjaxPro;
using DBAdapte;

public class ListShowHelper
{
    /// <summary>
    /// Maps one column name to a SQL predicate; an empty return means that column adds nothing.
    /// </summary>
    private delegate string GetConditionFunc(string strCol);

    /// <summary>
    /// Adds parentheses only for two or more parts. Example: [a, b] with " OR " gives (a OR b), [a]
    /// gives a, and an empty list gives an empty string.
    /// </summary>
    private static string GetListSQL(List<string> lstSQL,string strSep)
    {
        if (lstSQL.Count == 0) return string.Empty;
        else if (lstSQL.Count == 1) return lstSQL[0];
        else return "(" + lstSQL.LinkArray(strSep) + ")";
    }

    /// <summary>
    /// Builds one predicate per column and ORs the non-empty ones. The group is added only if some
    /// column produced text, so blank search words add no clause.
    /// </summary>
    private static void AddConditionString(List<string> lstConditionStr, string[] arrCol, GetConditionFunc fGet)
    {
        List<string> lsub = new List<string>();

        foreach (string str in arrCol)
        {
            string strSub = fGet(str);
            if(!string.IsNullOrEmpty(strSub))
                lsub.Add(strSub);
        }

        string strSQL = GetListSQL(lsub, " OR ");
        if (!string.IsNullOrEmpty(strSQL))
            lstConditionStr.Add(strSQL);
    }

    /// <summary>
    /// Returns WHERE fragments from the filter array. Along the way it writes the decoded values
    /// into each matching report condition through SetConditionContent. Page entries only set
    /// condition content and never add fragments.
    /// </summary>
    private static List<string> GetConditionStrList(DBAdapter db,IFRDoc doc,JavaScriptArray arrCondition,JavaScriptArray arrPage)
    {
        List<string> conditionStr = new List<string>();

        if (arrCondition != null)
        {
            foreach (JavaScriptObject jobj in arrCondition)
            {
                string strType = jobj["id"].ToString();
                // A customSql entry names a stored statement instead of a report condition. The
                // name must be word characters only, and an empty first value is skipped.
                if (strType == "customSql")
                {
                    if (((JavaScriptArray)jobj["value"]).Count > 0 && ((JavaScriptArray)jobj["value"])[0].ToString() != "")
                    {
                        // 自定义条件：Config/Sql.xml 中存放的条件名
                        if (!Regex.IsMatch(((JavaScriptArray)jobj["value"])[0].ToString(), @"^\w+$")) throw new ArgumentException("自定义条件无效！");
                        conditionStr.Add(NorviviaGrid.GetSQLStatement(((JavaScriptArray)jobj["value"])[0].ToString()));
                    }
                    continue;
                }

                JavaScriptArray arrValue = jobj["value"] as JavaScriptArray;
                // Entries with no values, a single empty value, or the single value -2 are skipped
                // and leave their condition untouched.
                if (arrValue == null || arrValue.Count == 0)
                    continue;
                else if (arrValue.Count == 1 && ((arrValue[0] == null || string.IsNullOrEmpty(arrValue[0].ToString())) || ((arrValue[0].ToString() == "-2"))))
                    continue;

                FRCondition condition = doc.GetObject("condition", strType) as FRCondition;
                // Unknown condition ids and SQL-type conditions add nothing in this loop.
                if (condition == null || condition.GetFilterType() == FRCondition.eFilterType.Sql) continue;

                object[] arrTrans = new object[arrValue.Count];
                // Values arrive URL-encoded and are decoded before any other use.
                for (int i = 0; i < arrTrans.Length; i++) arrTrans[i] = HttpContext.Current.Server.UrlDecode( arrValue[i].ToString() );

                if (condition.GetFilterType() == FRCondition.eFilterType.Search)
                {
                    if (!string.IsNullOrEmpty(condition.Descrptn))
                    {
                        // Descrptn holds the comma-separated columns to search.
                        string[] arrStr = condition.Descrptn.Split(',');

                        // The text is split on spaces. Every word must appear in a column (AND),
                        // and any column may match (OR). Example: columns name,code and text "ab
                        // cd" give ((name LIKE '%ab%' AND name LIKE '%cd%') OR (code LIKE '%ab%'
                        // AND code LIKE '%cd%')), with single quotes doubled.
                        string[] arrContentSplit = arrTrans[0].ToString().Split(' ');

                        AddConditionString(conditionStr, arrStr, delegate(string strCol)
                        {
                            List<string> lsub = new List<string>();
                            foreach (string s in arrContentSplit) {
                                if (string.IsNullOrEmpty(s)) continue;
                                lsub.Add(strCol + " LIKE '%" + s.Replace("'", "''") + "%'");
                            }
                            return GetListSQL(lsub, " AND ");
                        });
                    }

                    condition.SetConditionContent(arrTrans);
                }
                else if (condition.GetFilterType() == FRCondition.eFilterType.List)
                {
                    // The first value is a comma-separated selection. Each part is quoted with
                    // embedded quotes doubled, and the quoted list replaces the raw value before
                    // it is stored. Example: a,b'c becomes 'a','b''c' and, with Descrptn col, adds
                    // col IN('a','b''c').
                    if (!string.IsNullOrEmpty(arrTrans[0].ToString()))
                    {
                        arrTrans[0] = arrTrans[0].ToString().Split(',').LinkArray(",", delegate(string str) { return "'" + str.Replace("'", "''") + "'"; });
                        if (!string.IsNullOrEmpty(condition.Descrptn))
                            conditionStr.Add(condition.Descrptn + " IN(" + arrTrans[0].ToString() + ")");
                    }
                    condition.SetConditionContent(arrTrans);
                }
                else
                {
                    if (condition.GetFilterType() == FRCondition.eFilterType.Date)
                    {
                        // An empty date becomes DataConst.NULLTime, so every slot holds a
                        // DateTime. Text that DateTime.Parse rejects throws and ends the whole
                        // request.
                        for (int i = 0; i < arrTrans.Length; i++)
                        {
                            if (arrTrans[i].ToString() == "")
                                arrTrans[i] = DataConst.NULLTime;
                            else arrTrans[i] = DateTime.Parse(arrTrans[i].ToString());
                        }
                    }

                    condition.SetConditionContent(arrTrans);

                    if (!string.IsNullOrEmpty(condition.Descrptn))
                    {
                        string[] arrStr = condition.Descrptn.Split(',');

                        // For the remaining types the condition builds its own equality predicate
                        // per listed column, and those predicates are ORed. GetSQL is called only
                        // after the content has been set just above.
                        AddConditionString(conditionStr, arrStr, delegate(string strCol)
                        {
                            return condition.GetSQL(strCol, "=", db);
                        });
                    }
                }
            }
        }

        if (arrPage != null)
        {
            foreach (JavaScriptObject jobj in arrPage)
            {
                string strType = jobj["id"].ToString();

                JavaScriptArray arrValue = jobj["value"] as JavaScriptArray;
                if (arrValue == null || arrValue.Count == 0)
                    continue;
                else if (arrValue.Count == 1 && string.IsNullOrEmpty(arrValue[0].ToString()))
                    continue;

                FRCondition condition = doc.GetObject("condition", strType) as FRCondition;
                // && binds tighter than ||, so the only SQL-type condition accepted here is the
                // order entry.
                if (condition == null || condition.GetFilterType() == FRCondition.eFilterType.Sql && strType != "order") continue; // SQL条件只收排序

                object[] arrTrans = new object[arrValue.Count];
                for (int i = 0; i < arrTrans.Length; i++) arrTrans[i] = HttpContext.Current.Server.UrlDecode(arrValue[i].ToString());
                // Each word of the sort text, split on spaces and commas, must be a report field
                // id or asc/desc in any case. Anything else throws ArgumentException before the
                // condition is set.
                if (strType == "order") // 排序只收字段名与 asc/desc
                    foreach (string s in arrTrans[0].ToString().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        if (doc.GetObject("field", s) == null && !Regex.IsMatch(s, "^(?i:asc|desc)$")) throw new ArgumentException("排序字段无效！");
                // List-type page values are quoted the same way as list filters.
                if (condition.GetFilterType() == FRCondition.eFilterType.List)
                    arrTrans[0] = arrTrans[0].ToString().Split(',').LinkArray(",", delegate(string str) { return "'" + str.Replace("'", "''") + "'"; });

                condition.SetConditionContent(arrTrans);
            }
        }

        return conditionStr;
    }

    /// <summary>
    /// Collects item ids for the workflow-state filter. The first entry must have type flowid with
    /// comma-separated flow ids in arg. Each later type/arg entry is applied to every flow, and the
    /// ids are concatenated. Returns null when there is no array, the first entry is not flowid, or
    /// no entry follows it; otherwise it returns a list, possibly empty.
    /// </summary>
    private static List<string> GetStateItemList(FlowServer.FlowServer fs, JavaScriptArray arrState)
    {
        List<string> lst = null;

        if (arrState == null) return null;

        // The array must hold at least one entry when it is not null.
        JavaScriptObject jobj0 = arrState[0] as JavaScriptObject;

        if (jobj0["type"].ToString() != "flowid") return null;
        string strIds = jobj0["arg"].ToString();

        string[] arrFlows = strIds.Split(',');

        foreach (string strFlow in arrFlows)
        {
            Flow flow = fs.GetFlow(strFlow);
            for (int i = 1; i < arrState.Count; ++i)
            {
                // The list is created on reaching any state entry, even one with an empty type. A
                // non-null result therefore means state filtering ran.
                if (lst == null) lst = new List<string>();

                JavaScriptObject jobj = arrState[i] as JavaScriptObject;

                string strType = jobj["type"].ToString();
                string strArg = jobj["arg"].ToString();

                if (string.IsNullOrEmpty(strType)) continue;


                switch (strType)
                {
                    // my: items for the user number in arg, or for the session usernum when arg is
                    // empty.
                    case "my":
                        {
                            FlowServer.FlowServer server = fs;
                            ArrayList arr;
                            if (!string.IsNullOrEmpty(strArg))
                            {
                            arr = server.GetItemsForUser(strArg, strFlow);
                            }
                            else
                            arr = server.GetItemsForUser(HttpContext.Current.Session["usernum"].ToString(), strFlow);
                            foreach (string s in arr) lst.Add(s);
                            break;
                        }
                    // deal: arg is days[,operation]. It takes history of the session user from now
                    // minus that many days up to now, optionally for one operation. Example: 7
                    // covers the last seven days. Here usernum is cast to int, so the session must
                    // store it as an int.
                    case "deal":
                        {
                            DateTime dt = DateTime.Now;
                            string[] arrIds = strArg.Split(',');
                            DateTime dtStart = dt - new TimeSpan(int.Parse(arrIds[0]), 0, 0, 0);//-----求出时间
                            string strType1 = string.Empty;
                            if (arrIds.Length > 1) strType1 = arrIds[1];
                             CompsiteCondition condition = new CompsiteCondition(RelateEnum.relateAnd);//----组建条件
                            condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_user,(int)HttpContext.Current.Session["usernum"]));
                            condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, dtStart, CompareEnum.GreaterEqual));
                            condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, dt, CompareEnum.LessEqual));
                            if (!string.IsNullOrEmpty(strType1)) condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_opt, strType1));
                            Dictionary<string, ItemFlowHisList> dic = fs.GetHistoryList(strFlow, condition);

                            foreach (KeyValuePair<string, ItemFlowHisList> pair in dic) lst.Add(pair.Key);
                            break;
                        }
                    // end: items with a finish record. When arg splits into exactly two parts,
                    // they are start and end dates; any other part count drops the date limit.
                    case "end":
                        {
                            string[] arrIds = strArg.Split(',');
                            //查询条件
                            CompsiteCondition condition = new CompsiteCondition(RelateEnum.relateAnd);//----组建条件
                            condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_type, (int)ItemHistoryRecord.OptType.Finish));

                            //------如果有时间,则加入时间条件
                            if (arrIds.Length == 2)
                            {
                                condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, Convert.ToDateTime(arrIds[0]), CompareEnum.GreaterEqual));
                                condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, Convert.ToDateTime(arrIds[1]), CompareEnum.LessEqual));
                            }

                            Dictionary<string, ItemFlowHisList> dic = fs.GetHistoryList(strFlow, condition);


                            foreach (KeyValuePair<string, ItemFlowHisList> pair in dic) lst.Add(pair.Key);
                            break;
                        }
                    // state: items staying in any of the comma-separated node names. Ids already
                    // collected are not added twice.
                    case "state":
                        {
                            string[] arrIds = strArg.Split(',');//流程状态名

                            if (arrIds.Length == 0) break;//没有状态名,则不处理

                            ArrayList arr = fs.GetItemsInStayNode(strFlow, arrIds);

                            foreach (string s in arr)
                            {
                                if (lst.Contains(s)) continue;
                                lst.Add(s);
                            }
                            break;
                        }
                    // mynode: current items at the node named in arg for the session user.
                    case "mynode":
                        lst.AddSkipSame(fs.GetCurrentItems(strFlow, strArg, HttpContext.Current.Session["usernum"].ToString()));

                        break;

                    // Invalid: the same as end, but matches abort records.
                    case "Invalid":
                        {
                            string[] arrIds = strArg.Split(',');
                            //查询条件
                            CompsiteCondition condition = new CompsiteCondition(RelateEnum.relateAnd);//----组建条件
                            condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_type, (int)ItemHistoryRecord.OptType.Abort));

                            //------如果有时间,则加入时间条件
                            if (arrIds.Length == 2)
                            {
                                condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, Convert.ToDateTime(arrIds[0]), CompareEnum.GreaterEqual));
                                condition.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, Convert.ToDateTime(arrIds[1]), CompareEnum.LessEqual));
                            }

                            Dictionary<string, ItemFlowHisList> dic = fs.GetHistoryList(strFlow, condition);


                            foreach (KeyValuePair<string, ItemFlowHisList> pair in dic) lst.Add(pair.Key);
                        }
                        break;
                    default:
                        break;
                }
            }

        }


        return lst;
    }

    /// <summary>
    /// A first entry with one flow id (no comma) gives a flow-aware list. Several ids, or a null or
    /// empty array, give the plain list. The first entry's type is not checked here.
    /// </summary>
    public static ListShowBase GetListShow(DBAdapterManager m, JavaScriptArray arrState)
    {
        if (arrState != null && arrState.Count > 0)
        {
            JavaScriptObject jobj0 = arrState[0] as JavaScriptObject;
            string strIds = jobj0["arg"].ToString();
            if (strIds.IndexOf(',') < 0)
                return new FlowListShowBase(m, strIds);
        }

        return new ListShowBase(m);
    }

    protected static FreeReportEx.FreeReportBuilderEx GetReport(bool bClient, DBAdapterManager m, ListShowBase ls, string strXml, JavaScriptArray arrCondition, JavaScriptArray arrPage, JavaScriptArray arrState, string strExtraSQL,string strDB,string IsUserHTML)
    {
        ls.XmlFile = strXml;

        FreeReportBuilderEx fb = ls.GetReport(delegate(DBAdapter db0, IFRDoc doc)
        {
            List<string> conditionStr = GetConditionStrList(db0, doc, arrCondition, arrPage);
            
            // With no fragments the filter starts as 1=1, so later " AND ..." appends stay valid.
            string strSql = conditionStr.LinkArray(" AND ");//---总的条件字符串
            if (conditionStr.Count == 0) strSql="1=1";

            if (arrState != null && arrState.Count > 0)
            {
                // The server is looked up with an empty flow id, not taken from the list object.
                List<string> lstItem = GetStateItemList(FlowUsing.GetFlowServer(string.Empty), arrState);//----流程状态的表达式

                if (lstItem != null)
                {
                    FRCondition fItems = doc.GetObject("condition", "items") as FRCondition;

                    // A state filter that matched nothing forces 1=0, replacing all other
                    // conditions. The items condition then gets an empty quoted string.
                    if (lstItem.Count == 0)
                    {
                        strSql = "1=0";
                        if (fItems != null) fItems.SetConditionContent("''");

                    }
                    else
                    {
                        // Ids are quoted with quotes doubled and ANDed in as itemid IN (...). The
                        // same quoted list goes to the items condition when the report defines
                        // one.
                        string strItems = lstItem.LinkArray(",", delegate(string str) { return "'" + str.Replace("'", "''") + "'"; });
                        strSql += " AND itemid IN (" + strItems + ")";

                        if (fItems != null) fItems.SetConditionContent(strItems);
                    }
                }


            }
            if (!string.IsNullOrEmpty(strExtraSQL))
            {
                // Extra SQL starting with order or union (any case) is appended unchanged, with no
                // AND. Anything else is ANDed in parentheses. Example: 1=1 with extra a=1 gives
                // 1=1 AND (a=1).
                if (Regex.IsMatch(strExtraSQL, @"^\s*(order|union)\b", RegexOptions.IgnoreCase))
                    strSql += strExtraSQL;
                else
                    strSql += " AND (" + strExtraSQL + ")";
            }


            // The finished filter reaches the report only through the conds condition.
            FRCondition condition = doc.GetObject("condition", "conds") as FRCondition;

            if (condition != null) condition.SetConditionContent(strSql);

   
   // The rest runs only when IsUserHTML is "true" in any case, and IsUserHTML must not be null. It
   // turns field ids in the stored order content into their column expressions.
   if (IsUserHTML.ToLower() != "true") 
                return;
            FRCondition fr = doc.GetObject("condition", "order") as FRCondition;
            if (fr == null)
                return;
            if (fr.GetContentCount() == 0)
                return ;
            object obj=fr.GetConditionContent(0);
            if(obj==null) return ;
            string order=obj.ToString();
                // Each alphabetic word that is a field id is replaced by that field's column.
                // Scanning resumes after the inserted text, so words inside a column are not
                // replaced again. Example: "name desc" with field name mapped to t.username
                // becomes "order by t.username desc".
                Regex reg = new Regex(@"\b[a-zA-Z]+\b");
		        Match match=reg.Match(order);
                while (match.Success)
                {
                    FRField field = doc.GetObject("field", match.ToString()) as FRField;
                    if (field == null)
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    order = order.Remove(match.Index, match.Length).Insert(match.Index, field.GetColumn(doc));
                    match = reg.Match(order, match.Index + field.GetColumn(doc).Length);
                }
                if(!string.IsNullOrEmpty(order))
                fr.SetConditionContent("order by "+order);
        }, delegate(IFRDoc doc1, FreeReportBuilderEx fb1)
        {
            // Client mode through the public overload, server mode through GetAllListObject.
            fb1.SetMode(bClient ? FreeReportBuilderEx.ContentMode.Client : FreeReportBuilderEx.ContentMode.Server);
        });

        return fb;
    }

    public static FreeReportEx.FreeReportBuilderEx GetReport(DBAdapterManager m, ListShowBase ls, string strXml, JavaScriptArray arrCondition, JavaScriptArray arrPage, JavaScriptArray arrState, string strExtraSQL,string strDB,string IsUserHTML)
    {
        return GetReport(true, m, ls, strXml, arrCondition, arrPage, arrState, strExtraSQL,strDB,IsUserHTML);
    }

    public static List<MyAjaxObject> GetAllListObject(string  strXml, JavaScriptArray arrCondition, JavaScriptArray arrPage, JavaScriptArray arrState,string strExtraSQL,string strDB,string IsUserHTML)
    {
        DBAdapterManager m = NorviviaGrid.GetCurrDBManager();

        ListShowBase ls = GetListShow(m, arrState);

        FreeReportBuilderEx fb = GetReport(false,m, ls, strXml, arrCondition, arrPage, arrState, strExtraSQL,strDB,IsUserHTML);

        //----把字段值保存起来，返回前台
        List<KeyValuePair<string, object>> fieldValues = fb.GetAllFieldValues();

        List<MyAjaxObject> ret = new List<MyAjaxObject>();

        List<KeyValuePair<string, List<string>>> lsArrKeyValues = new List<KeyValuePair<string, List<string>>>();
        foreach (KeyValuePair<string, object> pair in fieldValues)
        {
            List<string> strs = pair.Value as List<string>;
            if (strs != null)
            {
                lsArrKeyValues.Add(new KeyValuePair<string, List<string>>(pair.Key, strs));
            }
        }

        // Values that are not List<string> are dropped. The row count comes from the first list,
        // and every other list needs at least that many entries. Example: id=[1,2] and name=[a,b]
        // give {id:1,name:a} and {id:2,name:b}.
        if (lsArrKeyValues.Count > 0)
        {
            int iCount = lsArrKeyValues[0].Value.Count;
            for (int i = 0; i < iCount; ++i)
            {
                MyAjaxObject obj = new MyAjaxObject();
                foreach (KeyValuePair<string, List<string>> pair in lsArrKeyValues)
                {
                    obj[pair.Key] = pair.Value[i];
                }
                ret.Add(obj);
            }
        }

        return ret;
    }
}
