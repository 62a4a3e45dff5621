// Stand-in for the third-party AjaxPro library: registers a type's client proxy script on the page.
using System;
using System.Web;
using System.Web.UI;

namespace AjaxPro
{
    /// <summary>
    /// Ajax代理脚本注册
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// 把类型t的代理脚本（/ajaxpro/类型,程序集.ashx）放到当前页面上，同一页面只放一次
        /// </summary>
        public static void RegisterTypeForAjax(Type t)
        {
            Page p = (Page)HttpContext.Current.Handler;
            string strUrl = "/ajaxpro/" + t.FullName + "," + t.Assembly.GetName().Name + ".ashx";
            p.ClientScript.RegisterClientScriptInclude(typeof(Utility), strUrl, strUrl);
        }
    }
}
