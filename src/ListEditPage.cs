using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using DBAdapte;
using DBSearch;
using FreeGrid;
using SolteTec;
using NorviviaClassExt;
using AjaxPro;

public class ListEditPage:ShowPage
    {
        /// <summary>
        /// Shared by the instance methods within one request. LoadDocument must fill it before it
        /// is used, and GetAllList, GetAllListCtrl and every Do* method wrap it in a using block,
        /// so it is disposed when that call ends.
        /// </summary>
        private NorviviaDocument doc = new NorviviaDocument(null);

        /// <summary>
        /// Registers this page's runtime type with AjaxPro so the client can call the [AjaxMethod]
        /// members, and adds the check script and the list and edit page scripts. The ID, table and
        /// count parameters are not read here.
        /// </summary>
        public void RegisterClientScript(Page p,string ID,string TableID,int TitleRows,int Columns)
        {
            AjaxPro.Utility.RegisterTypeForAjax(this.GetType());
            AjaxHelper.RegisterCheckScript(p, "");
            WebUsing.ClientHelper.RegisterFileScript(p, "/conn/jsfile/ShowPage.js");
            WebUsing.ClientHelper.RegisterFileScript(p, "/conn/jsfile/EditPage.js");
        }

        /// <summary>
        /// Allows only word characters, dots and square brackets. A client sort column such as
        /// "t.[Name]" passes, while "Name desc" fails because of the space. An empty string also
        /// matches.
        /// </summary>
        private static bool IsSafeColumnName(string strName)
        {
            return Regex.IsMatch(strName, @"^[\w\.\[\]]*$");
        }

        /// <summary>
        /// Returns one JavaScriptArray of strings for each row of the first table that matches its
        /// key condition. arrArgs[0] is the grid file name, arrArgs[1] holds the init values and
        /// the optional arrArgs[2] holds the client sort list, which is the layout LoadList writes
        /// into arrArgs_&lt;id&gt;.
        /// </summary>
        protected override ICollection GetAllList(JavaScriptArray arrArgs)
        {
            string strFile = arrArgs[0].ToString();
            LoadDocument(strFile);
            JavaScriptArray arrInit = arrArgs[1] as JavaScriptArray;
            using (doc)
            {
                SetDocumentInit(arrInit);

                // These are the defaults: the first data source, its adapter and its first table.
                // The relation branch below may replace all three.
                NorviviaDataSource source0 = doc.GetDataSources()[0];
                DBAdapter adapter = doc.GetDBAdapter(source0.Name);
                NorviviaDBTable table = source0.Tables[0];
                string sql = table.GetSelectSQL() + " WHERE " + table.GetKeyWhere(adapter, true);

                // When a move column exists, the stored position fixes the order, so the client
                // sort arguments and the relation branch are both skipped.
                string strMoveCol = ListEditPage.GetMoveColumn(doc);
               
                int nStartCol = 0;
                if (!string.IsNullOrEmpty(strMoveCol))
                {
                    sql += " ORDER BY " + strMoveCol;
                }
                else
                {
                    // With a relation, the list is read from table src0 of source db0. It is
                    // limited to rows whose col0 value appears in column col1 of table src1 of
                    // source db1, which is read under that table's own key filter.
                    if (doc.GetDataRelation().Count > 0)//一对多关系
                    {
                        // The first column of the relation query's result is left out of every
                        // returned row.
                        nStartCol = 1;
                        //一对多的第一条信息
                        foreach (var item in doc.GetDataSources())
                        {
                            // If no name matches, source0 (and, in the next loop, table) keeps its
                            // earlier value.
                            if (item.Name == doc.GetDataRelation()[0]["db0"]) { source0 = item; break;}
                        }
                        foreach (var item in source0.Tables)
                        {
                            if (item.Name == doc.GetDataRelation()[0]["src0"]) { table = item; break; }
                        }
                        adapter = doc.GetDBAdapter(source0.Name);
                        sql = table.GetSelectSQL() + " WHERE " + table.GetKeyWhere(adapter, true);
                        
                        foreach (var item in doc.GetDataSources())
                        {
                            if (item.Name == doc.GetDataRelation()[0]["db1"]){source0 = item; break;}
                        }
                        NorviviaDBTable tableRelation = null; // 关联表；列表仍读 table
                        foreach (var item in source0.Tables)
                        {
                            if (item.Name == doc.GetDataRelation()[0]["src1"]){tableRelation = item; break;}
                        }
                        List<string> vals = new List<string>();
                        DBAdapter adapterRelation = doc.GetDBAdapter(source0.Name);
                        string sqlrelation= tableRelation.GetSelectSQL() + " WHERE " + tableRelation.GetKeyWhere(adapterRelation, true);
                        using (IDataReader reader = adapterRelation.ExecuteReader(sqlrelation))
                        {
                            vals = ReaderHelper.ReadList<string>(reader, () => {
                                return reader[doc.GetDataRelation()[0]["col1"]].ToString();
                            });
                        }
                        // Each value is wrapped in single quotes with inner quotes doubled, so
                        // O'Neil becomes 'O''Neil'. With no related rows, IN('') keeps the
                        // statement valid; it then matches no row unless col0 holds an empty
                        // string.
                        if (vals.Count > 0)
                            sql += " AND " + doc.GetDataRelation()[0]["col0"] + " IN(" + vals.LinkArray(",", (string str) => "'" + str.Replace("'", "''") + "'") + ")";
                        else
                            sql += " AND " + doc.GetDataRelation()[0]["col0"] + " IN('')";
                    }
                    // Client sorts apply only in this branch. Each entry has c (the column) and s;
                    // an s of 1 gives descending order and any other value ascending. An unsafe
                    // name throws before any SQL runs. Example: [{c:"Name",s:1},{c:"Id"}] gives
                    // ORDER BY Name desc,Id.
                    if (arrArgs.Count > 2)
                    {
                        JavaScriptArray arrSorts = arrArgs[2] as JavaScriptArray;
                        if (arrSorts != null && arrSorts.Count > 0)
                        {
                            sql += " ORDER BY " + StringHelper.LinkArray<JavaScriptObject>(arrSorts, ",", (sort) => {
                                string strName = sort["c"].ToString();
                                if (!IsSafeColumnName(strName)) throw new Exception("排序列无效！");
                                object val = sort["s"];
                                if (val == null) return strName;
                                return strName + " " + (val.ToString() == "1" ? "desc" : "");
                            });
                        }
                    }
                }

                // Reads every row. DateTime values are formatted by Time.Format.GetDateTimeStr,
                // columns marked IsNeedEncrypt are decrypted, and every other value is sent as
                // ToString(), so a DBNull value becomes an empty string.
                using (IDataReader reader = adapter.ExecuteReader(sql))
                {
                    int nCount = reader.FieldCount;
                    return ReaderHelper.ReadList<JavaScriptArray>(reader, () =>
                    {
                        JavaScriptArray arrData = new JavaScriptArray();
                        for (int i = nStartCol; i < nCount; i++)
                        {
                            object val = reader[i];
                            if (val.GetType() == typeof(DateTime)) arrData.Add(Time.Format.GetDateTimeStr((DateTime)val, false));
                            else
                            {
                                // Result fields are matched to save columns by the reader's field
                                // name; a field with no match is sent as plain text.
                                NorviviaDBColumn dbcolumn = table.GetSaveColumnById(reader.GetName(i));
                                if (dbcolumn != null && dbcolumn.IsNeedEncrypt)
                                {
                                    arrData.Add(Encryption.Decrypt(val.ToString()));
                                    continue;
                                }
                                arrData.Add(val.ToString());
                                    
                            }
                        }
                        return arrData;
                    });
                }
            }
        }
        /// <summary>
        /// Unlike GetAllList, this takes its rows from the caller's SQL text in data, runs it on
        /// the adapter for the named dataSource and sorts in memory instead of in SQL. The returned
        /// columns are the ids of controls under the main control's first child's second child,
        /// followed by the first data key column.
        /// </summary>
        protected override ICollection GetAllListCtrl(JavaScriptArray arrArgs, string dataSource, string data)
        {
            string strFile = arrArgs[0].ToString();
            LoadDocument(strFile);
            JavaScriptArray arrInit = arrArgs[1] as JavaScriptArray;
            using (doc)
            {
                SetDocumentInit(arrInit);

                NorviviaDataSource source0 = doc.GetDataSources()[0];
                DBAdapter adapter = doc.GetDBAdapter(dataSource);
                NorviviaDBTable table = source0.Tables[0];
                NorviviaControl control = doc.GetMainControl().Children[0].Children[1];

                List<string> lstCols = new List<string>();
                // Every child row except the last contributes its control ids. A control whose
                // text attribute is "[INDEX]" is skipped, and any exception from the attribute
                // lookup keeps the id.
                for (int i = 0; i < control.Children.Count - 1; i++)
                {
                    foreach (NorviviaControl child in control.Children[i].Children)
                    {
                        try
                        {
                            if (child.DictSelfAttr["text"] != "[INDEX]")
                                lstCols.Add(child.Id);
                        }
                        catch (Exception)
                        {
                            lstCols.Add(child.Id);
                        }
                    }
                }
                // The key column is always last, so each returned row ends with its key value.
                lstCols.Add(doc.GetDataKey()[0]["col"]);

                string sql = data;
                string strOrderBy = "";
                // The whole result is loaded into memory before sorting.
                DataTable dtGrid = adapter.ExecuteDataSet(sql).Tables[0];

                JavaScriptArray arrSorts = arrArgs[2] as JavaScriptArray;
                if (arrSorts != null && arrSorts.Count > 0)
                {
                    // This uses the same validated sort syntax as GetAllList, but here the string
                    // becomes a DataTable.Select sort expression.
                    strOrderBy = StringHelper.LinkArray<JavaScriptObject>(arrSorts, ",", (sort) => {
                        string strName = sort["c"].ToString();
                        if (!IsSafeColumnName(strName)) throw new Exception("排序列无效！");
                        object val = sort["s"];
                        if (val == null) return strName;
                        return strName + " " + (val.ToString() == "1" ? "desc" : "");
                    });
                }
                DataRow[] arrRow;
                if (strOrderBy == string.Empty)
                    arrRow = dtGrid.Select();
                else
                    arrRow = dtGrid.Select("", strOrderBy);

                int nColCount = lstCols.Count;
                JavaScriptArray arrReturn = new JavaScriptArray();
                foreach (DataRow row in arrRow)
                {
                    JavaScriptArray arrData = new JavaScriptArray();
                    for (int i = 0; i < nColCount; i++)
                    {
                        // Columns are read by name, so every id in lstCols must be a column of the
                        // SQL result; otherwise the DataRow lookup throws.
                        object val = row[lstCols[i]];
                        if (val.GetType() == typeof(DateTime)) arrData.Add(Time.Format.GetDateTimeStr((DateTime)val, false));
                        else arrData.Add(val.ToString());
                    }
                    arrReturn.Add(arrData);
                }
                return arrReturn;
            }
        }


        /// <summary>
        /// Reuses GetAllList with the same arguments and returns its first row, even if the filter
        /// matches several. An empty result throws.
        /// </summary>
        protected override object GetSingleItem(JavaScriptArray arrArgs)
        {
            List<JavaScriptArray> arrList = GetAllList(arrArgs) as List<JavaScriptArray>;
            if (arrList.Count == 0)
                throw new Exception("获取信息失败：记录不存在！");
            return arrList[0];
        }
        /// <summary>
        /// The item is already a row array from GetSingleItem, so it is passed through unchanged.
        /// </summary>
        protected override JavaScriptArray GetShowContent(object o)
        {
            return o as JavaScriptArray;
        }

        /// <summary>
        /// Binds doc to this page, loads /conn/gridxml/&lt;strFile&gt;.xml and builds column
        /// definitions from the main control. Every Ajax entry point calls this first, before
        /// SetDocumentInit.
        /// </summary>
        private void LoadDocument(string strFile)
        {
            doc.SetPage(this);
            doc.LoadFile(Server.MapPath("/conn/gridxml/" + strFile + ".xml"), false, false, null);
            doc.GenerateColumns(doc.GetMainControl());
        }

        /// <summary>
        /// Maps the client's short operator codes g, l, n, ge and le. Any other string falls back
        /// to Equal.
        /// </summary>
        private static DBSearch.CompareEnum GetCompare(string operate)
        {
            switch (operate)
            {
                case "g": return DBSearch.CompareEnum.Greater;
                case "l": return DBSearch.CompareEnum.Less;
                case "n": return DBSearch.CompareEnum.NoEqual;
                case "ge": return DBSearch.CompareEnum.GreateEqual;
                case "le": return DBSearch.CompareEnum.LessEqual;
            }
            return DBSearch.CompareEnum.Equal;
        }
        /// <summary>
        /// Each entry {id, value, oper} sets the request init value for id. An oper other than
        /// Equal changes the comparison of the first table's Where column with that id, or of its
        /// Result column when there is no Where column. Equal is never written, so such a column
        /// keeps its existing comparison. Example: {id:"Age",value:5,oper:"ge"} sets Age to 5 and
        /// marks its column GreateEqual.
        /// </summary>
        private void SetDocumentInit(JavaScriptArray arrArg)
        {
            // With a null init list, the document keeps the defaults it loaded.
            if (arrArg == null) return;
            foreach (JavaScriptObject obj in arrArg)
            {
                string strID = obj["id"].ToString();
                object val = obj["value"];
                doc.SetRequestInit(strID, val);

                if (obj.Contains("oper"))
                {
                    object oper = obj["oper"];
                    if (oper != null)
                    {
                        CompareEnum compare = GetCompare(oper.ToString());
                        if (compare!=CompareEnum.Equal)
                        {
                            NorviviaDataSource source0 = doc.GetDataSources()[0];
                            NorviviaDBTable table = source0.Tables[0];
                            NorviviaDBColumn dbcolumn = table.GetColumn(NorviviaDBColType.Where, strID);
                            if (dbcolumn == null) dbcolumn = table.GetColumn(NorviviaDBColType.Result, strID);
                            if (dbcolumn != null)
                            {
                                dbcolumn.Compare = compare;
                            }
                        } 
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first control tagged "table" under the main control. The as cast gives null
        /// if that control is not a NorviviaTableControl.
        /// </summary>
        public static NorviviaTableControl GetTable(NorviviaDocument d)
        {
            NorviviaControl table = d.GetMainControl();
            return table.Find((c) => { return c.GetTag() == "table"; }) as NorviviaTableControl;
        }

        /// <summary>
        /// Binds the record id to the main request parameter, then copies the client values into
        /// the table's last row, which serves as the editing template. Values are matched by
        /// position: arrData[i] goes into the first control of cell i. The loop stops at the
        /// shorter of the data and the row without its last cell, which is where GetMoveColumn
        /// looks for the move button.
        /// </summary>
        private void SetDocumentData(object id, JavaScriptArray arrData)
        {
            doc.SetRequestInit(doc.GetMainRequestID(), id);

            // Null data sets only the id.
            if (arrData == null) return;
            NorviviaTableControl table = GetTable(doc);
            NorviviaTableRow row = table.Children[table.Children.Count - 1] as NorviviaTableRow;

            for (int i = 0; i < row.Children.Count - 1 && i < arrData.Count; i++)
            {
                NorviviaControl ctrl = row.Children[i].Children[0];
                ctrl.Editable = false;

                object val = arrData[i];

                // A value flagged by IsNoSaveData sets IsNeedSave to false on the control's
                // column. The cast expects such a control to be a NorviviaSingleDataControl.
                if (NorviviaDataUnit.IsNoSaveData(val))
                    (ctrl as NorviviaSingleDataControl).DBColumn.IsNeedSave = false;
              
                // Booleans arrive as JavaScriptBoolean, whose Value is compared with
                // true.ToString(). A time control gets a DateTime when the text parses, and the
                // raw value otherwise.
                JavaScriptBoolean jsbool = val as JavaScriptBoolean;
                if (jsbool == null)
                {
                    if(ctrl.GetType()==typeof(NorviviaTimeCtrl))
                    {
                        DateTime dtime = DateTime.MinValue;
                        if (DateTime.TryParse(val.ToString(), out dtime))
                            ctrl.SetData(dtime);
                        else
                            ctrl.SetData(val);
                    }
                    else
                     ctrl.SetData(val);
                }
                else
                    ctrl.SetData(jsbool.Value == true.ToString());
            }
        }

        /// <summary>
        /// Returns true when any cell of the template row except the last starts with a label whose
        /// text is "[SELECT]". LoadList combines this with GetMoveColumn to choose the client's
        /// modify mode.
        /// </summary>
        private static bool IsNeedBatch(NorviviaDocument d)
        {
            NorviviaTableControl table = GetTable(d);
            NorviviaTableRow row = table.Children[table.Children.Count - 1] as NorviviaTableRow;
            for (int j = 0; j < row.Children.Count - 1; j++)
            {
                NorviviaControl control = row.Children[j];
                if (control.Children.Count == 0) continue;
                NorviviaLabel label = control.Children[0] as NorviviaLabel;
                if (label == null) continue;
                if (!label.DictSelfAttr.ContainsKey("text")) continue;
                string strText = label.DictSelfAttr["text"];
                if (strText != "[SELECT]") continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The move column is the Name of a control with id btnListMove, in any letter case, in the
        /// template row's last cell. An empty string means the list has no stored order, and every
        /// reordering step is then skipped.
        /// </summary>
        private static string GetMoveColumn(NorviviaDocument d)
        {
            NorviviaTableControl table = GetTable(d);
            NorviviaTableRow row = table.Children[table.Children.Count - 1] as NorviviaTableRow;
            NorviviaTableCell cell = row.Children[row.Children.Count - 1] as NorviviaTableCell;
            
            foreach (NorviviaControl c in cell.Children)
            {
                if (c.Id.ToLower() == "btnlistmove")
                {
                    return c.Name;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Saves the new record and then gives it the last position. With no main request ID there
        /// is no key to return, so true is sent back instead.
        /// </summary>
        protected override object DoInsertItem(JavaScriptArray arrData)
        {
            using (doc)
            {
                SetDocumentData(null, arrData);
                doc.Save(false);
                if (doc.GetMainRequestID() == "") return true;
                // strID is read from the request init after Save and becomes the return value.
                string strID = doc.GetRequestInit()[doc.GetMainRequestID()];

                string strMoveCol = ListEditPage.GetMoveColumn(doc);
               
                if (!string.IsNullOrEmpty(strMoveCol))
                {
                    doc.SetRequestInit(doc.GetMainRequestID(), null);
                    NorviviaDataSource source0 = doc.GetDataSources()[0];
                    DBAdapter adapter0 = doc.GetDBAdapter(source0.Name);
                    NorviviaDBTable table = source0.Tables[0];
                    string strTable = table.Name;
                    string strCol = table.GetColumn(0, NorviviaDBColType.Where);
                    string strKeyWhere = table.GetKeyWhere(adapter0, true);

                    // The {4} slot is filled with the text "{0}", and ExecuteCommand receives
                    // strID to go there. The new row gets one more than the highest position among
                    // the other rows under the key filter, or 1 if there are none; for example,
                    // positions 1, 2 and 3 give the new row 4.
                    adapter0.ExecuteCommand(string.Format(
                        "UPDATE {0} SET {1}=(SELECT CASE WHEN max({1}) IS NULL THEN 1 ELSE 1+max({1}) END from {0} WHERE ({2}) AND ({3}!='{4}')) WHERE {3}='{4}'",
                        strTable, strMoveCol, strKeyWhere, strCol,"{0}"), strID);
                }
                return strID;
            }
        }
        /// <summary>
        /// Inserts like DoInsertItem, which places the record at the end, then moves it next to
        /// idGoal: with bUp just before the goal, otherwise just after it. Both positions are read
        /// with the same single-value query.
        /// </summary>
        protected object DoInsertTo(JavaScriptArray arrData,object idGoal,bool bUp)
        {
            using (doc)
            {
                SetDocumentData(null, arrData);
                doc.Save(false);
                if (doc.GetMainRequestID() == "") return true;
                string strID = doc.GetRequestInit()[doc.GetMainRequestID()];

                string strMoveCol = ListEditPage.GetMoveColumn(doc);
                
                if (!string.IsNullOrEmpty(strMoveCol))
                {
                    doc.SetRequestInit(doc.GetMainRequestID(), null);
                    NorviviaDataSource source0 = doc.GetDataSources()[0];
                    DBAdapter adapter0 = doc.GetDBAdapter(source0.Name);
                    NorviviaDBTable table = source0.Tables[0];
                    string strTable = table.Name;
                    string strCol = table.GetColumn(0, NorviviaDBColType.Where);
                    string strKeyWhere = table.GetKeyWhere(adapter0, true);

                    adapter0.ExecuteCommand(string.Format(
                        "UPDATE {0} SET {1}=(SELECT CASE WHEN max({1}) IS NULL THEN 1 ELSE 1+max({1}) END from {0} WHERE ({2}) AND ({3}!='{4}')) WHERE {3}='{4}'",
                        strTable, strMoveCol, strKeyWhere, strCol, "{0}"), strID);


                    string strSortCol = strMoveCol;

                    string strIndex = string.Format("SELECT {2} FROM {0} WHERE {1}={3}",
                                           table.Name, strCol, strSortCol, "{0}");
                    int nNewIndex = DBHelper.GetIntFromDB(adapter0.GetSingleValue(adapter0.Format(strIndex, idGoal)), -1);
                    if (nNewIndex < 0) return strID; // 目标记录不存在：留在末尾
                    int nOldIndex = DBHelper.GetIntFromDB(adapter0.GetSingleValue(adapter0.Format(strIndex, strID)), -1);

                     // Before the goal: with the goal at 2 and the new row at 5, rows 2 to 4
                     // become 3 to 5 and the new row takes 2.
                     if (bUp)
                     {
                         adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>={3} AND {1}<{4}",
                             table.Name, strSortCol, strKeyWhere, nNewIndex, nOldIndex));
                             adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4} WHERE {1}={3}",
                                 table.Name, strCol, strSortCol, "{0}", nNewIndex), strID);
                     }
                     else
                     {
                         // After the goal: with the goal at 2 and the new row at 5, only rows 3
                         // and 4 become 4 and 5, and the new row takes 3.
                         adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>{3} AND {1}<{4}",
                                 table.Name, strSortCol, strKeyWhere, nNewIndex, nOldIndex));
                         adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4}+1 WHERE {1}={3}",
                                  table.Name, strCol, strSortCol, "{0}", nNewIndex), strID);
                     }
                }
                return strID;
            }
        }
        /// <summary>
        /// Fills the controls with the record's id and values, then saves.
        /// </summary>
        protected override void DoUpdateItem(object id, JavaScriptArray arrData)
        {
            using (doc)
            {
                SetDocumentData(id, arrData);
                string strMoveCol = ListEditPage.GetMoveColumn(doc);
               
                if (string.IsNullOrEmpty(strMoveCol)) doc.Save(false);
                else
                {
                    doc.Save(false);
                }
            }
        }

        /// <summary>
        /// Closes the gap first: every row under the key filter that sits after the deleted one
        /// moves up by one, so deleting position 3 of 1 to 5 turns 4 and 5 into 3 and 4. This must
        /// run before Delete, because the subquery reads the deleted row's own position.
        /// </summary>
        protected override void DoDeleteItem(object id, JavaScriptArray arrData)
        {
            using (doc)
            {
                string strMoveCol = ListEditPage.GetMoveColumn(doc);
             
                if (!string.IsNullOrEmpty(strMoveCol))
                {
                    NorviviaDataSource source0 = doc.GetDataSources()[0];
                    DBAdapter adapter0 = doc.GetDBAdapter(source0.Name);
                    NorviviaDBTable table = source0.Tables[0];
                    string strTable = table.Name;
                    string strCol = table.GetColumn(0, NorviviaDBColType.Where);
                    string strWhere = table.GetKeyWhere(adapter0, true);

                    adapter0.ExecuteCommand(string.Format(
                        "update {0} SET {1}={1}-1 WHERE {2} and {1} > (select {1} FROM {0} WHERE {3}={4})",
                        strTable, strMoveCol, strWhere, strCol, "{0}"), id);
                }

                SetDocumentData(id, arrData);
                doc.Delete(false);
            }
        }

        /// <summary>
        /// Each Ajax entry loads the grid file, applies the init values and performs one operation.
        /// The result is returned through AjaxHelper.Execute.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray Insert(string strFile, JavaScriptArray arrArg, JavaScriptArray arrData)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                return DoInsertItem(arrData);
            });
        }

        /// <summary>
        /// Inserts a record and places it before or after idGoal; see DoInsertTo.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray InsertTo(string strFile, JavaScriptArray arrArg, JavaScriptArray arrData,object idGoal,bool bUp)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                return DoInsertTo(arrData, idGoal, bUp);
            });
        }
        /// <summary>
        /// Updates one record and returns true.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray Update(string strFile, JavaScriptArray arrArg, object id, JavaScriptArray arrData)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                DoUpdateItem(id, arrData);
                return true;
            });
        }

        /// <summary>
        /// Deletes one record after closing its position gap, and returns true.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray Delete(string strFile, JavaScriptArray arrArg, object id, JavaScriptArray arrData)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                DoDeleteItem(id, arrData);
                return true;
            });
        }

        /// <summary>
        /// Moves each id one step by swapping its position value with its nearest neighbour under
        /// the key filter: the largest smaller position for bUp, otherwise the smallest larger one.
        /// The query returns the row itself first (type 1) and then the candidates in that order,
        /// so the first two rows read form the pair to swap. Example: moving up the row at 3 when 1
        /// and 2 exist swaps it with 2.
        /// </summary>
        protected void DoMoveItem(bool bUp, IList lstId, string strIndexCol)
        {
            using (doc)
            {
                NorviviaDataSource source0 = doc.GetDataSources()[0];
                DBAdapter adapter0 = doc.GetDBAdapter(source0.Name);
                NorviviaDBTable table = source0.Tables[0];
                string strTable = table.Name;
                string str0Col = table.GetColumn(0, NorviviaDBColType.Where);
                string strWhere = table.GetKeyWhere(adapter0, true);

                // An empty index column falls back to the move column.
                if (string.IsNullOrEmpty(strIndexCol)) strIndexCol = ListEditPage.GetMoveColumn(doc);

                List<string> lstArgs = new List<string>();
                // {3} and {4} become "{0}" and "{1}", so GetSQL can fill in the id and the new
                // position.
                string strUpdate = string.Format("UPDATE {0} SET {2}={4} WHERE {1}={3}",
                                                 table.Name, str0Col, strIndexCol, "{0}", "{1}");
                foreach (object id in lstId)
                {
                    string strSQL = "";
                    if (bUp)
                    {
                        strSQL = "SELECT {1},{2} FROM (\r\n    SELECT {1},{2},1 as type FROM {0} WHERE {1}={4} UNION ALL \r\n    SELECT {1},{2},2 as type FROM {0} WHERE {3} AND {2}<(SELECT {2} FROM {0} WHERE {1}={4})\r\n) a ORDER BY type,{2} DESC";
                    }
                    else
                    {
                        strSQL = "SELECT {1},{2} FROM (\r\n    SELECT {1},{2},1 as type FROM {0} WHERE {1}={4} UNION ALL \r\n    SELECT {1},{2},2 as type FROM {0} WHERE {3} AND {2}>(SELECT {2} FROM {0} WHERE {1}={4})\r\n) a ORDER BY type,{2}";
                    }
                    int nCount = 0;
                    object id0 = null, id1 = null, index0=null, index1=null;
                    using (IDataReader reader = adapter0.ExecuteReader(string.Format(strSQL, table.Name,str0Col, strIndexCol, strWhere, "{0}"), id))
                    {
                        while (reader.Read())
                        {
                            nCount++;
                            if (nCount == 1)
                            {
                                id0 = reader[0];
                                index0 = reader[1];
                            }
                            else
                            {
                                id1 = reader[0];
                                index1 = reader[1];
                                break;
                            }
                        }
                    }

                    // If the row is missing or already at the edge there is nothing to swap, and
                    // the method returns, so any ids after it in lstId are not moved.
                    if (nCount < 2) return;
                    lstArgs.Add(adapter0.GetSQL(strUpdate, id0,index1));
                    lstArgs.Add(adapter0.GetSQL(strUpdate, id1, index0));
                    // Each swap's two updates run before the next id is queried, so later ids see
                    // the new positions.
                    adapter0.ExecuteHugeCommands(lstArgs, 200);
                    lstArgs.Clear();
                }
            }
        }

        /// <summary>
        /// Moves id to sit just before idGoal (bUp) or just after it, shifting the rows in between.
        /// Both indexes are read first, and if either record is missing nothing changes.
        /// </summary>
        protected void DoSetIndex(bool bUp,object id,object idGoal, string strIndexCol)
        {
            using (doc)
            {
                NorviviaDataSource source0 = doc.GetDataSources()[0];
                DBAdapter adapter0 = doc.GetDBAdapter(source0.Name);
                NorviviaDBTable table = source0.Tables[0];
                string strTable = table.Name;
                string strCol = table.GetColumn(0, NorviviaDBColType.Where);
                string strWhere = table.GetKeyWhere(adapter0, true);

                if (string.IsNullOrEmpty(strIndexCol)) strIndexCol = ListEditPage.GetMoveColumn(doc);

                string strIndex = string.Format("SELECT {2} FROM {0} WHERE {1}={3}",
                                                 table.Name, strCol, strIndexCol, "{0}");
                int nNewIndex = DBHelper.GetIntFromDB(adapter0.GetSingleValue(adapter0.Format(strIndex, idGoal)), -1);
                int nOldIndex = DBHelper.GetIntFromDB(adapter0.GetSingleValue(adapter0.Format(strIndex, id)), -1);

                if (nNewIndex < 0 || nOldIndex<0) return;
                // A downward move first closes the old place, and since the goal also moves up,
                // nNewIndex drops by one. Example: old 2, goal 5, bUp: rows 3 and 4 become 2 and
                // 3, the goal stays at 5, and the row later takes 4. Without bUp the range
                // includes 5, so rows 3 to 5 become 2 to 4 and the row takes 5.
                if (nOldIndex < nNewIndex)
                {
                    // 下移：两处之间的行前移一位
                    adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}-1 WHERE {2} AND {1}>{3} AND {1}<{4}",
                        table.Name, strIndexCol, strWhere, nOldIndex, bUp ? nNewIndex : nNewIndex + 1));
                    nNewIndex--;
                }
                // An upward move from old 5 to goal 2: with bUp, rows 2 to 4 become 3 to 5 and the
                // row takes 2; without it, rows 3 and 4 become 4 and 5 and the row takes 3. After
                // a downward pass both ranges here are empty, because nNewIndex is no longer below
                // nOldIndex.
                if(bUp)
                {
                    adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>={3} AND {1}<{4}",
                        table.Name, strIndexCol, strWhere, nNewIndex, nOldIndex));
                    adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4} WHERE {1}={3}",
                        table.Name, strCol, strIndexCol, "{0}", nNewIndex), id);
                }
                else
                {
                    adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {1}={1}+1 WHERE {2} AND {1}>{3} AND {1}<{4}",
                        table.Name, strIndexCol, strWhere, nNewIndex, nOldIndex));
                    adapter0.ExecuteCommand(string.Format("UPDATE {0} SET {2}={4}+1 WHERE {1}={3}",
                        table.Name, strCol, strIndexCol, "{0}", nNewIndex), id); 
                }
            }
        }
        /// <summary>
        /// Moves one record a single step using the move column.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray Move(string strFile, JavaScriptArray arrArg, object id,bool bUp)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                DoMoveItem(bUp, new object[]{ id },string.Empty);
                return true;
            });
        }

        /// <summary>
        /// Places one record before or after another; see DoSetIndex.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray SetIndex(string strFile, JavaScriptArray arrArg, object id, object idGoal,bool bUp)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                DoSetIndex(bUp, id,idGoal,string.Empty);
                return true;
            });
        }

        /// <summary>
        /// Downward moves reverse the id list. If the ids come in list order, the lowest row then
        /// moves first, so a selected row never swaps with a selected neighbour that has not moved
        /// yet.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray BatchMove(string strFile, JavaScriptArray arrArg, JavaScriptArray arrId, bool bUp)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);
                if (!bUp) arrId.Reverse();
                DoMoveItem(bUp, arrId,string.Empty);
                return true;
            });
        }

        /// <summary>
        /// Deletes each id in turn, closing its position gap first as DoDeleteItem does.
        /// BeginTransaction is called before the loop and CommitTransaction after it. An empty
        /// arrData is passed, so SetDocumentData binds only the id before each Delete.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public JavaScriptArray BatchDelete(string strFile, JavaScriptArray arrArg, JavaScriptArray arrId)
        {
            return AjaxHelper.Execute(() =>
            {
                LoadDocument(strFile);
                SetDocumentInit(arrArg);

                using (doc)
                {
                    NorviviaDataSource source0 = doc.GetDataSources()[0];
                    DBAdapter adapter0 = doc.GetDBAdapter(source0.Name);
                    IDbTransaction trans = adapter0.BeginTransaction();

                    string strMoveCol = ListEditPage.GetMoveColumn(doc);
                    
                    JavaScriptArray arrData = new JavaScriptArray();
                    string strMoveSQL = string.Empty;
                    if (!string.IsNullOrEmpty(strMoveCol))
                    {
                        NorviviaDBTable table = source0.Tables[0];
                        string strTable = table.Name;
                        string strCol = table.GetColumn(0, NorviviaDBColType.Where);
                        string strWhere = table.GetKeyWhere(adapter0, true);

                         // Built once; the {4} slot becomes "{0}" and is filled with each id.
                         strMoveSQL = (string.Format(
                        "update {0} SET {1}={1}-1 WHERE {2} and {1} > (select {1} FROM {0} WHERE {3}={4})",
                        strTable, strMoveCol, strWhere, strCol, "{0}"));
                    }

                    foreach (object id in arrId)
                    {
                        // Each shift runs before its Delete, because it reads that row's position.
                        if (!string.IsNullOrEmpty(strMoveCol))
                        {
                            adapter0.ExecuteCommand(strMoveSQL, id);
                        }
                        SetDocumentData(id, arrData);
                        doc.Delete(false);
                    }
                    adapter0.CommitTransaction();
                }
                return true;
            });
        }

        public static List<string> lstCols=new List<string>();
        /// <summary>
        /// Sets up one list on the server. It loads the grid file into a local document, separate
        /// from the instance field, only to lay out the table and build script. It then registers
        /// one startup script keyed by strId, so several lists can share a page; an empty strFile
        /// registers an empty script.
        /// </summary>
        public static void LoadList(Type tNorviviaGrid,string strId, string strFile, Control p, int nItemsPP, bool bLoad, bool bNeedSort, DoFunc1<NorviviaDocument> fInit,bool bEnable)
        {
            Page page0 = HttpContext.Current.Handler as Page;
            NorviviaGridEx.RegisterBaseControl();

            string strDocID = "doc" + strId;
            using (NorviviaDocument doc = new NorviviaDocument(strDocID))
            {
                string strScript = "";
                if (!string.IsNullOrEmpty(strFile))
                {
                   WebUsing.ClientHelper.RegisterFileScript(page0, "/conn/jsfile/NorviviaEditPage.js"); 

                    NorviviaGrid.LoadForDisplay(tNorviviaGrid, p,strFile, doc, null, GetTable, fInit, false);
                    NorviviaTableControl table = GetTable(doc);

                    ListEditPage listEditPagePro = new ListEditPage();

                    string strTableID = table.ClientID;
                    string strTableName = table.GetWebControl().ClientID;
                    NorviviaTableRow row = table.Children[table.Children.Count - 1] as NorviviaTableRow;
                    int nColCount = row.Children.Count;//nColCount是记录中的列网格数，比如5个

                    // The sort header is the row just above the template row. Each header cell
                    // whose template cell holds a control bound to a named database column gets an
                    // onclick that calls Sort<strId>ByCol with that column name, which GetAllList
                    // later checks with IsSafeColumnName.
                    if (bNeedSort)
                    {
                        NorviviaTableRow rowSort = table.Children[table.Children.Count - 2] as NorviviaTableRow;
                        for (int j = 0; j < nColCount; j++)
                        {
                            NorviviaTableCell cell = row.Children[j] as NorviviaTableCell;
                            if (cell == null) continue;
                            NorviviaControl ctrlValue = cell.Find((cc) =>
                            {
                                NorviviaDBColumn dbColumn = cc.GetValueSource();
                                if (dbColumn == null) return false;
                                return !string.IsNullOrEmpty(dbColumn.Name);
                            });
                            if (ctrlValue!= null)
                            {
                                System.Web.UI.AttributeCollection attrCol = (rowSort.Children[j].GetWebControl() as System.Web.UI.WebControls.TableCell).Attributes;
                                attrCol["onclick"] = attrCol["onclick"] + "Sort" + strId + "ByCol(\"" + ctrlValue.GetValueSource().Name + "\")";
                            }
                        }
                    }
                    List<string> args = new List<string>();
                    // Non-empty init values become HtmlEncoded {id, value} literals for
                    // arrArgs_<id>[1]. SetDocumentInit reads these back on each Ajax call.
                    foreach (KeyValuePair<string, string> pair in doc.GetRequestInit())
                    {
                        if (string.IsNullOrEmpty(pair.Value)) continue;
                        args.Add("{ id : \"" + page0.Server.HtmlEncode(pair.Key) + "\",value : \"" + page0.Server.HtmlEncode(pair.Value) + "\"}");
                    }

                    // A separate instance is used because RegisterClientScript registers its own
                    // runtime type with AjaxPro.
                    listEditPagePro.RegisterClientScript(page0, strId, strTableName, table.Children.Count, nColCount);

                    string strArgs = StringHelper.LinkArray(args, ",");
                    StringBuilder sb = new StringBuilder();
                    sb.Append(string.Format("var arrArgs_{0} = new Array(3);var {0}EditObj = CreateEditPage('{0}EditObj','{1}',{2} - 1,{2},arrArgs_{0});{0}EditObj.pageCount={3};",
                                            strId, strTableID, nColCount,nItemsPP));
                    if(!bEnable) sb.Append(string.Format("{0}EditObj.disabled=true;", strId));

                    // Mode 4 is set only when the list has a move column and no [SELECT] label.
                    if (!ListEditPage.IsNeedBatch(doc) && !string.IsNullOrEmpty(ListEditPage.GetMoveColumn(doc))) sb.Append(string.Format("{0}EditObj.nModifyMode=4;", strId));

                    // Hides the template row, which is the table's last row, on the client.
                    sb.Append(string.Format("{1}.rows[{0} - 1].style.display='none';", table.Children.Count, strTableName));
                    // Element 0 holds the file and element 1 the init list, the layout GetAllList
                    // reads; element 2 is left for the client's sort list.
                    sb.Append("arrArgs_" + strId + "[0] = '" + strFile + "';arrArgs_" + strId + "[1]=[" + strArgs + "];");
                    sb.Append("function Refresh" + strId + "List() { " + strId + "EditObj.Refresh(1); };");
                    sb.Append("function Sort" + strId + "ByCol(cc) { " + strId + "EditObj.SortByCol(cc); };");
                    // With bLoad, the list fills as soon as the script runs.
                    if (bLoad) sb.Append("Refresh" + strId + "List();");

                    strScript = sb.ToString();
                }
                page0.ClientScript.RegisterStartupScript(page0.GetType(), "NORVIVIAListJs" + strId, strScript, true);
            }
        }
    }
