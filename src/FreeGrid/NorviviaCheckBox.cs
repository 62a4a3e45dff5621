/*
 * Controls that each hold one value. A shared checkbox base turns any stored value into a checked
 * state and reads it back as 1 or 0. A checkbox built on it can show or hide other controls on the
 * client when it is clicked. A hidden field keeps its value as text. Each reads from its web
 * control when one exists and otherwise falls back to the stored oData.
 */
using System.Data;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;


using XmlUsing;
using SolteTec;
using WebUsing;
using DBAdapte;

using NorviviaClassExt;
using System;
using Newtonsoft.Json;

namespace FreeGrid
{
    public abstract class NorviviaCheckBoxBase : NorviviaSingleDataControl
    {
        /// <summary>
        /// Reads 1 or 0 from the live control's Checked state. Without a checkbox control it
        /// returns oData, which SetData stores as 1 or 0.
        /// </summary>
        public override object GetData()
        {

            ICheckBoxControl cc = this.GetWebControl() as ICheckBoxControl;

            if (null == cc)
                return oData;

            return cc.Checked ? 1 : 0;
        }

        /// <summary>
        /// Turns the input into a bool once, then writes it to both oData and the control if there
        /// is one. Example: SetData("TRUE") stores 1 and checks the box, while SetData(2) stores 0
        /// because its text "2" is not a true value.
        /// </summary>
        public override void SetData(object o)
        {
            bool bV = false;
            if (o != null)
            {
                // Only "1" or "true" (any case) check the box; null, "0" and any other text leave
                // it unchecked.
                if (IsCfgTrue(o.ToString()))
                    bV = true;
            }
            // Kept for GetData when there is no control (the Ajax save paths).
            oData = bV ? 1 : 0;

            ICheckBoxControl cc = this.GetWebControl() as ICheckBoxControl;

            if (null != cc)
                cc.Checked = bV;
        }

        /// <summary>
        /// The base attribute pass runs first. A false or missing "checked" attribute changes
        /// nothing here, so this step can set Checked but never clears it.
        /// </summary>
        protected override void AttachAttributes(Control c)
        {
            base.AttachAttributes(c);
            // "1" or "true" (any case) forces the box on here.
            if (IsCfgTrue(this.dictAttribute.GetValue("checked", "")))
                (GetWebControl() as ICheckBoxControl).Checked = true;
        }


    }

    /// <summary>
    /// 复选框类
    /// </summary>
    public class NorviviaCheckBox : NorviviaCheckBoxBase
    {
        public override string GetTag()
        {
            return "checkbox";
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            CheckBox cb = new CheckBox();
            return cb;
        }
        /// <summary>
        /// Read-only mode is the same checkbox with Enabled off, so it still shows the state but
        /// cannot be changed.
        /// </summary>
        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            CheckBox cb = new CheckBox();
            cb.Enabled = false;
            return cb;
        }

        /// <summary>
        /// Client script built by AttachEvents, with one display statement per bound id;
        /// GetShowScript reuses it. Each AttachEvents call appends to it and never resets it.
        /// </summary>
        private string strBind = "";

        protected override void AttachEvents(Control c)
        {
            base.AttachEvents(c);

            CheckBox cb = c as CheckBox;

            // bindon and bindoff are comma-separated ids. Example: bindon="a,b" adds two
            // statements that set the display of a and b to '' when checked and to 'none' when
            // not, and bindoff does the reverse.
            String strbindon = this.DictSelfAttr.GetValue("bindon", "");
            String strbindoff = this.DictSelfAttr.GetValue("bindoff", "");

            if (!String.IsNullOrEmpty(strbindon))
            {
                string[] aid = strbindon.Split(',');

                foreach (string sid in aid)
                    strBind += sid.Encode() + ".ctrl.style.display=(__thischecked__?'':'none');";
            }
            if (!String.IsNullOrEmpty(strbindoff))
            {
                string[] aid = strbindoff.Split(',');
                foreach (string sid in aid)
                    strBind += sid.Encode() + ".ctrl.style.display=(__thischecked__?'none':'');";
            }
            // Attached only when some id was bound. It copies this.checked into __thischecked__
            // first so every statement reads the new state, and the parsed text is appended to any
            // existing onclick handler.
            if (strBind != "")
                cb.Attributes["onclick"] += this.Document.Parse("var __thischecked__=this.checked;" + strBind);
        }

        /// <summary>
        /// After the base pass, an empty or "false" (any case) checked attribute is removed,
        /// because in HTML the mere presence of checked marks the box as checked.
        /// </summary>
        protected override void AttachAttributes(Control c)
        {
            base.AttachAttributes(c);
            if (this.dictAttribute.ContainsKey("checked"))
            {
                string str = this.dictAttribute["checked"];
                if (String.IsNullOrEmpty(str) || str.ToLower() == "false")
                {
                    CheckBox cb = c as CheckBox;
                    cb.Attributes.Remove("checked");
                }
            }
        }

        /// <summary>
        /// Gives the load-time form of the click script, with __thischecked__ replaced by a
        /// literal. Example: when checked, a bound id a gives
        /// a.ctrl.style.display=(true?'':'none'). With no checkbox control it defers to the base.
        /// </summary>
        public override string GetShowScript()
        {
            CheckBox cb = this.GetWebControl() as CheckBox;
            if (cb != null)
                return NorviviaScriptParser.Parse(this.Document, strBind.Replace("__thischecked__", cb.Checked ? "true" : "false"));
            return base.GetShowScript();
        }



    }

    /// <summary>
    /// 隐藏域
    /// </summary>
    public class NorviviaInputHidden : NorviviaSingleDataControl
    {
        public override string GetTag()
        {
            return "inputhidden";
        }

        /// <summary>
        /// Both modes build the same HiddenField, and the read-only setter calls the edit setter,
        /// so edit and read-only behave alike.
        /// </summary>
        protected override Control CreateEditWebCtrl(Page p)
        {
            return CreateReadonlyWebCtrl(p);
        }
        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            HiddenField hf = new HiddenField();
            return hf;
        }

        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            (GetWebControl() as HiddenField).Value = GetDataText(o);
        }
        /// <summary>
        /// GetData always comes through here, so without a control it returns oData unchanged.
        /// </summary>
        protected override object GetEditWebCtrlData()
        {
            HiddenField hf = GetWebControl() as HiddenField;
            if (hf == null)
                return oData;
            return hf.Value;
        }

        protected override void SetReadonlyWebCtrlData(NorviviaDocument doc, object o)
        {
            SetEditWebCtrlData(doc, o);
        }

        /// <summary>
        /// A null or DBNull value is replaced by oDefault before it is written, so an empty value
        /// shows the default.
        /// </summary>
        protected override void AttachData(NorviviaDocument doc)
        {
            SetEditWebCtrlData(doc, (oData != null && oData != DBNull.Value) ? oData : oDefault);
        }
        public override object GetData()
        {
            return GetEditWebCtrlData();
        }

    }

}
