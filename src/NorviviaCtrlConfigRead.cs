/*
 * Reads the configuration rows for a control tag from tbCtrlConfig and maps them onto CtrlConfig
 * objects. Style rows (cfgname 's') are joined with their tbCtrlStyle definitions. The two query
 * builders pick SQL Server syntax or the to_char/|| dialect from the adapter's provider name. They
 * hand the finished text to GetPropListDataBySql, which fills each CtrlConfig field from the
 * column of the same name by reflection. InitPropTableStruct and AddPropRow turn those objects
 * into DataTable rows whose columns come from the same field list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DBAdapte;

public class NorviviaCtrlConfigRead
{
	public NorviviaCtrlConfigRead()
	{}

	/// <summary>
	/// 字符型参数转义单引号
	/// </summary>
	private static string SqlText(string strValue)
	{
		// Doubling each quote keeps the value inside its SQL literal, so "a'b" becomes "a''b";
		// null becomes an empty literal.
		return strValue == null ? "" : strValue.Replace("'", "''");
	}

	/// <summary>
	/// 获取控件的公共属性配置（含样式）
	/// </summary>
	public static bool GetPropListData(DBAdapter db, string strTag, ref List<CtrlConfig> lstData)
	{
		string strTagValue = SqlText(strTag);
		string strSQL = "";
		// The match is on "SQLSERVER" after upper-casing, so any other provider name gets the
		// to_char/|| syntax.
		string strProvider = db.GetProvider().ToUpper();
		if (strProvider == "SQLSERVER")
		{
			// cfgid and pcfgid are cast to text so they fit the string fields of CtrlConfig. Only
			// common rows (iscommon null or 1) are read, and UNION drops duplicate rows between
			// the two halves.
			strSQL = "(SELECT CAST (cfgid AS varchar) AS cfgid,tagname,cfgname,keyname,keydesc,keytype,defvalue,CAST (pcfgid AS varchar) AS pcfgid,iscommon FROM tbCtrlConfig WHERE tagname='" + strTagValue + "' AND cfgname<>'s' AND (iscommon is null or iscommon = 1)) UNION ";
			// For style rows, name, description and type come from tbCtrlStyle. ISNULL prefers the
			// config row's own default, whereas the other dialect always takes cs.defaultvalue.
			strSQL += "(SELECT CAST(cc.cfgid AS varchar) AS cfgid,cc.tagname,cc.cfgname,cs.stylename AS keyname,cs.styledesc,cs.styletype,ISNULL(cc.defvalue,cs.defaultvalue),cs.parentstyle,cc.iscommon FROM ";
			strSQL += "(SELECT * FROM tbCtrlConfig WHERE tagname='" + strTagValue + "' AND cfgname='s' AND (iscommon is null or iscommon = 1)) AS cc LEFT JOIN tbCtrlStyle AS cs ON cc.keyname=cs.stylename)";
		}
		else
		{
			strSQL = "SELECT to_char(cfgid) cfgid,tagname,cfgname,keyname,keydesc,keytype,defvalue,to_char(pcfgid) pcfgid,iscommon FROM tbCtrlConfig WHERE tagname='" + strTagValue + "' AND cfgname<>'s' AND (iscommon is null or iscommon = 1) UNION ";
			strSQL += "SELECT to_char(cfgid) cfgid,cc.tagname,cc.cfgname,cs.stylename AS keyname,cs.styledesc,cs.styletype,cs.defaultvalue,cs.parentstyle,cc.iscommon FROM ";
			strSQL += "(SELECT * FROM tbCtrlConfig WHERE tagname='" + strTagValue + "' AND cfgname='s' AND (iscommon is null or iscommon = 1))  cc LEFT JOIN tbCtrlStyle cs ON cc.keyname=cs.stylename";
		}
		return GetPropListDataBySql(db, strSQL, ref lstData);
	}

	/// <summary>
	/// 按控件标签、配置类别及是否公共获取配置
	/// </summary>
	public static bool GetDataByTagAndCommon(DBAdapter db, string strTag, ref List<CtrlConfig> lstData, string strCfg, string strCommon)
	{
		string strTagValue = SqlText(strTag);
		string strCfgValue = SqlText(strCfg);
		// Only the exact text "0" selects private rows; any other value, null included, selects
		// common ones.
		string strCommonCond = (strCommon == "0" ? "iscommon = 0" : "(iscommon is null or iscommon = 1)");
		string strSQL = "";
		if (strCfg == "s")
		{
			string strProvider = db.GetProvider().ToUpper();
			if (strProvider == "SQLSERVER")
			{
				// keyname joins the style name and short name, so stylename "width" with shortname
				// "w" gives "width_w".
				strSQL += "SELECT CAST (cc.cfgid AS varchar) AS cfgid,cc.tagname AS tagname,cc.cfgname AS cfgname,cs.stylename+'_'+cs.shortname AS keyname,cs.styledesc AS keydesc,cs.styletype AS keytype,cs.defaultvalue AS defvalue,cs.parentstyle AS pcfgid,cc.iscommon FROM ";
				strSQL += "(SELECT * FROM tbCtrlConfig WHERE tagname='" + strTagValue + "' AND cfgname='" + strCfgValue + "' AND " + strCommonCond + ") AS cc left join tbCtrlStyle AS cs on cc.keyname=cs.stylename ";
			}
			else
			{
				strSQL += "SELECT to_char(cc.cfgid) cfgid,cc.tagname tagname,cc.cfgname cfgname,cs.stylename||'_'||cs.shortname keyname,cs.styledesc keydesc,cs.styletype keytype,cs.defaultvalue defvalue,cs.parentstyle pcfgid,cc.iscommon FROM ";
				strSQL += "(SELECT * FROM tbCtrlConfig WHERE tagname='" + strTagValue + "' AND cfgname='" + strCfgValue + "' AND " + strCommonCond + ")  cc left join tbCtrlStyle  cs on cc.keyname=cs.stylename ";
			}
			strSQL += "ORDER by keyname";
		}
		else
		{
			// Non-style categories read tbCtrlConfig directly, and its columns fill the fields by
			// name.
			strSQL = "SELECT * FROM tbCtrlConfig WHERE tagname = '" + strTagValue + "' AND cfgname='" + strCfgValue + "' AND  " + strCommonCond + " ORDER BY keyname";
		}
		return GetPropListDataBySql(db, strSQL, ref lstData);
	}

	/// <summary>
	/// 执行SQL，按字段名填充配置对象
	/// </summary>
	public static bool GetPropListDataBySql(DBAdapter db, string strSQL, ref List<CtrlConfig> lstData)
	{
		try
		{
			// Any exception ends reading. Rows read before it stay in lstData, and the method
			// returns false.
			using (IDataReader dr = db.ExecuteReader(strSQL))
			{
				while (dr.Read())
				{
					CtrlConfig cfg = new CtrlConfig();
					FieldInfo[] fields = cfg.GetType().GetFields();
					foreach (FieldInfo fi in fields)
					{
						// A DBNull leaves the field at its default: null for strings, 0 for
						// keytype and iscommon. Convert.ChangeType turns numeric or text column
						// values into the field's type.
						if (dr.GetOrdinal(fi.Name) > -1 && dr[fi.Name] != DBNull.Value)
							fi.SetValue(cfg, Convert.ChangeType(dr[fi.Name], fi.FieldType));
					}
					lstData.Add(cfg);
				}
			}
		}
		catch (Exception)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// 按配置对象的字段初始化表结构
	/// </summary>
	public static void InitPropTableStruct(ref DataTable dtAttr)
	{
		CtrlConfig cfg = new CtrlConfig();
		foreach (FieldInfo fi in cfg.GetType().GetFields())
		{
			// One column per public CtrlConfig field, named and typed like the field.
			dtAttr.Columns.Add(fi.Name, fi.FieldType);
		}
	}

	public static void AddPropRow(ref DataTable dtAttr, CtrlConfig pc)
	{
		// Values are added by position, so their order must match the columns InitPropTableStruct
		// created.
		dtAttr.Rows.Add(pc.cfgid, pc.tagname, pc.cfgname, pc.keyname, pc.keydesc, pc.keytype, pc.defvalue, pc.pcfgid, pc.iscommon);
	}

	public static bool GetBoolCfg(string strCfg)
	{
		if (strCfg == null) return false;
		string strLower = strCfg.ToLower();
		// Only "true" in any case or "1" count as true; null, "" and "yes" give false.
		return (strLower == "true" || strLower == "1");
	}

	/// <summary>
	/// Field names must equal the result column names, because GetPropListDataBySql looks columns
	/// up by field name.
	/// </summary>
	public class CtrlConfig
	{
		public string cfgid;
		public string tagname;
		public string cfgname;
		public string keyname;
		public string keydesc;
		public int keytype;
		public string defvalue;
		public string pcfgid;
		public int iscommon;

		public CtrlConfig()
		{}
	}

	public enum eAttrType
	{
		eAttr = 1,
		eSelfAttr = 2,
		eStyle = 3,
		eEvent = 4,
		eDataEvent = 5,
	}
}
