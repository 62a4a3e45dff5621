/*
 * Answers department queries against the user database given at construction. GetDeptName returns
 * a plain string. The other methods return an object array of a success flag followed by the data.
 */
using System;
using System.Globalization;
using DBAdapte;

namespace Linger.Device
{
    /// <summary>
    /// 部门与用户关系查询（dbDept、dbUser.deptidx），结果为 {bool 成功, 数据}
    /// </summary>
    public class DeviceParamOperate
    {
        private DBAdapter db = null;

        public DeviceParamOperate(DBAdapter dbUser)
        {
            db = dbUser;
        }

        /// <summary>
        /// 用户(登录名)所在部门：{true, string[] 部门序号}
        /// </summary>
        public object[] GetDeptByUser(string strUserID)
        {
            object obj = db.GetSingleValue("SELECT deptidx FROM dbUser WHERE userid={0}", strUserID);
            // No value, or DBNull, gives {false, null}.
            if (obj == null || obj == DBNull.Value) return new object[] { false, null };
            return new object[] { true, new string[] { obj.ToString() } };
        }

        public string GetDeptName(int nDeptIdx)
        {
            object obj = db.GetSingleValue("SELECT deptname FROM dbDept WHERE deptidx={0}", nDeptIdx);
            // An unknown department gives an empty string.
            return (obj == null || obj == DBNull.Value) ? string.Empty : obj.ToString();
        }

        /// <summary>
        /// 上级部门链：从根到本部门，每项后跟逗号，如 "23,36,101,"
        /// </summary>
        public object[] GetParentDept(int nDeptIdx)
        {
            string strChain = "";
            object objDept = nDeptIdx;
            // Each step prepends the current department and moves up to its parent. The walk stops
            // at a DBNull parent, at a null lookup, or when the department is already in the
            // chain. For example, 101 → 36 → 23 → DBNull gives "23,36,101,". The commas around the
            // value keep 1 from matching inside 101.
            while (objDept != DBNull.Value && !("," + strChain).Contains("," + objDept + ","))
            {
                object objParent = db.GetSingleValue("SELECT pDeptIdx FROM dbDept WHERE deptidx={0}", objDept);
                if (objParent == null) break;
                strChain = objDept + "," + strChain;
                objDept = objParent;
            }
            // Success means at least one department was added.
            return new object[] { strChain.Length > 0, strChain };
        }

        /// <summary>
        /// "表 WHERE 条件" 的全部列；占位符按调用方写法直接填入（调用方自带引号）
        /// </summary>
        public object[] GetDataSet(string strTableWhere, params object[] args)
        {
            // InvariantCulture formats numbers in the arguments the same way whatever the server's
            // culture.
            string strSql = "SELECT * FROM " + string.Format(CultureInfo.InvariantCulture, strTableWhere, args);
            return new object[] { true, db.ExecuteDataSet(strSql) };
        }
    }
}
