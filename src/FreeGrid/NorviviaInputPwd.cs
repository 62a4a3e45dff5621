using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;


using NorviviaXml;
using XmlUsing;
using SolteTec;
using WebUsing;
using GridModel;
using DBAdapte;
using GridBase;
using Norvivia.Enums;

using NorviviaClassExt;
using Norvivia.Cached;
using Norvivia.Commens;
using Norvivia.Config;
using Norvivia.Encrypt;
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
            // Only the edit control is masked; the read-only control comes from the base class.
            tb.TextMode = TextBoxMode.Password;
            return tb;
        }

    }
}
