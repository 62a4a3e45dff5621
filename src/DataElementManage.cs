/*
 * Turns query results into rows, where each row is a dictionary from lower-cased column name to
 * DataElement. It edits those elements by reflection, renders them as HTML edit controls or
 * display text, and writes them back as SQL update, insert and delete statements. Each instance
 * holds one database adapter, chosen by connection key in the constructor, and every query method
 * runs through it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using System.Reflection;
using System.Web;
using DBAdapte;

public class DataElementManage
{
    #region 架构

    /// <summary>
    /// Adapter for the default connection key; the string constructor replaces it, while the
    /// parameterless one keeps it.
    /// </summary>
    private DBAdapter DbHelpSql = NorviviaGrid.GetCurrDBManager().GetDBAdapter("");

    public DataElementManage(string strConn)
    {
        DbHelpSql = NorviviaGrid.GetCurrDBManager().GetDBAdapter(strConn);
    }

    public DataElementManage()
    {
    }
    #endregion

    #region 公共方法

    //根据SQL取得查询结果
    public object[] GetDataBySQL(string StrSql, string strShow)
    {
        // Only the first result table is used, and an empty result yields null rather than an
        // empty array.
        DataTable dt = DbHelpSql.ExecuteDataSet(StrSql).Tables[0];
        if (dt.Rows.Count == 0)
            return null;

        //分割strSHow
        string[] strTitle = null;
        string[] strShows = null;
        if (strShow == null)
        {
        }
        else
        {
            if (strShow.Length != 0)
            {
                // strShow has the form COL1,COL2#Label1,Label2; it is honoured only when it
                // contains exactly one '#', otherwise the raw column names serve as labels.
                if (Regex.Split(strShow, "#").Length == 2)
                {
                    strTitle = Regex.Split(strShow, "#")[0].Split(',');
                    strShows = Regex.Split(strShow, "#")[1].Split(',');
                }
            }
        }

        //取得表字段数组
        string[] strFiled = new string[dt.Columns.Count];
        // Lower-cased names become both the dictionary keys and Title, so callers must look
        // elements up in lower case.
        for (int i = 0; i < dt.Columns.Count; i++)
            strFiled[i] = dt.Columns[i].ColumnName.ToLower();


        // Each array slot holds a Dictionary<string, DataElement> typed as object; the other
        // methods cast it back.
        object[] obj = new object[dt.Rows.Count];

        for (int i = 0; i < dt.Rows.Count; i++)
        {
            DataRow dr = dt.Rows[i];
            Dictionary<string, DataElement> mdl = new Dictionary<string, DataElement>();
            foreach (String f in strFiled)
            {
                DataElement md = new DataElement();
                md.Title = f;
                // DataRow lookup by name falls back to a case-insensitive match, so the
                // lower-cased name still finds the column.
                md.Value = dr[f].ToString();
                if (strTitle == null)
                    md.strShow = f;
                else
                    md.strShow = GetShowNameByTitle(f, strShow);
                // Every element starts as a text input in black; EditDataProperty changes these
                // defaults afterwards.
                md.EditControl = (int)DataElement.eEditControl.etxt;
                md.ShowColor = "#000";
                mdl.Add(f, md);
            }
            obj[i] = mdl;
        }

        return obj;
    }

    public Dictionary<string, DataElement> GetAddModelBySQL(string StrSql, string strShow)
    {
        // Builds a single template row for a new record with every Value left null, which Add
        // treats as a column to skip. The query still needs at least one row, or null is returned.
        DataTable dt = DbHelpSql.ExecuteDataSet(StrSql).Tables[0];
        if (dt.Rows.Count == 0)
            return null;

        //分割strSHow
        string[] strTitle = null;
        string[] strShows = null;
        if (strShow == null)
        {
        }
        else
        {
            if (strShow.Length != 0)
            {
                if (Regex.Split(strShow, "#").Length == 2)
                {
                    strTitle = Regex.Split(strShow, "#")[0].Split(',');
                    strShows = Regex.Split(strShow, "#")[1].Split(',');
                }
            }
        }

        //取得表字段数组
        string[] strFiled = new string[dt.Columns.Count];
        for (int i = 0; i < dt.Columns.Count; i++)
            strFiled[i] = dt.Columns[i].ColumnName.ToLower();

        Dictionary<string, DataElement> mdl = new Dictionary<string, DataElement>();
        foreach (String f in strFiled)
        {
            DataElement md = new DataElement();
            md.Title = f;
            if (strTitle == null)
                md.strShow = f;
            else
                md.strShow = GetShowNameByTitle(f, strShow);
            md.EditControl = (int)DataElement.eEditControl.etxt;
            md.ShowColor = "#000";
            mdl.Add(f, md);
        }

        return mdl;
    }
    #endregion 公共方法

    #region 数据操作

    //修改列表数据中ID等于id的包含的id子列表中id等于fid的记录的Proeprty属性值
    public object[] EditDataProperty(object[] pListSet, string strKey, string strProperty, string objValue)
    {
        // Sets, in every row, each public DataElement property whose name starts with strProperty
        // on the element keyed strKey. The text is converted to the property's type, so
        // EditControl with 2 selects eddl. A key missing from any row throws.
        if (pListSet == null || pListSet.Length == 0)
            return pListSet;

        Type t = typeof(DataElement);
        PropertyInfo[] pis = t.GetProperties();

        foreach (Dictionary<string, DataElement> dlist in pListSet)
        {
            foreach (PropertyInfo pi in pis)
            {
                if (pi.Name.StartsWith(strProperty))
                {
                    pi.SetValue(dlist[strKey], Convert.ChangeType(objValue, pi.PropertyType), null);
                }
            }
        }
        return pListSet;
    }

    //修改列表数据中ID等于id的包含的id子列表中id等于fid的记录的Proeprty属性值
    public Dictionary<string, DataElement> EditDataAddModel(Dictionary<string, DataElement> dlist, string strKey, string strProperty, string objValue)
    {

        // Same prefix-matching update as EditDataProperty, applied to a single row dictionary.
        if (dlist == null || dlist.Count == 0)
            return dlist;

        Type t = typeof(DataElement);
        PropertyInfo[] pis = t.GetProperties();


        foreach (PropertyInfo pi in pis)
        {
            if (pi.Name.StartsWith(strProperty))
            {
                pi.SetValue(dlist[strKey], Convert.ChangeType(objValue, pi.PropertyType), null);
            }
        }

        return dlist;
    }

    //根据strShow获取现实在列头的中文名,比如CONTROLID#控制序号,显示输入控制序号
    public string GetShowNameByTitle(string strTitle_, string strShow)
    {
        // For ID,NAME#Code, the title id returns Code, and name falls back to NAME because it has
        // no matching label. A column not listed at all gets an empty label. The caller must pass
        // strShow containing a '#'.
        string[] strTitles = Regex.Split(Regex.Split(strShow, "#")[0], ",");
        string[] strShows = Regex.Split(Regex.Split(strShow, "#")[1], ",");
        for (int i = 0; i < strTitles.Length; i++)
        {
            if (strTitles[i].ToLower() == strTitle_)
            {
                if (strShows.Length >= i + 1)
                    return strShows[i];
                return strTitles[i];
            }
        }
        return "";
    }

    //根据SQL获取相应列的字段名列表
    public string[] GetTitlesBySQL(string strSql)
    {
        // Unlike GetDataBySQL, the column names keep their original case.
        DataTable dt = DbHelpSql.ExecuteDataSet(strSql).Tables[0];

        string[] strTitle = new string[dt.Columns.Count];
        for (int i = 0; i < dt.Columns.Count; i++)
            strTitle[i] = dt.Columns[i].ColumnName;
        return strTitle;
    }

    //列表数据中某个字段等于某值的记录集合
    public object[] Select(object[] pListSet, string strTitle, string strValue)
    {
        // The first pass counts matches so the second pass can fill an array of exact size; null
        // is returned when nothing matches.
        int nCount = 0;

        foreach (Dictionary<string, DataElement> dlist in pListSet)
        {
            if (dlist[strTitle].Value == strValue)
                nCount++;
        }

        if (nCount == 0)
            return null;

        object[] obj = new object[nCount];

        nCount = 0;
        foreach (Dictionary<string, DataElement> dlist in pListSet)
        {
            if (dlist[strTitle].Value == strValue)
            {
                obj[nCount] = dlist;
                nCount++;
            }
        }

        return obj;
    }
    #endregion 数据操作

    #region 显示界面
    public string GetEditControlHTML(DataElement model, string strID, Dictionary<string, Dictionary<string, string>> dicData)
    {
        string strHTML = string.Empty;
        // Trimmed values are HTML-encoded for markup and JavaScript-encoded inside the script
        // call; an unknown control code yields an empty string.
        switch (model.EditControl)
        {
            case (int)DataElement.eEditControl.enone:
                strHTML = "<span id=\"" + strID + "\" style=\"color:" + model.ShowColor + ";width:100%;\" value=\"" + HttpUtility.HtmlEncode(string.IsNullOrEmpty(model.Value) ? string.Empty : model.Value.Trim()) + "\">" + HttpUtility.HtmlEncode(string.IsNullOrEmpty(model.Value) ? string.Empty : model.Value.Trim()) + "</span>";
                break;
            case (int)DataElement.eEditControl.etxt:
                strHTML = "<input id=\"" + strID + "\" style=\"width:100%;\" type=\"text\" value=\"" + HttpUtility.HtmlEncode(string.IsNullOrEmpty(model.Value) ? string.Empty : model.Value.Trim()) + "\" />";

                break;
            case (int)DataElement.eEditControl.eddl:
                strHTML = "<select style=\"width:100%;\" id=\"" + strID + "\" onchange=\"this.value = this.options[this.selectedIndex].value;\"><option value=\"\">请选择</option>";
                // The option text comes from each entry's key and the submitted value from its
                // value; an option is marked selected when its trimmed value equals the element's
                // trimmed value.
                Dictionary<string, string> dd = dicData[model.DataSetKey];
                foreach (KeyValuePair<string, string> kv in dd)
                {
                    strHTML += "<option " + ((string.IsNullOrEmpty(model.Value) ? string.Empty : model.Value.Trim()) == kv.Value.Trim() ? "selected" : "") + " value=\"" + HttpUtility.HtmlEncode(kv.Value.Trim()) + "\">" + HttpUtility.HtmlEncode(kv.Key.Trim()) + "</option>";
                }
                strHTML += "</select>";
                break;
            case (int)DataElement.eEditControl.etime:
                // Emits an inline script that writes out whatever show_input_datetime returns for
                // this id and value.
                strHTML = "<script>document.write(show_input_datetime(\"" + strID + "\", \"" + HttpUtility.JavaScriptStringEncode(string.IsNullOrEmpty(model.Value) ? string.Empty : model.Value.Trim()) + "\", \"1\", \"111100\"));</script>";
                break;
            case (int)DataElement.eEditControl.edivtxt:
                strHTML = "<span id=\"" + strID + "\">" + HttpUtility.HtmlEncode(string.IsNullOrEmpty(model.Value) ? string.Empty : model.Value.Trim()) + "</span>";
                break;
        }
        return strHTML;
    }

    public string GetEditControlHTML(object[] dList, string strTitle, string strID, Dictionary<string, Dictionary<string, string>> dicData)
    {
        if (dList == null || dList.Length == 0)
            return string.Empty;

        // Renders the first row's element for strTitle as an empty control, and clears that
        // element's Value in the caller's data in the process.
        Dictionary<string, DataElement> mode = (Dictionary<string, DataElement>)dList[0];
        DataElement model = mode[strTitle];
        model.Value = string.Empty;
        return GetEditControlHTML(model, strID, dicData);
    }
    #endregion

    #region 数据库操作

    private static string SqlText(string strValue)
    {
        // Doubles single quotes for use inside a quoted literal; a null input stays null and is
        // concatenated as nothing.
        return strValue == null ? null : strValue.Replace("'", "''");
    }

    private static string SqlName(string strName)
    {
        // Wraps a name in brackets, doubling any closing bracket, so a]b becomes [a]]b].
        return "[" + (strName ?? string.Empty).Replace("]", "]]") + "]";
    }

    /// <summary>
    /// 根据strKeyTitle/strKeyValue更新数据
    /// </summary>
    /// <param name="strKeyTitle">多个key使用英文逗号分割</param>
    /// <param name="strKeyValue">多个key使用英文逗号分割</param>
    /// <returns></returns>
    public bool Update(Dictionary<string, DataElement> pList, string strTableName, string strKeyTitle, string strKeyValue)
    {
        // Key columns and key values are comma-separated and paired by position, and a count
        // mismatch returns false. The SET list skips only the element whose key equals the whole
        // strKeyTitle text, and null values are written as empty strings.
        if (pList.Count == 0)
            return false;

        if (strKeyTitle.Length == 0 || strKeyValue.Length == 0)
            return false;

        string[] str_Title = Regex.Split(strKeyTitle, ",");
        string[] str_Value = Regex.Split(strKeyValue, ",");
        if (str_Title.Length != str_Value.Length)
            return false;

        string strSql = string.Empty;

        strSql = "update " + SqlName(strTableName) + " set ";
        foreach (KeyValuePair<string, DataElement> kp in pList)
        {
            if (kp.Key == strKeyTitle)
            {

            }
            else
                strSql += SqlName(kp.Key) + "='" + SqlText(kp.Value.Value) + "',";
        }



        // Drops the trailing comma; the where 1=1 lets every key condition be appended with a
        // leading and.
        strSql = strSql.Substring(0, strSql.Length - 1) + " where 1=1 ";

        for (int i = 0; i < str_Title.Length; i++)
        {
            strSql += " and " + SqlName(str_Title[i]) + "='" + SqlText(str_Value[i]) + "'";
        }

        // Returns true only when TryExecuteCommand returns null.
        return DbHelpSql.TryExecuteCommand(strSql) == null;
    }

    /// <summary>
    /// 根据数据字典插入数据
    /// </summary>
    /// <returns></returns>
    public int Add(Dictionary<string, DataElement> pList, string strTableName)
    {
        if (strTableName.Length == 0)
            return 0;

        if (pList.Count == 0)
            return 0;

        string strSql = "insert into " + SqlName(strTableName) + " (";
        // Elements with a null Value are left out of both the column list and the value list. Both
        // loops walk the same unchanged dictionary, so columns and values stay aligned.
        foreach (DataElement kp in pList.Values)
        {
            if (kp.Value == null)
            {
            }
            else
                strSql += SqlName(kp.Title) + ",";
        }
        strSql = strSql.Substring(0, strSql.Length - 1) + ") values (";
        foreach (DataElement kp in pList.Values)
        {
            if (kp.Value == null)
            {
            }
            else
                strSql += "'" + SqlText(kp.Value) + "',";
        }
        strSql = strSql.Substring(0, strSql.Length - 1) + ")";
        // The identifier returned by the adapter is cast to int.
        return (int)DbHelpSql.ExecuteInsertCommandGetID(strSql);
    }

    public bool Del(string strTableName, string strKeyTitle, string strKeyValue)
    {
        if (strKeyTitle.Length == 0 || strKeyValue.Length == 0)
            return false;

        string[] str_Title = Regex.Split(strKeyTitle, ",");
        string[] str_Value = Regex.Split(strKeyValue, ",");
        if (str_Title.Length != str_Value.Length)
            return false;

        string strSql = string.Empty;

        // Builds the condition the same way as Update, one equality per key pair, so a
        // multi-column key deletes only rows matching every pair.
        strSql = "delete from " + SqlName(strTableName) + " where 1=1 ";

        for (int i = 0; i < str_Title.Length; i++)
        {
            strSql += " and " + SqlName(str_Title[i]) + "='" + SqlText(str_Value[i]) + "'";
        }
        return DbHelpSql.TryExecuteCommand(strSql) == null;
    }

    #endregion
    public string ShowValue(DataElement model, Dictionary<string, Dictionary<string, string>> dicData)
    {
        // For drop-downs the stored value is mapped back to its display key, falling back to the
        // trimmed value. Time values are shown in a Chinese date and hour format, and an empty
        // time stays empty.
        switch (model.EditControl)
        {
            case (int)DataElement.eEditControl.eddl:
                Dictionary<string, string> dd = dicData[model.DataSetKey];
                foreach (KeyValuePair<string, string> kv in dd)
                {
                    if (kv.Value == model.Value)
                        return kv.Key.Trim();
                }
                return model.Value.Trim();
            case (int)DataElement.eEditControl.etime:
                if (model.Value == "")
                    return "";
                return Convert.ToDateTime(model.Value).ToString("yyyy年MM月dd日 HH时");
            default:
                return model.Value.Trim();
        }
    }
}
