using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;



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
