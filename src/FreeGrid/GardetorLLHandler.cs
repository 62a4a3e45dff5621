/*
 * Runs a long-polling message relay over asynchronous HTTP requests, where each request names an
 * operate action and a client id. Connect parks a GardetorAsynResult in a client list kept in
 * application state under LLResult, and disconnect removes and ends the parked entry for that id.
 * Any other action completes at once and pushes a message to parked entries of other ids whose
 * session user is a listed receiver. A parked request ends when its Send writes the queued
 * messages as a JSON array and calls the ASP.NET callback. The shared list is only touched while
 * objLock is held.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Threading;
using DBAdapte;
using System.Web.Script.Serialization;

namespace FreeGrid
{
    public class GardetorLLHandler : IHttpAsyncHandler, System.Web.SessionState.IReadOnlySessionState
    {
        private static readonly object objLock = new object();//应用级的客户列表只在此锁内读写
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {//响应请求                        
            context.Response.ContentType = "text/html";
            string operate = context.Request.Params["operate"];
            string netID = context.Request.Params["id"];
            GardetorAsynResult ar = new GardetorAsynResult(netID, context, cb, extraData);
            if (operate == "connect")
            {
                Connect(context, ar, netID);
            }
            else if (operate == "disconnect")
            {
                Disconnect(context, ar, netID);
            }
            else
            {
                Send(context, ar, netID);
            }
            return ar;
        }
        private void Connect(HttpContext context, GardetorAsynResult asyncResult, string id)
        {
            lock (objLock)
            {
                List<GardetorAsynResult> lstClient = GetClientList(context, true);
                asyncResult.User = Convert.ToString(context.Session["usernum"]);
                // A live entry with the same id means the page reconnected before disconnecting.
                // Its queued messages are inherited only when the session user matches, and then
                // the old request is removed and ended with an empty Send(null).
                GardetorAsynResult oldResult = GetResultById(lstClient, id);
                if (oldResult != null)
                {
                    if(oldResult.User == asyncResult.User)
                        asyncResult.CopyMsg(oldResult);
                    //id 重复，可能页面还没来得及发送断开请求，但已刷新页面，因此，需要断开原有请求，重新建立连接
                    lstClient.Remove(oldResult);
                    oldResult.Send(null);
                }
                //带过来的消息立即发出
                if (asyncResult.HasMessage) asyncResult.Send(null);
                // Inherited messages were flushed just above, which completes this request when
                // the client is connected, so only a request that is still pending gets parked.
                if (!asyncResult.IsCompleted) lstClient.Add(asyncResult);
            }
        }
        private void Disconnect(HttpContext context, GardetorAsynResult asyncResult, string id)
        {
            lock (objLock)
            {
                List<GardetorAsynResult> lstClient = GetClientList(context, true);
                GardetorAsynResult oldResult = GetResultById(lstClient, id);
                if (oldResult != null)
                {
                    lstClient.Remove(oldResult);
                    oldResult.Send(null);
                }
            }
            asyncResult.Send(null);
        }
        private void Send(HttpContext context, GardetorAsynResult asyncResult, string id)
        {//发消息
            string strContent = context.Request.Params["content"];
            strContent = context.Server.UrlDecode(strContent);
            string user = Convert.ToString(context.Session["usernum"]);
            string users = context.Request.Params["users"];
            string type = context.Request.Params["type"];
            // The sending request is answered with an empty body before the broadcast, and its own
            // id is passed so SendMessage skips it.
            asyncResult.Send(null);
            SendMessage(context, asyncResult.Id, user, users, type, strContent);
        }
        /// <summary>
        /// A null receiver array means every user. Otherwise matching is exact and case-sensitive,
        /// so users "u1, u2" splits into " u2", which does not match u2.
        /// </summary>
        private static bool IsReceiveUser(string[] receiveUsers, string userid)
        {
            if (receiveUsers == null) return true;
            foreach (string strUserid in receiveUsers)
            {
                if (strUserid == userid) return true;
            }
            return false;
        }
        /// <summary>
        /// With bNotNull true, the list is created and stored on first use; with false, a missing
        /// list comes back as null. Every caller here holds objLock, so two requests cannot each
        /// create a list.
        /// </summary>
        private static List<GardetorAsynResult> GetClientList(HttpContext context, bool bNotNull)
        {
            Object obj = context.Application["LLResult"];
            if (obj == null)
            {
                if (bNotNull)
                {
                    List<GardetorAsynResult> lst = new List<GardetorAsynResult>();
                    context.Application["LLResult"] = lst;
                    return lst;
                }
            }
            return obj as List<GardetorAsynResult>;
        }
        private static GardetorAsynResult GetResultById(List<GardetorAsynResult> lstClient, string id)
        {
            for (int i = 0; i < lstClient.Count; i++)
            {
                GardetorAsynResult ar = lstClient[i];
                if (ar.Id == id)
                {
                    return ar;
                }
            }
            return null;
        }
        #region IHttpAsyncHandler 成员

        public void EndProcessRequest(IAsyncResult result)
        {

        }
        #endregion
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
        }
        #endregion
        /// <summary>
        /// A null or empty receiver list reaches all users. The loop walks a copy because entries
        /// are removed from lstClient during it. An entry whose message was written has an empty
        /// queue and is dropped. An entry whose client had gone keeps the message queued and stays
        /// listed, so a reconnect with the same id and user inherits it.
        /// </summary>
        public static void SendMessage(HttpContext context, string sendId, string userSend, string userReceives, string msgType, string msgContent)
        {
            string[] receiveUsers = null;
            if (!String.IsNullOrEmpty(userReceives))
                receiveUsers = userReceives.Split(',');
            lock (objLock)
            {
                List<GardetorAsynResult> lstClient = GetClientList(context, true);
                List<GardetorAsynResult> lstClient2 = new List<GardetorAsynResult>();
                string strLog = string.Empty;
                for (int i = 0; i < lstClient.Count; i++)
                {
                    lstClient2.Add(lstClient[i]);
                    strLog = strLog + lstClient[i].User + ",";
                }
                foreach (GardetorAsynResult ar in lstClient2)
                {
                    if (ar.Id != sendId)
                    {
                        if (IsReceiveUser(receiveUsers, ar.User))
                        {
                            ar.Send( new { time = Time.Format.GetDateTimeStr(DateTime.Now, false), type = msgType, send = userSend, receive = ar.User, content = msgContent });
                            if (!ar.HasMessage)
                                lstClient.Remove(ar);
                        }
                    }
                }
            }
        }
        public static void SendMessage(string userReceives, string msgType, string msgContent)
        {
            // Uses the current session ID as the sender id, so only a parked entry whose client id
            // equals it is skipped. Throws if there is no current context or usernum is missing
            // from session.
            SendMessage(HttpContext.Current, HttpContext.Current.Session.SessionID, HttpContext.Current.Session["usernum"].ToString(), userReceives, msgType, msgContent);
        }
    }

    /// <summary>
    /// One parked request: the HttpContext to answer, the ASP.NET callback, and a queue of message
    /// objects not yet written.
    /// </summary>
    internal class GardetorAsynResult : IAsyncResult
    {
        HttpContext context;
        AsyncCallback cb;
        object extraData;
        bool _IsCompleted = false;
        string id = string.Empty;
        string user = string.Empty;
        List<object> lstMsg = new List<object>();

        public GardetorAsynResult(string id, HttpContext context, AsyncCallback cb, object extraData)
        {
            this.id = id;
            this.context = context;
            this.cb = cb;
            this.extraData = extraData;
        }
        public string Id
        {
            get { return id; }
        }
        public string User
        {
            get { return user; }
            set { user = value; }
        }
        public void CopyMsg(GardetorAsynResult src)
        {
            lstMsg.AddRange(src.lstMsg);
        }
        #region IAsyncResult 成员
        public object AsyncState
        {
            get { return null; }
        }
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return null; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return _IsCompleted; }
        }
        #endregion

        /// <summary>
        /// 将消息以JSON格式写回客户端并结束请求，
        /// 客户端未连接时暂存消息
        /// </summary>
        /// <param name="data"></param>
        public void Send(object data)
        {
            // When the client is connected, the queue plus data is written as one array (two
            // queued messages and a new one give three elements), and then the queue is cleared.
            // The callback runs and the result is marked complete even if nothing was written,
            // which is how Send(null) ends a request with an empty body. When the client is
            // disconnected, data is appended to the queue, null included, and the result stays
            // incomplete.
            if (context.Response.IsClientConnected)
            {
                if (data != null || lstMsg.Count > 0)
                {
                    context.Response.Clear();
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = "application/json";
                    if (data != null) lstMsg.Add(data);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string strMsg = serializer.Serialize(lstMsg);
                    context.Response.Write(strMsg);
                    lstMsg.Clear();
                    context.Response.Flush();
                }
                if (cb != null)
                {
                    cb(this);
                }
                _IsCompleted = true;
            }
            else
            {
                lstMsg.Add(data);
            }
        }

        public bool HasMessage
        {
            get
            {
                return lstMsg.Count > 0;
            }
        }
    }
}
