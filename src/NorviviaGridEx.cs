/*
 * Registers control factories by tag. Built-in HTML-like and tab tags come first, then each
 * tbCtrlInfo row, which binds a tag to an ascx path, a type in this assembly or a type in a named
 * assembly. The rows are cached in Application["ctrllist"] for RegisterClientClass, which emits
 * one BindClass script per tag and loads the library itself when the cache is empty.
 * GetRedirectUrl builds the follow-up URL from the query string, init values and linkurl, and uses
 * IsLocalUrl to limit linkurl to in-site addresses.
 */
using System;
using System.Reflection;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using NorviviaClassExt;
using SolteTec;

using DBAdapte;
using FreeGrid;

public class NorviviaGridEx:NorviviaGrid
{
	public NorviviaGridEx()
	{}

	public static void RegisterBaseControl()
	{
		// These tags are registered before any database row, so rows in tbCtrlInfo register after
		// them.
		NorviviaControl.Register("html", () => new NorviviaHtml());
		NorviviaControl.Register("table", () => new NorviviaTableControl());
		NorviviaControl.Register("tr", () => new NorviviaTableRow());
		NorviviaControl.Register("td", () => new NorviviaTableCell());
		NorviviaControl.Register("div", () => new NorviviaDiv());
		NorviviaControl.Register("span", () => new NorviviaGeneric("span"));
		NorviviaControl.Register("button", () => new NorviviaButton());
		NorviviaControl.Register("text", () => new NorviviaText());
		NorviviaControl.Register("uploadfile", () => new NorviviaUploadFile());
		NorviviaControl.Register("inputpwd", () => new NorviviaInputPwd());
		NorviviaControl.Register("checkbox", () => new NorviviaCheckBox());
		NorviviaControl.Register("inputhidden", () => new NorviviaInputHidden());
		NorviviaControl.Register("textarea", () => new NorviviaTextArea());
		NorviviaControl.Register("image", () => new NorviviaImage());
		NorviviaControl.Register("href", () => new NorviviaHref());
		NorviviaControl.Register("select", () => new NorviviaSelect());
		NorviviaControl.Register("time", () => new NorviviaTimeCtrl());
		NorviviaControl.Register("label", () => new NorviviaLabel());
		NorviviaControl.Register("iframe", () => new NorviviaIframe());
		NorviviaControl.Register("hiddenfile", () => new NorviviaHiddenFile());

		NorviviaControl.Register("cell", () => new NorviviaGeneric("cell"));
		NorviviaControl.Register("tab", () => new NorviviaTab());
		NorviviaControl.Register("tab-ul", () => new NorviviaTabUL());
		NorviviaControl.Register("tab-li", () => new NorviviaTabLI());
		NorviviaControl.Register("tab-content", () => new NorviviaTabContent());
		NorviviaControl.Register("tab-content-div", () => new NorviviaTabContentDIv());
	}
	public class CtrlInfo
	{
		public string Tag = string.Empty;
		public string Desc = string.Empty;
		public string Js = string.Empty;
	}

	private static void RegisterAllLib(DBAdapterManager m)
	{
		RegisterBaseControl();

		NorviviaGridEx ygx = new NorviviaGridEx();
		Assembly assCurr = ygx.GetType().Assembly;
		DBAdapter db = m.GetDBAdapter("");
		string strGetCtrl = "SELECT * FROM tbCtrlInfo";
		using (IDataReader dr = db.ExecuteReader(strGetCtrl))
		{
			List<CtrlInfo> listCtrlInfo = new List<CtrlInfo>();
			while (dr.Read())
			{
				string ctrltag = dr["ctrltag"].ToString();
				object ctrldll = dr["ctrldll"];
				string ctrlname = dr["ctrlname"].ToString();
				CtrlInfo ci = new CtrlInfo();
				ci.Tag = ctrltag;
				ci.Desc = dr["ctrldesc"].ToString();
				ci.Js = dr["jsclass"].ToString();
				// A null ctrldll makes ctrlname the ascx path; "this" looks the type up in this
				// assembly; other values name an assembly.
				if (ctrldll == DBNull.Value)
					NorviviaControl.Register(ctrltag, () => new NorviviaAscxControl(ctrltag, ctrlname));
				else if (ctrldll.ToString() == "this")
				{
					NorviviaControl.Register(ctrltag, assCurr, ctrlname);
				}
				else
				{
					string sddl = ctrldll.ToString();
					if (!sddl.ToLower().EndsWith(".dll"))
					{
						// The assembly-qualified name is built as "type,assembly", e.g.
						// "Ns.Tree,TreeLib". Values ending in ".dll" are not registered here.
						NorviviaControl.Register(ctrltag, Type.GetType(ctrlname + "," + sddl).Assembly, ctrlname);
					}
				}
				// Every row is listed for client binding, including rows the branches above did
				// not register.
				listCtrlInfo.Add(ci);
			}
			// The cache is set only after all rows have been read.
			HttpContext.Current.Application["ctrllist"] = listCtrlInfo;
		}
	}

