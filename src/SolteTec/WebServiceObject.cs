/*
 * Calls an ASP.NET .asmx web method over SOAP 1.1 without a generated proxy. OpenWeb sets the base
 * address. Each Invoke downloads the WSDL and takes its target namespace and the element names
 * declared for the method's request. It then builds the envelope, posts it, and returns the text
 * of the <method>Result element. Each call makes two HTTP requests, because the WSDL is fetched
 * every time.
 */
using System;
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace SolteTec
{
    /// <summary>
    /// 调用 .asmx 网络服务的方法（SOAP 1.1）；参数名与命名空间取自服务的 WSDL
    /// </summary>
    public class WebServiceObject
    {
        private string strBaseUrl = "";

        /// <summary>
        /// 服务所在站点地址，如 http://127.0.0.1:8080/
        /// </summary>
        public void OpenWeb(string strUrl)
        {
            strBaseUrl = strUrl.TrimEnd('/') + "/";
        }

        /// <summary>
        /// 调用 service.asmx 的 method，返回结果文本（无返回值时为 null）
        /// </summary>
        public object Invoke(string strService, string strMethod, params object[] args)
        {
            string strUrl = strBaseUrl + strService + ".asmx";
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                XmlDocument wsdl = new XmlDocument();
                wsdl.LoadXml(wc.DownloadString(strUrl + "?WSDL"));
                string strNs = wsdl.DocumentElement.GetAttribute("targetNamespace");
                XmlNodeList lstParam = wsdl.SelectNodes("//*[local-name()='schema']/*[local-name()='element'][@name='" + strMethod + "']//*[local-name()='element']");

                StringBuilder sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>");
                sb.AppendFormat("<{0} xmlns=\"{1}\">", strMethod, strNs);
                // Arguments pair with WSDL parameter elements by position. Surplus arguments are
                // dropped and missing ones are left out, so three arguments to a two-parameter
                // method send only the first two.
                for (int i = 0; i < args.Length && i < lstParam.Count; i++)
                {
                    string strName = ((XmlElement)lstParam[i]).GetAttribute("name");
                    // Values are formatted with the invariant culture and XML-escaped, so 1.5 is
                    // sent as "1.5" and "<" as "&lt;".
                    sb.AppendFormat("<{0}>{1}</{0}>", strName, SecurityElement.Escape(Convert.ToString(args[i], CultureInfo.InvariantCulture)));
                }
                sb.AppendFormat("</{0}></soap:Body></soap:Envelope>", strMethod);

                wc.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                // SOAPAction is the namespace without its trailing slash, a slash, and the method,
                // in quotes: namespace "urn:x/" and method Add give "urn:x/Add".
                wc.Headers["SOAPAction"] = "\"" + strNs.TrimEnd('/') + "/" + strMethod + "\"";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(wc.UploadString(strUrl, sb.ToString()));
                XmlNode nd = doc.SelectSingleNode("//*[local-name()='" + strMethod + "Result']");
                return nd == null ? null : nd.InnerText;
            }
        }
    }
}
