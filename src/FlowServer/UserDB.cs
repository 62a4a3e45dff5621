/*
 * Decides with one UNION query whether a user holds a permission bit, either granted directly or
 * through a permission group the user belongs to.
 */
using System.Data;
using DBAdapte;

namespace FlowServer
{
    /// <summary>
    /// 用户库中的权限位：用户直接授予的位（tbUserGroupBit），或所属角色的位（tbUserPrivGroup → tbPrivGroupBit）
    /// </summary>
    public class UserDB
    {
        private DBAdapter db;

        public UserDB(DBAdapter userDb)
        {
            db = userDb;
        }

        // strBit 为权限位值（bitValue）
        public bool IsHasBitPriv(string strUserNum, string strBit)
        {
            string strSql = "SELECT bitValue FROM tbUserGroupBit WHERE usernum={0} AND bitValue={1}"
                + " UNION SELECT g.bitValue FROM tbPrivGroupBit g INNER JOIN tbUserPrivGroup u ON u.privgroupID=g.privgroupID WHERE u.usernum={0} AND g.bitValue={1}";
            // {0} and {1} appear in both halves of the UNION and bind the same two arguments. The
            // result is true when either half returns a row.
            using (IDataReader dr = db.ExecuteReader(strSql, strUserNum, strBit))
            {
                return dr.Read();
            }
        }
    }
}
