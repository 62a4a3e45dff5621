/*
 * Adds script and stylesheet references and inline scripts to ASP.NET pages, with small helpers
 * for IP addresses, alert-then-navigate script and password strength. Each registration uses the
 * ClientHelper type and the URL as its key, so a repeat registration of the same URL through the
 * same method is ignored.
 */
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;

namespace WebUsing
{
    /// <summary>
    /// 页面脚本、样式的注册。同一文件只注册一次。
    /// </summary>
    public static class ClientHelper
    {
        public static void RegisterFileScript(this Page p, string strUrl)
        {
            p.ClientScript.RegisterClientScriptInclude(typeof(ClientHelper), strUrl, strUrl);
        }

        public static void RegisterFileScript(this Page p, string strUrl, string strCharset)
        {
            p.ClientScript.RegisterClientScriptBlock(typeof(ClientHelper), strUrl,
                "<script type=\"text/javascript\" src=\"" + strUrl + "\" charset=\"" + strCharset + "\"></script>\r\n", false);
        }

        public static void RegisterCssFile(Page p, string strUrl)
        {
            p.ClientScript.RegisterClientScriptBlock(typeof(ClientHelper), strUrl,
                "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + strUrl + "\" />\r\n", false);
        }

        /// <summary>
        /// 转义为 javascript 双引号串的内容
        /// </summary>
        public static string GetClientScript(string str)
        {
            return HttpUtility.JavaScriptStringEncode(str);
        }

        public static string GetScriptString(string strJs)
        {
            return "<script type=\"text/javascript\">\r\n" + strJs + "\r\n</script>\r\n";
        }
    }

    public static class WebUIHelper
    {
        public static string GetServerIP(HttpRequest request)
        {
            // LOCAL_ADDR is the server address the request arrived on, which can differ between
            // requests on a server with several addresses.
            return request.ServerVariables["LOCAL_ADDR"];
        }

        public static string GetClientIP(HttpRequest request)
        {
            // UserHostAddress is the direct peer, so behind a proxy it is the proxy's address.
            return request.UserHostAddress;
        }
    }

    public static class JsHelper
    {
        /// <summary>
        /// 提示后转到 strUrl 的脚本
        /// </summary>
        public static string AlertAndGo(string strMsg, string strUrl)
        {
            // Message and URL are both escaped for a JavaScript double-quoted string, so quotes or
            // line breaks in them cannot end the string early.
            return ClientHelper.GetScriptString("alert(\"" + ClientHelper.GetClientScript(strMsg) + "\");location.href=\"" + ClientHelper.GetClientScript(strUrl) + "\";");
        }
    }

    public static class NorviviaRegExp
    {
        /// <summary>
        /// 强密码：至少8位，含大写、小写字母、数字和其他字符
        /// </summary>
        public static bool IsPassword(string strPwd)
        {
            // Each lookahead requires its class somewhere in the string, and .{8,} counts
            // characters of any kind. "Abcdef1!" passes, while "abcdef1!" fails for lack of an
            // uppercase letter. A null string throws.
            return Regex.IsMatch(strPwd, "^(?=.*[0-9])(?=.*[a-z])(?=.*[A-Z])(?=.*[^0-9a-zA-Z]).{8,}$");
        }
    }
}
