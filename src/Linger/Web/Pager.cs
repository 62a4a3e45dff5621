/*
 * Static helpers for the current HTTP request: the site root path, request values with a default,
 * and session values as text.
 */
using System.Web;

namespace Linger.Web
{
    public static class Pager
    {
        /// <summary>
        /// 站点虚拟根路径，根目录时为空串
        /// </summary>
        public static string WebPath
        {
            // "/" gives "" and "/app" gives "/app", so WebPath + "/page" works in both cases.
            get { return HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/'); }
        }

        public static string getRequest(string strName, string strDef)
        {
            string str = HttpContext.Current.Request[strName];
            // Request[...] searches the query string, form, cookies and server variables. Only an
            // absent name gives the default.
            return str == null ? strDef : str;
        }

        public static string getSession(string strName)
        {
            object o = HttpContext.Current.Session[strName];
            return o == null ? null : o.ToString();
        }
    }
}
