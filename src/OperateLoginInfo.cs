/*
 * Records login successes and failures and reads back a user's login history. It uses SQL
 * statements named in LoginSql.xml, run on the ConnMain adapter. The db and xmlhelper properties
 * build new objects on every access. The insert methods log exceptions and return the strings true
 * or false instead of throwing.
 */
using System;
using System.Data;

using DBAdapte;
using SolteTec;
using Linger.Common;

public static class OperateLoginInfo
{
    private static DBAdapter db
    {
        get
        {
            return NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain");
        }
    }

    private static XmlHelper xmlhelper
    {
        get
        {
            return new XmlHelper("LoginSql.xml");
        }
    }

    /// <summary>
    /// 登陆成功时插入记录
    /// </summary>
    /// <param name="UserInfo"></param>
    /// <returns></returns>
    public static string InsertLoginSuccess(params string[] UserInfo)
    {
        try
        {
            db.ExecuteCommand(xmlhelper.GetSqlString("InsertLoginSuccess"), UserInfo);
            return "true";
        }
        catch (Exception ex)
        {
            ExceptHelper.Log(ex);
            return "false";
        }
    }
    /// <summary>
    /// 登录失败时插入一条记录
    /// </summary>
    /// <param name="UserInfo"></param>
    /// <returns></returns>
    public static string InsertLoginFail(params string[] UserInfo)
    {
        try
        {
            db.ExecuteCommand(xmlhelper.GetSqlString("InsertLoginFail"), UserInfo);
            return "true";
        }
        catch (Exception ex)
        {
            ExceptHelper.Log(ex);
            return "false";
        }
    }

    private static LoginInfo.UserInfo ReadLoginInfo(IDataReader reader)
    {
        LoginInfo.UserInfo UserInfo = new LoginInfo.UserInfo();
        UserInfo.strIP = reader["loginip"].ToString();
        UserInfo.dtLoginTime = Convert.ToDateTime(reader["logintime"].ToString());
        UserInfo.strUserId = reader["loginid"].ToString();
        UserInfo.strSession = reader["sessionid"].ToString();
        UserInfo.iErrorCount = 0;
        return UserInfo;
    }

    /// <summary>
    /// Reads rows in the order the GetLoginInfo statement returns them. Rows with errorcount other
    /// than 0 are counted, and the first row with 0 stops the loop. The result carries the first
    /// row read and the count of failures before it. Example: fail, fail, success gives the first
    /// failure's data with iErrorCount 2. Returns null when there are no rows or on error.
    /// </summary>
    public static LoginInfo.UserInfo GetLoginInfo(string UserId)
    {
        LoginInfo.UserInfo UserInfo = null;
        try
        {
            using (IDataReader reader = db.ExecuteReader(xmlhelper.GetSqlString("GetLoginInfo"), UserId))
            {
                while (reader.Read())
                {
                    bool bSuc = reader["errorcount"].ToString() == "0";
                    if (bSuc)
                    {
                        return UserInfo == null ? ReadLoginInfo(reader) : UserInfo;
                    }
                    else
                    {
                        if (UserInfo == null)
                            UserInfo = ReadLoginInfo(reader);
                        UserInfo.iErrorCount++;
                    }
                }
            }
            return UserInfo;
        }
        catch (Exception ex)
        {
            ExceptHelper.Log(ex);
        }
        return null;
    }
}
