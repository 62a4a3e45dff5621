/*
 * Tracks logged-in users in two places. One is an application-wide list of session objects under
 * the ss key. The other is a Redis cache keyed by user id, holding the UserInfo serialized as
 * UTF-8 JSON. SetCurLoginInfo adds a session by storing a copied list, GetCurLoginInfo searches
 * that list for a user, and CheckSessionLimit counts sessions with a user against a configured
 * limit. Each Redis method reads its connection node from bin/ConnCfg.xml, connects, performs one
 * get, set or delete, and logs failures instead of throwing.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Web;
using System.Text;
using NorviviaJWT;
using Newtonsoft.Json;
using RedisService;

public class LoginInfo
{
    /// <summary>
    /// Its public fields are also the JSON shape stored in Redis.
    /// </summary>
    public class UserInfo
    {
        public string strUserId;//--用户编号
        public DateTime dtLoginTime;//--最后一次登录时间
        public int iErrorCount;//--密码错误次数
        public string strIP;//--会话IP
        public string strSession;//--会话ID
    }

    /// <summary>
    /// Returns the first listed session whose userid matches, with its session id and ip; a matched
    /// session must hold an ip value. bOther skips the caller's own session, so it finds the same
    /// user logged in elsewhere. A given page supplies the application and session; otherwise the
    /// current HTTP context does. Returns null when there is no list or no match.
    /// </summary>
    public static UserInfo GetCurLoginInfo(System.Web.UI.Page p, string userid, bool bOther)
    {
        List<System.Web.SessionState.HttpSessionState> lsSession = null;

        if (p != null)
        {
            lsSession = p.Application["ss"] as List<System.Web.SessionState.HttpSessionState>;
        }
        else
        {
            lsSession = HttpContext.Current.Application["ss"] as List<System.Web.SessionState.HttpSessionState>;
        }

        if (lsSession == null) return null;

        string strSession = "";
        if (p != null)
        {
            strSession = p.Session.SessionID;
        }
        else
        {
            strSession = HttpContext.Current.Session.SessionID;
        }

        foreach (System.Web.SessionState.HttpSessionState temp in lsSession)
        {
            if (bOther && temp.SessionID == strSession) continue;

            object oTemp = temp["userid"];
            if (oTemp == null) continue;

            if (oTemp.ToString() == userid)
            {
                UserInfo user = new UserInfo();
                user.strUserId = userid;
                user.strSession = temp.SessionID;
                user.strIP = temp["ip"].ToString();

                return user;
            }
        }

        return null;
    }

    /// <summary>
    /// Synchronized runs calls of this method one at a time. Two logins therefore cannot both copy
    /// the same list and lose one addition.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static void SetCurLoginInfo(System.Web.UI.Page p, System.Web.SessionState.HttpSessionState s)
    {
        List<System.Web.SessionState.HttpSessionState> lsSession = null;

        if (p != null)
        {
            lsSession = p.Application["ss"] as List<System.Web.SessionState.HttpSessionState>;
        }
        else
        {
            lsSession = HttpContext.Current.Application["ss"] as List<System.Web.SessionState.HttpSessionState>;
        }

        // 换成新表再存，正在遍历旧表的请求不受影响
        lsSession = (lsSession == null) ? new List<System.Web.SessionState.HttpSessionState>(): new List<System.Web.SessionState.HttpSessionState>(lsSession);

        lsSession.Add(s);
        if (p != null)
        {
            p.Application["ss"] = lsSession;
        }
        else
        {
            HttpContext.Current.Application["ss"] = lsSession;
        }
    }

#region 从redis中获取登录信息
    /// <summary>
    /// 从redis缓存中获取用户信息
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="ip"></param>
    /// <returns>User对象</returns>

    public static UserInfo GetCurLoginInfoFromRedis(string userId, string ip)
    {
        try
        {
            // Every call rebuilds the connection from the CacheREDIS node and disposes it at the
            // end of the using block.
            XmlNode xnCache = InitConnectNode("CacheREDIS");
            RedisHelper rd = new RedisHelper(xnCache);
            using (rd.Connect())
            {
                //用户ID为Key，用户对象转为的json字符串为value
                byte[] buffer = rd.Client.Get(userId);
                if (buffer == null || buffer.Length == 0)
                    return null;

                UserInfo user = JsonConvert.DeserializeObject<UserInfo>(Encoding.UTF8.GetString(buffer));
                //判断IP是否相同，
                if(user!=null){
                    // A cached entry with the same IP as the caller yields null. A non-null result
                    // therefore means the user is recorded from another IP.
                    if(user.strIP==ip){
                        user=null;
                    }
                }

                SolteTec.Log.Add("redis-login 完成:" + userId);
                return user;
            }

        }
        catch (Exception ex)
        {
            // Errors are logged and return null, the same as a missing entry.
            SolteTec.Log.Add("redis-login-get:" + ex.Message);
        }
        return null;
    }
    /// <summary>
    /// 连接redis
    /// </summary>
    /// <param name="connStr">默认为连接Redis，从后台传过来的连接串</param>
    /// <returns></returns>
    private static XmlNode InitConnectNode(string connStr = "SGREDIS")
    {
        XmlNode xNode = null;
        if (xNode == null)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(AppDomain.CurrentDomain.BaseDirectory + "bin/ConnCfg.xml");
            xNode = xmldoc.SelectSingleNode("ROOT/" + connStr);
        }
        return xNode;
    }
    /// <summary>
    /// 将user对象添加到redis缓存中
    /// </summary>
    /// <param name="ui">value，其中strUserId为key</param>
    /// <param name="dSeconds">过期秒数</param>
    /// <param name="bSetExp">是否设置过期时间</param>
    /// <returns></returns>
    public static void  SetCurLoginInfoToRedis(UserInfo ui, double dSeconds = 7200, bool bSetExp=true)
    {
        try
        {
            XmlNode xnCache = InitConnectNode("CacheREDIS");
            RedisHelper rd = new RedisHelper(xnCache);
            using (rd.Connect())
            {
                if (bSetExp)
                {
                    rd.Client.Set(ui.strUserId, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ui)), (int)dSeconds,0);
                }
                else
                {
                    rd.Client.Set(ui.strUserId,Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ui)));
                }
            }
        }
        catch (Exception ex)
        {
            SolteTec.Log.Add("redis-login:" + ex.Message);
        }
    }
    //退出时使用
    public static bool DelLoginInfoFromRedis(string strUserId)
    {
        try
        {
            XmlNode xnCache = InitConnectNode("CacheREDIS");
            RedisHelper rd = new RedisHelper(xnCache);
            using (rd.Connect())
            {
                rd.Client.Del(strUserId);
            }
        }
        catch (Exception ex)
        {
            SolteTec.Log.Add("redis-login-del:" + ex.Message);
            return false;
        }
        return true;
    }
#endregion

    /// <summary>
    /// 检查会话限制
    /// </summary>
    /// <returns>false-会话已达上限，true-未达上限</returns>
    public static bool CheckSessionLimit(System.Web.UI.Page p)
    {
        int iLimit = 0;

        if (!int.TryParse(Common.GetConfig("SessionLimit"), out iLimit)) return true;

        if (iLimit == 0) return true;

        List<System.Web.SessionState.HttpSessionState> lsSession = null;

        lsSession = p.Application["ss"] as List<System.Web.SessionState.HttpSessionState>;

        if (lsSession == null) return true;

        
        int iNow=0;
        foreach (System.Web.SessionState.HttpSessionState temp in lsSession)
        {
            object oTemp = temp["userid"];
            if (oTemp == null) oTemp = temp["wuserid"];
            if (oTemp == null) continue;

            iNow++;
        }

        return iNow < iLimit;
    }

}