	public static void RegisterAllLib(bool bPage)
	{
		if (bPage)
		{
			// A page reuses its current DB manager; otherwise a new manager is created and
			// disposed after loading.
			RegisterAllLib(GetCurrDBManager());
		}
		else
		{
			using (DBAdapterManager other = NorviviaGrid.CreateDBManager())
			{
				RegisterAllLib(other);
			}
		}
	}

	public static void RegisterClientClass(Page p)
	{
		List<CtrlInfo> listCtrlInfo = HttpContext.Current.Application["ctrllist"] as List<CtrlInfo>;
		if (listCtrlInfo == null)
		{	//退而求其次
			RegisterAllLib(true);

			listCtrlInfo = HttpContext.Current.Application["ctrllist"] as List<CtrlInfo>;
		}
		foreach (CtrlInfo ctrl in listCtrlInfo)
		{
			// Tags already registered on this page are skipped, so repeated calls emit each
			// binding once.
			if (p.ClientScript.IsClientScriptBlockRegistered("ctrl_" + ctrl.Tag))
				continue;
			// Js is inserted as a raw script expression: Tag "grid" with Js "GridClass" yields
			// g_norviviaFactory.BindClass("grid", GridClass);
			p.ClientScript.RegisterClientScriptBlock(p.GetType(), "ctrl_" + ctrl.Tag,
				string.Format("g_norviviaFactory.BindClass(\"{0}\", " + ctrl.Js + ");", ctrl.Tag, ctrl.Desc), true);
		}
	}

	/// <summary>
	/// 获取页面后续
	/// </summary>
	/// <param name="p"></param>
	/// <param name="doc"></param>
	/// <returns></returns>
	public static string GetRedirectUrl(Page p, NorviviaDocument doc)
	{
		HttpRequest hr = p.Request;
		//外部变量优先，然后是原来的操作
		//先将原有的QueryString复制，然后再进行替换
		Dictionary<string, string> dict = new Dictionary<string, string>();
		for (int i = 0; i < hr.QueryString.Count;++i)
		{
				string sKey = hr.QueryString.Keys[i];
				string sValue = hr.QueryString[sKey];
				// Query-string pairs go in first, so init values with the same key overwrite them.
				dict[sKey] = sValue;
		}
		//添加init的需求
		Dictionary<string, string> initpage = doc.GetRequestInit();
		foreach (KeyValuePair<string, string> kvp in initpage)
			dict[kvp.Key] = kvp.Value;
		
		string s = hr["linkurl"];
		if (!string.IsNullOrEmpty(s))
		{
			foreach (var kv in dict)
			{
				// Placeholders use the lower-cased key with a URL-encoded value:
				// "/view.aspx?id={id}" with id=5 becomes "/view.aspx?id=5".
				s = s.Replace("{" + kv.Key.ToLower() + "}", HttpUtility.UrlEncode(kv.Value));
			}
			//只允许跳转到本站内的地址
			if (!IsLocalUrl(s))
				s = null;
		}
		if (string.IsNullOrEmpty(s))
		{
			// Without a usable linkurl, the current path gets all pairs, e.g.
			// "/page.aspx?a=1&b=2".
			s = hr.ServerVariables["URL"] + "?";
			s += StringHelper.LinkArray<KeyValuePair<string, string>>(dict, "&", kv => HttpUtility.UrlEncode(kv.Key) + "=" + HttpUtility.UrlEncode(kv.Value));
		}
		return s;
	}

	private static bool IsLocalUrl(string url)
	{
		if (string.IsNullOrEmpty(url)) return false;
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		foreach (char c in url)
		{
			// Whitespace and control characters are removed first, so "/\t/host" is judged as
			// "//host".
			if (!char.IsWhiteSpace(c) && !char.IsControl(c))
				sb.Append(c);
		}
		string u = sb.ToString();
		// Protocol-relative and backslash-led forms are rejected before any parsing.
		if (u.StartsWith("//") || u.StartsWith("/\\") || u.StartsWith("\\"))
			return false;
		Uri uri;
		// Mono parses "/path" as an absolute file: URI, so a path that starts with "/" is local.
		return u.StartsWith("/") || !Uri.TryCreate(u, UriKind.Absolute, out uri) && u.IndexOf(':') < 0 || (u.IndexOf(':') > Math.Max(u.IndexOf('/'), -1) && u.IndexOf('/') >= 0 && !Uri.TryCreate(u, UriKind.Absolute, out uri));
	}
}
