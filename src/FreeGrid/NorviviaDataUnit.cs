/*
 * Handles controls that carry one data value. NorviviaDataUnit reads its column binding from the
 * template's d node and holds the stored value and the default. NorviviaSingleDataControl moves
 * that value into and out of an ASP.NET control. On display, the stored value is written to a
 * check box or text control, or the default is written when the stored value is null or DBNull. On
 * postback, GetData reads the edited value back, and that value is what the table Save stores.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

using NorviviaClassExt;

namespace FreeGrid
{
    /// <summary>
    /// 带数据的控件：模板的d节点说明它绑定的列
    /// </summary>
    public abstract class NorviviaDataUnit : NorviviaControl
    {
        /// <summary>
        /// 客户端传来此值表示该列不保存
        /// </summary>
        public const string NOSAVE = "[NOSAVE]";

        /// <summary>
        /// The stored value; LoadData fills it from records and SetData sets it directly.
        /// </summary>
        protected object oData = null;
        protected object oDefault = null;
        protected string strDefType = "";

        /// <summary>
        /// The binding read from the d node; GenerateColumns turns a non-empty strCol into a result
        /// column of table strTable in source strDB.
        /// </summary>
        internal string strDB = "";
        internal string strTable = "";
        internal string strCol = "";
        internal bool bEncrypt = false;
        internal bool bSave = true;

        public NorviviaDBColumn DBColumn { get; internal set; }

        public static bool IsNoSaveData(object val)
        {
            // The marker matches only when the value's string form is exactly equal.
            return val != null && val.ToString() == NOSAVE;
        }

        /// <summary>
        /// d节点：db数据源、tb表、col列、def默认值、type默认值类型、enc="1"加密保存、save="0"不保存
        /// </summary>
        protected override void ParseData(XmlNode nd)
        {
            strDB = XmlUsing.XMLHelper.GetAttribute(nd, "db");
            strTable = XmlUsing.XMLHelper.GetAttribute(nd, "tb");
            strCol = XmlUsing.XMLHelper.GetAttribute(nd, "col");
            // The default is set only when def is present, so otherwise it stays null rather than
            // empty.
            if (nd.Attributes["def"] != null)
                oDefault = XmlUsing.XMLHelper.GetAttribute(nd, "def");
            strDefType = XmlUsing.XMLHelper.GetAttribute(nd, "type");
            // Encryption is on only for exactly "1", while saving is off only for exactly "0", so
            // a missing attribute means a plain, saved column.
            bEncrypt = XmlUsing.XMLHelper.GetAttribute(nd, "enc") == "1";
            bSave = XmlUsing.XMLHelper.GetAttribute(nd, "save") != "0";
        }

        public override void SetData(object o)
        {
            oData = o;
        }

        public virtual object GetData()
        {
            return oData;
        }

        public virtual object GetDataContent()
        {
            return GetData();
        }

        /// <summary>
        /// 装载记录时直接写入数据值
        /// </summary>
        internal void LoadData(object o)
        {
            oData = o;
        }
    }

    /// <summary>
    /// 单值控件：按Editable创建编辑或只读的网页控件
    /// </summary>
    public abstract class NorviviaSingleDataControl : NorviviaDataUnit
    {
        protected override Control CreateWebSelf(Page p)
        {
            return Editable ? CreateEditWebCtrl(p) : CreateReadonlyWebCtrl(p);
        }

        protected virtual Control CreateEditWebCtrl(Page p)
        {
            // Without an override, the edit view is the same read-only Label.
            return CreateReadonlyWebCtrl(p);
        }

        protected virtual Control CreateReadonlyWebCtrl(Page p)
        {
            return new Label();
        }

        protected override void AttachData(NorviviaDocument doc)
        {
            // Null and DBNull both show the default.
            object o = (oData == null || oData == DBNull.Value) ? oDefault : oData;
            if (Editable)
                SetEditWebCtrlData(doc, o);
            else
                SetReadonlyWebCtrlData(doc, o);
        }

        protected virtual void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            WriteWebData(o);
        }

        protected virtual void SetReadonlyWebCtrlData(NorviviaDocument doc, object o)
        {
            WriteWebData(o);
        }

        /// <summary>
        /// 复选框按"1"或"True"勾选，文本控件写显示文本
        /// </summary>
        private void WriteWebData(object o)
        {
            Control c = GetWebControl();
            ICheckBoxControl cb = c as ICheckBoxControl;
            if (cb != null)
            {
                // Any other value, "0" and "False" included, leaves the box unchecked.
                cb.Checked = o.ToStr() == "1" || o.ToStr() == bool.TrueString;
                return;
            }
            ITextControl t = c as ITextControl;
            if (t != null)
                t.Text = GetDataText(o);
        }

        protected virtual object GetEditWebCtrlData()
        {
            Control c = GetWebControl();
            ICheckBoxControl cb = c as ICheckBoxControl;
            if (cb != null)
                return cb.Checked ? 1 : 0;
            ITextControl t = c as ITextControl;
            if (t != null)
                return t.Text;
            // Controls that are neither a check box nor a text control keep the stored value.
            return oData;
        }

        protected virtual string GetDataText(object o)
        {
            return (o == null || o == DBNull.Value) ? "" : o.ToString();
        }

        /// <summary>
        /// 可编辑且已有网页控件时，回发取编辑值，否则取显示的值（存放的值，没有时为默认值）；没有网页控件时取存放的值
        /// </summary>
        public override object GetData()
        {
            // On the first request an editable control reports what it displays: the stored value,
            // or the default. On postback it reports the value edited in the browser.
            if (Editable && GetWebControl() != null)
                return Document.GetPage().IsPostBack ? GetEditWebCtrlData() : ((oData == null || oData == DBNull.Value) ? oDefault : oData);
            // Read-only controls, and controls without a web control, return only the stored
            // value; the default is not applied here.
            return oData;
        }
    }
}
