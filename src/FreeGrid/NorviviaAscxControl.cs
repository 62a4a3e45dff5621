/*
 * Lets a template control be backed by an .ascx user control. The wrapper loads the .ascx through
 * the page. When the loaded control derives from NorviviaUserControl, data, saving and lifecycle
 * calls are forwarded to it. Otherwise the wrapper keeps the NorviviaDataUnit behaviour.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace FreeGrid
{
    /// <summary>
    /// 用户控件（.ascx）的代码基类
    /// </summary>
    public abstract class NorviviaUserControl : UserControl
    {
        public abstract void SetData(object o);

        public abstract object GetData();

        /// <summary>
        /// The returned value is discarded by NorviviaAscxControl.DoLoad.
        /// </summary>
        public virtual object DoLoad(NorviviaDocument doc)
        {
            return null;
        }

        public virtual void DoSave(NorviviaDocument doc)
        {
        }

        public virtual void DoDocumentReadyLoad(NorviviaDocument doc)
        {
        }

        public virtual SaveType GetSaveType()
        {
            return SaveType.stSingle;
        }

        public virtual void DoShow()
        {
        }
    }

    /// <summary>
    /// 包装一个用户控件：网页控件由.ascx装入，数据和生命周期转给它
    /// </summary>
    public class NorviviaAscxControl : NorviviaDataUnit
    {
        private string strTag;
        private string strPath;

        public NorviviaAscxControl(string tag, string ascxPath)
        {
            strTag = tag;
            strPath = ascxPath;
        }

        public override string GetTag()
        {
            return strTag;
        }

        protected override Control CreateWebSelf(Page p)
        {
            // Page.LoadControl builds the control from the .ascx virtual path, and it becomes the
            // web control the wrapper tracks.
            return p.LoadControl(strPath);
        }

        private NorviviaUserControl GetUserControl()
        {
            // Null before CreateWeb, or when the .ascx code-behind is not a NorviviaUserControl;
            // every forwarding method checks for this.
            return GetWebControl() as NorviviaUserControl;
        }

        protected override void AttachData(NorviviaDocument doc)
        {
            NorviviaUserControl uc = GetUserControl();
            // Stored data that is null or DBNull is replaced by the default value before it
            // reaches the user control.
            if (uc != null)
                uc.SetData((oData == null || oData == DBNull.Value) ? oDefault : oData);
        }

        public override void SetData(object o)
        {
            // The base is updated first, then the user control receives the same value.
            base.SetData(o);
            NorviviaUserControl uc = GetUserControl();
            if (uc != null)
                uc.SetData(o);
        }

        public override object GetData()
        {
            NorviviaUserControl uc = GetUserControl();
            return uc == null ? base.GetData() : uc.GetData();
        }

        public override SaveType GetSaveType()
        {
            NorviviaUserControl uc = GetUserControl();
            return uc == null ? base.GetSaveType() : uc.GetSaveType();
        }

        public override void DoLoad(NorviviaDocument doc)
        {
            NorviviaUserControl uc = GetUserControl();
            if (uc != null)
                uc.DoLoad(doc);
        }

        public override void DoDocumentReadyLoad(NorviviaDocument doc)
        {
            NorviviaUserControl uc = GetUserControl();
            if (uc != null)
                uc.DoDocumentReadyLoad(doc);
        }

        public override void DoDocumentLoadFinish(NorviviaDocument doc)
        {
            // The document's load-finish step is what triggers the user control's DoShow.
            NorviviaUserControl uc = GetUserControl();
            if (uc != null)
                uc.DoShow();
        }

        public override void DoSave(NorviviaDocument doc)
        {
            NorviviaUserControl uc = GetUserControl();
            if (uc != null)
                uc.DoSave(doc);
        }

        protected override void GetExtraJsonMap(Dictionary<string, string> dictMap)
        {
            // Adds the .ascx path to the client description as a quoted string.
            dictMap["ascx"] = Quote(strPath);
        }
    }
}
