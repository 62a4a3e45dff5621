/*
 * Extends the base page with a user privilege object, loaded on every PreLoad right after the
 * database manager is created. A lazy getter covers any access before PreLoad.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using UserPrivilege;
using SolteTec;
using DBAdapte;

namespace FreeGrid
{
    public class PDPUseUserPage : PDPBasePage
    {
        #region 各种权限

        protected UserCtrlClass Ucc
        {
            get 
            {
                if(ucc == null)ucc = NorviviaGrid.GetUserPrivilege();
                return ucc; 
            }
        }
        private UserCtrlClass ucc = null;

        #endregion

        protected override void PDPBasePage_PreLoad(object sender, EventArgs e)
        {
            base.PDPBasePage_PreLoad(sender, e);
            ucc = NorviviaGrid.GetUserPrivilege();
        }
    }
}
