/*
 * Maps template-defined tables to SQL. Each NorviviaDBTable keeps condition columns (lstWhere, the
 * first being the record key) and result columns (lstResult, each bound to a data control through
 * Data), and builds SELECT, UPDATE, INSERT and DELETE text from them. Condition values are read
 * from the owning document's request-initial values by column Id and passed to the DBAdapter as
 * numbered {n} arguments. LoadRecord fills bound controls from one row, and Save writes them back.
 * On insert, Save stores the new key in the request-initial values, so later calls treat the
 * record as existing. NorviviaDataSource groups tables under an adapter name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using DBAdapte;
using DBSearch;
using NorviviaClassExt;
using SolteTec;

namespace FreeGrid
{
    /// <summary>
    /// Where（又名Select）：条件列，第一个是记录主键；Result（又名Search）：控件绑定的结果列
    /// </summary>
    public enum NorviviaDBColType
    {
        /// <summary>
        /// Where and Select share the value 0, and Result and Search share 1, so each pair compares
        /// equal and either name can be used.
        /// </summary>
        Where = 0,
        Select = 0,
        Result = 1,
        Search = 1
    }

    public class NorviviaDBColumn
    {
        /// <summary>
        /// 结果列为控件id，条件列为请求初始值的名称
        /// </summary>
        public string Id = "";
        public string Name = "";
        public NorviviaDBColType Type = NorviviaDBColType.Result;
        /// <summary>
        /// The bound data control; the table code casts it to NorviviaDataUnit, so every result
        /// column needs one set.
        /// </summary>
        public object Data = null;
        public bool IsNeedEncrypt = false;
        public bool IsNeedSave { get; set; } = true;
        /// <summary>
        /// The operator used when this column appears in a WHERE built by BuildWhere; Save copies
        /// only Equal columns into a new record.
        /// </summary>
        public CompareEnum Compare { get; set; } = CompareEnum.Equal;
    }

    public class NorviviaDBTable
    {
        /// <summary>
        /// The owning document; every condition value is read from its request-initial values, so
        /// it must be set before any SQL is built.
        /// </summary>
        internal NorviviaDocument doc;
        internal List<NorviviaDBColumn> lstWhere = new List<NorviviaDBColumn>();
        internal List<NorviviaDBColumn> lstResult = new List<NorviviaDBColumn>();

        public string Name = "";

        private NorviviaDBColumn GetKey()
        {
            // The key is simply the first condition column, or null when the table has no w
            // entries.
            return lstWhere.Count == 0 ? null : lstWhere[0];
        }

        internal bool HasKeyValue()
        {
            NorviviaDBColumn key = GetKey();
            // A key counts as present only when its initial value is non-empty. This decides
            // insert versus update in Save and whether LoadRecord and Delete touch the database at
            // all.
            return key != null && !string.IsNullOrEmpty(doc.GetRequestInit().GetValue(key.Id, null));
        }

        /// <summary>
        /// 结果列以控件id为别名，主键列（未被控件绑定时）排在最后；不带WHERE
        /// </summary>
        public string GetSelectSQL()
        {
            // Aliasing each column to the control id lets SetRecord read fields by col.Id.
            // Example: column title bound to control txtTitle gives "title AS txtTitle".
            List<string> lstCols = lstResult.Select(c => c.Name + " AS " + c.Id).ToList();
            NorviviaDBColumn key = GetKey();
            // The key is appended only when no bound control already uses the key's id, so the
            // alias is not duplicated. With no columns at all the query selects *.
            if (key != null && !lstResult.Any(c => c.Id == key.Id))
                lstCols.Add(key.Name + " AS " + key.Id);
            return "SELECT " + (lstCols.Count == 0 ? "*" : string.Join(",", lstCols)) + " FROM " + Name;
        }

        internal static string GetOperator(CompareEnum ce)
        {
            // Any value not listed, Equal included, maps to "=".
            switch (ce)
            {
                case CompareEnum.Greater:
                    return ">";
                case CompareEnum.GreateEqual:
                    return ">=";
                case CompareEnum.Less:
                    return "<";
                case CompareEnum.LessEqual:
                    return "<=";
                case CompareEnum.NoEqual:
                    return "<>";
                default:
                    return "=";
            }
        }

        /// <summary>
        /// 由有值的条件列生成条件，值作为参数放入lstArgs；bAll为false时只用主键；没有条件时为1=1
        /// </summary>
        internal string BuildWhere(bool bAll, List<object> lstArgs)
        {
            List<string> lstParts = new List<string>();
            // With bAll false the loop condition stops after index 0, so only the key is
            // considered.
            for (int i = 0; i < lstWhere.Count && (bAll || i == 0); i++)
            {
                NorviviaDBColumn col = lstWhere[i];
                string strValue = doc.GetRequestInit().GetValue(col.Id, null);
                // Conditions without a value are dropped rather than compared to an empty string.
                if (string.IsNullOrEmpty(strValue))
                    continue;
                // Placeholders are numbered from the current argument count, so callers can put
                // their own arguments first. Example: after two SET values the key becomes {2}.
                lstParts.Add(col.Name + GetOperator(col.Compare) + "{" + lstArgs.Count + "}");
                lstArgs.Add(strValue);
            }
            return lstParts.Count == 0 ? "1=1" : string.Join(" AND ", lstParts);
        }

        public string GetKeyWhere(DBAdapter a)
        {
            return GetKeyWhere(a, true);
        }

        /// <summary>
        /// 条件SQL文本；bAll为false时只按主键
        /// </summary>
        public string GetKeyWhere(DBAdapter a, bool bAll)
        {
            List<object> lstArgs = new List<object>();
            string strWhere = BuildWhere(bAll, lstArgs);
            // Without arguments the text is returned as is (for example 1=1); otherwise the
            // adapter writes the values into the text.
            return lstArgs.Count == 0 ? strWhere : a.GetSQL(strWhere, lstArgs.ToArray());
        }

        public string GetColumn(int index, NorviviaDBColType type)
        {
            // Any type other than Where (0) reads the result columns; an index past the chosen
            // list throws ArgumentOutOfRangeException.
            return (type == NorviviaDBColType.Where ? lstWhere : lstResult)[index].Name;
        }

        public NorviviaDBColumn GetColumn(NorviviaDBColType type, string id)
        {
            return (type == NorviviaDBColType.Where ? lstWhere : lstResult).FirstOrDefault(c => c.Id == id);
        }

        public NorviviaDBColumn GetSaveColumnById(string id)
        {
            return GetColumn(NorviviaDBColType.Result, id);
        }

        /// <summary>
        /// 按主键读一条记录写入绑定的控件，跳过skip之内的控件
        /// </summary>
        internal void LoadRecord(DBAdapter da, IDataRecord dr, NorviviaControl skip)
        {
            // A caller-supplied row bypasses the key lookup entirely.
            if (dr != null)
            {
                SetRecord(dr, skip);
                return;
            }
            if (!HasKeyValue())
            {
                // 新记录：绑定条件列的控件取请求初始值，如新建下级时的上级id
                foreach (NorviviaDBColumn col in lstResult)
                {
                    // Result and condition columns are matched by column name, not id, so a
                    // control bound to a parent-id column picks up that condition's value.
                    NorviviaDBColumn w = lstWhere.FirstOrDefault(x => x.Name == col.Name);
                    if (w != null && !string.IsNullOrEmpty(doc.GetRequestInit().GetValue(w.Id, null)))
                        ((NorviviaDataUnit)col.Data).LoadData(doc.GetRequestInit()[w.Id]);
                }
                return;
            }
            List<object> lstArgs = new List<object>();
            // Only the key goes into the WHERE, and only the first row read is applied; when no
            // row is found the controls keep their values.
            string strSql = GetSelectSQL() + " WHERE " + BuildWhere(false, lstArgs);
            using (IDataReader reader = da.ExecuteReader(strSql, lstArgs.ToArray()))
            {
                if (reader.Read())
                    SetRecord(reader, skip);
            }
        }

        private void SetRecord(IDataRecord dr, NorviviaControl skip)
        {
            foreach (NorviviaDBColumn col in lstResult)
            {
                NorviviaDataUnit u = (NorviviaDataUnit)col.Data;
                // Controls located by skip's Find keep their current values.
                if (skip != null && skip.Find(c => c == u) != null)
                    continue;
                object o = dr[col.Id];
                // Null and DBNull are passed through without decrypting.
                if (col.IsNeedEncrypt && o != null && o != DBNull.Value)
                    o = Encryption.Decrypt(o.ToString());
                u.LoadData(o);
            }
        }

        /// <summary>
        /// 有主键值时按主键更新，否则插入并把新主键写回请求初始值
        /// </summary>
        internal void Save(DBAdapter da)
        {
            NorviviaDBColumn key = GetKey();
            List<string> lstCols = new List<string>();
            List<object> lstArgs = new List<object>();
            foreach (NorviviaDBColumn col in lstResult)
            {
                NorviviaDataUnit u = (NorviviaDataUnit)col.Data;
                // Columns marked not to save, and columns whose control reports a save type other
                // than stSingle, are left out.
                if (!col.IsNeedSave || u.GetSaveType() != SaveType.stSingle)
                    continue;
                // The key column is never written; it is matched by column name.
                if (key != null && col.Name == key.Name)
                    continue;
                object o = u.GetData();
                if (col.IsNeedEncrypt && o != null)
                    o = Encryption.Encrypt(o.ToString());
                lstCols.Add(col.Name);
                lstArgs.Add(o);
            }

            if (HasKeyValue())
            {
                // With nothing to update, no command is sent.
                if (lstCols.Count == 0)
                    return;
                // Example: columns A and B give "A={0},B={1}", and BuildWhere then adds the key as
                // {2}, matching its position in lstArgs.
                string strSet = string.Join(",", lstCols.Select((c, i) => c + "={" + i + "}"));
                da.ExecuteCommand("UPDATE " + Name + " SET " + strSet + " WHERE " + BuildWhere(false, lstArgs), lstArgs.ToArray());
                return;
            }

            // 新记录带上其它有值的相等条件列，如上级id
            foreach (NorviviaDBColumn col in lstWhere.Skip(1))
            {
                string strValue = doc.GetRequestInit().GetValue(col.Id, null);
                // Only Equal conditions that have values are copied, and a column already filled
                // from a control keeps the control's value.
                if (string.IsNullOrEmpty(strValue) || col.Compare != CompareEnum.Equal || lstCols.Contains(col.Name))
                    continue;
                lstCols.Add(col.Name);
                lstArgs.Add(strValue);
            }
            // An insert with no columns is not attempted.
            if (lstCols.Count == 0)
                return;
            string strSql = "INSERT INTO " + Name + " (" + string.Join(",", lstCols) + ") VALUES ("
                + string.Join(",", lstCols.Select((c, i) => "{" + i + "}")) + ")";
            // Without a key there is nothing to write back, so the insert runs without fetching an
            // id.
            if (key == null)
            {
                da.ExecuteCommand(strSql, lstArgs.ToArray());
                return;
            }
            object oId = da.ExecuteCommandReturnID(strSql, Name, lstArgs.ToArray());
            // A null id is treated as a failed insert.
            if (oId == null)
                throw new Exception("保存失败：" + Name);
            // Storing the id makes HasKeyValue true, so a second Save updates the same row. Later
            // tables whose conditions use this id also see it.
            doc.SetRequestInit(key.Id, oId);
        }

        internal void Delete(DBAdapter da)
        {
            // Without a key value nothing is deleted, so the DELETE always carries the key
            // condition.
            if (!HasKeyValue())
                return;
            List<object> lstArgs = new List<object>();
            da.ExecuteCommand("DELETE FROM " + Name + " WHERE " + BuildWhere(false, lstArgs), lstArgs.ToArray());
        }
    }

    public class NorviviaDataSource
    {
        /// <summary>
        /// The adapter name passed to GetDBAdapter; GetTable finds tables by this name plus the
        /// table name.
        /// </summary>
        public string Name = "";
        public List<NorviviaDBTable> Tables = new List<NorviviaDBTable>();
    }
}
