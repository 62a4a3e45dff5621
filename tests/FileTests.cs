using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Xunit;
using DBAdapte;

namespace Norvivia.Tests
{
    /// <summary>
    /// Upload, download and delete (NorviviaUpdown), and the file controls of conn/gridxml/userfile.xml
    /// posted to p.aspx's page class as a browser posts them (multipart).
    /// </summary>
    [Collection("Db")]
    public class FileTests
    {
        /// <summary>
        /// A request with an optional posted body; keeps the response headers and bytes
        /// </summary>
        private class FileRequest : SimpleWorkerRequest
        {
            private byte[] arrBody;
            public Dictionary<string, string> dictHead = new Dictionary<string, string>();
            public MemoryStream msOut = new MemoryStream();

            public FileRequest(string strPage, string strQuery, byte[] arrBody) : base(strPage, strQuery, TextWriter.Null)
            {
                this.arrBody = arrBody;
            }

            public override string GetHttpVerbName() { return arrBody == null ? "GET" : "POST"; }
            public override string GetKnownRequestHeader(int index)
            {
                if (arrBody != null && index == HeaderContentType) return "multipart/form-data; boundary=BND";
                if (arrBody != null && index == HeaderContentLength) return arrBody.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
            public override byte[] GetPreloadedEntityBody() { return arrBody; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override void SendKnownResponseHeader(int index, string value) { dictHead[GetKnownResponseHeaderName(index)] = value; }
            public override void SendUnknownResponseHeader(string name, string value) { dictHead[name] = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { msOut.Write(data, 0, length); }
            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                byte[] arr = File.ReadAllBytes(filename);
                msOut.Write(arr, (int)offset, (int)length);
            }
            public string Text() { return Encoding.UTF8.GetString(msOut.ToArray()); }
        }

        /// <summary>
        /// p.aspx: TemplatePage in a form, as site/Web.config sets pages
        /// </summary>
        private class FormPage : TemplatePage
        {
            public FormPage()
            {
                EnableEventValidation = false;
            }

            protected override void FrameworkInitialize()
            {
                base.FrameworkInitialize();
                Controls.Add(new HtmlForm());
            }
        }

        private static FileRequest Run(Page p, string strQuery, byte[] arrBody = null, bool bFlush = true)
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            FileRequest wr = new FileRequest("p.aspx", strQuery, arrBody);
            HttpContext ctx = new HttpContext(wr);
            ctx.ApplicationInstance = new HttpApplication();
            HttpContext.Current = ctx;
            ctx.Handler = p;
            p.ProcessRequest(ctx);
            if (bFlush) ctx.Response.Flush();
            return wr;
        }

        /// <summary>
        /// Multipart body of "name=value" fields and "name:filename=content" files
        /// </summary>
        private static byte[] Post(params string[] arrPart)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string str in arrPart)
            {
                int nEq = str.IndexOf('=');
                string[] arrName = str.Substring(0, nEq).Split(':');
                sb.Append("--BND\r\nContent-Disposition: form-data; name=\"" + arrName[0] + "\"");
                if (arrName.Length > 1) sb.Append("; filename=\"" + arrName[1] + "\"\r\nContent-Type: application/octet-stream");
                sb.Append("\r\n\r\n" + str.Substring(nEq + 1) + "\r\n");
            }
            return Encoding.UTF8.GetBytes(sb + "--BND--\r\n");
        }

        private static object Value(string strSql)
        {
            return NorviviaGrid.GetDBAdapter("").GetSingleValue(strSql);
        }

        private static string Upload()
        {
            TestSite.Init();
            return AppDomain.CurrentDomain.BaseDirectory + "UploadFiles/";
        }

        [Fact]
        public void Upload_TemplateSavesDiskFileBinaryRowAndHiddenBase64()
        {
            TestDb.Create();
            Directory.CreateDirectory(Upload());
            Run(new Page(), "");
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO dbUser (userid,username) VALUES ('zs','张三')");

            FileRequest wr = Run(new FormPage(), "f=userfile&usernum=1", Post("__VIEWSTATE=", "doc_upPhoto_file:照片.gif=GIF89a", "doc_upPhoto_fileid=",
                "doc_upFile_file:说明.txt=hello", "doc_upFile_fileid=", "doc_hfSign_filestate=1", "doc_hfSign_fileid=",
                "doc_hfSign_filecontent=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("sign"))));
            Assert.Equal("/p.aspx?f=userfile&usernum=1", wr.dictHead["Location"]);
            Assert.Equal("1|2|3", Value("SELECT photo||'|'||attachment||'|'||signfile FROM dbUser"));
            Assert.Equal("照片.gif|1|1|-1", Value("SELECT filename||'|'||filetype||'|'||filepath||'|'||fileuser FROM tbUploadFiles WHERE fileid=1"));
            Assert.Equal("inputfile|1|2", Value("SELECT filename||'|'||filetype||'|'||filepath FROM tbUploadFiles WHERE fileid=3"));
            Assert.Equal("GIF89a|sign", Value("SELECT group_concat(CAST(filecontent AS TEXT),'|') FROM tbBinaryFiles"));
            string strPath = (string)Value("SELECT filepath FROM tbUploadFiles WHERE fileid=2 AND filename='说明.txt' AND filetype=0");
            Assert.StartsWith("~/UploadFiles/", strPath);
            Assert.EndsWith(".up", strPath);
            Assert.Equal("hello", File.ReadAllText(Upload() + strPath.Substring(14)));
        }
    }
}
