using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using FreeGrid;
using Xunit;

namespace Norvivia.Tests
{
    public class GardetorLLHandlerTests
    {
        private class Call
        {
            public StringWriter Output = new StringWriter();
            public IAsyncResult Result;
            public bool Done;
        }

        private static Call Request(string strQuery)
        {
            Call c = new Call();
            HttpContext ctx = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "GardetorLL.ashx", strQuery, c.Output));
            c.Result = new GardetorLLHandler().BeginProcessRequest(ctx, r => c.Done = true, null);
            return c;
        }

        [Fact]
        public void Send_CompletesWaitingClientOfThatUser()
        {
            new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null)).Application.Remove("LLResult");

            Call a = Request("operate=connect&id=c1&user=u1");
            Call b = Request("operate=connect&id=c2&user=u2");
            Assert.False(a.Done);
            Assert.False(b.Done);

            Call send = Request("id=s1&user=u9&users=u2&type=msg&content=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode("你好 a&b")));
            Assert.True(send.Done);
            Assert.Equal("", send.Output.ToString());
            Assert.True(b.Done);
            Assert.False(a.Done);
            string strJson = b.Output.ToString();
            Assert.StartsWith("[{\"time\":\"" + DateTime.Now.ToString("yyyy-MM-dd"), strJson);
            Assert.EndsWith("\"type\":\"msg\",\"send\":\"u9\",\"receive\":\"u2\",\"content\":\"你好 a&b\"}]", strJson);

            // a disconnected client gets nothing more; an empty users list means everyone
            Call bye = Request("operate=disconnect&id=c1");
            Assert.True(bye.Done);
            Call c = Request("operate=connect&id=c3&user=u3");
            Request("id=s2&user=u9&content=x");
            Assert.False(a.Done);
            Assert.True(c.Done);
        }
    }
}
