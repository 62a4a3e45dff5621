using System;
using System.Collections.Generic;
using System.Data;
using DBAdapte;

/// <summary>
/// 模块权限判断：modulepriv 为空时人人可见；否则是以逗号分隔的权限位值(tbprivbits.bitValue)，
/// 用户持有其中任一位即可（直接授予或经角色）
/// </summary>
public class NorviviaPrivHelper
{
    private HashSet<string> setBits = new HashSet<string>();

    public NorviviaPrivHelper(int nUserNum, bool bCheckVersion)
    {
        DBAdapter db = NorviviaGrid.GetUserDB();
        string strSql = "SELECT bitValue FROM tbUserGroupBit WHERE usernum={0}"
            + " UNION SELECT g.bitValue FROM tbUserPrivGroup u JOIN tbPrivGroupBit g ON g.privgroupID=u.privgroupID WHERE u.usernum={0}";
        using (IDataReader r = db.ExecuteReader(strSql, nUserNum))
        {
            while (r.Read()) setBits.Add(r[0].ToString());
        }
    }

    public bool Judge(string strPriv)
    {
        if (string.IsNullOrWhiteSpace(strPriv)) return true;
        foreach (string strBit in strPriv.Split(','))
        {
            if (setBits.Contains(strBit.Trim())) return true;
        }
        return false;
    }
}
