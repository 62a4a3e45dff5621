/*
 * Serves an editable grid list whose layout and tables come from an XML template under
 * /conn/gridxml/, through AjaxPro methods that list, fetch, insert, update, delete and reorder
 * records. The template-file entry points load the template into the shared doc field, then apply
 * the client's init values and comparison operators, then run the operation inside a using block
 * that disposes doc. Listing builds SQL from the first data source's first table, or from the
 * first data relation, and records which control backs each result column so that GetShowContent
 * can turn select values into display text. When the table has a control with id btnlistmove, its
 * Name is an ordering column that the insert, delete, move and SetIndex paths keep updated.
 * LoadList renders the grid and emits the startup script that creates the client object; its
 * argument array has the shape GetAllList reads back.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using FreeGrid;
using AjaxPro;
using DBAdapte;
using DBSearch;
using Time;
using System.Text;
using System.Text.RegularExpressions;
using NorviviaClassExt;
using SolteTec;

public partial class FullEditPage : System.Web.UI.Page
{
    /// <summary>
    /// Shared, per-instance document that the template-based entry points load through LoadDocument
    /// and that the Do* methods read; each using(doc) block disposes it at the end of an operation.
    /// </summary>
    NorviviaDocument doc = new NorviviaDocument(null);
    /// <summary>
    /// Maps each column of the last listing query, by position, to the control bound to it, or to
    /// null. GetAllList fills it and GetShowContent reads it, so GetShowContent only gives display
    /// text after a GetAllList call on the same instance.
    /// </summary>
    List<NorviviaControl> lstControl = new List<NorviviaControl>();

    /// <summary>
    /// Registers this page type with AjaxPro so that its AjaxMethod members can be called from
    /// script, then adds the check script to the given page.
    /// </summary>
    public void RegisterClientScript(Page p)
    {
        AjaxPro.Utility.RegisterTypeForAjax(GetType());
        AjaxHelper.RegisterCheckScript(p,"");
    }

    /// <summary>
    /// Paged listing: hands the paging arguments to ShowPage.AjaxGetList together with the three
    /// callbacks that supply rows (GetAllList), display text (GetShowContent) and the match test
    /// (IsMeet).
    /// </summary>
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray GetList(JavaScriptArray arrArgs,int nItems,int nIndex,object oLocate)
    {
        return ShowPage.AjaxGetList(arrArgs, nItems, nIndex, oLocate,GetAllList,GetShowContent,IsMeet);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray GetItem(JavaScriptArray arrArgs)
    {
        // GetSingleItem runs the list query, which fills lstControl before GetShowContent uses it.
        GetFunc<object> fGet = delegate
        {
            return GetShowContent(GetSingleItem(arrArgs));
        };
        return AjaxHelper.Execute(fGet, null, false);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray InsertItem(JavaScriptArray arrData)
    {
        GetFunc<object> fGet = delegate
        {
            return DoInsertItem(arrData);
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray UpdateItem(object id, JavaScriptArray arrData, JavaScriptArray arrOldData)
    {
        GetFunc<object> fGet = delegate
        {
            DoUpdateItem(id, arrData);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray DeleteItem(object id, JavaScriptArray arrData)
    {
        GetFunc<object> fGet = delegate
        {
            DoDeleteItem(id, arrData);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// arrArgs has the same layout as the array the client object is created with in LoadList: [0]
    /// template file name, [1] init objects, and an optional [2] of sort objects. Returns every
    /// matching row as a JavaScriptArray of strings, in query column order.
    /// </summary>
    protected virtual ICollection GetAllList(JavaScriptArray arrArgs)
    {
        string strFile = arrArgs[0].ToString();
        // Loading must come before SetDocumentInit, because the init values and operators are
        // applied to the loaded document's tables.
        LoadDocument(strFile);

        JavaScriptArray arrInits = arrArgs[1] as JavaScriptArray;
        using (doc)
        {
            SetDocumentInit(arrInits);

            NorviviaDataSource ds = doc.GetDataSources()[0];
            DBAdapter adapter = doc.GetDBAdapter(ds.Name);
            NorviviaDBTable tbl = ds.Tables[0];

            // The key WHERE from GetKeyWhere scopes the rows. The first data source's first table
            // is the default listing table.
            string strSql = tbl.GetSelectSQL() + " WHERE " + tbl.GetKeyWhere(adapter);
            // When the template defines an ordering column, the list is always sorted by it, and
            // client sort requests are not applied.
            string strOrderName = GetMoveColumn(doc);
            if (!string.IsNullOrEmpty(strOrderName))
            {
                strSql += " ORDER BY " + strOrderName;
            }
            else
            {
                // Without an ordering column, the first data relation can redirect the listing:
                // db0/src0 name the data source and table to list, and db1/src1 name a related
                // table whose col1 values limit the listed rows by col0.
                if (doc.GetDataRelation().Count > 0)
                {
                    foreach (NorviviaDataSource item in doc.GetDataSources())
                    {
                        if (item.Name == doc.GetDataRelation()[0]["db0"])
                        {
                            ds = item;
                            break;
                        }
                    }
                    foreach (NorviviaDBTable item in ds.Tables)
                    {
                        if (item.Name == doc.GetDataRelation()[0]["src0"])
                        {
                            tbl = item;
                            break;
                        }
                    }
                    adapter = doc.GetDBAdapter(ds.Name);

                    // The listing SQL is rebuilt from the relation's src0 table, so the column
                    // mapping further down also uses that table.
                    strSql = tbl.GetSelectSQL() + " WHERE " + tbl.GetKeyWhere(adapter);
                    foreach (NorviviaDataSource item in doc.GetDataSources())
                    {
                        if (item.Name == doc.GetDataRelation()[0]["db1"])
                        {
                            ds = item;
                            break;
                        }
                    }
                    NorviviaDBTable tblRel = null; // 关联表；列表仍读 tbl
                    foreach (NorviviaDBTable item in ds.Tables)
                    {
                        if (item.Name == doc.GetDataRelation()[0]["src1"])
                        {
                            tblRel = item;
                            break;
                        }
                    }
                    List<string> arrRel = new List<string>();
                    DBAdapter adp = doc.GetDBAdapter(ds.Name);
                    // Reads the related table under its own adapter and key WHERE and collects the
                    // col1 value of each row as a string.
                    string strRelSql = tblRel.GetSelectSQL() + " WHERE " + tblRel.GetKeyWhere(adp);
                    using (IDataReader reader = adp.ExecuteReader(strRelSql))
                    {
                        arrRel = ReaderHelper.ReadList<string>(reader, delegate
                        {
                            return reader[doc.GetDataRelation()[0]["col1"]].ToString();
                        });
                    }
                    // Quotes each related value and doubles any single quotes in it. Example:
                    // values A and O'B give "col0 IN('A','O''B')". With no related rows the clause
                    // becomes IN(''), so only rows whose col0 equals the empty string can match.
                    if (arrRel.Count > 0)
                        strSql += " AND " + doc.GetDataRelation()[0]["col0"] + " IN(" + arrRel.LinkArray(",", delegate(string str) { return "'" + str.Replace("'", "''") + "'"; }) + ")";
                    else
                        strSql += " AND " + doc.GetDataRelation()[0]["col0"] + " IN('')";
                }
                if (arrArgs.Count > 2)
                {
                    // Each sort object carries the column in "c" and the direction in "s".
                    // Example: [{c:"Name",s:1},{c:"Id"}] yields "ORDER BY Name desc,Id"; an "s"
                    // other than 1 leaves the default order.
                    JavaScriptArray arrSorts = arrArgs[2] as JavaScriptArray;
                    if (arrSorts != null && arrSorts.Count > 0)
                        strSql += " ORDER BY " + StringHelper.LinkArray<JavaScriptObject>(arrSorts, ",", delegate (JavaScriptObject sort)
                         {
                             string strName = sort["c"].ToString();
                             // A column name may contain only word characters, dots and square
                             // brackets, so a value such as "Name;x" is rejected before it reaches
                             // the SQL.
                             if (!Regex.IsMatch(strName, @"^[\w\.\[\]]+$")) throw new ArgumentException("排序字段无效！");
                             object oVal = sort["s"];
                             if (oVal == null) return strName;
                             return strName + " " + (oVal.ToString() == "1" ? "desc" : "");
                         });
                }
            }
            using (IDataReader reader = adapter.ExecuteReader(strSql))
            {
                int nFields = reader.FieldCount;
                // Rebuilt from this query's field names: a field with no save column in tbl, or
                // whose column data is not a control, gets a null entry, which keeps the list
                // aligned with field positions.
                lstControl.Clear();
                for (int i = 0; i < nFields; i++)
                {
                    string strCol = reader.GetName(i);
                    NorviviaControl ctrl = null;
                    NorviviaDBColumn dbCol = tbl.GetSaveColumnById(strCol);
                    if (dbCol != null)
                    {
                        ctrl = dbCol.Data as NorviviaControl;
                    }
                    lstControl.Add(ctrl);
                }
                // Every value becomes a string. DateTime values go through Format.GetDateTimeStr,
                // and columns marked IsNeedEncrypt are decrypted before they are returned.
                return ReaderHelper.ReadList<JavaScriptArray>(reader, delegate
                {
                    JavaScriptArray arr = new JavaScriptArray();
                    for (int i = 0; i < nFields; i++)
                    {
                        object obj = reader[i];
                        if (obj.GetType() == typeof(DateTime))
                            arr.Add(Format.GetDateTimeStr((DateTime)obj,false));
                        else
                        {
                            NorviviaDBColumn dbCol = tbl.GetSaveColumnById(reader.GetName(i));
                            if (dbCol != null && dbCol.IsNeedEncrypt)
                                arr.Add(Encryption.Decrypt(obj.ToString()));
                            else
                                arr.Add(obj.ToString());
                        } 
                    }
                    return arr;
                });
            }
        }
    }

    /// <summary>
    /// Used by GetItem: the arguments are expected to narrow the list to one record, and only the
    /// first row is returned.
    /// </summary>
    protected virtual object GetSingleItem(JavaScriptArray arrArgs)
    {
        List<JavaScriptArray> arr = GetAllList(arrArgs) as List<JavaScriptArray>;
        if (arr.Count == 0) throw new Exception("获取信息失败：记录不存在！");
        return arr[0];
    }

    /// <summary>
    /// Replaces, in place, each value whose column is backed by a select control with that
    /// control's display content. Other positions keep their raw strings. The row must be no longer
    /// than lstControl.
    /// </summary>
    protected virtual JavaScriptArray GetShowContent(object o)
    {
        JavaScriptArray arr = o as JavaScriptArray;
        for (int i=0;i<arr.Count;i++)
        {
            NorviviaSelect norviviaSelect = lstControl[i] as NorviviaSelect;
            if (norviviaSelect == null) continue;   // 非select控件
            norviviaSelect.SetData(arr[i]);
            arr[i] = norviviaSelect.GetDataContent();
        }
        return arr;
    }

    private void LoadDocument(string strFile)
    {
        // 装载模板文件
        doc.SetPage(this);
        // The base directory is normalised to end in exactly one separator, so that the prefix
        // test below compares whole directory names.
        string strBase = Path.GetFullPath(Server.MapPath("/conn/gridxml/")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string strPath = Path.GetFullPath(Server.MapPath("/conn/gridxml/" + strFile + ".xml"));
        // Resolving the full path first means a name such as "../x" ends outside the base
        // directory and is refused before any file is read.
        if (!strPath.StartsWith(strBase, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("模板文件无效！");
        doc.LoadFile(strPath,false,false);
        // Columns are generated from the main control after loading, and later steps look up
        // controls and DB columns through them.
        doc.GenerateColumns(doc.GetMainControl());
    }

    /// <summary>
    /// Maps the operator strings "g", "ge", "l", "le" and "n" to the CompareEnum members of the
    /// same names. Any other value, including an empty string, maps to CompareEnum.e.
    /// </summary>
    private static CompareEnum GetCompare(string operate)
    {
        switch (operate)
        {
            case "g":
                return CompareEnum.g;
            case "ge":
                return CompareEnum.ge;
            case "l":
                return CompareEnum.l;
            case "le":
                return CompareEnum.le;
            case "n":
                return CompareEnum.n;
            default:
                return CompareEnum.e;
        }
    }

    /// <summary>
    /// Each init object has "id" and "value" and may have "oper". Every value is stored as a
    /// request init value, whether or not an operator is given.
    /// </summary>
    private void SetDocumentInit(JavaScriptArray arrArg)
    {
        if (arrArg == null) return;
        foreach (JavaScriptObject obj in arrArg)
        {
            string strID = obj["id"].ToString();
            object val = obj["value"];
            doc.SetRequestInit(strID, val);
            if (obj.Contains("oper"))
            {
                object operater = obj["oper"];
                if (operater != null)
                {
                    CompareEnum ce = GetCompare(operater.ToString());
                    // Only an operator that maps to something other than e changes a column. It is
                    // applied to the Select column with that id in the first table, or else to the
                    // Search column, and an id matching neither is ignored.
                    if (ce != CompareEnum.e)
                    {
                        NorviviaDataSource ds = doc.GetDataSources()[0];
                        NorviviaDBTable tbl = ds.Tables[0];
                        NorviviaDBColumn col = tbl.GetColumn(NorviviaDBColType.Select, strID);
                        if (col == null) col = tbl.GetColumn(NorviviaDBColType.Search, strID);
                        if (col != null)
                        {
                            col.Compare = ce;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Searches the main control tree for the first control whose tag is "table". The as-cast gives
    /// null when that control is not a NorviviaTableControl.
    /// </summary>
    public static NorviviaTableControl GetTable(NorviviaDocument d)
    {
        NorviviaControl norviviaMain = d.GetMainControl();

        return norviviaMain.Find(delegate (NorviviaControl c)
        {
            return c.GetTag() == "table";
        }) as NorviviaTableControl;
    }

    /// <summary>
    /// Sets the main request id (null for an insert), then hands the values in arrData to the
    /// table's bound controls in layout order: row, then cell, then child.
    /// </summary>
    private void SetDocumentData(object id, JavaScriptArray arrData)
    {
        doc.SetRequestInit(doc.GetMainRequestID(), id);
        // With no values only the id is set, which is what delete needs to find the record.
        if (arrData == null || arrData.Count == 0) return;
        NorviviaTableControl table = GetTable(doc);
        // nIndex moves forward only for single-data controls that have a named DB column. Example:
        // if a row holds a label and then two bound inputs, arrData[0] and arrData[1] go to the
        // inputs and the label takes nothing.
        int nIndex = 0;
        for (int i = 0; i < table.Children.Count; i++)
        {
            NorviviaTableRow row = table.Children[i] as NorviviaTableRow;
            for (int c = 0; c < row.Children.Count; c++)
            {
                NorviviaControl cell = row.Children[c];
                for (int j = 0; j < cell.Children.Count; j++)
                {
                    NorviviaSingleDataControl objChild = cell.Children[j] as NorviviaSingleDataControl;
                    if (objChild == null) continue;
                    if (objChild.DBColumn==null) continue;
                    if (string.IsNullOrEmpty(objChild.DBColumn.Name)) continue;
                    // Each bound control is made non-editable before its value is set.
                    objChild.Editable=false;
                    object val = arrData[nIndex];
                    // A value flagged by NorviviaDataUnit.IsNoSaveData turns off saving for that
                    // column, but it is still passed to the control.
                    if (NorviviaDataUnit.IsNoSaveData(val))
                        objChild.DBColumn.IsNeedSave = false;
                    // Time controls get a parsed DateTime when the text parses and keep the raw
                    // value otherwise. A JavaScriptBoolean becomes a bool by comparing its Value
                    // with true.ToString().
                    if (objChild.GetType() == typeof(NorviviaTimeCtrl))
                    {
                        DateTime dt = DateTime.MinValue;
                        if (DateTime.TryParse(val.ToString(), out dt))
                            val = dt;
                    }else
                    {
                        JavaScriptBoolean boolVal = val as JavaScriptBoolean;
                        if (boolVal != null) val = boolVal.Value == true.ToString();
                    }
                    objChild.SetData(val);
                    nIndex++;
                }
            }
        }
    }

    /// <summary>
    /// True when a row has a cell other than the last whose first child is a label with text
    /// attribute "[SELECT]". LoadList uses this to choose the client modify mode.
    /// </summary>
    private static bool IsNeedBatch(NorviviaDocument d)
    {
        NorviviaTableControl table = GetTable(d);
        for (int i = 0; i < table.Children.Count; i++)
        {
            NorviviaTableRow row = table.Children[i] as NorviviaTableRow;
            // The last cell of each row is skipped, and GetMoveColumn reads that cell.
            for (int c = 0; c < row.Children.Count - 1; c++)
            {
                NorviviaControl cell = row.Children[c];
                if (cell.Children.Count == 0) continue;
                NorviviaLabel objLabel = cell.Children[0] as NorviviaLabel;
                if (objLabel == null) continue;
                if (!objLabel.DictSelfAttr.ContainsKey("text")) continue;
                string strText = objLabel.DictSelfAttr["text"];
                if (strText != "[SELECT]") continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks in the last cell of each row for a control whose id is "btnlistmove" in any letter
    /// case and returns its Name as the ordering column. Returns an empty string when there is
    /// none, which the callers treat as "no ordering".
    /// </summary>
    private static string GetMoveColumn(NorviviaDocument d)
    {
        NorviviaTableControl table = GetTable(d);
        for (int i = 0; i < table.Children.Count; i++)
        {
            NorviviaTableRow row = table.Children[i] as NorviviaTableRow;
            NorviviaTableCell cell = row.Children[row.Children.Count - 1] as NorviviaTableCell;
            foreach (NorviviaControl tagData in cell.Children)
            {
                if (tagData.Id.ToLower() == "btnlistmove")
                {
                    return tagData.Name;
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Saves the new record, then returns its id, read from the request init values after Save, or
    /// true when the document has no main request id.
    /// </summary>
    protected virtual object DoInsertItem(JavaScriptArray arrData)
    {
        using (doc)
        {
            SetDocumentData(null, arrData);
            doc.Save();
            if (doc.GetMainRequestID() == "") return true;
            string strId = doc.GetRequestInit()[doc.GetMainRequestID()];

            string strOrderName = GetMoveColumn(doc);
            if (!string.IsNullOrEmpty(strOrderName))
            {
                // The new record's id is cleared from the request values before GetKeyWhere is
                // called below, so that clause is built without it.
                doc.SetRequestInit(doc.GetMainRequestID(), null);
                NorviviaDataSource ds = doc.GetDataSources()[0];
                DBAdapter adapter = doc.GetDBAdapter(ds.Name);
                NorviviaDBTable tbl = ds.Tables[0];
                string ctrlTableName = tbl.Name;
                string ctrlKeyName = tbl.GetColumn(0, NorviviaDBColType.Select);
                string ctrlKeyWhere = tbl.GetKeyWhere(adapter);
                // Puts the new record last in its key scope: its ordering value becomes 1 + the
                // highest value among the other rows in scope, or 1 if there are none. Example:
                // others at 1..4 give 5. The literal {0} is left in the text for strId, which is
                // passed to ExecuteCommand.
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}=(SELECT CASE WHEN max({1}) IS NULL THEN 1 ELSE 1+max({1}) END from {0} WHERE ({2}) AND ({3}!='{4}')) WHERE {3}='{4}'", ctrlTableName, strOrderName, ctrlKeyWhere, ctrlKeyName, "{0}"), strId);
            }
            return strId;
        }
    }

    /// <summary>
    /// Inserts like DoInsertItem and then moves the new record next to idGoal: just above it when
    /// bUp is true, just below it otherwise.
    /// </summary>
    protected object DoInsertTo(JavaScriptArray arrData,object idGoal,bool bUp)
    {
        using (doc)
        {
            SetDocumentData(null, arrData);
            doc.Save();
            if (doc.GetMainRequestID() == "") return true;
            string strId = doc.GetRequestInit()[doc.GetMainRequestID()];

            string strOrderName = GetMoveColumn(doc);
            if (!string.IsNullOrEmpty(strOrderName))
            {
                doc.SetRequestInit(doc.GetMainRequestID(), null);
                NorviviaDataSource ds = doc.GetDataSources()[0];
                DBAdapter adapter = doc.GetDBAdapter(ds.Name);
                NorviviaDBTable tbl = ds.Tables[0];
                string ctrlTableName = tbl.Name;
                string ctrlKeyName = tbl.GetColumn(0, NorviviaDBColType.Select);
                string ctrlKeyWhere = tbl.GetKeyWhere(adapter);
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}=(SELECT CASE WHEN max({1}) IS NULL THEN 1 ELSE 1+max({1}) END from {0} WHERE ({2}) AND ({3}!='{4}')) WHERE {3}='{4}'", ctrlTableName, strOrderName, ctrlKeyWhere, ctrlKeyName, "{0}"), strId);

                // 获取自身序号
                string indexCol = strOrderName;//字段名
                // The {3} slot is left as {0} so that adapter.Format can fill in each id in turn.
                // -1 stands for a missing or unreadable ordering value.
                string strSql2 = string.Format("SELECT {2} FROM {0} WHERE {1}={3}", tbl.Name, ctrlKeyName, indexCol, "{0}");
                int goalIndex = DBHelper.GetIntFromDB(adapter.GetSingleValue(adapter.Format(strSql2,idGoal)),-1);
                if (goalIndex < 0) return strId; // 目标记录不存在：留在末尾
                int idIndex = DBHelper.GetIntFromDB(adapter.GetSingleValue(adapter.Format(strSql2, strId)), -1);
                // The new record is last, so the rows between goal and record shift down one.
                // Example: goal 2, new 5, bUp: rows 2,3,4 become 3,4,5 and the new record gets 2.
                if (bUp)
                {
                    adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>={3} AND {1}<{4}", tbl.Name, indexCol, ctrlKeyWhere, goalIndex, idIndex));
                    adapter.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4} WHERE {1}={3}", tbl.Name, ctrlKeyName, indexCol, "{0}", goalIndex), strId);
                }
                else
                {
                    // Downward case with goal 2 and new 5: rows 3,4 become 4,5 and the new record
                    // gets 3, directly below the goal.
                    adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>{3} AND {1}<{4}", tbl.Name, indexCol, ctrlKeyWhere, goalIndex, idIndex));
                    adapter.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4}+1 WHERE {1}={3}", tbl.Name, ctrlKeyName, indexCol, "{0}", goalIndex), strId);
                }
            }
            return strId;
        }
    }

    /// <summary>
    /// Loads the id and new values into the document and saves it. arrOldData from the callers is
    /// not passed here.
    /// </summary>
    protected virtual void DoUpdateItem(object id, JavaScriptArray arrData)
    {
        using (doc)
        {
            SetDocumentData(id, arrData);
            string strOrderName = GetMoveColumn(doc);
            if (string.IsNullOrEmpty(strOrderName))
                doc.Save();
            else
            {
                doc.Save();
            }
        }
    }

    /// <summary>
    /// Deletes a record. When there is an ordering column, the values after it are closed up first.
    /// </summary>
    protected virtual void DoDeleteItem(object id, JavaScriptArray arrData)
    {
        using (doc)
        {
            string strOrderName = GetMoveColumn(doc);
            if (!string.IsNullOrEmpty(strOrderName))
            {
                NorviviaDataSource ds = doc.GetDataSources()[0];
                DBAdapter adapter = doc.GetDBAdapter(ds.Name);
                NorviviaDBTable tbl = ds.Tables[0];
                string ctrlTableName = tbl.Name;
                string ctrlKeyName = tbl.GetColumn(0, NorviviaDBColType.Select);
                string ctrlKeyWhere = tbl.GetKeyWhere(adapter);
                // This must run before Delete, because the subquery reads the deleted record's own
                // ordering value. Example: deleting the row at 3 out of 1..5 turns 4 and 5 into 3
                // and 4.
                adapter.ExecuteCommand(string.Format("update {0} SET {1}={1}-1 WHERE {2} and {1} > (select {1} FROM {0} WHERE {3}={4})", ctrlTableName, strOrderName, ctrlKeyWhere, ctrlKeyName, "{0}"), id);
            }
            // Passing the id sets the main request id that Delete uses to find the record.
            SetDocumentData(id, arrData);
            doc.Delete();
        }
    }

    /// <summary>
    /// Server-side entry point: loads the template, applies the init values and inserts, in the
    /// order the Ajax wrapper also uses.
    /// </summary>
    public object InnerInsert(string strFile, JavaScriptArray arrArg, JavaScriptArray arrData)
    {
        LoadDocument(strFile);

        SetDocumentInit(arrArg);
        return DoInsertItem(arrData);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray Insert(string strFile, JavaScriptArray arrArg, JavaScriptArray arrData)
    {
        GetFunc<object> fGet = delegate
        {
            return InnerInsert(strFile, arrArg,arrData);
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Inserts and then places the new record next to idGoal. The load and init steps come before
    /// DoInsertTo, as in the other template-based calls.
    /// </summary>
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray InsertTo(string strFile, JavaScriptArray arrArg, JavaScriptArray arrData, object idGoal, bool bUp)
    {
        GetFunc<object> fGet = delegate
        {
            LoadDocument(strFile);

            SetDocumentInit(arrArg);
            return DoInsertTo(arrData, idGoal,bUp);
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Server-side update: load, then apply init, then save the values for id.
    /// </summary>
    public void InnerUpdate(string strFile, JavaScriptArray arrArg, object id, JavaScriptArray arrData, JavaScriptArray arrOldData)
    {
        LoadDocument(strFile);

        SetDocumentInit(arrArg);
        DoUpdateItem(id, arrData);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray Update(string strFile, JavaScriptArray arrArg, object id, JavaScriptArray arrData, JavaScriptArray arrOldData)
    {
        GetFunc<object> fGet = delegate
        {
            InnerUpdate(strFile, arrArg, id, arrData, arrOldData);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Server-side delete: load, then apply init, then close up the ordering and delete the record.
    /// </summary>
    public void InnerDelete(string strFile, JavaScriptArray arrArg, object id, JavaScriptArray arrData)
    {
        LoadDocument(strFile);

        SetDocumentInit(arrArg);
        DoDeleteItem(id, arrData);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray Delete(string strFile, JavaScriptArray arrArg, object id, JavaScriptArray arrData)
    {
        GetFunc<object> fGet = delegate
        {
            InnerDelete(strFile, arrArg, id, arrData);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Swaps each id's ordering value with that of its nearest neighbour in the chosen direction,
    /// one id at a time. An empty strIndexCol falls back to the template's ordering column.
    /// </summary>
    protected void DoMoveItem(bool bUp, IList lstId, string strIndexCol)
    {
        using (doc)
        {
            NorviviaDataSource ds = doc.GetDataSources()[0];
            DBAdapter adapter = doc.GetDBAdapter(ds.Name);
            NorviviaDBTable tbl = ds.Tables[0];
            string ctrlTableName = tbl.Name;
            string ctrlKeyName = tbl.GetColumn(0, NorviviaDBColType.Select);
            string ctrlKeyWhere = tbl.GetKeyWhere(adapter);
            if (string.IsNullOrEmpty(strIndexCol)) strIndexCol = GetMoveColumn(doc);

            List<string> arrWaitSql = new List<string>();
            // Template for one index update. Its {0} and {1} slots are filled per statement by
            // adapter.GetSQL with a record id and its new index.
            string strUpSql = string.Format("UPDATE {0} SET {2}={4} WHERE {1}={3}", tbl.Name, ctrlKeyName, strIndexCol, "{0}", "{1}");//索引
            foreach (object id in lstId)
            {
                string strSql = "";
                if (bUp)
                {
                    // The query returns the record itself first (type 1), then rows in scope above
                    // it, nearest first. The downward query below returns the nearest rows below
                    // it in ascending order.
                    strSql = @"SELECT {1},{2} FROM (
    SELECT {1},{2},1 as type FROM {0} WHERE {1}={4} UNION ALL 
    SELECT {1},{2},2 as type FROM {0} WHERE {3} AND {2}<(SELECT {2} FROM {0} WHERE {1}={4})
) a ORDER BY type,{2} DESC";
                }
                else
                {
                    strSql = @"SELECT {1},{2} FROM (
    SELECT {1},{2},1 as type FROM {0} WHERE {1}={4} UNION ALL 
    SELECT {1},{2},2 as type FROM {0} WHERE {3} AND {2}>(SELECT {2} FROM {0} WHERE {1}={4})
) a ORDER BY type,{2}";
                }
                int i = 0;
                object idOne = null, idFound = null,indexOne=null,indexFound=null;
                // Reads only the first two rows: the record, then its neighbour.
                using (IDataReader data = adapter.ExecuteReader(string.Format(strSql, tbl.Name, ctrlKeyName, strIndexCol, ctrlKeyWhere, "{0}"), id))
                {
                    while (data.Read())
                    {
                        i++;
                        if (i == 1)
                        {
                            idOne = data[0];
                            indexOne = data[1];
                        }
                        else
                        {
                            idFound = data[0];
                            indexFound = data[1];
                            break;
                        }
                    }
                }
                // With no neighbour (the record is already at the edge, or the id was not found)
                // the method returns, so any later ids in lstId are not moved.
                if (i < 2) return;

                // Swap example: record at 3 moving up with its neighbour at 2; the record gets 2
                // and the neighbour gets 3. Both updates run together through ExecuteHugeCommands.
                arrWaitSql.Add(adapter.GetSQL(strUpSql, idOne, indexFound));
                arrWaitSql.Add(adapter.GetSQL(strUpSql, idFound, indexOne));
                adapter.ExecuteHugeCommands(arrWaitSql);
                arrWaitSql.Clear();
            }
        }
    }

    /// <summary>
    /// Moves record id so that it sits directly above (bUp) or below idGoal, shifting the rows in
    /// between. Nothing changes if either ordering value cannot be read.
    /// </summary>
    protected void DoSetIndex(bool bUp, object id, object idGoal, string strIndexCol)
    {
        using (doc)
        {
            NorviviaDataSource ds = doc.GetDataSources()[0];
            DBAdapter adapter = doc.GetDBAdapter(ds.Name);
            NorviviaDBTable tbl = ds.Tables[0];
            string ctrlTableName = tbl.Name;
            string ctrlKeyName = tbl.GetColumn(0, NorviviaDBColType.Select);
            string ctrlKeyWhere = tbl.GetKeyWhere(adapter);
            if (string.IsNullOrEmpty(strIndexCol)) strIndexCol = GetMoveColumn(doc);

            // 获取自身序号
            string indexCol = strIndexCol;//字段名
            string strSql = string.Format("SELECT {2} FROM {0} WHERE {1}={3}", tbl.Name, ctrlKeyName, indexCol, "{0}");
            int goalIndex = DBHelper.GetIntFromDB(adapter.GetSingleValue(adapter.Format(strSql,idGoal)),-1);
            int idIndex = DBHelper.GetIntFromDB(adapter.GetSingleValue(adapter.Format(strSql, id)), -1);
            if (goalIndex<0 || idIndex<0) return;
            // Moving down the list. Example: id 2, goal 5, bUp: rows 3,4 move to 2,3 and goalIndex
            // becomes 4. The steps below shift nothing and set the record to 4, just above the
            // goal, which stays at 5.
            if (idIndex < goalIndex)
            {
                // 下移：两处之间的行前移一位
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}-1 WHERE {2} AND {1}>{3} AND {1}<{4}", tbl.Name, indexCol, ctrlKeyWhere, idIndex, bUp ? goalIndex : goalIndex + 1));
                goalIndex--;
            }
            // Moving up. Example: id 6, goal 3, bUp: rows 3,4,5 become 4,5,6 and the record gets
            // 3.
            if (bUp)
            {
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>={3} AND {1}<{4}", tbl.Name, indexCol, ctrlKeyWhere, goalIndex, idIndex));
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4} WHERE {1}={3}", tbl.Name, ctrlKeyName, indexCol, "{0}", goalIndex), id);
            }
            else
            {
                // Downward placement. Example: id 2, goal 5: rows 3,4,5 first became 2,3,4 and
                // goalIndex is 4, so this shift matches nothing and the record gets 5, just below
                // the goal at 4. Example with id 6, goal 3: rows 4,5 become 5,6 and the record
                // gets 4.
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>{3} AND {1}<{4}", tbl.Name, indexCol, ctrlKeyWhere, goalIndex, idIndex));
                adapter.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4}+1 WHERE {1}={3}", tbl.Name, ctrlKeyName, indexCol, "{0}", goalIndex), id);
            }
        }
    }

    /// <summary>
    /// Moves one record a single step up or down by swapping it with its neighbour.
    /// </summary>
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray Move(string strFile,JavaScriptArray arrArg, object id, bool bUp)
    {
        GetFunc<object> fGet = delegate
        {
            LoadDocument(strFile);

            SetDocumentInit(arrArg);
            DoMoveItem(bUp, new object[] { id }, string.Empty);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Places a record directly above or below another record chosen by idGoal.
    /// </summary>
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray SetIndex(string strFile, JavaScriptArray arrArg, object id, object idGoal, bool bUp)
    {
        GetFunc<object> fGet = delegate
        {
            LoadDocument(strFile);

            SetDocumentInit(arrArg);
            DoSetIndex(bUp, id, idGoal, string.Empty);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray BatchMove(string strFile, JavaScriptArray arrArg, JavaScriptArray arrId, bool bUp)
    {
        GetFunc<object> fGet = delegate
        {
            LoadDocument(strFile);

            SetDocumentInit(arrArg);
            // Downward moves use the ids in reverse order. With the ids in list order, the lowest
            // record then moves first, so a selected record is not swapped with another selected
            // one before that one has moved.
            if (!bUp) arrId.Reverse();
            DoMoveItem(bUp, arrId, string.Empty);
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Deletes several records in one transaction on the first data source's adapter. When there is
    /// an ordering column, the values are closed up before each delete.
    /// </summary>
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray BatchDelete(string strFile, JavaScriptArray arrArg, JavaScriptArray arrId)
    {
        GetFunc<object> fGet = delegate
        {
            LoadDocument(strFile);

            SetDocumentInit(arrArg);
            using (doc)
            {
                NorviviaDataSource ds = doc.GetDataSources()[0];
                DBAdapter adapter = doc.GetDBAdapter(ds.Name);
                IDbTransaction trans = adapter.BeginTransaction();
                string strOrderName = GetMoveColumn(doc);
                JavaScriptArray arrEmpty = new JavaScriptArray();
                string strSql = string.Empty;
                if (!string.IsNullOrEmpty(strOrderName))
                {
                    NorviviaDBTable tbl = ds.Tables[0];
                    string ctrlTableName = tbl.Name;
                    string ctrlKeyName = tbl.GetColumn(0, NorviviaDBColType.Select);
                    string ctrlKeyWhere = tbl.GetKeyWhere(adapter);
                    // Built once and run for each id in turn. Each run reads the record's current
                    // value, so the list stays continuous. Example: deleting the rows at 2 and 4
                    // out of 1..5 leaves 1,2,3.
                    strSql = string.Format("update {0} SET {1}={1}-1 WHERE {2} and {1} > (select {1} FROM {0} WHERE {3}={4})",
                            ctrlTableName, strOrderName, ctrlKeyWhere, ctrlKeyName, "{0}");
                }
                foreach (object id in arrId)
                {
                    if (!string.IsNullOrEmpty(strOrderName))
                    {
                        adapter.ExecuteCommand(strSql, id);
                    }
                    // An empty data array makes SetDocumentData set only the id that Delete works
                    // on.
                    SetDocumentData(id, arrEmpty);
                    doc.Delete();
                }
                adapter.CommitTransaction();
            }
            return true;
        };
        return AjaxHelper.Execute(fGet, null, true);
    }

    /// <summary>
    /// Renders the grid for strFile into control p and registers a startup script that creates the
    /// client object named strId + "EditObj". nCtrlRows is the number of control rows at the bottom
    /// of the table, and nItemsPP becomes the client page size.
    /// </summary>
    public static void LoadList(Type tNorviviaGrid, string strId, string strFile, Control p, int nCtrlRows, int nItemsPP, bool bLoad, bool bNeedSort,DoFunc1<NorviviaDocument> fInit,bool bEnable)
    {
        Page page = HttpContext.Current.Handler as Page;
        NorviviaGridEx.RegisterBaseControl();
        string strDocId = "doc" + strId;
        using (NorviviaDocument d = new NorviviaDocument(strDocId))
        {
            string strScript = "";
            if (!string.IsNullOrEmpty(strFile))
            {
                // Loads the template for display into d. The GetTable and fInit callbacks are
                // passed through to NorviviaGrid.LoadForDisplay.
                NorviviaGrid.LoadForDisplay(tNorviviaGrid, p, strFile, d, null, GetTable, fInit);

                NorviviaTableControl table = GetTable(d);
                // This instance is used only to register the page type and scripts for the Ajax
                // calls.
                FullEditPage pageEdit = new FullEditPage();//编辑页面
                string tableid = table.ClientID;
                string tableid2 = table.GetWebControl().ClientID;
                // rowIn is the row just above the nCtrlRows control rows, and rowCtrl is the first
                // control row.
                NorviviaTableRow rowIn = table.Children[table.Children.Count - nCtrlRows - 1] as NorviviaTableRow;
                NorviviaTableRow rowCtrl = table.Children[table.Children.Count - nCtrlRows] as NorviviaTableRow;
                NorviviaTableRow rowTitle = table.Children[0] as NorviviaTableRow;
                int nCols = 0;
                // Column count is the title row's cells with their colspan added up. Example: two
                // plain cells and one with colspan "2" give 4.
                for (int i = 0; i < rowTitle.Children.Count; i++)
                {
                    TableCell tdLink = rowTitle.Children[i].GetWebControl() as TableCell;
                    string colspan = tdLink.Attributes["colspan"];
                    if (string.IsNullOrEmpty(colspan)) nCols++;
                    else nCols += int.Parse(colspan);
                }
                
                // For each column whose control-row cell contains a control with a named value
                // source, a click on the matching rowIn cell calls SortByCol with that column
                // name. GetAllList checks that name and turns it into ORDER BY.
                if (bNeedSort)
                {
                    for (int i = 0; i < nCols; i++)
                    {
                        NorviviaTableCell cellCtrl = rowCtrl.Children[i] as NorviviaTableCell;
                        if(cellCtrl==null) continue;  // 未找到操作项
                        NorviviaControl ctrl = cellCtrl.Find(delegate(NorviviaControl cc)  // 查找最先找到的非空的col
                        {
                            NorviviaDBColumn col = cc.GetValueSource();
                            if (col == null) return false;
                            return !string.IsNullOrEmpty(col.Name);
                        });
                        if (ctrl != null)
                        {
                            AttributeCollection attrs = (rowIn.Children[i].GetWebControl() as TableCell).Attributes;
                            attrs["onclick"] += "FullEditPageObj.getObjByCtrl(Norvivia.Web.getParent(this,\"TABLE\")).SortByCol(\"" + ctrl.GetValueSource().Name + "\")";
                        }
                    }
                }

                // Only init values that are not empty are sent to the client, each key and value
                // HTML-encoded.
                List<string> arrInit = new List<string>();
                foreach (KeyValuePair<string, string> item in d.GetRequestInit())
                {
                    if (string.IsNullOrEmpty(item.Value)) continue;
                    arrInit.Add("{ id : \"" + page.Server.HtmlEncode(item.Key) + "\",value : \"" + page.Server.HtmlEncode(item.Value) + "\"}");
                }
                pageEdit.RegisterClientScript(page);
                string jsonInit = StringHelper.LinkArray(arrInit, ",");
                StringBuilder script = new StringBuilder();
                script.Append("var " + strId + "EditObj = null;$(document).ready(function() {");
                // The array ['file',[inits],[]] is what the client sends back as arrArgs, matching
                // GetAllList's slots: file, init objects, sort list.
                script.Append(string.Format("{0}EditObj = CreateFullEditPage('{0}EditObj','{1}',{2},{6},['{4}',[{5}],[]]);{0}EditObj.pageCount={3};", strId,
                                                            tableid,nCols, nItemsPP, strFile, jsonInit, nCtrlRows));
                if (!bEnable) script.Append(string.Format("{0}EditObj.disabled=true;", strId));
                // Modify mode 4 is set only when the template has an ordering column and no
                // "[SELECT]" label.
                if (!IsNeedBatch(d) && !string.IsNullOrEmpty(GetMoveColumn(d)))
                    script.Append(string.Format("{0}EditObj.nModifyMode=4;", strId));
                // With bLoad the client loads page 1 as soon as the document is ready.
                if (bLoad) script.Append(strId + "EditObj.Refresh(1);");
                script.Append("});");
                strScript = script.ToString();
            }
            // The key includes strId so that several lists can live on one page. When strFile is
            // empty an empty script is registered.
            page.ClientScript.RegisterStartupScript(page.GetType(), "NORVIVIAListJs" + strId, strScript, true);
        }
    }

    /// <summary>
    /// Match test passed to ShowPage.AjaxGetList. This base version returns false for every record;
    /// derived pages can override it.
    /// </summary>
    protected virtual bool IsMeet(object oRecord, object oArg)
    {
        return false;
    }
}
