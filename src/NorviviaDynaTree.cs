/*
 * Declares a tree control for the "dtree" tag, hosted in "~/Tree.ascx". Parse fills a blank id
 * with Id, and CreateWebSelf includes TreeOperation.js before the base builds the control. DoLoad
 * passes the self-attributes to LoadXmlToControl, which maps short keys onto NorviviaTreeControl
 * properties and two TreeSource objects: keys starting with f feed the first source, keys starting
 * with s feed the second. _bLoad selects how event and add-function script text is escaped.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

using DBAdapte;
using FreeGrid;

public class NorviviaDynaTree : NorviviaAscxControl
{
	/// <summary>
	/// When true, event text becomes a parsed function body. When false, it is passed as a quoted
	/// string with both quote kinds escaped.
	/// </summary>
	public bool _bLoad = true;
	public NorviviaDynaTree()
		: base("dtree", "~/Tree.ascx")
	{}

	private NorviviaTreeControl GetInnerControl()
	{
		return GetWebControl() as NorviviaTreeControl;
	}

	public override void Parse(XmlNode nd)
	{
		base.Parse(nd);

		// Only a present but empty id is replaced. A missing key stays missing, so
		// LoadXmlToControl leaves t.ID as it is.
		if (dictSelfAttr.ContainsKey("id") && dictSelfAttr["id"] == "")
		{
			dictSelfAttr["id"] = Id;
		}
	}

	/// <summary>
	/// 创建控件
	/// </summary>
	protected override Control CreateWebSelf(Page p)
	{
		NorviviaWebUI.Include(p, "/conn/jsfile/TreeOperation.js");
		return base.CreateWebSelf(p);
	}

	public override void DoLoad(NorviviaDocument doc)
	{
		NorviviaTreeControl t = GetInnerControl();
		LoadXmlToControl(dictSelfAttr, t);
		// LazyLoad is read after LoadXmlToControl because the "ll" key sets it.
		if (t.LazyLoad)
			AjaxPro.Utility.RegisterTypeForAjax(typeof(NorviviaWebUI));
	}

	public void LoadXmlToControl(Dictionary<string, string> dict, NorviviaTreeControl t)
	{
		// Only the first source receives a connection, attached after the loop.
		TreeSource sfsrc = new TreeSource();
		TreeSource sssrc = new TreeSource();
		TreeSource.TreeConn ftreeConn = new TreeSource.TreeConn();

		// Keys are applied in dictionary order; unknown keys fall to the default case and are
		// ignored.
		foreach (KeyValuePair<string, string> kvp in dict)
		{
			switch (kvp.Key)
			{
				case "ftb":
					sfsrc.TblName = kvp.Value;
					break;
				case "fsql":
					sfsrc.SQL = kvp.Value;
					break;
				case "fnc":
					sfsrc.NameCol = kvp.Value;
					break;
				case "fvc":
					sfsrc.ValueCol = kvp.Value;
					break;
				case "fimg":
					sfsrc.ImageCol = kvp.Value;
					break;
				case "fpc":
					sfsrc.SelfRela = kvp.Value;
					break;
                case "frc":
                    sfsrc.SelfRelaCol = kvp.Value;
                    break;
				case "fcd":
					sfsrc.Condition = kvp.Value;
					break;
				case "ftp":
					//默认值为数据库形态
					sfsrc.DataType = (kvp.Value == "" ? TreeSource.dataType.DataBase : (TreeSource.dataType)Enum.Parse(typeof(TreeSource.dataType), kvp.Value, true));
					break;
				case "fcr":
					sfsrc.ColorCol = kvp.Value;
					break;
				case "cmd":
					// Empty means mode 1; other text must parse as an integer.
					t.ClickMode = Int32.Parse(kvp.Value == "" ? "1" : kvp.Value);
					break;
				case "fnd":
					sfsrc.Node = kvp.Value;
					break;
				case "fip":
					// An empty value keeps whatever TreeConn already holds; the same holds for
					// fuid and fpwd.
					ftreeConn.Ip = kvp.Value == "" ? ftreeConn.Ip : kvp.Value;
					break;
				case "fdb":
					ftreeConn.Database = kvp.Value;
					break;
				case "fpv":
					// Empty gives the zero value of DBType; other names are parsed ignoring case.
					ftreeConn.Provider = kvp.Value == "" ? default(DBType) : (DBType) Enum.Parse(typeof(DBType), kvp.Value, true);
					break;
				case "fuid":
					ftreeConn.Username = kvp.Value == "" ? ftreeConn.Username : kvp.Value;
					break;
				case "fpwd":
					ftreeConn.Password = kvp.Value == "" ? ftreeConn.Password : kvp.Value;
					break;

				case "stb":
					sssrc.TblName = kvp.Value;
					break;
				case "ssql":
					sssrc.SQL = kvp.Value;
					break;
				case "snc":
					sssrc.NameCol = kvp.Value;
					break;
				case "svc":
					sssrc.ValueCol = kvp.Value;
					break;
				case "simg":
					sssrc.ImageCol = kvp.Value;
					break;
				case "scd":
					sssrc.Condition = kvp.Value;
					break;
				case "scr":
					sssrc.ColorCol = kvp.Value;
					break;

				case "rela":
					t.RelaColName = kvp.Value;
					break;
				case "id":
					t.ID = (kvp.Value == "" ? t.ID : kvp.Value);
					break;
				case "ae":
					// Only "true" in any case turns the flag on; any other text turns it off.
					t.AutoExpand = (kvp.Value.ToLower() == "true");
					break;
				case "st":
					t.Style = (kvp.Value == "" ? 1 : System.Convert.ToInt32(kvp.Value));
					break;
				case "dn":
					t.DefaultNode = kvp.Value;
					break;
				case "scb":
					t.ShowCheckBox = (kvp.Value.ToLower() == "true");
					break;
				case "csm":
					t.CanSelectMult = (kvp.Value.ToLower() == "true");
					break;
				case "csf":
					// This flag is on unless the value is "false" in any case, so an empty value
					// enables it.
					t.CanSelFolder = (kvp.Value.ToLower() == "false" ? false : true);
					break;
				case "edit":
					t.NeedModify = (kvp.Value.ToLower() == "true");
					break;
				case "ll":
					t.LazyLoad = (kvp.Value.ToLower() == "true");
					break;
				case "search":
					t.NeedSearch = (kvp.Value.ToLower() == "true");
					break;
				case "fou":
					t.FolderUrl = kvp.Value;
					break;
				case "fiu":
					t.FileUrl = kvp.Value;
					break;
				case "frm":
					t.FrameId = kvp.Value;
					break;

				case "gc":
					t.GroupCol = kvp.Value;
					break;
				case "gf":
					// The value names a public method on the control's runtime type. If found, it
					// is bound to t and added to GroupFuncs. funcName is recorded even when no
					// method is found.
					if (kvp.Value != "")
					{
						Type teType = t.GetType();
						MethodInfo teMethod = teType.GetMethod(kvp.Value);
						if (teMethod != null)
						{
							t.GroupFuncs += (NorviviaTreeControl.GroupFunc)Delegate.CreateDelegate(typeof(NorviviaTreeControl.GroupFunc), t, teMethod);
						}
						t.funcName = kvp.Value;
					}
					else
					{
						t.funcName = "";
					}
					break;
				case "gi":
					t.GroupIcon = kvp.Value;
					break;
				case "showtop":
					t.ShowTopFold = kvp.Value;
					break;

				case "onactive":
				case "onclick":
				case "onfocus":
				case "ondblclick":
				case "onpostinit":
				case "ondeactive":
				case "onselect":
				case "onexpand":
				case "oncreate":
					// Each non-empty handler is appended, so several event keys add up in
					// strEvent.
					if (kvp.Value != "")
						t.strEvent += GetEventStr(kvp.Key, kvp.Value);
					break;
				case "addf":
                    if (_bLoad)
                        t.AddFunction = HttpContext.Current.Server.UrlDecode(kvp.Value).Replace("'", "\\'");
                    else
                        t.AddFunction = HttpContext.Current.Server.UrlDecode(kvp.Value).Replace("'", "\\'").Replace("\"", "\\\"");
					break;
				case "addpf":
                    if (_bLoad)
                        t.AddPFunction = HttpContext.Current.Server.UrlDecode(kvp.Value).Replace("'", "\\'");
                    else
                        t.AddPFunction = HttpContext.Current.Server.UrlDecode(kvp.Value).Replace("'", "\\'").Replace("\"", "\\\"");
					break;

				default:
					break;
			}
		}

		// The connection is attached after the loop, so the fip, fdb, fpv, fuid and fpwd keys may
		// arrive in any order.
		sfsrc.Conn = ftreeConn;

		t.FSource = sfsrc;
		t.SSource = sssrc;
	}

	/// <summary>
	/// For evt "onclick" and value "alert(1)", load mode yields
	/// "this.onclick.add(function(node){alert(1)});" run through NorviviaScriptParser, with \"
	/// turned back into ". Otherwise it yields "this.onclick.add('alert(1)');".
	/// </summary>
	private string GetEventStr(string evt, string value)
	{
		if (_bLoad)
			return NorviviaScriptParser.Parse(Document, "this." + evt + ".add(function(node){" + HttpContext.Current.Server.UrlDecode(value).Replace("\\\"", "\"") + "});");
		else
			return "this." + evt + ".add('" + HttpContext.Current.Server.UrlDecode(value).Replace("'", "\\'").Replace("\"", "\\\"") + "');";
	}

	protected override void GetExtraJsonMap(Dictionary<string, string> dictMap)
	{
	}
}
