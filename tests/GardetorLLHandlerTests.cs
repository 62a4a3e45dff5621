/*
 * Drives the long-poll handler in process. Each request gets a fresh HttpContext over a simple
 * worker request with its own output writer, plus a session whose usernum is the query's u. A
 * connect call stays pending until a send addresses its user, while a send or disconnect completes
 * at once. The test first removes the LLResult entry from application state, so its expectations
 * do not depend on connections other tests left behind.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using FreeGrid;
using Xunit;

namespace Norvivia.Tests
{
    public class GardetorLLHandlerTests
    {
        /// <summary>
        /// Captures what one request wrote and whether the handler's completion callback ran; Done
        /// is set only by the callback passed in Request.
        /// </summary>
        private class Call
        {
            public StringWriter Output = new StringWriter();
            public IAsyncResult Result;
            public bool Done;
        }

        /// <summary>
        /// Worker request that reports the client as disconnected, used to leave behind a
        /// connection whose messages must wait for a reconnect.
        /// </summary>
        private class Gone : SimpleWorkerRequest
        {
            public Gone(string q, TextWriter w) : base("/", AppDomain.CurrentDomain.BaseDirectory, "GardetorLL.ashx", q, w) { }
            public override bool IsClientConnected() { return false; }
        }

        // u: the session's usernum
        private static Call Request(string strQuery, bool bGone = false)
        {
            Call c = new Call();
            HttpContext ctx = new HttpContext(bGone ? new Gone(strQuery, c.Output) : new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "GardetorLL.ashx", strQuery, c.Output));
            SessionStateItemCollection items = new SessionStateItemCollection();
            // The session's usernum is copied from the query's u parameter, so the sender and the
            // receivers are named in the query itself.
            items["usernum"] = HttpUtility.ParseQueryString(strQuery)["u"];
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("", items, null, 1, false, 0, 0, false));
            // Done flips to true only when the handler invokes the async callback, so a pending
            // connect reads as Done == false.
            c.Result = new GardetorLLHandler().BeginProcessRequest(ctx, r => c.Done = true, null);
            return c;
        }

        [Fact]
        public void Send_CompletesWaitingClientOfThatUser()
        {
            // A throwaway context is enough to reach application state; removing LLResult means
            // connections from other tests cannot complete here.
            new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null)).Application.Remove("LLResult");

            Call a = Request("operate=connect&id=c1&u=u1");
            Call b = Request("operate=connect&id=c2&u=u2");
            Assert.False(a.Done);
            Assert.False(b.Done);
            // The user parameter names u2, yet the test expects this connection to stay pending
            // when u2 gets a message, because only the session user u4 counts.
            Call spy = Request("operate=connect&id=c4&u=u4&user=u2");

            // The content is URL-encoded twice. Query parsing strips one layer, and the expected
            // JSON shows the other is decoded too, giving back the space and the ampersand.
            Call send = Request("id=s1&u=u9&users=u2&type=msg&content=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode("你好 a&b")));
            Assert.True(send.Done);
            Assert.Equal("", send.Output.ToString());
            Assert.True(b.Done);
            Assert.False(a.Done || spy.Done);
            string strJson = b.Output.ToString();
            // Only the date part of the time field is checked, so the assertion does not depend on
            // the exact moment of the send.
            Assert.StartsWith("[{\"time\":\"" + DateTime.Now.ToString("yyyy-MM-dd"), strJson);
            Assert.EndsWith("\"type\":\"msg\",\"send\":\"u9\",\"receive\":\"u2\",\"content\":\"你好 a&b\"}]", strJson);

            // a disconnected client gets nothing more; an empty users list means everyone
            Call bye = Request("operate=disconnect&id=c1");
            // Disconnect completes at once, and c1's writer must stay empty afterwards.
            Assert.True(bye.Done);
            Call c = Request("operate=connect&id=c3&u=u3");
            // No users parameter, so the message goes to every connected client and completes c3.
            Request("id=s2&u=u9&content=x");
            Assert.Equal("", a.Output.ToString());
            Assert.True(c.Done);

            // what waited for a client that went away comes with its reconnect
            Request("operate=connect&id=c5&u=u5", true);
            Request("id=s3&u=u9&users=u5&content=y");
            Call back = Request("operate=connect&id=c5&u=u5");
            Assert.True(back.Done);
            Assert.Contains("\"content\":\"y\"", back.Output.ToString());
        }
    }
}
