using System.Text.RegularExpressions;
using Xunit;

namespace Norvivia.Tests
{
    public class AjaxRoundTripTests
    {
        [Fact]
        public void ListPage_ProxyCallReturnsTheEnvelope()
        {
            using (StartedSite site = new StartedSite())
            {
                string strHtml = site.Send("/AjaxList.aspx", null);
                Assert.Contains("ASP.ajaxlist_aspx.GetList(arrArgs_L,nItemsPP_L,nIndex)", strHtml);
                string strProxy = Regex.Match(strHtml, "src=\"(/ajaxpro/ASP\\.ajaxlist_aspx,[^\"]+)\"").Groups[1].Value;
                Assert.Contains("GetList:function", site.Send(strProxy, null));

                // updateList_L(2) with arrArgs_L = new Array(3), nItemsPP_L = 2, oLocate left out
                string strResult = site.Send(strProxy, "[[null,null,null],2,2]", "X-AjaxPro-Method: GetList", "Content-Type: application/json; charset=utf-8");
                Assert.Equal("[true,[3,2,2,[[\"c\"]]]]", strResult);
            }
        }
    }
}
