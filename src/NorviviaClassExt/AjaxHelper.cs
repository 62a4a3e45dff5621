/*
 * Wraps server calls for AjaxPro into a two-item array holding a success flag and then either the
 * value or a message. It also supplies the client script that reads that array. For write calls,
 * the request's database manager is committed after the call returns and disposed when the call
 * throws.
 */
using System;
using System.Web.UI;
using AjaxPro;
using SolteTec;

namespace NorviviaClassExt
{
    /// <summary>
    /// Ajax方法的返回包：[true, 值] 或 [false, 错误信息]，客户端用GetBkData(r).check()/.value读
    /// </summary>
    public static class AjaxHelper
    {
        /// <summary>
        /// check() alerts the message and returns false when the flag is false. DoBkDataTimeOut
        /// alerts a communication failure.
        /// </summary>
        private const string CheckScript =
            "function GetBkData(r){return {value:r[1],check:function(){if(!r[0])alert(r[1]);return r[0];}};}" +
            "function DoBkDataTimeOut(){alert('与服务器通讯失败，请稍后重试！');}";

        /// <summary>
        /// ListEditPage的调用都是写操作
        /// </summary>
        public static JavaScriptArray Execute(GetFunc<object> f)
        {
            // Defaults: a write call, with the exception message shown on failure.
            return Execute(f, null, true);
        }

        /// <summary>
        /// 运行f并打包结果；bWrite为写操作：成功时提交本次请求的数据库管理器，失败时回滚。
        /// strErr不为空时，失败显示它而不是异常信息
        /// </summary>
        public static JavaScriptArray Execute(GetFunc<object> f, string strErr, bool bWrite)
        {
            JavaScriptArray arrReturn = new JavaScriptArray();
            try
            {
                object o = f();
                // The commit runs inside the try, so a failing commit is also reported as [false,
                // message] and leads to the dispose.
                if (bWrite) NorviviaGrid.GetCurrDBManager().CommitTransaction();
                arrReturn.Add(true);
                arrReturn.Add(o);
            }
            catch (Exception ex)
            {
                // 写操作失败不提交：释放管理器，未提交的事务随连接关闭回滚
                if (bWrite) NorviviaGrid.GetCurrDBManager().Dispose();
                ExceptHelper.Log(ex);
                arrReturn.Add(false);
                arrReturn.Add(string.IsNullOrEmpty(strErr) ? ex.Message : strErr);
            }
            return arrReturn;
        }

        /// <summary>
        /// 注册客户端读返回包的GetBkData和DoBkDataTimeOut，每页一次
        /// </summary>
        public static void RegisterCheckScript(Page p, string s)
        {
            // Registering under a fixed type and key means repeated calls emit the script once per
            // page.
            p.ClientScript.RegisterClientScriptBlock(typeof(AjaxHelper), "BkData", CheckScript, true);
        }
    }
}
