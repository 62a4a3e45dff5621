/*
 * Loads the rows of an inner table that belong to the current record, plus optional lookup data,
 * for display as a configurable sub-table. Its properties, mostly set by LoadFromXml from element
 * names, describe the connection, the table, the key columns and the grid columns.
 * DoDocumentReadyLoad records the main request value. OnInit combines that value with the key
 * settings to query the table and fill DataSource and UnitData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml;
using System.Reflection;
using System.Web;
using FreeGrid;
namespace SolteTec
{
	public class InnerTableControl : FreeGrid.NorviviaUserControl
	{
		/// <summary>
		/// Main request value stored by DoDocumentReadyLoad. OnInit uses it as the leading key
		/// value, and it is empty until DoDocumentReadyLoad has run.
		/// </summary>
		private string strItem = "";
		protected string strTableID = "";
		protected bool bShowNum = true;
		protected string strTitle = "";
		protected string strLocation = "";
		
		//数据源
		private string connNode = "";
		private string connBase = "";
		private string connIp = "127.0.0.1";
		private string connProvider =  "SQL";
		private string connUsername = "testtest";
		private string connPwd = "YOUR_PASSWORD";
		private string tableSql = "";
		protected string[] connColumn = null;
		private string connKey = "";
		private string connControl = "";
		private string connUnitData = "";

		protected List<InnerTableCol> arrCols = new List<InnerTableCol>(); 
		private DataTable dataSource = null;
		private string dataIdentity = "";
		private DataTable unitData = null;

		public InnerTableControl()
		{
			
		}
		#region public method

		#region 控件属性
		[Description("控件ID")]public string TableID
		{
			get	{ return strTableID;}
			set	{ strTableID = value;}
		}
		[Description("是否显示序号列")]public bool ShowNum
		{
			get	{ return bShowNum;}
			set	{ bShowNum = value;}
		}
		[Description("标题")]public string Title
		{
			get	{ return strTitle;}
			set	{ strTitle = value;}
		}
		[Description("添加按钮所在位置","top:表格上方,bottom:表格下方")]public string Location
		{
			get	{ return strLocation;}
			set	{ strLocation = value;}
		}
		#endregion

		#region 数据源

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
		[Description("数据所在数据表")]public string ConniDataSql
		{
			get	{ return tableSql;}
			set	{ tableSql = value;}
		}
		[Description("数据对应字段名(用逗号分隔)")]public string ConnjColumn
		{
			get	{ return connColumn == null?"":string.Join(",",connColumn);}
			set	{ connColumn = value == ""?null:value.Split(new char[]{','});}
		}
		[Description("关键字字段")]public string ConnkKey
		{
			get	{ return connKey;}
			set	{ connKey = value;}
		}
		[Description("关键字字段对应控件id")]public string ConnlControl
		{
			get	{ return connControl;}
			set	{ connControl = value;}
		}
		[Description("对接数据Sql语句")]public string ConnlUnitData
		{
			get	{ return connUnitData;}
			set	{ connUnitData = value;}
		}

		#endregion

		#region 列
		
		[Description(typeof(InnerTableCol))]public List<InnerTableCol> ArrCols
		{
			get { return arrCols;}
		}
		public DataTable DataSource
		{
			get {return dataSource;}
			set {dataSource = value;}
		}
		/// <summary>
		/// ConnIdentity and DataIdentity share one field, so setting either one sets both.
		/// </summary>
		[Description("标识列列名")]public string ConnIdentity
		{
			get { return dataIdentity;}
			set { dataIdentity = value;}
		}
		public string DataIdentity
		{
			get { return dataIdentity;}
			set { dataIdentity = value;}
		}
		public DataTable UnitData
		{
			get {return unitData;}
			set {unitData = value;}
		}
		#endregion

		#endregion

		#region public function

		/// <summary>
		/// Uses the same reflection loading as the Gantt control: root children that match a
		/// property name are converted and set. Cols is stripped of line breaks and spaces, decoded
		/// and parsed into InnerTableCol entries appended to arrCols. Unlike the Gantt control, no
		/// plain property value is URL-decoded.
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
					t.GetProperty(xn.Name).SetValue(this,Convert.ChangeType(xn.InnerText,t.GetProperty(xn.Name).PropertyType),null);
				}
				if(xn.Name == "Cols")
				{
					string strTemp = HttpContext.Current.Server.UrlDecode(xn.OuterXml.Replace("\n\r","").Replace("\r\n","").Replace(" ",""));
					XmlDocument xd2 = new XmlDocument();
					xd2.LoadXml(strTemp);
					foreach(XmlNode xn2 in xd2.ChildNodes[0].ChildNodes)
					{
						InnerTableCol gCol = new InnerTableCol();
						Type t2 = gCol.GetType();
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
			}
			
		}

		public override void DoDocumentReadyLoad(FreeGrid.NorviviaDocument doc) 
		{
			this.strItem = doc.GetRequestInit()[doc.GetMainRequestID()];
		}
		
		[Serializable]
		public class InnerTableCol
		{
			private string colWidth = "";
			private string colName = "";
			private string colAlign = "center";
			private string colSourceType = "";
			private string colSourceNode = "";
			private string colSourceContent = "";
			private string colType = "";
			private string colCheck = "";
			public InnerTableCol()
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
			[Description("对齐方式","left:left,center:center,right:right")]public string ColAlign
			{
				get { return colAlign;}
				set { colAlign = value;}
			}
			[Description("数据源类型(list/sql)/时间格式*")]public string ColSourceType
			{
				get { return colSourceType;}
				set { colSourceType = value;}
			}
			[Description("数据节点*")]public string ColSourceNode
			{
				get { return colSourceNode;}
				set { colSourceNode = value;}
			}
			[Description("数据源内容*")]public string ColSourceContent
			{
				get { return colSourceContent;}
				set { colSourceContent = value;}
			}
			[Description("编辑的类型","text:text,select:select,datetime:datetime,textarea:textarea,weboffice:weboffice")]public string ColType
			{
				get { return colType;}
				set { colType = value;}
			}
			[Description("数据检查")]public string ColCheck
			{
				get { return colCheck;}
				set { colCheck = value;}
			}
		}
		#endregion 

		#region NorviviaUserControl 成员

		public override void SetData(object o)
		{
		}

		public override object GetData()
		{
			return null;
		}

		#endregion

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Key columns and key values are matched by position. For example, connKey A,B with
			// strItem 5 and connControl ,7 gives values 5 and 7, so the query requires A = 5 and B
			// = 7. There must be at least as many values as columns, otherwise the indexing below
			// throws.
			string[] arrCol = connKey.Split(new char[]{','});
			string[] arrKey = (strItem+connControl).Split(new char[]{','});

			DataTable dtRes = new DataTable();
			DataTable dtUnit = new DataTable();
			TreeSource.TreeConn tc = null;
			DBAdapte.DBAdapter db = null;
			// A named node takes precedence. Otherwise the explicit settings are used, and the
			// provider text is parsed case-insensitively into the database type enum, which throws
			// for an unknown name.
			if(connNode != "")
			{
				tc = new TreeSource.TreeConn();
				db = tc.GetDBAdapter(connNode);
			}
			else
			{
				tc = new TreeSource.TreeConn(connIp,connBase,(DBAdapte.DBType)Enum.Parse(typeof(DBAdapte.DBType),connProvider,true),connUsername,connPwd);
				db = tc.GetDBAdapter();
			}
			// Without a configured identity column, one is looked up from the table's column
			// metadata. If several rows come back, the last one read is kept; if none come back,
			// the ORDER BY is left off.
			if(string.IsNullOrEmpty(dataIdentity))
			{
				using(IDataReader dr = db.ExecuteReader(string.Format("Select [name] From sysColumns Where id=object_id(N'{0}') and Status=128",tableSql)))
				{
					while(dr.Read())
					{
						dataIdentity = dr[0].ToString();
					}
				}
			}
			{
				// Here ConniDataSql holds a table name, not a statement. The key clauses are
				// joined with AND, and the adapter formats each value comparison.
				string strSql = string.Format("SELECT * FROM {0} WHERE ",tableSql);
				for(int i=0;i<arrCol.Length;i++)
				{
					strSql += arrCol[i] + db.GetSQL("= '{0}'",arrKey[i]);
					if(i<arrCol.Length-1)
						strSql += " AND ";
				}
				if(!string.IsNullOrEmpty(dataIdentity))
					strSql += string.Format(" ORDER BY {0} ASC",dataIdentity);
				using(IDataReader dr = db.ExecuteReader(strSql))
				{
					dtRes.Load(dr);
				}
			}
			if(connUnitData != "")
			{
				// Each %{ is turned into < before the text is passed to the grid's SQL builder.
				using(IDataReader dr = db.ExecuteReader(NorviviaGrid.GetSQLStatement(connUnitData.Replace("%{","<"))))
				{
					dtUnit.Load(dr);
				}
			}

			if(connNode != "")
			{
				// The node name is stored in the session under TableID followed by TableConnNode,
				// and only when a named node is used; explicit connection settings are not stored.
				HttpContext.Current.Session[strTableID+"TableConnNode"] = connNode;
			}
			if(dtRes != null)
			{
				dataSource = dtRes;
			}
			if(dtUnit != null)
			{
				unitData = dtUnit;
			}
		}

		public override SaveType GetSaveType()
		{
			return SaveType.Select;
		}
	}
}
