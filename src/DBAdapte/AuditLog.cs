/*
 * Builds immutable audit records whose ten fields line up with the columns that
 * DBAdapter.AddAuditLog inserts into tbUserAuditLog. Every setter is private, so New is the only
 * way to fill a record, and it copies each argument as given. The NewSystem overloads also supply
 * an empty user number, empty extra text, and normal level and exception level. Their address
 * lookup tolerates the absence of a request, so they can be called off a web request thread.
 */
using System;
using System.Web;

namespace DBAdapte
{
    /// <summary>
    /// Each value is stored as its integer, because DBAdapter.ParamValue binds enums through
    /// Convert.ToInt32, so renumbering these changes the meaning of rows already written; the same
    /// holds for the two enums below.
    /// </summary>
    public enum AuditLogLevelEnum
    {
        NORMAL = 0,
        SERIOUS = 1,
    }

    public enum AuditResultEnum
    {
        FAILED = 0,
        SUCCESS = 1,
    }

    public enum AuditExceptLevelEnum
    {
        NORMAL = 0,
        MIDDLE = 1,
    }

    /// <summary>
    /// 审计日志，一条对应 tbUserAuditLog 的一行
    /// </summary>
    public class AuditLog
    {
        public DateTime Time { get; private set; }
        public string UserName { get; private set; }
        public string UserNum { get; private set; }
        public string LogType { get; private set; }
        public string ClientIP { get; private set; }
        public AuditLogLevelEnum Level { get; private set; }
        public string Content { get; private set; }
        public string Extra { get; private set; }
        public AuditResultEnum Result { get; private set; }
        public AuditExceptLevelEnum ExceptLevel { get; private set; }

        public static AuditLog New(DateTime time, string strUserName, string strUserNum, string strLogType, string strClientIP, AuditLogLevelEnum level, string strContent, string strExtra, AuditResultEnum result, AuditExceptLevelEnum exceptLevel)
        {
            AuditLog alog = new AuditLog();
            alog.Time = time;
            alog.UserName = strUserName;
            alog.UserNum = strUserNum;
            alog.LogType = strLogType;
            alog.ClientIP = strClientIP;
            alog.Level = level;
            alog.Content = strContent;
            alog.Extra = strExtra;
            alog.Result = result;
            alog.ExceptLevel = exceptLevel;
            return alog;
        }

        /// <summary>
        /// 系统日志：当前时间，用户为“系统”，地址取当前请求的客户端地址
        /// </summary>
        public static AuditLog NewSystem(string strLogType, string strContent)
        {
            // This shorter overload always records the entry as a success.
            return NewSystem(strLogType, strContent, true);
        }

        /// <param name="bSuccess">false 记为失败</param>
        public static AuditLog NewSystem(string strLogType, string strContent, bool bSuccess)
        {
            HttpContext ctx = HttpContext.Current;
            // Without an HttpContext the address is an empty string instead of a null dereference.
            string strIP = ctx != null ? ctx.Request.UserHostAddress : string.Empty;
            return New(DateTime.Now, "系统", string.Empty, strLogType, strIP, AuditLogLevelEnum.NORMAL, strContent, string.Empty,
                bSuccess ? AuditResultEnum.SUCCESS : AuditResultEnum.FAILED, AuditExceptLevelEnum.NORMAL);
        }
    }
}
