/*
 * Base page that wraps each request with a database manager and screens its input. PreLoad creates
 * the manager m. Load rejects the request if any query-string or form value matches an XSS
 * pattern, and otherwise registers shared scripts. Unload commits and disposes m, while Error
 * disposes it without committing. Because PreLoad runs before Load, m already exists when a
 * rejection writes its audit record. Helpers show an alert before navigating, and issue and check
 * single-use anti-forgery tokens stored in session per URL.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Collections.Generic;
using System.Text;
using UserPrivilege;
using System.Xml;
using SolteTec;
using DBAdapte;
using Linger.Common;

namespace FreeGrid
{
    /// <summary>
    /// PDPBasePage 的摘要说明。
    /// </summary>
    public class PDPBasePage : System.Web.UI.Page
    {
        /// <summary>
        /// Derived pages override the virtual handlers. An override of PreLoad that skips the base
        /// leaves m null, and ExitBecauseIllegal would then fail on it.
        /// </summary>
        public PDPBasePage()
        {
            this.PreLoad += new EventHandler(PDPBasePage_PreLoad);
            this.Unload += new EventHandler(PDPBasePage_Unload);
            this.Load += new EventHandler(PDPBasePage_Load);
            this.Error += new EventHandler(PDPBasePage_Error);
        }
        #region 安全检查 黑白名单检查
        /// <summary>
        /// Built on first use and cached for this page instance.
        /// </summary>
        private System.Collections.Generic.List<string> lsXssPatten = null;

        /// <summary>
        /// A match on any single pattern rejects the value. For example, the generic tag pattern
        /// rejects "&lt;b&gt;", while "1&lt;2" passes because no closing &gt; follows.
        /// </summary>
        protected bool IfMatchXssPattern(string str)
        {
            if (lsXssPatten == null) lsXssPatten = GetXssPatternList();
            foreach (string strPattern in lsXssPatten)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(str, strPattern)) return true;
            }
            return false;
        }

        /// <summary>
        /// Built-in patterns come first, and configured ones are only appended. The page node is
        /// looked up by the app-relative path, lowercased and stripped of leading ~ and /, used as
        /// an XPath. For example, ~/Admin/Edit.aspx becomes admin/edit.aspx, meaning the edit.aspx
        /// element under admin. The All node applies only when no page node exists, and empty
        /// entries are skipped.
        /// </summary>
        private System.Collections.Generic.List<string> GetXssPatternList()
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            list.Add("<(no)?script[^>]*>.*?</(no)?script>");
            list.Add("eval\\((.*?)\\)");
            list.Add("expression\\((.*?)\\)");
            list.Add("(javascript:|vbscript:|view-source:)+");
            list.Add("<(\"[^\"]*\"|'[^']*'|[^'\">])*>");
            list.Add("(window\\.location|window\\.|\\.location|document\\.cookie|document\\.|alert\\(.*?\\)|window\\.open\\()+");
            list.Add("<+\\s*\\w*\\s*(oncontrolselect|oncopy|oncut|ondataavailable|ondatasetchanged|ondatasetcomplete|ondblclick|ondeactivate|ondrag|ondragend|ondragenter|ondragleave|ondragover|ondragstart|ondrop|onerror=|onerroupdate|onfilterchange|onfinish|onfocus|onfocusin|onfocusout|onhelp|onkeydown|onkeypress|onkeyup|onlayoutcomplete|onload|onlosecapture|onmousedown|onmouseenter|onmouseleave|onmousemove|onmousout|onmouseover|onmouseup|onmousewheel|onmove|onmoveend|onmovestart|onabort|onactivate|onafterprint|onafterupdate|onbefore|onbeforeactivate|onbeforecopy|onbeforecut|onbeforedeactivate|onbeforeeditocus|onbeforepaste|onbeforeprint|onbeforeunload|onbeforeupdate|onblur|onbounce|oncellchange|onchange|onclick|oncontextmenu|onpaste|onpropertychange|onreadystatechange|onreset|onresize|onresizend|onresizestart|onrowenter|onrowexit|onrowsdelete|onrowsinserted|onscroll|onselect|onselectionchange|onselectstart|onstart|onstop|onsubmit|onunload)+\\s*=+");
            XmlHelper helper = new XmlHelper("CommonSql.xml");
            XmlNode checkNode = helper.GetXmlNode("CheckInput");
            if (checkNode != null)
            {
                XmlNode pageNode = checkNode.SelectSingleNode(Request.AppRelativeCurrentExecutionFilePath.TrimStart(new char[] { '~', '/' }).ToLower());
                if (pageNode == null) pageNode = checkNode.SelectSingleNode("All");
                if (pageNode != null)
                {
                    foreach (XmlNode node in pageNode.ChildNodes)
                    {
                        string strNode = helper.GetNodeValue(node).Trim();
                        if (!string.IsNullOrEmpty(strNode)) list.Add(strNode);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Logs the value, writes an audit record through m, and replaces the response;
        /// Response.End stops the rest of the page.
        /// </summary>
        private void ExitBecauseIllegal(string str)
        {
            SolteTec.Log.Add("except query data(" + Request.AppRelativeCurrentExecutionFilePath + "):" + str);
            m.GetDBAdapter("ConnMain").ExSaveAuditLog(AuditLog.NewSystem("非法的数据请求", string.Format("【非法的数据请求】{0}", str), false));
            Response.Clear();
            Response.Write("非法的数据请求！");
            Response.End();
        }
        #endregion
        /// <summary>
        /// Per-request manager: created in PreLoad, committed in Unload, discarded on Error.
        /// </summary>
        protected DBAdapte.DBAdapterManager m = null;

        /// <summary>
        /// Every query-string and form value is checked, and the first match ends the request.
        /// Script registration runs only after both loops pass.
        /// </summary>
        protected void PDPBasePage_Load(object sender, System.EventArgs e)
        {
            for (int i = 0; i < Request.QueryString.Count; i++)
            {
                if (IfMatchXssPattern(Request.QueryString[i]))
                {
                    ExitBecauseIllegal(Request.QueryString[i]);
                    return;
                }
            }
            for (int i = 0; i < Request.Form.Count; i++)
            {
                if (IfMatchXssPattern(Request.Form[i]))
                {
                    ExitBecauseIllegal(Request.Form[i]);
                    return;
                }
            }
            WebUsing.ClientHelper.RegisterFileScript(this, "/conn/jsfile/jquery.min.js");
            WebUsing.ClientHelper.RegisterFileScript(this, "/conn/jsfile/jquery/jquery-ui-1.10.3.custom.js");
            WebUsing.ClientHelper.RegisterCssFile(this, "/conn/cssfile/custom-theme/jquery-ui-1.10.4.custom.css");
            NorviviaWebUI.Include(this, "/conn/jsfile/pdp.core.js");
            NorviviaWebUI.Include(this, "/conn/jsfile/md5.js");
            if (this.Form != null) this.Form.Attributes["autocomplete"] = "off";
        }

        /// <summary>
        /// The using block disposes m even if CommitTransaction throws.
        /// </summary>
        protected virtual void PDPBasePage_Unload(object sender, System.EventArgs e)
        {
            if (m != null)
            {
                using (m) m.CommitTransaction();
            }
        }

        //处理出错时不提交，释放即回滚
        protected virtual void PDPBasePage_Error(object sender, System.EventArgs e)
        {
            if (m != null) m.Dispose();
            // Clearing m leaves a later Unload with nothing to commit.
            m = null;
        }

        protected virtual void PDPBasePage_PreLoad(object sender, System.EventArgs e)
        {
            m = NorviviaGrid.CreateDBManager();
        }

        #region 页面跳转
        public string JumpURL
        {
            get
            {
                return strJumpURL;
            }
            set
            {
                strJumpURL = value;
            }
        }

        /// <summary>
        /// Adds a hidden anchor at the start of the form and, right after it, a script that shows
        /// strMsg in an alert and then clicks the anchor, so navigation waits until the alert is
        /// dismissed. A javascript: URL is moved into onclick with href #. The page must have a
        /// server form.
        /// </summary>
        protected void RedirectToUrl(string strMsg, string strUrl)
        {
            HtmlGenericControl aJumpTo = new HtmlGenericControl("a");
            if (strUrl.StartsWith("javascript:"))
            {
                aJumpTo.Attributes["onclick"] = strUrl.Substring("javascript:".Length);
                aJumpTo.Attributes["href"] = "#";
            }
            else
            {
                aJumpTo.Attributes["href"] = strUrl;
            }
            aJumpTo.Style["display"] = "none";
            aJumpTo.Attributes["id"] = "aJumpTo";
            this.Form.Controls.AddAt(0, aJumpTo);
            HtmlGenericControl script = new HtmlGenericControl("script");
            script.Attributes["type"] = "text/javascript";
            script.InnerHtml = "alert(\"" + WebUsing.ClientHelper.GetClientScript(strMsg) + "\");document.getElementById(\"aJumpTo\").click();";
            this.Form.Controls.AddAt(1, script);
        }

        private string strJumpURL = string.Empty;
        #endregion
        #region 防止CSRF攻击
        /// <summary>
        /// The token is the current tick count followed by 32 hex digits from 16 random bytes. An
        /// existing _RequestVerificationToken field is reused, otherwise one is added to the form.
        /// The value is then stored in session for the current URL, replacing any earlier token for
        /// that URL.
        /// </summary>
        protected void GetAutiCSRF()
        {
            byte[] tokenBytes = new byte[16];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(tokenBytes);
            String strToken = System.DateTime.Now.Ticks.ToString() + BitConverter.ToString(tokenBytes).Replace("-", "");//系统时间加随机值，在检测的时候判断是否为产生的值
            HiddenField hidden = null;//先判断是否之前已经添加过
            hidden = this.Page.FindControl("_RequestVerificationToken") as HiddenField;//如果在本页中存在token的hidden控件 则。。。                            
            if (hidden != null)
            {
                hidden.Value = strToken;
            }
            else//不存在
            {
                hidden = new HiddenField();
                hidden.ID = "_RequestVerificationToken";
                hidden.Value = strToken;
                HtmlForm form2 = this.Page.Form;
                if (form2 != null) form2.Controls.Add(hidden);
            }
            AddToken(strToken);
        }
        /// <summary>
        /// Failures never return false; ExitBecauseIllegal ends the response instead. A GET needs a
        /// same-host referrer unless its path contains an IgnorePages entry. A POST with a foreign
        /// referrer is rejected unless it is an upload carrying both Filename and Upload. A missing
        /// referrer is accepted, but a matching token is always required.
        /// </summary>
        protected bool CheckAutiCSRF()
        {
            if (this.Request.HttpMethod.Equals("GET", StringComparison.CurrentCultureIgnoreCase))
            {
                SolteTec.Log.Add("开始检查GET请求");
                if (Request.UrlReferrer == null || Request.UrlReferrer.Host != this.Request.Url.Host)//防止外部网站发起攻击
                {
                    string ignoreUrl = Common.GetConfig("IgnorePages");
                    string[] pages = ignoreUrl.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    bool isContain = false;
                    for (int i = 0; i < pages.Length; i++)
                    {
                        // The path is lowercased but the entries are not. So IgnorePages
                        // "login.aspx,help" lets /app/Login.aspx through, while an entry written
                        // as Login.aspx never matches.
                        isContain = isContain || this.Request.Url.AbsolutePath.ToLower().Contains(pages[i]);
                        if (isContain)
                        {
                            break;
                        }
                    }
                    if (!isContain)
                        ExitBecauseIllegal("Refer:" + (Request.UrlReferrer == null ? "" : Request.UrlReferrer.Host) + ";url:" + Request.Url.ToString());
                }
            }
            if (this.Request.HttpMethod.Equals("POST", StringComparison.CurrentCultureIgnoreCase))//POST
            {
                //如果是上传附件的内容，不检查来源（token 照样检查）
                bool bUpload = !string.IsNullOrEmpty(Request.Form["Filename"]) && !string.IsNullOrEmpty(Request.Form["Upload"]);
                if (!bUpload && Request.UrlReferrer != null && Request.UrlReferrer.Host != this.Request.Url.Host)
                {
                    ExitBecauseIllegal("Refer:" + Request.UrlReferrer.Host + ";url:" + Request.Url.ToString());
                }
                LogToken("检查前token列表");
                string userToken = Request.Form["_RequestVerificationToken"];//而客户端token是在表单出现 确定是客户端Form提交数据时触发的，未修改客户端B/S之间的交流规则
                // Falls back to the form key carrying the _ctl0: prefix when the plain name is
                // absent.
                if (string.IsNullOrEmpty(userToken)) userToken = Request.Form["_ctl0:_RequestVerificationToken"];
                if (CheckToken(userToken))//根据找得到的token判断
                {
                    //对于token只能使用一次，执行完成后就删除
                    return true;//正常的提交
                }
                LogToken("检查后token列表");
                ExitBecauseIllegal("token:" + userToken + ";url:" + Request.Url.ToString());
            }
            return true;//不重定向
        }

        public void AddToken(String strToken)
        {
            LogToken("添加前token列表");
            Dictionary<String, String> dicToken = Session["RequestToken"] as Dictionary<String, String>;
            if (dicToken == null) dicToken = new Dictionary<string, string>();//那么新建相应的键值对
            // Keyed by the full URL including the query string. A token issued on page.aspx?id=1
            // therefore validates only a post back to that exact URL, and each URL holds one token
            // at a time.
            dicToken[Request.Url.ToString()] = strToken;
            Session["RequestToken"] = dicToken;
            LogToken("添加后token列表");
        }
        /// <summary>
        /// Succeeds only on an exact match for the current URL and then removes the entry, so each
        /// token works once. A mismatch leaves the stored token in place.
        /// </summary>
        public bool CheckToken(String strToken)
        {
            if (String.IsNullOrEmpty(strToken)) return false;//如果本页没有，返回false;
            Dictionary<String, String> dicToken = Session["RequestToken"] as Dictionary<String, String>;
            if (dicToken == null) return false;//如果session尚未 返回false
            else
            {
                String tmpUrl = Request.Url.ToString();
                SolteTec.Log.Add("当前页面：" + tmpUrl);
                if (!dicToken.ContainsKey(tmpUrl) || dicToken[tmpUrl] != strToken) return false;
                //找对应的值将其移除
                dicToken.Remove(tmpUrl);
                Session["RequestToken"] = dicToken;
                LogToken("检查后token列表");
                return true;
            }
        }
        /// <summary>
        /// Logs only the URLs held in session, not the token values.
        /// </summary>
        public void LogToken(String strMsg)
        {
            StringBuilder sb = new StringBuilder(strMsg + "\r\n");
            Dictionary<String, String> dicToken = Session["RequestToken"] as Dictionary<String, String>;
            if (dicToken == null) sb.Append("Session中没有记录Token");
            else
            {
                foreach (KeyValuePair<String, String> pair in dicToken)
                {
                    sb.Append(pair.Key + "\r\n");
                }
            }
            SolteTec.Log.Add(sb.ToString());
        }
        #endregion
    }
}
