/*
 * Answers user, login and privilege questions against the user database through the DBAdapter it
 * is given. Single values go through GetValue, which turns DBNull into null. Whole results go
 * through GetArray, which copies them into a two-dimensional object array. Bit privileges are
 * decided by FlowServer.UserDB over the same adapter. GetBitIDPrivilege first looks up the bit
 * value that belongs to a bit identifier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBAdapte;

namespace UserPrivilege
{
    /// <summary>
    /// 用户、角色与权限位（用户库 dbUser、tbprivbits、tbPrivGroupBit、tbUserGroupBit、tbUserPrivGroup）
    /// </summary>
    public class UserCtrlClass
    {
        private DBAdapter dbU = null;

        public UserCtrlClass(DBAdapter db)
        {
            dbU = db;
        }

        private object GetValue(string strSql, params object[] args)
        {
            object obj = dbU.GetSingleValue(strSql, args);
            // Both DBNull and a null from the adapter come out as null, so callers need only one
            // null check.
            return obj == DBNull.Value ? null : obj;
        }

        private object[,] GetArray(string strSql, params object[] args)
        {
            List<object[]> lstRow = new List<object[]>();
            int nCol = 0;
            using (IDataReader r = dbU.ExecuteReader(strSql, args))
            {
                nCol = r.FieldCount;
                while (r.Read())
                {
                    object[] arrRow = new object[nCol];
                    r.GetValues(arrRow);
                    lstRow.Add(arrRow);
                }
            }
            // Rows are buffered in a list first because the count is unknown until the reader
            // ends. An empty result gives a 0 × FieldCount array.
            object[,] arr = new object[lstRow.Count, nCol];
            for (int i = 0; i < lstRow.Count; i++)
                for (int j = 0; j < nCol; j++)
                    arr[i, j] = lstRow[i][j];
            return arr;
        }

        /// <summary>
        /// 口令检查：dbUser.userpwd 存的是口令的 md5（32位小写十六进制），客户端用 md5.js 计算后提交；
        /// 只有 usertype 为 1（在用）的用户通过，休眠、停用（2）的不能登录
        /// </summary>
        public bool CheckUser(string strUserID, string strPassword)
        {
            object obj = GetValue("SELECT userpwd FROM dbUser WHERE userid={0} AND usertype=1", strUserID);
            // The comparison ignores case, so an uppercase hex digest still matches. A null
            // password, an unknown user, or a usertype other than 1 fails.
            return obj != null && strPassword != null && string.Equals(obj.ToString(), strPassword, StringComparison.OrdinalIgnoreCase);
        }

        public bool CheckSuper(string strUserID)
        {
            object obj = GetValue("SELECT issuper FROM dbUser WHERE userid={0}", strUserID);
            // A NULL issuper or any value other than 1 means not super.
            return obj != null && Convert.ToInt32(obj) == 1;
        }

        public string GetUserIDByNum(int nUserNum)
        {
            object obj = GetValue("SELECT userid FROM dbUser WHERE usernum={0}", nUserNum);
            return obj == null ? string.Empty : obj.ToString();
        }

        /// <summary>
        /// 用户序号，不存在时为 0
        /// </summary>
        public int GetUserNumbyID(string strUserID)
        {
            object obj = GetValue("SELECT usernum FROM dbUser WHERE userid={0}", strUserID);
            return obj == null ? 0 : Convert.ToInt32(obj);
        }

        public string GetUsername(string strUserID)
        {
            object obj = GetValue("SELECT username FROM dbUser WHERE userid={0}", strUserID);
            return obj == null ? string.Empty : obj.ToString();
        }

        /// <summary>
        /// 按位值判断：1 有权限，0 无
        /// </summary>
        public int GetBitPrivilege(int nUserNum, int nBitValue)
        {
            // Both numbers are passed as text because IsHasBitPriv takes strings.
            return new FlowServer.UserDB(dbU).IsHasBitPriv(nUserNum.ToString(), nBitValue.ToString()) ? 1 : 0;
        }

        /// <summary>
        /// 按位标识(tbprivbits.bitID)判断：1 有权限，0 无
        /// </summary>
        public int GetBitIDPrivilege(int nUserNum, string strBitID)
        {
            object obj = GetValue("SELECT bitValue FROM tbprivbits WHERE bitID={0}", strBitID);
            // An unknown bit identifier counts as no privilege rather than an error.
            return obj == null ? 0 : GetBitPrivilege(nUserNum, Convert.ToInt32(obj));
        }

        /// <summary>
        /// 口令修改记录，按时间先后：第0列口令，第1列修改时间
        /// </summary>
        public object GetPasswdChangeRecords(int nUserNum)
        {
            object[,] arr = GetArray("SELECT userpwd, changetime FROM dbUserPasswd WHERE usernum={0} ORDER BY changetime", nUserNum);
            for (int i = 0; i < arr.GetLength(0); i++)
                arr[i, 1] = Convert.ToDateTime(arr[i, 1]);
            return arr;
        }

        /// <summary>
        /// 用户的角色，第0列角色标识
        /// </summary>
        public object GetUserPrivGroup(int nUserNum, string strProg, string strGrpType, int n)
        {
            return GetArray("SELECT privgroupID FROM tbUserPrivGroup WHERE usernum={0} ORDER BY privgroupID", nUserNum);
        }

        public void DeleteUserPrivGroup(int nUserNum, int nGroupID)
        {
            dbU.ExecuteCommand("DELETE FROM tbUserPrivGroup WHERE usernum={0} AND privgroupID={1}", nUserNum, nGroupID);
        }
    }
}
