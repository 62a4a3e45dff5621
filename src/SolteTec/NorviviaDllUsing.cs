/*
 * Parses a text spec naming an assembly path, class, method and optional argument list, then calls
 * a matching public static method through reflection. Parse must succeed before Invoke. Invoke
 * loads the type, appends the split argument text as a final string[] parameter, and calls the
 * first method found with that name and parameter count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolteTec
{
    /// <summary>
    /// 调用 "dll/类/方法(参数)" 指定的公共静态方法。
    /// dll 以 .dll 结尾时按站点路径加载，否则为程序集名。
    /// </summary>
    public class NorviviaDllUsing
    {
        public string strDLL = string.Empty;
        public string strClass = string.Empty;
        public string strMethod = string.Empty;
        public string strArg = string.Empty;

        public bool Parse(string strSpec)
        {
            string strPath = strSpec.Trim();
            int nPos = strPath.IndexOf('(');
            if (nPos >= 0)
            {
                // TrimEnd removes every trailing ')', and everything after the first '(' counts as
                // argument text, so "x/y/M(a,(b))" gives "a,(b".
                strArg = strPath.Substring(nPos + 1).TrimEnd(')');
                strPath = strPath.Substring(0, nPos);
            }
            string[] arrPart = strPath.Split('/');
            if (arrPart.Length < 3) return false;

            strMethod = arrPart[arrPart.Length - 1];
            strClass = arrPart[arrPart.Length - 2];
            // Everything before the last two parts is the assembly, so "bin/My.dll/Ns.Cls/Run"
            // gives strDLL "bin/My.dll", strClass "Ns.Cls" and strMethod "Run".
            strDLL = string.Join("/", arrPart, 0, arrPart.Length - 2);
            return true;
        }

        /// <summary>
        /// 参数串不空时，以逗号分开作为 string[] 接在 args 之后
        /// </summary>
        public object Invoke(params object[] args)
        {
            List<object> lstArg = new List<object>(args);
            if (!string.IsNullOrEmpty(strArg)) lstArg.Add(strArg.Split(','));

            Type t;
            if (strDLL.ToLower().EndsWith(".dll"))
                t = Assembly.LoadFrom(System.Web.HttpContext.Current.Server.MapPath(strDLL)).GetType(strClass, true, false);
            else
                t = Type.GetType(strClass + "," + strDLL, true);

            foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                // Overloads are told apart only by parameter count. For example, args (x) plus
                // argument text "a,b" selects a method with two parameters.
                if (mi.Name == strMethod && mi.GetParameters().Length == lstArg.Count)
                    return mi.Invoke(null, lstArg.ToArray());
            }
            throw new MissingMethodException(strClass, strMethod);
        }
    }
}
