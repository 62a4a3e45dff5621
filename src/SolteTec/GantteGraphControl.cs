/*
 * Holds the configuration of a Gantt-style graph control: display options, data and time field
 * mappings, data-source connection settings, grid columns and context-menu entries, each exposed
 * as a described property. LoadFromXml fills these from an XML document by matching element names
 * to property names through reflection. It also builds the column and menu lists from the Cols and
 * Menus elements. On init, the configured instance is put into the session under its ID.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml;
using System.Reflection;
using System.Web;
using FreeGrid;
namespace SolteTec
{
[Serializable]
public class GantteGraphControl : FreeGrid.NorviviaUserControl
	{
		private string strGantteID = "";
		private string strSplit = "#~!";
		private string strDblFunc = "";
		private string _strIsDbl = "";
		protected string strEditUrl = "";
		protected string strEditCondition = "";
		protected string strPageClass = "UserControl_GantteGraph";
		protected string strCodeBase = "/conn/cabfile/activet.cab#Version=1,1,9,114";
		protected int showGraph = 1;//是否显示图 (0,1,2)
		protected int iGraphType =0;//图形类型
		protected int iGraphBarType =2;//图形时间条类型
		protected int iGridType =1;//图形方式
		protected string strWidth ="100%";
		protected string strHeight ="100%";
		protected bool bCanEditData =true;
		protected bool bViewGroup = false;
		protected bool bViewGroupName = false;
		protected bool bViewNote = false;
		protected bool bShowNum = true;
		public string[] arrField = null;
		/// <summary>
		/// Defaults to two empty time fields, while timeName defaults to four labels (planned
		/// start, planned end, actual start, actual end). The setters below do not check the 2-or-4
		/// length that the descriptions ask for.
		/// </summary>
		public string[] arrTimeField = new string[]{"",""};
		protected string[] timeName = new string[]{"计划开始时间","计划结束时间","实际开始时间","实际结束时间"};
		protected string strGroupField = "";
		protected string strNoteField = "";
		protected string strNameField = "";
		protected string strColorField = "";
		protected string strDeepthField = "";
		//数据源
		private string connType = "";
		private string connNode = "";
		private string connBase ="";
		private string connIp = "127.0.0.1";
		private string connProvider =  "SQL";
		private string connUsername = "testtest";
		private string connPwd = "YOUR_PASSWORD";
		private string gantteSql = "";
		private string connTable = "";
		/// <summary>
		/// LoadFromXml appends to these lists without clearing them, so loading the same XML twice
		/// doubles the entries.
		/// </summary>
		public List<GantteCol> arrCols = new List<GantteCol>(); 
		public List<GantteMenu> arrMenus = new List<GantteMenu>(); 
		
		public GantteGraphControl()
		{
			
		}
		#region public method

		#region 控件属性
		[Description("控件的ID")]public string GantteID
		{
			get	{ return strGantteID;}
			set	{ strGantteID = value;}
		}
		[Description("使用的间隔符")]public string Split
		{
			get	{ return strSplit;}
			set	{ strSplit = value;}
		}
		[Description("甘特图双击触发事件")]public string DblFunction
		{
			get	{ return strDblFunc;}
			set	{ strDblFunc = value;}
		}
		[Description("甘特图双击触发事件条件 (lPrimaryID为记录id,groupID为组id,可以作为参数)")]public string strIsDbl
		{
			get { return _strIsDbl; }
			set { _strIsDbl = value; }
		}
		[Description("编辑框地址")]public string EditAUrl
		{
			get	{ return strEditUrl;}
			set	{ strEditUrl = value;}
		}
		[Description("对应编辑参数(用\",\"分隔)(lPrimaryID为记录id,groupID为组id,可以作为参数)")]public string EditCondition
		{
			get	{ return strEditCondition;}
			set	{ strEditCondition = value;}
		}

		[Description("cabCodeBase")]public string CodeBase
		{
			get	{ return strCodeBase;}
			set	{ strCodeBase = value;}
		}
		[Description("图形类别","-1:不显示图,0:甘特图,1:资源图,2:网络图,默认0")]public int GraphType
		{
			get	{ return iGraphType;}
			set	{ iGraphType = value;}
		}
		[Description("图形时间条类型","0:单条,1:双条,2:时间点,默认2")]public int GraphBarType
		{
			get	{ return iGraphBarType;}
			set	{ iGraphBarType = value;}
		}
		[Description("表格显示类别","0:不显示,1:普通显示,2:树形显示,默认1")]public int GridType
		{
			get	{ return iGridType;}
			set	{ iGridType = value;}
		}
		[Description("控件宽度")]public string Width
		{
			get	{ return strWidth;}
			set	{ strWidth = value;}
		}
		[Description("控件高度")]public string Height
		{
			get	{ return strHeight;}
			set	{ strHeight = value;}
		}
		[Description("是否触发编辑事件")]public bool CanEditData
		{
			get	{ return bCanEditData;}
			set	{ bCanEditData = value;}
		}
		[Description("是否显示序号列")]public bool ShowNum
		{
			get	{ return bShowNum;}
			set	{ bShowNum = value;}
		}
		#endregion

		#region 变量(数据结构/对应字段)
		
		[Description("数据列字段(用逗号分隔)")]public string GantteDataField
		{
			// An empty string maps to null and null maps back to an empty string, so ""
			// round-trips; "a,b" becomes two fields.
			get	{ return arrField == null?"":string.Join(",",arrField);}
			set	{ arrField = value == ""?null:value.Split(new char[]{','});}
		}
		[Description("时间字段,长度必须为2或4,用逗号分隔")]public string GantteDataTimeField
		{
			get	{ return string.Join(",",arrTimeField);}
			// Unlike GantteDataField there is no empty check: "" gives a one-element array holding
			// an empty string.
			set	{ arrTimeField = value.Split(new char[]{','});}
		}
		[Description("时间字段对应的名称,长度必须为2或4,用逗号分隔")]public string GantteETimeFieldName
		{
			get	{ return string.Join(",",timeName);}
			set	{ timeName = value.Split(new char[]{','});}
		}
		[Description("组数据对应字段名")]public string GroupField
		{
			get	{ return strGroupField;}
			set	{ strGroupField = value;}
		}
		[Description("行数据对应字段名（请使用数据表主键）")]public string NoteField
		{
			get	{ return strNoteField;}
			set	{ strNoteField = value;}
		}
		[Description("组名显示数据对应字段名")]public string NameField
		{
			get	{ return strNameField;}
			set	{ strNameField = value;}
		}
		[Description("字体颜色数据对应字段名")]public string ColorField
		{
			get	{ return strColorField;}
			set	{ strColorField = value;}
		}
		[Description("树纵深数据对应字段名")]public string DeepthField
		{
			get	{ return strDeepthField;}
			set	{ strDeepthField = value;}
		}
		#endregion 

		#region 其他

		#region 数据源

		[Description("数据源类型","0:数据库连接,1:已有数据表(程序中)")]public string ConnaType
		{
			get	{ return connType;}
			set	{ connType = value;}
		}
		[Description("使用连接节点",":不使用节点")]public string ConnbNode
		{
			get	{ return connNode;}
			set	{ connNode = value;}
		}
		[Description("数据源所在数据库")]public string ConncBase
		{
			get	{ return connBase;}
			set	{ connBase = value;}
		}
		[Description("连接IP/服务名")]public string ConneIp
		{
			get	{ return connIp;}
			set	{ connIp = value;}
		}
		[Description("连接类型",typeof(DBAdapte.DBType))]public string ConnfProvider
		{
			get	{ return connProvider;}
			set	{ connProvider = value;}
		}
		[Description("连接用户名")]public string ConngUsername
		{
			get	{ return connUsername;}
			set	{ connUsername = value;}
		}
		[Description("连接密码")]public string ConnhPwd
		{
			get	{ return connPwd;}
			set	{ connPwd = value;}
		}
		[Description("数据源Sql语句")]public string ConniDataSql
		{
			get	{ return gantteSql;}
			set	{ gantteSql = value;}
		}
		[Description("修改数据所在表名")]public string ConnjTable
		{
			get	{ return connTable;}
			set	{ connTable = value;}
		}
		#endregion

		#region 列/右键菜单
		
		[Description(typeof(GantteCol))]public List<GantteCol> ArrCols
		{
			get { return arrCols;}
		}
		[Description(typeof(GantteMenu))]public List<GantteMenu> ArrMenus
		{
			get { return arrMenus;}
		}
		#endregion 
		#endregion 

		#endregion

		#region public function
		/// <summary>
		/// Only direct children of the root element are read. An element whose name equals a public
		/// property is converted with Convert.ChangeType to that property's type, so its text must
		/// parse as that type (for example 2 or True), and text that does not parse throws.
		/// Elements matching nothing are ignored.
		/// </summary>
		public void LoadFromXml(string strXml)
		{
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(strXml);
			foreach(XmlNode xn in xd.ChildNodes[0].ChildNodes)
			{
				
				Type t = this.GetType();
				if(t.GetProperty(xn.Name) != null)
				{
					string content = xn.InnerText;
					// Line breaks and spaces are stripped before URL decoding, so a space that
					// must survive has to arrive encoded.
					if(xn.Name == "DblFunction")
						content = HttpContext.Current.Server.UrlDecode(xn.InnerText.Replace("\n\r","").Replace("\r\n","").Replace(" ",""));
					t.GetProperty(xn.Name).SetValue(this,Convert.ChangeType(content,t.GetProperty(xn.Name).PropertyType),null);
				}
				// Cols has no matching property (the list is ArrCols), so it is handled here. The
				// whole element is stripped of line breaks and spaces, URL-decoded and parsed
				// again. This also removes spaces inside column values, so a ColName of A B
				// becomes AB.
				if(xn.Name == "Cols")
				{
					string strTemp = HttpContext.Current.Server.UrlDecode(xn.OuterXml.Replace("\n\r","").Replace("\r\n","").Replace(" ",""));
					XmlDocument xd2 = new XmlDocument();
					xd2.LoadXml(strTemp);
					foreach(XmlNode xn2 in xd2.ChildNodes[0].ChildNodes)
					{
						GantteCol gCol = new GantteCol();
						Type t2 = gCol.GetType();
						// For each GantteCol property, every child element with that name is
						// applied, so a repeated element leaves its last value. Properties with no
						// element keep their defaults.
						foreach(PropertyInfo p in t2.GetProperties())
						{
							foreach(XmlNode xn3 in xn2.ChildNodes)
							{
								if(p.Name == xn3.Name)
								{
									p.SetValue(gCol,Convert.ChangeType(xn3.InnerText,t2.GetProperty(xn3.Name).PropertyType),null);
								}
							}
						}
						arrCols.Add(gCol);
					}
				}
				// Menus entries are built the same way as Cols entries, into GantteMenu objects.
				if(xn.Name == "Menus")
				{
					string strTemp = HttpContext.Current.Server.UrlDecode(xn.OuterXml.Replace("\n\r","").Replace("\r\n","").Replace(" ",""));
					XmlDocument xd2 = new XmlDocument();
					xd2.LoadXml(strTemp);
					foreach(XmlNode xn2 in xd2.ChildNodes[0].ChildNodes)
					{
						GantteMenu gMenu = new GantteMenu();
						Type t2 = gMenu.GetType();
						foreach(PropertyInfo p in t2.GetProperties())
						{
							foreach(XmlNode xn3 in xn2.ChildNodes)
							{
								if(p.Name == xn3.Name)
								{
									p.SetValue(gMenu,Convert.ChangeType(xn3.InnerText,t2.GetProperty(xn3.Name).PropertyType),null);
								}
							}
						}
						arrMenus.Add(gMenu);
					}
				}
			}
		}
		[Serializable]
		public class GantteCol
		{
			private string colWidth = "";
			private string colName = "";
			private string styleAlign = "center";
			private string styleVAlign = "middle";
			private bool bSort = false;
			/// <summary>
			/// Stored as the enum's int value. The enum name is qualified because inside this class
			/// ColType refers to the property.
			/// </summary>
			private int colType = (int)GantteGraphControl.ColType.Input;
			private bool bEdit = false;
			public GantteCol()
			{
			}
			[Description("列宽")]public string ColWidth
			{
				get { return colWidth;}
				set { colWidth = value;}
			}
			[Description("列名")]public string ColName
			{
				get { return colName;}
				set { colName = value;}
			}
			[Description("列水平格式","left:left,center:center,right:right")]public string StyleAlign
			{
				get { return styleAlign;}
				set { styleAlign = value;}
			}
			[Description("列垂直格式","top:top,middle:middle,bottom:bottom")]public string StyleVAlign
			{
				get { return styleVAlign;}
				set { styleVAlign = value;}
			}
			[Description("可点击排序")]public bool AllowSort
			{
				get { return bSort;}
				set { bSort = value;}
			}
			[Description("编辑的类型",typeof(ColType))]public int ColType
			{
				get { return colType;}
				set { colType = value;}
			}
			[Description("可右键编辑")]public bool AllowEdit
			{
				get { return bEdit;}
				set { bEdit = value;}
			}
		}
		public enum ColType
		{
			Input = 1,
			Select = 2,
			Number = 4,
			Time = 8,
			TextArea = 16
		}
		[Serializable]
		public class GantteMenu
		{
			private string menuValue = "";
			private string menuName = "";
			private string showFilter = "";
			private string menuFunction = "";
			public GantteMenu()
			{
			}
			[Description("菜单cmdValue(从1002开始)")]public string MenuValue
			{
				get { return menuValue;}
				set { menuValue = value;}
			}
			[Description("菜单名称")]public string MenuName
			{
				get { return menuName;}
				set { menuName = value;}
			}
			[Description("菜单显示匹配器(如groupID != -1)")]public string ShowFilter
			{
				get { return showFilter;}
				set { showFilter = value;}
			}
			[Description("菜单响应事件(如alert(groupID))(lPrimaryID为记录id,groupID为组id,可以作为参数)")]public string MenuFunction
			{
				get { return menuFunction;}
				set { menuFunction = value;}
			}
		}
		#endregion 
		#region NorviviaUserControl 成员

		/// <summary>
		/// The control keeps no bound data: SetData ignores its argument and GetData returns null.
		/// </summary>
		public override void SetData(object o)
		{
		}

		public override object GetData()
		{
			return null;
		}

		#endregion
		/// <summary>
		/// Stores this instance in the session under GantteID followed by Gantte. With an empty
		/// GantteID, every such control uses the key Gantte, and the last one initialized wins.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			HttpContext.Current.Session[strGantteID+"Gantte"] = this;
		}
	}
}
