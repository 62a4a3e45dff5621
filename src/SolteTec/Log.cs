/*
 * Appends timestamped lines to a per-day file under the application's Log folder, and turns
 * exceptions into messages fit for users. LogMsg writes the full exception text through Log.Add.
 * It then returns the exception's own message only for CanSeeExcept, and a fixed generic text
 * otherwise.
 */
using System;
using System.IO;

namespace SolteTec
{
    /// <summary>
    /// 诊断日志，写到站点 Log/yyyyMMdd.log
    /// </summary>
    public static class Log
    {
        private static readonly object objLock = new object();

        public static void Add(string strMsg)
        {
            try
            {
                string strDir = AppDomain.CurrentDomain.BaseDirectory + "Log/";
                // The lock keeps concurrent requests in this process from colliding on the file.
                // Any failure inside the try, including I/O, is swallowed, so Add does not throw
                // to its caller.
                lock (objLock)
                {
                    Directory.CreateDirectory(strDir);
                    File.AppendAllText(strDir + DateTime.Now.ToString("yyyyMMdd") + ".log",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + strMsg + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// 消息可以给用户看的异常
    /// </summary>
    public class CanSeeExcept : Exception
    {
        public CanSeeExcept(string strMsg)
            : base(strMsg)
        {
        }
    }

    public static class ExceptHelper
    {
        public static void Log(Exception ex)
        {
            SolteTec.Log.Add(ex.ToString());
        }

        /// <summary>
        /// 记录异常，返回给用户看的消息
        /// </summary>
        public static string LogMsg(Exception ex)
        {
            Log(ex);
            return ex is CanSeeExcept ? ex.Message : "系统错误，请与管理员联系";
        }
    }
}
