/*
 * Provides a date/time data control with two modes chosen by the fromserver attribute. In server
 * mode the edited value is the server clock and rendering goes through the read-only path.
 * Otherwise it renders a jQuery UI picker through a show_picker_datetime script call and reads the
 * posted value back from the request field named by ClientID. When no data is bound, a default
 * comes from the value attribute, either an absolute date or an expression relative to the ref
 * control or the current time. Displayed text is formatted from the dtstyle and disstyle
 * attributes.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using WebUsing;
using NorviviaClassExt;
using System.Data;

namespace FreeGrid
{
    /// <summary>
    /// 时间数据控件，分两种，5W核心化需要加的服务器时间，落地服务器代码会引用此控件
    /// 具象化时间控件，可以让用户填写时间
    /// </summary>
    public class NorviviaTimeCtrl : NorviviaSingleDataControl
    {
        #region 外部接口
        public override string GetTag() { return "time"; }
        /// <summary>
        /// In editable picker mode the DOM element id is ClientID itself; the other modes use the
        /// base script.
        /// </summary>
        public override string GetDomCtrlScript()
        {
            if (!IsGetServerTime() && Editable)
            {
                return ClientID;
            }
            else
            {
                return base.GetDomCtrlScript();
            }
        }
        /// <summary>
        /// A missing or unparseable input yields null instead of throwing, and server mode ignores
        /// the posted field.
        /// </summary>
        protected override object GetEditWebCtrlData()
        {
            if (IsGetServerTime()) return DateTime.Now;
            string strInput = Document.GetPage().Request[ClientID];
            DateTime dt;
            if(DateTime.TryParse(strInput,out dt))
            {
                return dt;
            }
            else
            {
                return null;
            }           
        }
        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {            
            if (IsGetServerTime())
            {
                SetReadonlyWebCtrlData(doc, o);
            }
            else
            {
                Localize l = GetWebControl() as Localize;
                l.Text = GetInnerHTML(o);
            }
        }
        /// <summary>
        /// null and DBNull display as empty; anything else must be a DateTime or the cast throws. A
        /// dtstyle of 1 selects the local-time formatting flag.
        /// </summary>
        protected override string GetDataText(object o)
        {
            if (o == null || o == DBNull.Value)
            {
                return "";
            }
            bool bLocal = GetDtStyle() == 1;//用GMT还是本地时间格式显示
            return GetTimeStr((DateTime)o, bLocal);
        }

        /// <summary>
        /// Registers the picker scripts and returns an empty Localize, which SetEditWebCtrlData
        /// later fills with the script call.
        /// </summary>
        protected override System.Web.UI.Control CreateEditWebCtrl(System.Web.UI.Page p)
        {
            if (IsGetServerTime())
            {
                return CreateReadonlyWebCtrl(p);
            }
            else
            {
                ClientHelper.RegisterFileScript(p, "/conn/jsfile/jquery/jquery-ui-1.10.3.custom.js");
                ClientHelper.RegisterCssFile(p, "/conn/cssfile/custom-theme/jquery-ui-1.10.4.custom.css");
                ClientHelper.RegisterFileScript(p, "/conn/jsfile/DateTimeCtrl.js");
                Localize l = new Localize();
                return l;
            }
        }
        #endregion
        #region 私有方法

        /// <summary>
        /// A missing or empty value means 0, and a non-numeric value makes int.Parse throw.
        /// </summary>
        private int GetDtStyle()
        {
            string strDtStyle = dictSelfAttr.GetValue("dtstyle", String.Empty);
            if (String.IsNullOrEmpty(strDtStyle)) return 0;
            else return int.Parse(strDtStyle);
        }
        private string GetDisStyle()
        {
            string strDisStyle = string.Empty;
            if(dictSelfAttr.ContainsKey("disstyle"))
            {
                strDisStyle = dictSelfAttr["disstyle"];
            }                    
            return string.IsNullOrEmpty(strDisStyle) ? "111000" : strDisStyle;
        }

        /// <summary>
        /// Reads the style right to left, so index 0 is the last character. For "111000", indexes 0
        /// to 2 are false and 3 to 5 are true. A style of "11" sets only 0 and 1, and characters
        /// beyond the sixth from the right are ignored. Only the character 1 counts as set.
        /// </summary>
        private static bool[] GetDisStyleArray(string strStyle)
        {
            bool[] arrDisStyle = new bool[6];
            for (int i = 0; i < 6; i++)
            {
                if (strStyle.Length > i && strStyle.Substring(strStyle.Length - i - 1, 1) == "1")
                    arrDisStyle[i] = true;
            }
            return arrDisStyle;
        }

        /// <summary>
        /// Flags are passed from index 5 down to 0, so a six-character style maps left to right
        /// onto the formatter's six flags; the two branches differ only in the final argument.
        /// </summary>
        private string GetTimeStr(DateTime tm, bool bLocal)
        {           
            string strStyle = GetDisStyle();
            bool[] arrDisStyle = GetDisStyleArray(strStyle);
            if (bLocal)
            {
                return Time.Format.GetDateTimeStr(tm, arrDisStyle[5], arrDisStyle[4], arrDisStyle[3], arrDisStyle[2], arrDisStyle[1], arrDisStyle[0], true);
            }
            else
            {
                //暂时只作本地时间的处理，不调整时区时间
                return Time.Format.GetDateTimeStr(tm, arrDisStyle[5], arrDisStyle[4], arrDisStyle[3], arrDisStyle[2], arrDisStyle[1], arrDisStyle[0], false);
            }
        }

        /// <summary>
        /// mi zeroes seconds and milliseconds, and h adds the hour back onto the result of
        /// GetDateID. ss or an unknown unit returns the input unchanged, and the other units
        /// delegate to Time.Adjust.
        /// </summary>
        private static DateTime GetStartTime(DateTime tm, string strUnit)
        {
            switch (strUnit)
            {
                case "y":
                    return Time.Adjust.GetYearID(tm);
                case "m":
                    return Time.Adjust.GetMonthID(tm);
                case "d":
                    return Time.Adjust.GetDateID(tm);
                case "h":
                    return Time.Adjust.GetDateID(tm).AddHours(tm.Hour);
                case "mi":
                    return new DateTime(tm.Year, tm.Month, tm.Day, tm.Hour, tm.Minute, 0);
                case "ss":
                    return tm;
                case "ww":
                    return Time.Adjust.GetWeekID(tm);
                case "se":
                    return Time.Adjust.GetSeasonID(tm);
                default:
                    return tm;
            }
        }
        /// <summary>
        /// ww adds 7 days per step and se adds 3 months per step; an unknown unit leaves the time
        /// unchanged.
        /// </summary>
        private static DateTime AddTimeSpan(DateTime tm, string strUnit, int nOffset)
        {
            switch (strUnit)
            {
                case "y":
                    return tm.AddYears(nOffset);
                case "m":
                    return tm.AddMonths(nOffset);
                case "d":
                    return tm.AddDays(nOffset);
                case "h":
                    return tm.AddHours(nOffset);
                case "mi":
                    return tm.AddMinutes(nOffset);
                case "ss":
                    return tm.AddSeconds(nOffset);
                case "ww":
                    return tm.AddDays(7 * nOffset);
                case "se":
                    return tm.AddMonths(nOffset * 3);
                default:
                    return tm;
            }
        }

        public override object GetData()
        {
            object o = base.GetData();
            if (o != null) return o;
            return GetAttributeValue();
        }
        /// <summary>
        /// The ref control's DateTime replaces now, and a value attribute then overrides it. For
        /// example, value "mi,h,2,mi,-30" at 10:15:42 truncates to 10:15:00, adds two hours to
        /// reach 12:15:00, then subtracts 30 minutes to give 11:45:00. Unit/offset pairs follow the
        /// first item, so a trailing unpaired unit is skipped, two items apply no offset, and a
        /// non-numeric offset makes int.Parse throw.
        /// </summary>
        private DateTime GetAttributeValue()
        {
            DateTime tmRef = DateTime.Now;
            string strRef = dictSelfAttr.GetValue("ref", string.Empty);
            if (!string.IsNullOrEmpty(strRef))//"当前数据参考数据控件里的一个控件"，数据不是日期的控件不作参考
            {
                object oRefData = ((NorviviaDataUnit)Document.GetMainControl().GetControlById(strRef)).GetData();
                if (oRefData is DateTime) tmRef = (DateTime)oRefData;
            }
            //参考时间的取值优先级高于当前时间，但value字段指定的绝对值优先级高于和参考时间的相对时间
            if (dictAttribute.ContainsKey("value"))
            {
                string strVal = dictAttribute["value"];
                DateTime tmAttributeRef = tmRef;
                // On failure TryParse overwrites tmRef with its default, which is why the saved
                // reference is restored before the expression is evaluated.
                if (!DateTime.TryParse(strVal, out tmRef))//value中的字符串可以被识别成具体的时间，如果不能就按照计算方式获取时间
                {
                    tmRef = tmAttributeRef;
                    //按照逗号分割的字符串分别操作，第一项为起始时间单位，其后单位和偏移值成对出现，
                    //没有后续偏移值就只要时间转换
                    String[] strsVals = strVal.Split(',');
                    tmRef = GetStartTime(tmRef, strsVals[0]);
                    if (strsVals.Length > 2)
                    {
                        for (int i = 1; i + 1 < strsVals.Length; i += 2)
                        {
                            tmRef = AddTimeSpan(tmRef, strsVals[i], int.Parse(strsVals[i + 1]));
                        }
                    }
                }
            }
            return tmRef;
        }
        //根据Dom元素的ID号给出在页面上显示时间的时间控件
        private string GetInnerHTML(object oTime)
        {
            // A non-DateTime value, null included, falls back to the attribute default. The script
            // receives ClientID, the formatted time, dtstyle and disstyle.
            DateTime tmRef = DateTime.Now;
            if (oTime != null && typeof(DateTime) == oTime.GetType()) 
                tmRef = (DateTime)oTime;
            else
            {
                tmRef = GetAttributeValue();
            }
            return @"<script type='text/javascript'>show_picker_datetime('" + ClientID + @"', '" + Time.Format.GetDateTimeStr(tmRef, false) + @"', '" + GetDtStyle().ToString() + @"', '" + GetDisStyle() + @"', false);</script>";
        }

        private bool IsGetServerTime()
        {
            return IsCfgTrue(dictSelfAttr.GetValue("fromserver", string.Empty));
        }
        #endregion
    }
}
