// Stand-in for the third-party AjaxPro library: only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace AjaxPro
{
    public enum HttpSessionStateRequirement
    {
        None,
        Read,
        ReadWrite
    }

    /// <summary>
    /// Marks a method that the Ajax handler may call. Without an argument the session is readable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AjaxMethodAttribute : Attribute
    {
        public HttpSessionStateRequirement RequireSessionState { get; private set; }
        public string Description { get; set; }

        public AjaxMethodAttribute() : this(HttpSessionStateRequirement.Read)
        {
        }

        public AjaxMethodAttribute(HttpSessionStateRequirement requireSessionState)
        {
            RequireSessionState = requireSessionState;
        }
    }

    /// <summary>
    /// A JSON array as it arrives from or goes to the client.
    /// </summary>
    public class JavaScriptArray : ArrayList
    {
    }

    /// <summary>
    /// A JSON object; a missing member reads as null.
    /// </summary>
    public class JavaScriptObject : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get
            {
                object o;
                TryGetValue(key, out o);
                return o;
            }
            set { base[key] = value; }
        }

        public bool Contains(string key)
        {
            return ContainsKey(key);
        }
    }

    /// <summary>
    /// A JSON true/false; Value is "True" or "False".
    /// </summary>
    public class JavaScriptBoolean
    {
        public string Value { get; private set; }

        public JavaScriptBoolean(bool b)
        {
            Value = b.ToString();
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
