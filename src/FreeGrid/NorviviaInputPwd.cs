/*
 * Password input built on the shared text base, which supplies writing, reading and decoding of
 * the value. Only the tag, the masked edit TextBox and an empty read-only setter differ here.
 */
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;


using XmlUsing;
using SolteTec;
using WebUsing;
using DBAdapte;

using NorviviaClassExt;
using Newtonsoft.Json;
namespace FreeGrid
{
    /// <summary>
    /// 密码框类型
    /// </summary>
    public class NorviviaInputPwd : NorviviaTextBase
    {
        public override string GetTag()
        {
            return "inputpwd";
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            TextBox tb = new TextBox();
            // The edit control is masked; the read-only control shows nothing.
            tb.TextMode = TextBoxMode.Password;
            return tb;
        }
        protected override void SetReadonlyWebCtrlData(NorviviaDocument doc, object o)
        {
        }

    }
}
