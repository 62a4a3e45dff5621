/*
 * Base page for AJAX list views, where a subclass supplies the full record set, a single record
 * and the conversion of a record into display cells. RegisterClientScript emits a browser function
 * updateList_<ID> that calls GetList, which hands the subclass callbacks to AjaxGetList.
 * AjaxGetList pages the collection and returns the total count, page count, current page and the
 * rows of that page. GetListCtrl repeats the same paging over GetAllListCtrl, and the item methods
 * route to virtual hooks whose write versions throw until overridden. Every server entry point
 * runs its work inside AjaxHelper.Execute.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using AjaxPro;
using WebUsing;
using NorviviaClassExt;

/// <summary>
/// 列表查看页面基类
/// </summary>
public abstract class ShowPage : Page
{
    #region Framework Methods
    /// <summary>
    /// Each call returns the whole set, and paging is done afterwards in memory by walking the
    /// collection.
    /// </summary>
    protected abstract ICollection GetAllList(JavaScriptArray arrArgs); //获取记录
    protected abstract object GetSingleItem(JavaScriptArray arrArgs);   //获取详细记录
    protected abstract JavaScriptArray GetShowContent(object o);   //显示信息
    #endregion

	/// <summary>
	/// The two script files are registered on every call, but the per-ID function is emitted only
	/// once per page, keyed SCRIPTFOR plus ID.
	/// </summary>
	public void RegisterClientScript(Page p, string ID, string TableID, 
	                                 string PageNoID, int TitleRows, int Columns, 
	                                 int Arguments, string strEditObj, int nMode)
	{
		AjaxPro.Utility.RegisterTypeForAjax(this.GetType());
        AjaxHelper.RegisterCheckScript(p, ""); //调用Ajax	
        WebUsing.ClientHelper.RegisterFileScript(p, "/conn/jsfile/ShowPage.js");
        WebUsing.ClientHelper.RegisterFileScript(p, "/conn/jsfile/EditPage.js");
        if (p.ClientScript.IsStartupScriptRegistered("SCRIPTFOR" + ID)) return;
		String strScript = "";
		
		strScript = strScript + "var arrArgs_"+ID+" = new Array(" + Arguments.ToString() + ");";
		// This -1 reaches the server as nItems, and any value not above 0 puts all records on one
		// page.
		strScript = strScript + "var nItemsPP_" + ID+ "=-1;";
		// The returned array holds the total count, page count, 1-based current page and the rows,
		// which is why the page index is shifted down by one for the pager helpers.
		strScript = strScript + "function updateList_" + ID+ "(nIndex) { " +
			                       "try { " +
				                       "var arrData = GetBkData(" + this.GetType().ToString() + ".GetList(arrArgs_"+ID+",nItemsPP_" + ID+ ",nIndex)); "+
                                   "} catch(E) { DoBkDataTimeOut(); };" +
                                   "if (!arrData.check()) return;" +
					               "arrData=arrData.value;";
					               
        // Without an edit object the rows go to SP_UpdateList on the table. With one, its own
        // UpdateList renders them.
        if (strEditObj.Length == 0)
            strScript = strScript + "SP_UpdateList(" + TableID + "," + TitleRows.ToString() + "," + Columns.ToString() + ",arrData[3]);";
        else
            strScript = strScript + strEditObj + ".UpdateList(" + TitleRows.ToString() + ",arrData[3], nIndex);";
            
		if(PageNoID.Length != 0)
		{
            // noFanYe turns the pager markup off. Mode 0 uses SP_GetPageNoHTML, and any other mode
            // uses SP_PageIndexsHTML with 5 as an extra argument.
            if (nMode == 0 && PageNoID != "noFanYe")
                strScript = strScript + PageNoID + ".innerHTML = SP_GetPageNoHTML(arrData[1], arrData[2] - 1,\"updateList_" + ID + "\");";
            else if (nMode != 0 && PageNoID != "noFanYe")
                strScript = strScript + PageNoID + ".innerHTML = SP_PageIndexsHTML(arrData[1], arrData[2] - 1,5,\"updateList_" + ID + "\");";
		}
		else
		{
			// With no pager element, the edit object draws the pager row itself, and in mode 1 it
			// also gets a call to addNewRow as text.
			String strAddNewFn="";
			if (nMode == 1)
				strAddNewFn = "\"" + strEditObj + ".addNewRow()\"";
			strScript = strScript + strEditObj + ".addPageNoRow(arrData[1],arrData[2] - 1,\"updateList_" + ID + "\"," + strAddNewFn + ");";
		}
        strScript += "};";
        p.ClientScript.RegisterStartupScript(this.GetType(), "SCRIPTFOR" + ID, WebUsing.ClientHelper.GetScriptString(strScript));
	}
	
	public delegate ICollection GetAllListFunc(JavaScriptArray arrArgs);
	public delegate JavaScriptArray GetShowContentFunc(object o);
	public delegate bool IsMeetFunc(object oRecord, object oArg);
	/// <summary>
	/// Pages the collection for one request. The result is [count, pageCount, pageIndex, rows], or
	/// {0, 0, 0, ""} when there are no records.
	/// </summary>
	public static JavaScriptArray AjaxGetList(JavaScriptArray arrArgs, int nItems, int nIndex, object oLocate, GetAllListFunc fGetAll, GetShowContentFunc fGetShowContent, IsMeetFunc fIsMeet)
	{
		return AjaxHelper.Execute(new GetFunc<object> (() =>{
			JavaScriptArray arrReturn=new JavaScriptArray();
			ICollection gCollection = fGetAll(arrArgs);
			
			if(gCollection.Count == 0)
            {
                return new object[] { 0, 0, 0, "" };
            }

			if(!(nItems>0))
				nItems = gCollection.Count;

			// Ceiling division: 25 records at 10 per page give (24 / 10) + 1 = 3 pages.
			int nPageCount = (gCollection.Count - 1) / nItems + 1;
			arrReturn.Add(gCollection.Count);
			arrReturn.Add(nPageCount);

			if (oLocate == null)
			{
				// An out-of-range or non-positive page falls to the last page, so 0 or 7 with 3
				// pages becomes 3.
				if (nIndex > nPageCount || !(nIndex > 0))
					nIndex = nPageCount;
			}
			else
			{
				int nIndexL = 0;
				foreach(object o in gCollection)
				{
					if (fIsMeet(o, oLocate))
					{
                        // Jumps to the page holding the first matching record: with 10 per page,
                        // record 23 (zero-based 22) is on page 3. If nothing matches, nIndex is
                        // range-checked as above.
                        nIndex =  nIndexL / nItems + 1;
						break;
					}
					nIndexL++;
				}
				if (nIndex > nPageCount || !(nIndex > 0))
					nIndex = nPageCount;
			}
			arrReturn.Add(nIndex);

			int nBegin = 0;
			int nNext = 0;
			int nEnd = 0;
			
			// For page 3 of 25 records at 10 per page, nBegin is 20 and nEnd is min(10, 5) = 5, so
			// records 20 to 24 are emitted.
			nBegin = nItems * (nIndex - 1);
			nEnd = Math.Min(nItems, gCollection.Count - nBegin);
			JavaScriptArray arr2 = new JavaScriptArray();
        
			// The collection is walked from the start because ICollection has no indexer, and
			// records before nBegin are only counted.
			foreach(object o in gCollection)
			{
				if (nNext >= nBegin)
				{
					if (nNext >= nBegin + nEnd)
					{
						break;
					}
        
					arr2.Add(fGetShowContent(o));
				}
				nNext++;
			}
			arrReturn.Add(arr2);
			return arrReturn;
		}),null,false);
	}
	
	[AjaxMethod(HttpSessionStateRequirement.Read)]
	public JavaScriptArray GetList(JavaScriptArray arrArgs, int nItems, int nIndex, object oLocate)
	{
		// Passes the virtual IsMeet, whose default never matches, so without an override oLocate
		// only leads to the range check.
		return AjaxGetList(arrArgs, nItems, nIndex, oLocate, GetAllList, GetShowContent, IsMeet);

	}

	[AjaxMethod(HttpSessionStateRequirement.Read)]
	public JavaScriptArray GetListCtrl(JavaScriptArray arrArgs, string dataSource, string data, int nItems, int nIndex, object oLocate)
	{
		return AjaxHelper.Execute(new GetFunc<object> (() =>{
			JavaScriptArray arrReturn=new JavaScriptArray();
            // The default GetAllListCtrl returns null, so this method needs a subclass override to
            // give a list. The paging below matches AjaxGetList.
            ICollection gCollection = GetAllListCtrl(arrArgs,dataSource,data);
			
			if(gCollection.Count == 0)
            {
                return new object[] { 0, 0, 0, "" };
            }

			if(!(nItems>0))
				nItems = gCollection.Count;

			int nPageCount = (gCollection.Count - 1) / nItems + 1;
			arrReturn.Add(gCollection.Count);
			arrReturn.Add(nPageCount);

			if (oLocate == null)
			{
				if (nIndex > nPageCount || !(nIndex > 0))
					nIndex = nPageCount;
			}
			else
			{
				int nIndexL = 0;
				foreach(object o in gCollection)
				{
					if (IsMeet(o, oLocate))
					{
                        nIndex =  nIndexL / nItems + 1;
						break;
					}
					nIndexL++;
				}
				if (nIndex > nPageCount || !(nIndex > 0))
					nIndex = nPageCount;
			}
			arrReturn.Add(nIndex);

			int nBegin = 0;
			int nNext = 0;
			int nEnd = 0;
			
			nBegin = nItems * (nIndex - 1);
			nEnd = Math.Min(nItems, gCollection.Count - nBegin);
			JavaScriptArray arr2 = new JavaScriptArray();
        
			foreach(object o in gCollection)
			{
				if (nNext >= nBegin)
				{
					if (nNext >= nBegin + nEnd)
					{
						break;
					}
        
					arr2.Add(GetShowContent(o));
				}
				nNext++;
			}
			arrReturn.Add(arr2);
			return arrReturn;
		}),null,false);
	}
	
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray GetItem(JavaScriptArray arrArgs)
    {
        return AjaxHelper.Execute(new GetFunc<object> (() =>{
            // A single record is formatted with the same GetShowContent as list rows, so both
            // views share one cell layout.
            return GetShowContent(GetSingleItem(arrArgs));
		}),null,false);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray InsertItem(JavaScriptArray arrData)
    {
        return AjaxHelper.Execute(new GetFunc<object> (() =>{
            // Write calls pass true as the last Execute argument, where reads pass false, and the
            // default DoInsertItem throws.
            return DoInsertItem(arrData);
        }),null,true);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray UpdateItem(object id, JavaScriptArray arrData)
    {
        return AjaxHelper.Execute(new GetFunc<object> (() =>{
            // Returns true only after DoUpdateItem completes, and the default DoUpdateItem throws.
            DoUpdateItem(id, arrData);
            return true;
        }),null,true);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray DeleteItem(object id, JavaScriptArray arrData)
    {
        return AjaxHelper.Execute(new GetFunc<object> (() =>{
            // Returns true only after DoDeleteItem completes, and the default DoDeleteItem throws.
            DoDeleteItem(id, arrData);
            return true;
        }),null,true);
    }
    #region InterFace
    /// <summary>
    /// The defaults give no control list, write hooks that throw, and a locate test that never
    /// matches.
    /// </summary>
    protected virtual ICollection GetAllListCtrl(JavaScriptArray arrArgs, string dataSource, string data){return null;}    
    protected virtual object DoInsertItem(JavaScriptArray arrData) { throw new Exception("没有实现"); }
    protected virtual void DoUpdateItem(object id, JavaScriptArray arrData) { throw new Exception("没有实现"); }
    protected virtual void DoDeleteItem(object id, JavaScriptArray arrData) { throw new Exception("没有实现"); }
    protected virtual bool IsMeet(object oRecord, object oArg) { return false; }
    #endregion
}
