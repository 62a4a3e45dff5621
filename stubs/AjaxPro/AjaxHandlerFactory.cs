// Stand-in for the third-party AjaxPro library: the handler behind /ajaxpro/<Type>,<Assembly>.ashx.
// GET (no X-AjaxPro-Method header): the client proxy script of the type.
// POST with header X-AjaxPro-Method: <name> and a JSON array of arguments: calls that [AjaxMethod]
// method and answers its result as JSON (HTTP 500 with the message when the call throws).
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AjaxPro
{
    public class AjaxHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            Type t = FindType(Path.GetFileNameWithoutExtension(context.Request.FilePath));
            if (t == null) throw new HttpException(404, "Ajax type not found");
            string strMethod = context.Request.Headers["X-AjaxPro-Method"];
            if (string.IsNullOrEmpty(strMethod)) return new AjaxHandler(t, null);

            MethodInfo mi = t.GetMethod(strMethod, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            AjaxMethodAttribute attr = mi == null ? null : (AjaxMethodAttribute)Attribute.GetCustomAttribute(mi, typeof(AjaxMethodAttribute));
            if (attr == null) throw new HttpException(404, "Ajax method not found");
            // The session the attribute asks for decides which marker interface the handler carries.
            if (attr.RequireSessionState == HttpSessionStateRequirement.ReadWrite) return new AjaxWriteHandler(t, mi);
            if (attr.RequireSessionState == HttpSessionStateRequirement.Read) return new AjaxReadHandler(t, mi);
            return new AjaxHandler(t, mi);
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }

        // "Full.Type.Name,AssemblyName": a loaded assembly first (compiled pages), then by name.
        private static Type FindType(string strName)
        {
            int n = strName.LastIndexOf(',');
            if (n < 0) return null;
            string strType = strName.Substring(0, n);
            string strAsm = strName.Substring(n + 1);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != strAsm) continue;
                Type t = a.GetType(strType);
                if (t != null) return t;
            }
            return Type.GetType(strType + ", " + strAsm);
        }
    }

    internal class AjaxReadHandler : AjaxHandler, IReadOnlySessionState
    {
        public AjaxReadHandler(Type t, MethodInfo mi) : base(t, mi) { }
    }

    internal class AjaxWriteHandler : AjaxHandler, IRequiresSessionState
    {
        public AjaxWriteHandler(Type t, MethodInfo mi) : base(t, mi) { }
    }

    internal class AjaxHandler : IHttpHandler
    {
        /// <summary>
        /// The proxy functions here always make a synchronous request and return the parsed result
        /// itself. AjaxPro's own proxies also accept a trailing callback for asynchronous calls.
        /// Here such a callback just becomes a JSON null in the argument array.
        /// </summary>
        private const string CoreScript =
            "function AjaxPro_call(u,m,a){var x=new XMLHttpRequest();x.open('POST',u,false);" +
            "x.setRequestHeader('X-AjaxPro-Method',m);x.setRequestHeader('Content-Type','application/json; charset=utf-8');" +
            "x.send(JSON.stringify(Array.prototype.slice.call(a)));" +
            "if(x.status!=200)throw new Error(x.responseText);return JSON.parse(x.responseText);}\n" +
            "function AjaxPro_type(n,o){var p=n.split('.'),w=window;for(var i=0;i<p.length;i++)w=w[p[i]]=w[p[i]]||{};" +
            "for(var k in o)w[k]=o[k];}\n";

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd HH:mm:ss",
            Converters = { new BooleanConverter() }
        };

        private readonly Type type;
        private readonly MethodInfo method;

        public AjaxHandler(Type t, MethodInfo mi)
        {
            type = t;
            method = mi;
        }

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpResponse res = context.Response;
            if (method == null)
            {
                res.ContentType = "text/javascript";
                res.Write(GetProxyScript(context.Request.FilePath));
                return;
            }
            object oResult;
            try
            {
                string strBody = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JArray arr = strBody.Trim().Length == 0 ? new JArray() : (JArray)Parse(strBody);
                ParameterInfo[] ps = method.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    args[i] = ToValue(i < arr.Count ? arr[i] : null, ps[i].ParameterType);
                object o = method.IsStatic ? null : Activator.CreateInstance(type);
                oResult = method.Invoke(o, args);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                res.StatusCode = 500;
                res.ContentType = "text/plain";
                res.Write(ex.Message);
                return;
            }
            res.ContentType = "application/json";
            res.Charset = "utf-8";
            res.Write(JsonConvert.SerializeObject(oResult, Settings));
        }

        // One synchronous function per [AjaxMethod], under the name Type.ToString() gives.
        private string GetProxyScript(string strUrl)
        {
            StringBuilder sb = new StringBuilder(CoreScript);
            sb.Append("AjaxPro_type(\"").Append(type.ToString()).Append("\",{");
            string strSep = "";
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            {
                if (!Attribute.IsDefined(mi, typeof(AjaxMethodAttribute))) continue;
                sb.Append(strSep).Append(mi.Name).Append(":function(){return AjaxPro_call(\"")
                  .Append(strUrl).Append("\",\"").Append(mi.Name).Append("\",arguments);}");
                strSep = ",";
            }
            return sb.Append("});").ToString();
        }

        private static JToken Parse(string s)
        {
            JsonTextReader r = new JsonTextReader(new StringReader(s)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(r);
        }

        // A missing or null argument gives the type's default; untyped parameters get the JavaScript* types.
        private static object ToValue(JToken tk, Type t)
        {
            if (tk == null || tk.Type == JTokenType.Null || tk.Type == JTokenType.Undefined)
                return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsAssignableFrom(typeof(JavaScriptArray)) || t.IsAssignableFrom(typeof(JavaScriptObject)) || t == typeof(JavaScriptBoolean))
                return ToUntyped(tk);
            return tk.ToObject(t);
        }

        private static object ToUntyped(JToken tk)
        {
            switch (tk.Type)
            {
                case JTokenType.Array:
                    JavaScriptArray arr = new JavaScriptArray();
                    foreach (JToken c in tk) arr.Add(ToUntyped(c));
                    return arr;
                case JTokenType.Object:
                    JavaScriptObject obj = new JavaScriptObject();
                    foreach (JProperty p in ((JObject)tk).Properties()) obj[p.Name] = ToUntyped(p.Value);
                    return obj;
                case JTokenType.Boolean:
                    return new JavaScriptBoolean((bool)tk);
                default:
                    return ((JValue)tk).Value;
            }
        }

        private class BooleanConverter : JsonConverter
        {
            public override bool CanConvert(Type t)
            {
                return t == typeof(JavaScriptBoolean);
            }

            public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
            {
                w.WriteValue(((JavaScriptBoolean)value).Value == true.ToString());
            }

            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
            {
                throw new NotSupportedException();
            }
        }
    }
}
