/*
 * Fakes ASP.NET requests for tests by overriding SimpleWorkerRequest. Open wraps a TestWeb in an
 * HttpContext, attaches an in-process session built on the Client's SessionID and Items, and makes
 * it HttpContext.Current. Run processes a Page on such a context, and Flush copies the response
 * cookies back into the Client so the next Open sends them as its Cookie header. Response headers
 * are caught by the send overrides and read through Sent. TestConfig changes Config/Config.xml
 * values through Common.SetConfig and puts the old file text back on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI;

namespace Norvivia.Tests
{
    /// <summary>
    /// A current request of the site: client address, headers (cookies among them), an optional form post,
    /// and a session kept across the requests of one Client; response headers are recorded on flush.
    /// </summary>
    public class TestWeb : SimpleWorkerRequest
    {
        /// <summary>
        /// Per-browser state carried from one request to the next; SessionID is the first 24 hex
        /// characters of a new GUID.
        /// </summary>
        public class Client
        {
            public string IP = "10.0.0.1";
            public string SessionID = Guid.NewGuid().ToString("N").Substring(0, 24);
            public SessionStateItemCollection Items = new SessionStateItemCollection();
            public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        }

        /// <summary>
        /// Case-insensitive, so a header given to Open as "content-type" replaces the one the
        /// constructor set rather than adding a second entry.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> SentHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Client client;
        private readonly StringWriter output;
        private readonly byte[] arrBody;

        /// <summary>
        /// Host is always set. A non-null strForm makes the request a POST whose body is its UTF-8
        /// bytes, with the matching Content-Length. The client's cookies are joined as "a=1; b=2";
        /// with no cookies, no Cookie header is added.
        /// </summary>
        private TestWeb(string strPage, string strQuery, Client c, string strForm, StringWriter sw)
            : base(strPage, strQuery, sw)
        {
            output = sw;
            client = c;
            Headers["Host"] = "127.0.0.1";
            if (strForm != null)
            {
                arrBody = Encoding.UTF8.GetBytes(strForm);
                Headers["Content-Type"] = "application/x-www-form-urlencoded";
                Headers["Content-Length"] = arrBody.Length.ToString();
            }
            List<string> lst = new List<string>();
            foreach (KeyValuePair<string, string> kv in c.Cookies) lst.Add(kv.Key + "=" + kv.Value);
            if (lst.Count > 0) Headers["Cookie"] = string.Join("; ", lst);
        }

        // headers are "Name: value" strings
        public static HttpContext Open(Client c, string strPage, string strQuery = "", string strForm = null, params string[] arrHeader)
        {
            TestSite.Init();
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            TestWeb wr = new TestWeb(strPage, strQuery, c, strForm, new StringWriter());
            // Each header string is split at its first ':' and the value is trimmed; a string
            // without ':' makes IndexOf return -1 and Substring throw.
            foreach (string s in arrHeader) wr.Headers[s.Substring(0, s.IndexOf(':'))] = s.Substring(s.IndexOf(':') + 1).Trim();
            HttpContext ctx = new HttpContext(wr);
            // Reuses the Client's Items, so session values set in one request are seen by the next
            // request of the same Client; 20-minute timeout, not marked as new, not read-only.
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer(c.SessionID, c.Items,
                new HttpStaticObjectsCollection(), 20, false, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = ctx;
            // Kept in Items so that Flush and Sent can reach this worker request again from
            // HttpContext.Current.
            ctx.Items["TestWeb"] = wr;
            return ctx;
        }

        // processes p on a new current request
        public static T Run<T>(T p, Client c, string strPage, string strQuery = "", string strForm = null, params string[] arrHeader) where T : Page
        {
            HttpContext ctx = Open(c, strPage, strQuery, strForm, arrHeader);
            // The handler is set before ProcessRequest so code reading ctx.Handler during
            // processing finds the page.
            ctx.Handler = p;
            p.ProcessRequest(ctx);
            return p;
        }

        // flushes the current response, keeps its cookies in the client and returns its body so far
        public static string Flush(Client c)
        {
            HttpContext ctx = HttpContext.Current;
            HttpCookieCollection cookies = ctx.Response.Cookies;
            // Cookies are copied before the flush. A response cookie overwrites the client's value
            // of the same name, so a cleared cookie stays as an empty value instead of being
            // removed.
            foreach (string strName in cookies.AllKeys) c.Cookies[strName] = cookies[strName].Value;
            ctx.Response.Flush();
            // The writer is the one given to the base constructor, so this returns all output
            // written so far, not only what this flush added.
            return ((TestWeb)ctx.Items["TestWeb"]).output.ToString();
        }

        public static Dictionary<string, string> Sent
        {
            get { return ((TestWeb)HttpContext.Current.Items["TestWeb"]).SentHeaders; }
        }

        public override string GetRemoteAddress() { return client.IP; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        /// <summary>
        /// The verb follows from whether a form body was given.
        /// </summary>
        public override string GetHttpVerbName() { return arrBody == null ? "GET" : "POST"; }
        public override byte[] GetPreloadedEntityBody() { return arrBody; }
        /// <summary>
        /// The whole body is preloaded, so the runtime never asks for more; for a GET the body is
        /// null.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        /// <summary>
        /// The runtime's header index is turned into its name and looked up; a header that is not
        /// set gives null.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            string s;
            return Headers.TryGetValue(GetKnownRequestHeaderName(index), out s) ? s : null;
        }

        /// <summary>
        /// Headers with no known index (negative result) are passed as name/value pairs, so custom
        /// headers given to Open still reach the request.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> lst = new List<string[]>();
            foreach (KeyValuePair<string, string> kv in Headers)
                if (GetKnownRequestHeaderIndex(kv.Key) < 0) lst.Add(new[] { kv.Key, kv.Value });
            return lst.ToArray();
        }

        /// <summary>
        /// Known and unknown response headers share one dictionary keyed by name; a later value
        /// replaces an earlier one.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { SentHeaders[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { SentHeaders[name] = value; }
    }
}

namespace Norvivia.Tests
{
    /// <summary>
    /// Sets Config/Config.xml values (node, value pairs) until disposed, then restores the file
    /// </summary>
    public class TestConfig : IDisposable
    {
        private readonly string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config/Config.xml");
        private readonly string strOld;

        public TestConfig(params string[] arr)
        {
            TestSite.Init();
            // The whole file text is saved before any change, so Dispose restores it exactly,
            // whatever SetConfig wrote.
            strOld = File.ReadAllText(strFile);
            // Arguments are read in node/value pairs; an odd count makes arr[i + 1] run past the
            // end and throw.
            for (int i = 0; i < arr.Length; i += 2) Common.SetConfig(arr[i], arr[i + 1]);
        }

        public void Dispose()
        {
            File.WriteAllText(strFile, strOld);
        }
    }
}
