/*
 * Handles sign-in and sign-out for an ASP.NET WebForms site, and adds helpers for per-page
 * privilege checks, script includes, client IP, lazy tree loading, dormant-account scanning, CORS
 * headers and the left-hand menu. Login passes through DoLogin, which checks the address, the
 * IP/MAC rules, the page privilege, the failed-attempt lockout, single sign-on and the session
 * limit. It then fills the session, runs an optional LoginDLL hook, and issues a JWT cookie. Login
 * then writes the result to the audit log. Later requests go through CheckLogin, which reads that
 * cookie back through GetUserInfo and matches the current URL against tbModuleInfo in
 * DoCheckLogin. A denied request goes to AddArrogationLog, which records it and redirects to the
 * error page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using AjaxPro;
using DBAdapte;
using SolteTec;
using Newtonsoft.Json.Linq;
using Norvivia;
using NorviviaClassExt;
using NorviviaEncode;
using NorviviaJWT;
using Linger.Web;

using WebUsing;
/// <summary>
/// Nearly every member is static and works on the current request. GetLazyScript is the only
/// instance member, and AjaxPro calls it.
/// </summary>
public class NorviviaWebUI
{
    #region 登录与权限检查

    /// <summary>
    /// Carries a login outcome from DoLogin to Login. Login treats an empty Msg, or a Msg that
    /// starts with "js:", as success. ExceptLevel sets the exception level of the audit record, and
    /// Token holds the JWT on the success path.
    /// </summary>
    private class CheckResult
    {
        /// <summary>
        /// Plain failure or success message, audited with the NORMAL exception level.
        /// </summary>
        public CheckResult(string msg)
        {
            Msg = msg;
            ExceptLevel = DBAdapte.AuditExceptLevelEnum.NORMAL;
        }
        /// <summary>
        /// Used on the final path of DoLogin, where the token comes from SetNorviviaJWT, or is
        /// empty when the LoginDLL hook reported an error.
        /// </summary>
        public CheckResult(string msg,string token)
        {
            Msg = msg;
            Token = token;
            ExceptLevel = DBAdapte.AuditExceptLevelEnum.NORMAL;
        }
        /// <summary>
        /// DoLogin uses this one for address, IP/MAC, privilege and lockout rejections, which it
        /// audits with the MIDDLE exception level.
        /// </summary>
        public CheckResult(string msg, DBAdapte.AuditExceptLevelEnum eLevel)
        {
            Msg = msg;
            ExceptLevel = eLevel;
        }

        public string Msg { get; set; }

        public DBAdapte.AuditExceptLevelEnum ExceptLevel { get; set; }

        public string Token { get; set; }
    }

    /// <summary>
    /// Returns a lockout message, or an empty string when the user may proceed. bLogin is the
    /// result of the password check. The wait is measured from the stored dtLoginTime of the user's
    /// login record.
    /// </summary>
    private static string CheckLoginState(System.Web.UI.Page p, string userid, bool bLogin)
    {
        LoginInfo.UserInfo info = OperateLoginInfo.GetLoginInfo(userid);

        // A user with no login record is never locked out.
        if (info == null) return string.Empty;

        int iMax = 0;
        if (!int.TryParse(Common.GetConfig("LoginErrorCount"), out iMax)) iMax = 0;

        // When LoginErrorCount is missing, unparsable or 0, lockout is turned off completely.
        if (iMax == 0) return string.Empty;

        int iWaitMinute = 0;
        if (!int.TryParse(Common.GetConfig("LoginErrorWaitMinute"), out iWaitMinute)) iWaitMinute = 0;

        if (bLogin)
        {
            TimeSpan ts = DateTime.Now - info.dtLoginTime;
            // Gives minutes past the wait window, negative while still inside it. Example: wait
            // 10, last attempt 3 minutes ago, so iTs = 3 - 10 = -7. With the error count at or
            // above the maximum, the message asks for 7 more minutes.
            int iTs = (int)ts.TotalMinutes - iWaitMinute;
            if (iTs < 0)
            {
                if (info.iErrorCount < iMax) return string.Empty; 

                return string.Format("您登录失败次数太多，请{0}分钟后再试！", -iTs);
            }
        }
        else
        {
            // On a failed password the current attempt is counted ahead of time. With max 5 and 4
            // earlier errors, 4+1 < 5 is false, so the user is told to wait the full iWaitMinute.
            // Elapsed time is not considered on this path.
            if (info.iErrorCount + 1 < iMax) return string.Empty;

            return string.Format("您登录失败次数太多，请{0}分钟后再试！", iWaitMinute);
        }

        // A successful password after the wait window has passed (iTs >= 0) is let through
        // whatever the error count.
        return string.Empty;
    }

    /// <summary>
    /// Records the attempt, reads the login record again, and returns how many attempts are left as
    /// LoginErrorCount minus the stored error count. Returns -1 if no record exists. With
    /// LoginErrorCount unset the result is 0 minus the count, so DoLogin shows the message without
    /// a count.
    /// </summary>
    private static int SetLoginState(UserPrivilege.UserCtrlClass ucc, System.Web.UI.Page p, string userid, bool bLogin)
    {
        // A null Page falls back to HttpContext.Current, which lets non-page callers such as
        // handlers use the same code.
        string ip = GetClientIP((null == p) ? System.Web.HttpContext.Current.Request : p.Request);
        string sSessionID = "";
        if (p != null)
        {
            sSessionID = p.Session.SessionID;
        }
        else if (System.Web.HttpContext.Current.Session != null)
        {
            sSessionID = System.Web.HttpContext.Current.Session.SessionID;
        }

        string sUserName = ucc.GetUsername(userid);
        // The array is positional: timestamp, client IP, user ID, two status fields that differ
        // between failure and success, user name and session ID. OperateLoginInfo reads them in
        // that order.
        if (!bLogin) OperateLoginInfo.InsertLoginFail(new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ip, userid, "errorcount+1", "1", sUserName, sSessionID });
        else OperateLoginInfo.InsertLoginSuccess(new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ip, userid, "0", "0", sUserName, sSessionID });

        LoginInfo.UserInfo info = OperateLoginInfo.GetLoginInfo(userid);
        if (null == info) return -1;

        int iMax = 0;
        if (!int.TryParse(Common.GetConfig("LoginErrorCount"), out iMax)) iMax = 0;

        return iMax - info.iErrorCount;
    }

    public static string Login(System.Web.UI.Page p, string userid, string userPwd, string deptid)
    {
        return Login(p, userid, userPwd, deptid, true);
    }

    /// <summary>
    /// Returns the days left before the password must change, as PassLimitDays minus the days since
    /// the last change record. The last row, column 1, is taken as the change time. Example: limit
    /// 90, last change 100.5 days ago, gives (int)(-10.5) = -10. A negative value means overdue.
    /// Returns 30 when the limit is unparsable, the user is a super user, or there are no records.
    /// </summary>
    public static int GetPasswordOuttimeDays(int usernum)
    {
        double dblMaxDays = 0.0;
        if (!double.TryParse(Common.GetConfig("PassLimitDays"), out dblMaxDays)) return 30;

        UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();

        if (ucc.CheckSuper(ucc.GetUserIDByNum(usernum))) return 30;

        object objRead = ucc.GetPasswdChangeRecords(usernum);
        object[,] objReadData = objRead as object[,];
        int iRowCount = objReadData.GetLength(0);
        if (iRowCount == 0) return 30;

        TimeSpan ts = DateTime.Now - (DateTime)objReadData[iRowCount - 1, 1];

        return (int)(dblMaxDays - ts.TotalDays);
    }

    /// <summary>
    /// Checks the per-account IP binding held in the ConnMain database. Returns an empty string
    /// when the client IP is allowed, or otherwise a message that includes the IP.
    /// </summary>
    public static string CheckLoginPrivAddress(System.Web.UI.Page p,int usernum)
    {
        string ip = GetClientIP((null == p) ? System.Web.HttpContext.Current.Request : p.Request);
        DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain");
        bool bRet = IPMacConfig.IsPrivAddress(db, usernum.ToString(), ip, string.Empty);
        
        if (!bRet) return "您的账户设置的访问ip与(" + ip + ")不符，请与管理员联系";

        return "";
    }

    /// <summary>
    /// Rule set 2 is checked first: a match rejects the login, with a time-period message. Only
    /// then is rule set 1 checked as the allow list, so a machine on both is still blocked. A
    /// machine on neither gets the out-of-range message.
    /// </summary>
    public static string CheckIPMac(string strIP, string strMac)
    {
        DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);

        bool bRet = (1 == IPMacConfig.IsMeet(db, 2, strIP, strMac));
        if (bRet) return "现在时段不允许本台机器(" + strIP + ")登录系统，请与管理员联系";

        if (1 == IPMacConfig.IsMeet(db, 1, strIP, "")) return string.Empty;

        return "本台机器(" + strIP + ")不在允许登录的机器地址范围之内，请与管理员联系";
    }

    /// <summary>
    /// Page overload. It passes no MAC, so only IP-based rules can match.
    /// </summary>
    private static string CheckIPMac(System.Web.UI.Page p)
    {
        string ip = GetClientIP((null == p) ? System.Web.HttpContext.Current.Request : p.Request);
        return CheckIPMac(ip, string.Empty);
    }

    /// <summary>
    /// Reads LoginIP as a flat comma list in groups of four: IP, MAC, start, end. The loop bound
    /// ss.Length - 3 ignores an incomplete trailing group. The first group whose IP equals the
    /// client decides. An empty MAC in the group means any MAC is accepted, and the time window is
    /// then checked through IsInTime.
    /// </summary>
    private static string CheckIPMacCfg(System.Web.UI.Page p)
    {
        string[] ss = Common.GetConfig("LoginIP").Split(',');

        string ip = GetClientIP(p.Request);
        string mac = SystemInfo.GetMacAddress(ip);

        int i = 0;
        for (; i < ss.Length - 3; i += 4)
        {
            string sIP = ss[i].Trim();

            if (ip != sIP) continue;

            string sMac = ss[i + 1].Trim();
            if (!string.IsNullOrEmpty(sMac) && sMac != mac) return "您的MAC地址：" + mac + "与系统绑定地址不一致，请与管理员联系";

            string sStart = ss[i + 2].Trim();
            string sEnd = ss[i + 3].Trim();

            // now in?
            if (!IsInTime(DateTime.Now, sStart, sEnd)) return "现在时段不允许本台机器(" + ip + ")登录系统，请与管理员联系";

            return string.Empty;
        }
        return "本台机器(" + ip + ")不在允许登录的机器地址范围之内，请与管理员联系";
    }

    /// <summary>
    /// A bound without '-' is an hour of the day, and a bound with '-' is parsed as a full
    /// DateTime. The start is inclusive and the end exclusive, and an empty bound is open. Example:
    /// start "8", end "18": 07:59 fails, 17:30 passes, 18:00 fails. A value that is not a number or
    /// a date throws.
    /// </summary>
    private static bool IsInTime(DateTime tm, string strStartTime, string strEndTime)
    {
        if (!string.IsNullOrEmpty(strStartTime))
        {
            // Hour
            if (strStartTime.IndexOf('-') < 0)
            {
                if (tm.Hour < int.Parse(strStartTime)) return false;
            }
            else // Datetime
            {
                if (tm < DateTime.Parse(strStartTime)) return false;
            }
        }

        if (!string.IsNullOrEmpty(strEndTime))
        {
            // Hour
            if (strEndTime.IndexOf('-') < 0)
            {
                if (tm.Hour >= int.Parse(strEndTime)) return false;
            }
            else // Datetime
            {
                if (tm >= DateTime.Parse(strEndTime)) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns 0 when the password is acceptable or strong passwords are not required
    /// (NeedStrongPassword is not "1"). Returns 1 when the password equals or contains the
    /// username, ignoring case, 2 when it is shorter than 8 characters, and 3 when
    /// NorviviaRegExp.IsPassword rejects it. The first rule that fails decides the code.
    /// </summary>
    public static int CheckPasswordStrangth(string username, string password)
    {
        if ("1" != Common.GetConfig("NeedStrongPassword")) return 0;

        // 1、密码与用户名相同
        if (username.Equals(password, StringComparison.OrdinalIgnoreCase)
            || password.ToLower().Contains(username.ToLower())) return 1;

        // 2、长度小于8
        if (password.Length < 8) return 2;

        string sPattern = Common.GetConfig("StrongPassword").Trim();
        return NorviviaRegExp.IsPassword(password) ? 0 : 3;
    }

    /// <summary>
    /// The token inside the CheckResult is dropped here. Callers get only the message, because
    /// SetNorviviaJWT has already set the cookie. With bCheck false every credential and lockout
    /// check is skipped, which PreLogin and CheckLogin rely on for password-less logins.
    /// </summary>
    public static string Login(System.Web.UI.Page p, string userid, string userPwd, string deptid, bool bCheck)
    {
        NorviviaWebUI.CheckResult checkResult = DoLogin(p, userid, userPwd, deptid, bCheck);
        string msg = checkResult.Msg;
        //审计日志
        if (Common.CHECK_VERSION)
        {
            // Success is judged from the message alone, so a LoginDLL result starting with "js:"
            // is audited as a successful login even though DoLogin treated it as an error.
            bool bIsSuccess = string.IsNullOrEmpty(msg);
            if(!bIsSuccess) bIsSuccess = msg.StartsWith("js:");
            UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
            //用户日志
            ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetUserDB(), DBAdapte.AuditLog.New(DateTime.Now, ucc.GetUsername(userid), ucc.GetUserNumbyID(userid).ToString(), "用户登录", GetClientIP((null == p) ? System.Web.HttpContext.Current.Request : p.Request), AuditLogLevelEnum.NORMAL, bIsSuccess ? "登录系统" : "登录失败：" + msg, "", bIsSuccess ? AuditResultEnum.SUCCESS : AuditResultEnum.FAILED, checkResult.ExceptLevel));
        }
        return msg;
    }

    /// <summary>
    /// Runs the checks in a fixed order, and each returns at once with its message. The checks are
    /// account address, IP/MAC rules and page privilege (only under CHECK_VERSION for a known
    /// user), then lockout, attempt recording, wrong password, single login and session limit.
    /// Session state, the JWT and the Redis entry are written only after every check passes.
    /// </summary>
    private static NorviviaWebUI.CheckResult DoLogin(System.Web.UI.Page p, string userid, string userPwd, string deptid, bool bCheck)
    {
        UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
        int iUsernum = ucc.GetUserNumbyID(userid);

        if (bCheck)
        {
            // Evaluated first, because CheckLoginState and SetLoginState both need the outcome.
            // The address and IP checks below can still reject a correct password.
            bool bLoginSuccess = ucc.CheckUser(userid,userPwd);

            if (Common.CHECK_VERSION)
            {
                // 判断账号有效性
                if(iUsernum > 0)
                {
                    string strRet = CheckLoginPrivAddress(p, iUsernum);
                    if (!string.IsNullOrEmpty(strRet)) return new NorviviaWebUI.CheckResult(strRet, DBAdapte.AuditExceptLevelEnum.MIDDLE);

                    // 原判断代码
                    strRet = CheckIPMac(p);
                    if (!string.IsNullOrEmpty(strRet)) return new NorviviaWebUI.CheckResult(strRet, DBAdapte.AuditExceptLevelEnum.MIDDLE);

                    // Checks the current request URL against tbModuleInfo for this user. Any
                    // nonzero code is reported as missing privilege.
                    if (DoCheckLogin(p, userid, iUsernum.ToString()) > 0)
                    {
                        return new NorviviaWebUI.CheckResult("您当前没有该权限", DBAdapte.AuditExceptLevelEnum.MIDDLE);
                    }
                }
            }

            string strLogin = CheckLoginState(p, userid, bLoginSuccess);
            if (!string.IsNullOrEmpty(strLogin))
            {
                // A failed attempt made while locked out is still recorded, which raises the error
                // count further. A correct password while locked out is not recorded.
                if (!bLoginSuccess) SetLoginState(ucc, p, userid, false);
                return new NorviviaWebUI.CheckResult(strLogin, DBAdapte.AuditExceptLevelEnum.MIDDLE);
            }

            int iLeftCount = -1;
            // An empty user ID is never recorded, so iLeftCount stays -1 and the message without a
            // count is shown.
            if (userid != "") iLeftCount = SetLoginState(ucc, p, userid, bLoginSuccess);
            if (!bLoginSuccess)
            {
                if (iLeftCount <= 0) return new NorviviaWebUI.CheckResult("用户名或密码错误！");

                return new NorviviaWebUI.CheckResult(string.Format("用户名或密码错误，您还剩下{0}次机会！", iLeftCount));
            }

            if (Common.GetConfig("LoginOnlyOne") == "1")
            {
                // With LoginOnlyOne set to "1", an existing Redis entry for the user blocks this
                // login. The message shows the IP stored in that entry.
                LoginInfo.UserInfo li = LoginInfo.GetCurLoginInfoFromRedis(userid, GetClientIP((null == p) ? System.Web.HttpContext.Current.Request : p.Request));
                if (li != null) return new NorviviaWebUI.CheckResult(string.Format("您已经在 {0} 登录，请先退出！", li.strIP));
            }

            // Runs last among the checks, so a session slot is only tested once the credentials
            // have passed.
            if (!LoginInfo.CheckSessionLimit(p)) return new NorviviaWebUI.CheckResult("系统已达到用户上限，请稍后再使用");
        }

        string username = ucc.GetUsername(userid);
        // An empty deptid falls back to the user's department from FlowHelper. userdeptid below
        // always holds that department, even when the caller chose another one.
        if (string.IsNullOrEmpty(deptid))
        {
            deptid = FlowHelper.GetDept(userid);
        }
        string deptname = FlowHelper.GetDeptName(userid);

        string strErr = string.Empty;

        string strToken = string.Empty;
        System.Web.SessionState.HttpSessionState session = null;
        System.Web.HttpRequest request = null;
        if (p != null)
        {
            session = p.Session;
            request = p.Request;
        }
        else
        {
            session = System.Web.HttpContext.Current.Session;
            request = System.Web.HttpContext.Current.Request;
        }
        // These session keys are read elsewhere; PreLogin, for example, compares userid and
        // username through Pager.getSession. The password is stored only after passing through
        // EncryptClass.Encrypt.
        session["userid"] = userid;
        session["usernum"] = iUsernum;
        session["userpwd"] = new NorviviaEncode.EncryptClass().Encrypt(userPwd, "1");
        session["username"] = username;
        session["ip"] = GetClientIP(request);
        session["deptname"] = deptname;
        session["deptid"] = deptid;
        session["userdeptid"] = FlowHelper.GetDept(userid);

        NorviviaJWT.UserInfo user = NorviviaWebUI.GetNorviviaJWT(userid, deptid, iUsernum, username, deptname);

        // Optional login hook named in LoginDLL. It receives the Page when there is one, or the
        // JWT user otherwise. A non-empty string result becomes the error message: no token or
        // Redis entry is created, and session userid is cleared only when a Page is available.
        string sDllName = Common.GetConfig("LoginDLL");
        if (!string.IsNullOrEmpty(sDllName))
        {
            NorviviaDllUsing ydu = new NorviviaDllUsing();
            if (ydu.Parse(sDllName))
            {
                object retObj = null;
                if(p != null)
                    retObj = ydu.Invoke(new object[] { p });
                else
                    retObj = ydu.Invoke(new object[] { user });
                if (retObj != null)
                {
                    strErr = retObj.ToString();
                    if (!string.IsNullOrEmpty(strErr))
                    {
                        if (p != null) p.Session["userid"] = null;
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(strErr))
        {
            // LoginTimeout is in seconds and defaults to 24*3600 = 86400. int.TryParse writes 0 on
            // failure, so the default has to be assigned again. The same value sets the lifetime
            // of the Redis entry and of the JWT.
            int iLoginTimeout = 24 * 3600;
            if (!int.TryParse(Common.GetConfig("LoginTimeout"), out iLoginTimeout)) iLoginTimeout = 24 * 3600;

            if (Common.GetConfig("LoginOnlyOne") == "1")
            {
                LoginInfo.SetCurLoginInfoToRedis(new LoginInfo.UserInfo { strUserId = userid, strIP = session["ip"].ToString(), strSession = session.SessionID }, iLoginTimeout, true);
            }

            //设置Token
            strToken = NorviviaWebUI.SetNorviviaJWT(user, iLoginTimeout);
        }

        // On a hook error strErr carries the message and strToken stays empty. On success both are
        // empty except the token.
        return new NorviviaWebUI.CheckResult(strErr, strToken);
    }

    /// <summary>
    /// Copies the login fields into the JWT payload type. deptid here is the chosen department, not
    /// necessarily the user's own.
    /// </summary>
    private static NorviviaJWT.UserInfo GetNorviviaJWT(string userid,string deptid,int usernum,string username,string strDeptName)
    {
        NorviviaJWT.UserInfo user = new NorviviaJWT.UserInfo();
        user.UserNum = usernum;
        user.UserID = userid;
        user.UserName = username;
        user.DeptID = deptid;
        user.DeptName = strDeptName;
        return user;
    }

    /// <summary>
    /// The lifetime is passed in seconds as a double. The cookie is set on both the response and
    /// the request collection, so GetUserInfo later in the same request already sees the new token.
    /// </summary>
    private static string SetNorviviaJWT(NorviviaJWT.UserInfo user, int iLoginTimeout)
    {
        string token = NorviviaJWT.JwtHelper.CreateToken(user, iLoginTimeout * 1.0, true);
        HttpCookie cook = new HttpCookie("norvivia_jwt", token);
        HttpContext.Current.Response.Cookies.Set(cook);
        HttpContext.Current.Request.Cookies.Set(cook);
        return token;
    }

    //获得用户的责任区表
    private static List<String> GetUserRespArea(string strUser)
    {
        // Collects the responsibility-area IDs the user holds directly or through operations (the
        // SQL UNION removes duplicates between the two), then adds every descendant area. Any
        // exception is logged and the list built so far is returned. Areas reached through more
        // than one granted ancestor can appear more than once.
        List<String> respAreaList = new List<string>();
        try
        {
            Dictionary<string, List<String>> dic = new Dictionary<string, List<string>>();

            DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
            //1.先搜索该用户有权限的责任区ID
            string strSql = @"select resp_area_id from unify_priv_user_resp_rela where user_id={0}
            union
            select ro.resp_area_id from unify_priv_user_operation_rela uo
            join unify_priv_operation_resp_rela ro on uo.opt_id=ro.opt_id where uo.user_id={0}";
            // db.GetSQL places strUser into the {0} placeholders of both halves of the UNION.
            using (IDataReader dr1 = db.ExecuteReader(db.GetSQL(strSql, strUser)))
            {
                while (dr1.Read())
                {
                    respAreaList.Add(dr1[0].ToString());
                }
            }
            
            // A user with no granted area skips reading the hierarchy table entirely.
            if (respAreaList.Count == 0) return respAreaList;

            //2.再直接全部读取责任区父子层级表的数据，然后把对应的子级的责任区也加入
            strSql = "select parent_id,son_id from unify_priv_resp_area_layer";
            //根据ID查找该责任区下属子集
            using (IDataReader dr2 =db.ExecuteReader(strSql))
            {
                while (dr2.Read())
                {
                    // Builds a parent-to-children map from the whole layer table, ignoring
                    // repeated parent/child pairs.
                    string parent = dr2[0].ToString(),son = dr2[1].ToString();
                    if (dic.ContainsKey(parent))
                    {
                        if(!dic[parent].Contains(son)) dic[parent].Add(son);
                    }
                    else
                    {
                        dic.Add(parent, new List<string> { son });
                    }
                }
            }

            //3.对于新增的责任区，一直搜索它的子责任区，直到没有为止
            int iCount = respAreaList.Count;
            // iCount is captured before the loop, so only the directly granted IDs are expanded.
            // GetSonRespArea already returns each full subtree, so the appended IDs need no second
            // pass. Example: granted A, with A→B and B→C, gives A, B, C.
            for (int x = 0; x < iCount; x++)
            {
                respAreaList.AddRange(GetSonRespArea(respAreaList[x],dic));
            }
        }
        catch(Exception ex)
        {
            Log.Add("获取责任区报错：" + ex.Message + "\r\n" + ex.StackTrace);
        }
        return respAreaList;
    }

    /// <summary>
    /// Depth-first, pre-order: each child is added before its own descendants. Each level adds one
    /// recursion depth, so the layer data is assumed to contain no cycles.
    /// </summary>
    private static List<String> GetSonRespArea(string strParent,Dictionary<string,List<String>> dic)
    {
        List<String> list = new List<string>();
        if(!dic.ContainsKey(strParent))
        {
            return list;
        }

        foreach(string item in dic[strParent])
        {
            //1.先把自身放入列表
            list.Add(item);
            //2.再把子级和子级的所有子级放入
            list.AddRange(GetSonRespArea(item,dic));
        }
        return list;
    }

    /// <summary>
    /// Single sign-on from an embedding system, configured by EmbedSystem. Returns true to let the
    /// page continue, or false after writing an alert that redirects to Default.aspx and ending the
    /// response. An empty EmbedSystem turns the feature off.
    /// </summary>
    public static bool PreLogin(System.Web.UI.Page p)
    {
        string strEmbed = Common.GetConfig("EmbedSystem").Trim();
        if (string.IsNullOrEmpty(strEmbed)) return true;

        string strFlag = Pager.getRequest("flag", "").ToLower();

        string strUser = string.Empty;
        string strSql = string.Empty;
        if (string.IsNullOrEmpty(strFlag))
        {
            // Without a flag parameter, EmbedSystem is used as the name of a request header whose
            // value is the user. A missing or empty header leaves the page to the normal login.
            string[] sHeaders = HttpContext.Current.Request.Headers.GetValues(strEmbed);
            if (sHeaders == null || sHeaders.Length == 0) return true;

            strUser = System.Web.HttpUtility.UrlDecode(sHeaders[0]);
            if (string.IsNullOrEmpty(strUser)) return true;
            string sUserType = Common.GetConfig("EmbedUserType").Trim();
            // EmbedUserType "userid" matches on user ID. Any other value matches on user name.
            if (sUserType == "userid") strSql = "SELECT userid FROM dbUser WHERE userid={0}";
            else strSql = "SELECT userid FROM dbUser WHERE username={0}";
        }
        else
        {
            // With a flag, EmbedSystem is a comma list of accepted flags, compared in lower case.
            // An unknown flag is ignored, and the function returns true.
            string[] ss = strEmbed.ToLower().Split(',');
            bool bFind = false;
            foreach (string c in ss)
            {
                if (c != strFlag) continue;
                bFind = true;
                break;
            }
            if (!bFind) return true;

            strUser = System.Web.HttpUtility.UrlDecode(Pager.getRequest("userid", ""));
            if (!string.IsNullOrEmpty(strUser))
            {
                // When the session already belongs to this user, nothing is redone.
                if (Pager.getSession("userid") == strUser) return true;
                strSql = "SELECT userid FROM dbUser WHERE userid={0}";
            }
            else
            {
                strUser = System.Web.HttpUtility.UrlDecode(Pager.getRequest("username", ""));
                // Matching on the session username also requires a session userid, so a request
                // with no username does not pass just because the session holds no username
                // either.
                if (Pager.getSession("username") == strUser && !string.IsNullOrEmpty(Pager.getSession("userid"))) return true;
                strSql = "SELECT userid FROM dbUser WHERE username={0}";
            }
            // 用户须是来源系统 C.aspx 所签令牌中的用户（两系统 JwtKey 相同）
            NorviviaJWT.UserInfo userToken = NorviviaJWT.JwtHelper.CheckUserToken(Pager.getRequest("token", "")).User;
            // A missing or invalid token, or a token whose user matches neither the ID nor the
            // name, clears strUser. The request then fails with the no-user message.
            if (userToken == null || (userToken.UserID != strUser && userToken.UserName != strUser)) strUser = string.Empty;
        }

        string strErr = "";
        if (string.IsNullOrEmpty(strUser)) strErr = "没有用户信息，请重新登录！";
        else
        {
            DBAdapte.DBAdapter db = NorviviaGrid.GetUserDB();
            // The lookup always returns the userid column, so a user-name request is turned into
            // the user ID that Login expects.
            object oValue = db.GetSingleValue(DBHelper.Format(db, strSql, strUser));
            if (oValue == null || oValue == DBNull.Value) strErr = "用户[" + strUser + "]不存在，请换用户登录！";
            else
            {
                // Logs in without checking credentials. The returned message is not inspected, so
                // a hook error still leads to true.
                NorviviaWebUI.Login(p, oValue.ToString(), string.Empty, string.Empty, false);
            }
        }

        if (!string.IsNullOrEmpty(strErr))
        {
            // Response.End stops the rest of the page from running after the alert script has been
            // written.
            string strRet = JsHelper.AlertAndGo(strErr, "Default.aspx");
            p.Response.Write(strRet);
            p.Response.End();
            return false;
        }

        return true;
    }

    /// <summary>
    /// When a Page is given its session replaces sessionState. The audit record is written only
    /// when a user is in the session, with "注销登录" when p is null and "退出登录" otherwise. The JWT
    /// cookie and the Redis entry are left untouched.
    /// </summary>
    public static void Logout(System.Web.UI.Page p, System.Web.SessionState.HttpSessionState sessionState)
    {
        if (null != p) sessionState = p.Session;

        object objVal = sessionState["userid"];
        if (null != objVal)
        {
            string userid = objVal.ToString();

            UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
            ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetUserDB(), DBAdapte.AuditLog.New(DateTime.Now, ucc.GetUsername(userid), ucc.GetUserNumbyID(userid).ToString(), "用户登录", (null == p) ? "" : GetClientIP(p.Request), AuditLogLevelEnum.NORMAL, (null == p ? "注销登录" : "退出登录"), "", AuditResultEnum.SUCCESS, DBAdapte.AuditExceptLevelEnum.NORMAL));
        }

        // userid is cleared before the LogoutDLL hook runs, so the hook sees a session with no
        // user but with the other keys still present. The hook receives the session itself.
        sessionState["userid"] = null;

        string sDllName = Common.GetConfig("LogoutDLL");
        if (!string.IsNullOrEmpty(sDllName))
        {
            NorviviaDllUsing ydu = new NorviviaDllUsing();
            if (ydu.Parse(sDllName))
            {
                ydu.Invoke(new object[] { sessionState });
            }
        }

        // Clear runs after the hook, so everything the hook left in the session is removed too.
        sessionState.Clear();
    }

    public static void Logout(HttpContext httpContext)
    {
        // Same steps as the Page overload, using the session and request of the given context.
        System.Web.SessionState.HttpSessionState sessionState = httpContext.Session;
        object objVal = sessionState["userid"];
        if (null != objVal)
        {
            string userid = objVal.ToString();

            UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
            ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetUserDB(), DBAdapte.AuditLog.New(DateTime.Now, ucc.GetUsername(userid), ucc.GetUserNumbyID(userid).ToString(), "用户登录", GetClientIP(httpContext.Request), AuditLogLevelEnum.NORMAL, (null == httpContext ? "注销登录" : "退出登录"), "", AuditResultEnum.SUCCESS, DBAdapte.AuditExceptLevelEnum.NORMAL));
        }

        sessionState["userid"] = null;

        string sDllName = Common.GetConfig("LogoutDLL");
        if (!string.IsNullOrEmpty(sDllName))
        {
            NorviviaDllUsing ydu = new NorviviaDllUsing();
            if (ydu.Parse(sDllName))
            {
                ydu.Invoke(new object[] { sessionState });
            }
        }

        sessionState.Clear();
    }

    // 注销登录状态
    public static void Logout()
    {
        // Sign-out based on the JWT. GetUserInfo returns null for an invalid token and an empty
        // UserInfo when there is no cookie; the UserID test covers the second case. The audit
        // record is written only under CHECK_VERSION, and the Redis entry is removed only when
        // LoginOnlyOne is "1". The session and the cookie are not cleared here.
        NorviviaJWT.UserInfo user = NorviviaWebUI.GetUserInfo();
        if (user == null || string.IsNullOrEmpty(user.UserID)) return;

        if (Common.CHECK_VERSION)
        {
            System.Web.HttpContext p = System.Web.HttpContext.Current;
            ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetUserDB(), DBAdapte.AuditLog.New(DateTime.Now, user.UserName, user.UserNum.ToString(), "用户登录", (null == p) ? "" : GetClientIP(p.Request), AuditLogLevelEnum.NORMAL, (null == p ? "注销登录" : "退出登录"), "", AuditResultEnum.SUCCESS, DBAdapte.AuditExceptLevelEnum.NORMAL));
        }

        // 清除登录状态
        if (Common.GetConfig("LoginOnlyOne") == "1")
        {
            LoginInfo.DelLoginInfoFromRedis(user.UserID);
        }
    }

    private static int DoCheckLogin(System.Web.UI.Page p, string userid, string usernum)
    {
        // Uses the Page's objects when one is given, otherwise those of HttpContext.Current. The
        // request is what the URL match below needs.
        System.Web.HttpResponse response = null;
        System.Web.SessionState.HttpSessionState session = null;
        HttpRequest request = null;
        if (p == null)
        {
            response = System.Web.HttpContext.Current.Response;
            session = System.Web.HttpContext.Current.Session;
            request = System.Web.HttpContext.Current.Request;
        }
        else
        {
            response = p.Response;
            session = p.Session;
            request = p.Request;
        }
        // Return codes: 0 allowed, 1 no user ID, 3 page privilege denied. Without CHECK_VERSION
        // every user is allowed.
        if (null == userid) return 1;

            if (!Common.CHECK_VERSION) return 0;

        // int.Parse throws on a non-numeric usernum. The callers here pass an int converted with
        // ToString.
        NorviviaPrivHelper yph = new NorviviaPrivHelper(int.Parse(usernum), true);

        DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
        string strSql = "SELECT modulearg,modulepriv FROM tbModuleInfo where moduletype=2";
        using (System.Data.IDataReader dr = db.ExecuteReader(strSql))
        {
            while (dr.Read())
            {
                string strArg = dr[0].ToString();
                // A row matches when modulearg equals the full original URL, ignoring case, or
                // equals the path and query once IsSameUrl has trimmed leading '~' and '/'. URLs
                // with no matching row are allowed.
                if (strArg.ToLower() == request.Url.OriginalString.ToLower()|| IsSameUrl(strArg.ToLower(),request.Url.PathAndQuery.ToLower()))
                {
                    if (!yph.Judge(dr[1].ToString()))
                    {
                        return 3;
                    }
                    // Only the first matching row is judged, even if other rows carry the same
                    // URL.
                    break;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Writes a SERIOUS audit record with the requested path, then redirects to the error page with
    /// e=3. Response.End stops the request there, so code after the call in a page does not run.
    /// </summary>
    public static void AddArrogationLog(System.Web.UI.Page p,string userid)
    {
        System.Web.HttpRequest request = ((null == p) ? System.Web.HttpContext.Current.Request : p.Request);
        System.Web.HttpResponse response = (null == p) ? System.Web.HttpContext.Current.Response : p.Response;
            UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
            ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetUserDB(), DBAdapte.AuditLog.New(DateTime.Now, ucc.GetUsername(userid), ucc.GetUserNumbyID(userid).ToString(), "越权访问", GetClientIP(request), DBAdapte.AuditLogLevelEnum.SERIOUS, "地址："+request.Url.PathAndQuery, "", DBAdapte.AuditResultEnum.FAILED, DBAdapte.AuditExceptLevelEnum.MIDDLE));

            response.Redirect("~/ErrorPage.aspx?e=3");
            response.End();
    }

    /// <summary>
    /// Three outcomes: no cookie gives a new empty UserInfo, not null; a token that fails
    /// CheckUserToken gives null; a valid token gives its user. Callers that only test for null
    /// therefore treat a missing cookie as a present user with default fields.
    /// </summary>
    public static NorviviaJWT.UserInfo GetUserInfo()
    {
        if(System.Web.HttpContext.Current.Request.Cookies["norvivia_jwt"]!=null)
        {
            string strToken = System.Web.HttpContext.Current.Request.Cookies["norvivia_jwt"].Value;
            NorviviaJWT.UserCheckResult userRet = NorviviaJWT.JwtHelper.CheckUserToken(strToken);
            if(!userRet.IsSuccess)  return null;
            return userRet.User;
        }
        else
        {
            return new NorviviaJWT.UserInfo();
        }
    }

    /// <summary>
    /// Only a logged-in super user passes. A logged-in non-super user is audited as an overreach
    /// and redirected by AddArrogationLog.
    /// </summary>
    public static bool CheckAdmin(System.Web.UI.Page p)
    {
        if (!CheckLogin(p)) return false;

        NorviviaJWT.UserInfo user = NorviviaWebUI.GetUserInfo();
        if (null == user) return false;

        string userid = user.UserID;
        if (NorviviaGrid.GetUserPrivilege().CheckSuper(userid)) return true;

        AddArrogationLog(p, userid);
        return false;
    }

    /// <summary>
    /// 判断当前登录状态的正确性
    /// </summary>
    public static bool CheckLogin(System.Web.UI.Page p)
    {
        // 获得默认用户,就不再判断
        string strDefaultUser = Common.GetConfig("DefaultUser");
        // When DefaultUser is configured, every call logs that user in again without checks and
        // returns true. The password argument is only stored in the session, since bCheck is
        // false.
        if (!string.IsNullOrEmpty(strDefaultUser))
        {
            Login(p, strDefaultUser, "123$abcD", Common.GetConfig("DefaultDept"), false);
            return true;
        }

        //check login ok;
        NorviviaJWT.UserInfo user = GetUserInfo();
        
        // An invalid token returns false without an audit record. Only a failed privilege check is
        // logged as an overreach.
        if (user == null) return false;
        //DoCheck
        int iRet = DoCheckLogin(p, user.UserID, user.UserNum.ToString());
        if (0 == iRet) return true;

        string userid = user.UserID;
        AddArrogationLog(p, userid);
        return false;
    }
    #endregion
    /// <summary>
    /// Callers lower-case both URLs first. Example: "~/a.aspx?x=1" and "/a.aspx?x=1" compare equal
    /// after the leading '~' and '/' are trimmed.
    /// </summary>
    private static bool IsSameUrl(string u1,string u2)
    {
        return u1.TrimStart('~', '/') == u2.TrimStart('~', '/');
    }

    #region 引用脚本与样式
    /// <summary>
    /// Thin wrappers that register script or CSS files on the page through ClientHelper.
    /// </summary>
    public static void Include(System.Web.UI.Page p, string strFile)
    {
        ClientHelper.RegisterFileScript(p, strFile);
    }

    public static void Include(System.Web.UI.Page p, string strFile, string charset)
    {
        ClientHelper.RegisterFileScript(p, strFile, charset);
    }

    public static void IncludeCss(System.Web.UI.Page p, string strFile)
    {
        ClientHelper.RegisterCssFile(p, strFile);
    }

    /// <summary>
    /// Unless the request carries allowbusy, the waiting markup from WaitForBusy.inc is written and
    /// flushed at once, so the browser shows it while the page is still being built. The script
    /// added at pEnd calls finishWait when the rest of the page arrives, which is why it goes in
    /// before the flush.
    /// </summary>
    public static void ShowWaiting(System.Web.UI.Control pStart, System.Web.UI.Control pEnd)
    {
        System.Web.UI.Page p = pStart.Page;
        if (string.IsNullOrEmpty(p.Request["allowbusy"]))
        {
            System.Web.UI.HtmlControls.HtmlGenericControl hc = new System.Web.UI.HtmlControls.HtmlGenericControl();
            hc.InnerHtml = "<script type=\"text/javascript\">\r\nif (typeof finishWait != \"undefined\") finishWait();\r\n</script>";
            pEnd.Controls.Add(hc);

            p.Response.Write(System.IO.File.ReadAllText(p.Server.MapPath("~/conn/incfile/WaitForBusy.inc")));
            p.Response.Flush();
        }
    }
    #endregion

    #region 服务器与客户端IP
    /// <summary>
    /// Server and client IP lookups delegate to WebUIHelper. The overloads without a request use
    /// HttpContext.Current.
    /// </summary>
    public static string GetServerIP()
    {
        return WebUIHelper.GetServerIP(System.Web.HttpContext.Current.Request);
    }

    public static string GetClientIP()
    {
        return GetClientIP(System.Web.HttpContext.Current.Request);
    }

    public static string GetClientIP(System.Web.HttpRequest request)
    {
        return WebUIHelper.GetClientIP(request);
    }
    #endregion

    #region 示意图设置
    /// <summary>
    /// Emits the script once per page, guarded by the SketchSetting key. It sets
    /// m_GraphConfig.IsNeedViewScheme to true only when SketchScheme is "1".
    /// </summary>
    public static void RegisterGraphSketch(System.Web.UI.Page p)
    {
        string sKey = "SketchSetting";
        if (!p.ClientScript.IsClientScriptBlockRegistered(sKey))
        {
            string sJs = "m_GraphConfig.IsNeedViewScheme = " + (Common.GetConfig("SketchScheme") == "1" ? "true" : "false") + ";";
            p.ClientScript.RegisterClientScriptBlock(p.GetType(), sKey, sJs, true);
        }
    }
    #endregion

    #region AjaxPro方法
    /// <summary>
    /// HttpSessionStateRequirement.Read gives read-only session access, enough to fetch the stored
    /// tree.
    /// </summary>
    [AjaxPro.AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray GetLazyScript(object nodekey)
    {
        // nodekey 为“树的ClientID,文件夹值”：答该文件夹的下级文件夹（仍懒加载）和项目，取自页面存于会话的树（Tree.ascx）
        JavaScriptArray arr = new JavaScriptArray();
        // nodekey has the form "treeClientID,folderValue". Example: "tv1,42" loads the session
        // entry "tv1Tree" with folder key "42". A key with no comma makes Remove(-1) throw.
        string strKey = nodekey.ToString();
        NorviviaTreeControl t = (NorviviaTreeControl)HttpContext.Current.Session[strKey.Remove(strKey.IndexOf(',')) + "Tree"];
        strKey = strKey.Substring(strKey.IndexOf(',') + 1);
        // Without a SelfRelaCol the folder value itself is the parent reference. Otherwise the
        // value is read from that column of the folder's row, which must exist because Rows[0] is
        // read.
        string strRef = t.FSource.SelfRelaCol == "" ? strKey : t.FSource.GetDataTable(t.FSource.ValueCol, strKey).Rows[0][t.FSource.SelfRelaCol].ToString();
        // Pass 0 returns subfolders from FSource through SelfRela; they are marked lazy and use
        // FolderUrl. Pass 1 returns items from SSource through RelaColName, keyed by the folder
        // value, and uses FileUrl. A pass whose column name is empty is skipped.
        for (int i = 0; i < 2; i++)
        {
            TreeSource src = i == 0 ? t.FSource : t.SSource;
            string strCol = i == 0 ? src.SelfRela : t.RelaColName;
            string strUrl = i == 0 ? t.FolderUrl : t.FileUrl;
            if (strCol == "")
                continue;
            foreach (DataRow dr in src.GetDataTable(strCol, i == 0 ? strRef : strKey).Rows)
            {
                string strValue = dr[src.ValueCol].ToString();
                arr.Add(new
                {
                    nodekey = strValue,
                    allowrepeat = true,
                    name = dr[src.NameCol].ToString(),
                    icon = src.ImageCol == "" ? "" : dr[src.ImageCol].ToString(),
                    lazy = i == 0,
                    url = strUrl == "" ? "" : strUrl + Uri.EscapeDataString(strValue)
                });
            }
        }
        return arr;
    }
    #endregion

    //扫描一段时间未登录的账号，标记为休眠账户
    public static bool ScanUser(string month)
    {
        // Marks accounts as dormant. Every usertype-1 user with no audit-log entry after now minus
        // the given months is set to userType 2, with activetime set to now. The scan itself is
        // audited first. Convert.ToInt32 throws on a non-numeric month, and the method returns
        // true whenever it completes.
        DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain");

        //账号休眠后需要在日志里面写执行记录
        int iMonth = Convert.ToInt32(month);
        ExtensionFunction.ExAddAuditLog(db, DBAdapte.AuditLog.NewSystem("系统配置", "账号休眠扫描设置：" + iMonth + "个月"));

        //获得扫描配置月数
        DateTime now = DateTime.Now;//获取当前时间
        // Example: month "3" gives a cutoff three months before the current time. Activity is
        // judged against this cutoff.
        DateTime minTime = now.AddMonths(-iMonth);

        //搜索超过限制时间没有登录的用户账号
        DBAdapte.DBAdapter db1 = NorviviaGrid.GetUserDB();
        List<string> delUsers = new List<string>();
        string strSql = "SELECT usernum FROM dbUser where usertype=1";

        using (System.Data.IDataReader dr = db1.ExecuteReader(strSql, minTime))
        {
            while (dr.Read()) delUsers.Add(dr[0].ToString());
        }

        //从日志库中搜索所有用户在当前时间段有登录记录的，从指定账号中过滤
        UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
        //搜索这一阶段有记录的
        strSql = "SELECT DISTINCT logusernum FROM tbUserAuditLog WHERE logtime>{0}";
        // Any user number with audit activity after the cutoff is removed from the candidates. The
        // comparison is on the string forms of usernum and logusernum.
        using (System.Data.IDataReader dr = db.ExecuteReader(strSql, minTime))
        {
            while (dr.Read())
            {
                string userNum = dr[0].ToString();
                delUsers.Remove(userNum);
            }
        }

        // 服务器中对指定账号进行标记
        strSql = "UPDATE dbUser SET userType = 2,activetime={1} WHERE usernum ={0} ";
        string sNow = now.ToString("yyyy-MM-dd HH:mm:ss");

        List<string> sqlists = new List<string>();
        for (int i = 0; i < delUsers.Count; i++)
        {
            sqlists.Add(db1.GetSQL(strSql, delUsers[i], sNow));
        }

        // Updates are sent in batches of 200 statements. When no candidate remains, nothing is
        // sent.
        if (sqlists.Count > 0) db1.ExecuteHugeCommands(sqlists, 200);

        return true;
    }

    /// <summary>
    /// 检查跨域访问
    /// </summary>
    /// <param name="request"></param>
    /// <param name="reponse"></param>
    public static void CheckAcrossOrigin(HttpRequest request,HttpResponse reponse)
    {
        // When IPMacConfig accepts the Origin under rule set 3, CORS headers are added and the
        // request is logged and audited. Otherwise only an abnormal-request audit record is
        // written and no CORS header is sent, so browsers refuse the cross-origin response.
        // Exceptions are logged and not rethrown.
        string strOrigin = request.Headers["Origin"];
        try
        {
            DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
            if (IPMacConfig.IsMeetOrigin(db, 3, strOrigin))
            {
                //添加相应的头部设置
                reponse.AppendHeader("Access-Control-Allow-Origin", string.IsNullOrEmpty(strOrigin) ? "*" : strOrigin);
                string strRequestHeader = request.Headers["Access-Control-Request-Headers"];
                reponse.AppendHeader("Access-Control-Allow-Headers", string.IsNullOrEmpty(strRequestHeader) ? "*" : strRequestHeader);
                reponse.AppendHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
                //添加跨域记录与审计日志
                Log.Add("CrossApplication:" + strOrigin + request.Url?.ToString());
                ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain"), DBAdapte.AuditLog.NewSystem("跨域请求", string.Format("【请求来源】{0}", strOrigin)));
            }
            else
            {
                //添加异常跨域记录
                ExtensionFunction.ExSaveAuditLog(NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain"), DBAdapte.AuditLog.NewSystem("异常跨域请求", string.Format("【请求来源】{0}", strOrigin)));
            }
        }
        catch(Exception ex)
        {
            Log.Add("CrossApplication-error:" + strOrigin + request.Url?.ToString() + "\r\n报错信息："+ ex.Message + "\r\n" + ex.StackTrace);
        }
    }

    #region 读取左侧菜单
    /// <summary>
    /// 读取左侧菜单
    /// </summary>
    /// <returns></returns>
    public static List<List<String>> LoadMenu()
    {
        // An invalid token gives an empty menu. All modules are loaded, combined into one tree,
        // and filtered by the user's privileges through GetRootModule.
        NorviviaJWT.UserInfo user = NorviviaWebUI.GetUserInfo();
        if(user == null) return new List<List<string>>();
        List<List<String>> menus = new List<List<string>>();
        NorviviaPrivHelper yph = new NorviviaPrivHelper(user.UserNum, Common.CHECK_VERSION);

        //判断当前权限是否符合菜单权限
        DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
        List<NorviviaModule.ModuleInfo> modules = NorviviaModule.GetAllModuleInfo(db);
        //当前菜单先变成树状
        NorviviaModule.ModuleInfo miRoot = NorviviaModule.CombineModuleTree(modules);

        return GetRootModule(miRoot, db, yph, user.UserNum);
    }

    /// <summary>
    /// A node that fails Judge drops its whole subtree, and a named node adds itself first. The
    /// parent's type decides how children are handled. A module parent recurses into each permitted
    /// child, so the output is in pre-order. A page parent adds its permitted children without
    /// descending further. Page-list and flow parents add no children.
    /// </summary>
    private static List<List<string>> GetRootModule(NorviviaModule.ModuleInfo miRoot, DBAdapte.DBAdapter db, NorviviaPrivHelper helper, int nUserNum)
    {
        List<List<String>> result = new List<List<string>>();
        //判断模块权限
        if (!helper.Judge(miRoot._priv)) return result;

        //把自己返回回去
        if (!string.IsNullOrEmpty(miRoot._name)) result.Add(NorviviaWebUI.GetMenuData(miRoot));

        //判断是否含有子级
        List<NorviviaModule.ModuleInfo> list = miRoot.lstSub;
        foreach (NorviviaModule.ModuleInfo item in list)
        {
            //判断模块权限
            if (!helper.Judge(item._priv)) continue;
            switch (miRoot._type)
            {
                case NorviviaModule.eModuleType.eModule:
                    result.AddRange(GetRootModule(item, db, helper, nUserNum));
                    break;
                case NorviviaModule.eModuleType.ePage:
                    result.Add(NorviviaWebUI.GetMenuData(item));
                    break;
                case NorviviaModule.eModuleType.ePageList:
                    break;
                case NorviviaModule.eModuleType.eFlow:
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Ten fields in fixed positions: ID, name, numeric type, an empty fourth field, argument,
    /// parent ID ("" when 0), index, and three image names. The client reads them by position.
    /// </summary>
    private static List<String> GetMenuData(NorviviaModule.ModuleInfo info)
    {
        return new List<string>() { info._id.ToString(), info._name, ((int)info._type).ToString(), "", info._arg, info._pid == 0 ? "" : info._pid.ToString(), info._idx.ToString(), info._img, info._img_hover, info._img_select };
    }
    #endregion
}
