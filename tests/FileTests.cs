/*
 * Tests NorviviaUpdown's upload, download, delete and binary-storage calls, and the file controls
 * of a grid page, inside the test process with no web server. Run builds an HttpContext over
 * FileRequest, a worker request that feeds a multipart body in and collects the response headers
 * and bytes. Run also attaches the session of the shared client c and has a page process the
 * request, while Post builds the multipart bodies. Run leaves HttpContext.Current pointing at its
 * context, and the direct NorviviaUpdown calls that follow run under it. Results are checked with
 * SQL through Value and with the files under UploadFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Xunit;
using DBAdapte;

namespace Norvivia.Tests
{
    /// <summary>
    /// NorviviaUpdown, and the file controls of conn/gridxml/userfile.xml posted to p.aspx's page class
    /// </summary>
    [Collection("Db")]
    public class FileTests
    {
        /// <summary>
        /// The physical upload folder, ending in a slash; disk uploads stored as ~/UploadFiles/name
        /// are read back from here.
        /// </summary>
        private static readonly string strUpload;
        /// <summary>
        /// Every Run uses this client's cookies, SessionID and Items, so a login done on c carries
        /// over to each request.
        /// </summary>
        private static TestWeb.Client c = new TestWeb.Client { IP = "127.0.0.1" };

        /// <summary>
        /// Runs once before the class is first used: the site is set up, then the upload folder is
        /// created under the test base directory.
        /// </summary>
        static FileTests()
        {
            TestSite.Init();
            strUpload = AppDomain.CurrentDomain.BaseDirectory + "UploadFiles/";
            Directory.CreateDirectory(strUpload);
        }

        // a request with an optional multipart body; keeps the response headers and bytes
        private class FileRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// Null means a GET with no body; otherwise it is the complete multipart body with
            /// boundary BND, handed over as already preloaded.
            /// </summary>
            private byte[] arrBody;
            public Dictionary<string, string> dictHead = new Dictionary<string, string>();
            public MemoryStream msOut = new MemoryStream();
            /// <summary>
            /// Built from c's cookies when the request object is created, so cookies c gains later
            /// are not sent; cookies a=1 and b=2 give "a=1; b=2".
            /// </summary>
            public string strCookie = string.Join("; ", c.Cookies.Select(kv => kv.Key + "=" + kv.Value));

            public FileRequest(string strPage, string strQuery, byte[] arrBody) : base(strPage, strQuery, TextWriter.Null)
            {
                this.arrBody = arrBody;
            }

            public override string GetHttpVerbName() { return arrBody == null ? "GET" : "POST"; }
            public override string GetKnownRequestHeader(int index)
            {
                // The boundary BND must match the one Post writes and the token part Run prepends;
                // the length is the byte count of the whole body.
                if (arrBody != null && index == HeaderContentType) return "multipart/form-data; boundary=BND";
                if (arrBody != null && index == HeaderContentLength) return arrBody.Length.ToString();
                if (index == HeaderCookie) return strCookie;
                return base.GetKnownRequestHeader(index);
            }
            public override byte[] GetPreloadedEntityBody() { return arrBody; }
            /// <summary>
            /// With the whole body marked as preloaded, ASP.NET reads the form and files from
            /// GetPreloadedEntityBody alone.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            /// <summary>
            /// Headers are kept by name, and a later write of the same header replaces the earlier
            /// one; tests look up Location or Content-Disposition here.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value) { dictHead[GetKnownResponseHeaderName(index)] = value; }
            public override void SendUnknownResponseHeader(string name, string value) { dictHead[name] = value; }
            /// <summary>
            /// Response bytes build up here across flushes, and Text decodes all of them as UTF-8.
            /// </summary>
            public override void SendResponseFromMemory(byte[] data, int length) { msOut.Write(data, 0, length); }
            public string Text() { return Encoding.UTF8.GetString(msOut.ToArray()); }
        }

        // p.aspx: TemplatePage in a form, pages set as in site/Web.config
        private class FormPage : TemplatePage
        {
            public FormPage()
            {
                // Event validation is off for the hand-built posts, which carry no event
                // validation field.
                EnableEventValidation = false;
            }

            protected override void FrameworkInitialize()
            {
                // The HtmlForm is appended to the page's controls after the template's own
                // initialisation has run.
                base.FrameworkInitialize();
                Controls.Add(new HtmlForm());
            }
        }

        // the session and cookies of client c; a post carries the token of the page got first, as a browser's does
        private static FileRequest Run(Page p, string strQuery, byte[] arrBody = null, bool bFlush = true)
        {
            // For a post, the page is first fetched with a GET on the same query and session, and
            // its _RequestVerificationToken value becomes the first multipart part; that part ends
            // with a bare CRLF, so the '--BND' at the start of Post's body closes it.
            if (arrBody != null)
                arrBody = Encoding.UTF8.GetBytes("--BND\r\nContent-Disposition: form-data; name=\"_RequestVerificationToken\"\r\n\r\n" + Regex.Match(
                    Run(new FormPage(), strQuery).Text(), "_RequestVerificationToken\" value=\"(\\w+)").Groups[1].Value + "\r\n").Concat(arrBody).ToArray();
            // The app domain's physical path and virtual root are set before the worker request
            // and context are built, so the test base directory serves as the site root at "/".
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            FileRequest wr = new FileRequest("p.aspx", strQuery, arrBody);
            HttpContext ctx = new HttpContext(wr);
            ctx.ApplicationInstance = new HttpApplication();
            // Session state is the client's: its SessionID and Items, a 20-minute timeout, cookie
            // mode, in-process and writable, so what one request stores in Items is seen by later
            // ones.
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer(c.SessionID, c.Items,
                new HttpStaticObjectsCollection(), 20, false, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = ctx;
            ctx.Handler = p;
            p.ProcessRequest(ctx);
            // Tests that write to the same response after Run, for example through Download, pass
            // false and flush it themselves; the headers and body reach dictHead and msOut when
            // the response is flushed.
            if (bFlush) ctx.Response.Flush();
            return wr;
        }

        // multipart body of "name=value" fields and "name:filename=content" files
        private static byte[] Post(params string[] arrPart)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string str in arrPart)
            {
                // Each part is split at its first '=', so a value may contain '=' (as base64
                // padding does) but a name may not. "doc_upFile_file:说明.txt=hello" gives name
                // doc_upFile_file, filename 说明.txt and content hello; "doc_upPhoto_file:=" gives a
                // file part with an empty filename.
                int nEq = str.IndexOf('=');
                string[] arrName = str.Substring(0, nEq).Split(':');
                sb.Append("--BND\r\nContent-Disposition: form-data; name=\"" + arrName[0] + "\"");
                if (arrName.Length > 1) sb.Append("; filename=\"" + arrName[1] + "\"\r\nContent-Type: application/octet-stream");
                sb.Append("\r\n\r\n" + str.Substring(nEq + 1) + "\r\n");
            }
            // The closing "--BND--" ends the body, and all content is written as UTF-8 text.
            return Encoding.UTF8.GetBytes(sb + "--BND--\r\n");
        }

        /// <summary>
        /// Asserts read through here; the SQL joins several columns with '|' so that one scalar
        /// checks them all.
        /// </summary>
        private static object Value(string strSql)
        {
            return NorviviaGrid.GetDBAdapter("").GetSingleValue(strSql);
        }

        /// <summary>
        /// One post saves three uploads. The photo and the base64 signature go to tbBinaryFiles
        /// (filetype 1, with filepath holding the binary row id), and the text file goes to disk
        /// (filetype 0, filepath under ~/UploadFiles/ ending .up). tbUploadFiles ids follow post
        /// order: photo 1, attachment 2, signature 3. Binary rows are 1 for the photo and 2 for the
        /// signature, hence filepaths 1 and 2.
        /// </summary>
        [Fact]
        public void Upload_TemplateSavesDiskFileBinaryRowAndHiddenBase64()
        {
            TestDb.Create();
            LoginTests.Login(c, "admin", LoginTests.AdminPwd);
            Run(new Page(), "");

            FileRequest wr = Run(new FormPage(), "f=userfile&usernum=1", Post("__VIEWSTATE=", "doc_upPhoto_file:照片.gif=GIF89a", "doc_upPhoto_fileid=",
                "doc_upFile_file:说明.txt=hello", "doc_upFile_fileid=", "doc_hfSign_filestate=1", "doc_hfSign_fileid=",
                "doc_hfSign_filecontent=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("sign"))));
            // A successful save answers with a redirect back to the same page and query.
            Assert.Equal("/p.aspx?f=userfile&usernum=1", wr.dictHead["Location"]);
            Assert.Equal("1|2|3", Value("SELECT photo||'|'||attachment||'|'||signfile FROM dbUser WHERE usernum=1"));
            Assert.Equal("照片.gif|1|1|1", Value("SELECT filename||'|'||filetype||'|'||filepath||'|'||fileuser FROM tbUploadFiles WHERE fileid=1"));
            Assert.Equal("inputfile|1|2", Value("SELECT filename||'|'||filetype||'|'||filepath FROM tbUploadFiles WHERE fileid=3"));
            Assert.Equal("GIF89a|sign", Value("SELECT group_concat(CAST(filecontent AS TEXT),'|') FROM tbBinaryFiles"));
            string strPath = (string)Value("SELECT filepath FROM tbUploadFiles WHERE fileid=2 AND filename='说明.txt' AND filetype=0");
            Assert.Matches("^~/UploadFiles/.*\\.up$", strPath);
            // Substring(14) drops the 14 characters of "~/UploadFiles/", and the rest is joined to
            // the physical upload folder.
            Assert.Equal("hello", File.ReadAllText(strUpload + strPath.Substring(14)));
        }

        [Fact]
        public void FileControls_ShowLinksKeepOrClearIdsAndSaveZeroUploadsNothing()
        {
            TestDb.Create();
            LoginTests.Login(c, "admin", LoginTests.AdminPwd);
            // The plain page run here leaves a current context in place for RegisterAllLib and
            // GetDBAdapter below.
            Run(new Page(), "");
            NorviviaGridEx.RegisterAllLib(true);
            DBAdapter db = NorviviaGrid.GetDBAdapter("");
            // UploadBinary takes raw bytes or a base64 string and returns the new tbUploadFiles
            // id, starting at 1 on the freshly created database.
            Assert.Equal(1, NorviviaUpdown.UploadBinary(db, "a.gif", new byte[] { 1, 2 }));
            Assert.Equal(2, NorviviaUpdown.UploadBinary(db, "b.txt", "AQI="));
            // The attachment column holds the comma list "1,2", which the page renders as two
            // names, each with a download link.
            db.ExecuteCommand("UPDATE dbUser SET photo='1',attachment='1,2',signfile='2' WHERE usernum=1");

            string strHtml = Run(new FormPage(), "f=userfile&usernum=1").Text();
            Assert.Contains("<img id=\"doc_imgPhoto\" src=\"/GetFile.aspx?id=1\"", strHtml);
            Assert.Contains("<img id=\"doc_imgSign\" src=\"/GetFile.aspx?id=2\"", strHtml);
            Assert.Contains("name=\"doc_upPhoto_fileid\" value=\"1\" />a.gif<span style=\"width:10px\"></span><a href=\"/GetFile.aspx?arg=attachment;&amp;id=1\"><img src=\"", strHtml);
            Assert.Contains("Images/download.gif\" />下载</a>", strHtml);
            Assert.Contains("<span>a.gif<span width=5px></span><a href=\"/GetFile.aspx?id=1\">下载</a>", strHtml);
            Assert.Contains("b.txt<span width=5px></span><a href=\"/GetFile.aspx?id=2\">下载</a>", strHtml);
            Assert.Contains("name=\"doc_hfSign_fileid\" value=\"2\"", strHtml);

            // no file chosen: the photo keeps its id, the cleared attachment (delete link) becomes NULL, the signature stays
            string[] arrPost = { "__VIEWSTATE=", "doc_upPhoto_file:=", "doc_upPhoto_fileid=1", "doc_upFile_file:=", "doc_upFile_fileid=",
                "doc_hfSign_filestate=0", "doc_hfSign_fileid=2", "doc_hfSign_filecontent=" };
            Run(new FormPage(), "f=userfile&usernum=1", Post(arrPost));
            Assert.Equal("1|NULL|2", Value("SELECT photo||'|'||ifnull(attachment,'NULL')||'|'||signfile FROM dbUser WHERE usernum=1"));
            // With attachment now NULL, the file list renders its empty placeholder cell.
            Assert.Contains("<td>（无）</td>", Run(new FormPage(), "f=userfile&usernum=1").Text());

            // save="0": a chosen photo is not uploaded and the column is not written
            string strGrid = AppDomain.CurrentDomain.BaseDirectory + "conn/gridxml/";
            // t_files.xml is the userfile grid with only the photo column marked save="0", and it
            // is reached with f=t_files.
            File.WriteAllText(strGrid + "t_files.xml", File.ReadAllText(strGrid + "userfile.xml").Replace("<d col=\"photo\"/>", "<d col=\"photo\" save=\"0\"/>"));
            // arrPost is reused: only the photo part changes, to a chosen file c.gif with no
            // previous id.
            arrPost[1] = "doc_upPhoto_file:c.gif=GIF";
            arrPost[2] = "doc_upPhoto_fileid=";
            Run(new FormPage(), "f=t_files&usernum=1", Post(arrPost));
            // A count of 2 shows that no tbUploadFiles row was added, and a photo of 1 shows the
            // column was left unchanged.
            Assert.Equal("2|1", Value("SELECT count(*)||'|'||(SELECT photo FROM dbUser WHERE usernum=1) FROM tbUploadFiles"));
        }

        /// <summary>
        /// A disk file is registered as id 1 and a binary file as id 2; each is downloaded through
        /// a page whose response Run left unflushed.
        /// </summary>
        [Fact]
        public void Download_BothKindsWithDispositionAndName_UnknownIdFalse_Buffer()
        {
            TestDb.Create();
            Run(new Page(), "");
            DBAdapter db = NorviviaGrid.GetDBAdapter("");
            File.WriteAllText(strUpload + "t.up", "hello");
            NorviviaUpdown.SaveFileInfo(db, "说明 书.txt", "~/UploadFiles/t.up");
            NorviviaUpdown.UploadBinary(db, "照片.gif", Encoding.UTF8.GetBytes("GIF89a"));

            // Each row is id, disposition prefix, file name and content. The binary row passes
            // null, which concatenates as empty, so its expected header is only "filename=" plus
            // the name; UrlEncode writes the space in "说明 书.txt" as '+'.
            foreach (string[] arr in new[] { new[] { "1", "attachment;", "说明 书.txt", "hello" }, new[] { "2", null, "照片.gif", "GIF89a" } })
            {
                Page p = new Page();
                FileRequest wr = Run(p, "id=" + arr[0], null, false);
                Assert.True(NorviviaUpdown.Download(db, p, arr[0], arr[1]));
                p.Response.Flush();
                Assert.Equal(arr[1] + "filename=" + HttpUtility.UrlEncode(arr[2]), wr.dictHead["Content-Disposition"]);
                Assert.Equal(arr[3], wr.Text());
            }

            // an unknown id, a missing disk file, a missing binary row
            db.ExecuteCommand("INSERT INTO tbUploadFiles (filename,filetype,filepath) VALUES ('x',0,'~/UploadFiles/none.up'),('y',1,'99')");
            Page pMiss = new Page();
            Run(pMiss, "", null, false);
            // Id 99 has no record; 3 is a disk record whose file does not exist; 4 is a binary
            // record pointing at binary row 99, which was never created. Download returns false
            // for each.
            foreach (string strId in new[] { "99", "3", "4" })
                Assert.False(NorviviaUpdown.Download(db, pMiss, strId, ""));

            Page pBuf = new Page();
            FileRequest wrBuf = Run(pBuf, "", null, false);
            // DownloadBuffer sends in-memory bytes under the given name and disposition, with no
            // database lookup; bytes 65 and 66 read back as "AB".
            NorviviaUpdown.DownloadBuffer(pBuf, new byte[] { 65, 66 }, "r.xls", "attachment;");
            pBuf.Response.Flush();
            Assert.Equal("attachment;filename=r.xls", wrBuf.dictHead["Content-Disposition"]);
            Assert.Equal("AB", wrBuf.Text());
        }

        /// <summary>
        /// Delete removes the record and, depending on its filetype, either the disk file (resolved
        /// through p.Server) or the tbBinaryFiles row. Deleting id 2 a second time, when no record
        /// is left, still returns true.
        /// </summary>
        [Fact]
        public void Delete_RemovesDiskFileOrBinaryRowAndTheRecord()
        {
            TestDb.Create();
            Page p = new Page();
            Run(p, "");
            DBAdapter db = NorviviaGrid.GetDBAdapter("");
            File.WriteAllText(strUpload + "d.up", "x");
            NorviviaUpdown.SaveFileInfo(db, "d.txt", "~/UploadFiles/d.up");
            NorviviaUpdown.UploadBinary(db, "b.bin", new byte[] { 1 });

            Assert.True(NorviviaUpdown.Delete(db, p.Server, "1"));
            Assert.False(File.Exists(strUpload + "d.up"));
            Assert.True(NorviviaUpdown.Delete(db, p.Server, "2"));
            Assert.Equal(0L, Value("SELECT (SELECT count(*) FROM tbUploadFiles)+(SELECT count(*) FROM tbBinaryFiles)"));
            Assert.True(NorviviaUpdown.Delete(db, p.Server, "2"));
        }

        /// <summary>
        /// SaveBinary overwrites an existing binary row's content from base64, and Upload given
        /// null returns -1. CheckFileValid accepts spaces and non-ASCII characters but refuses a
        /// ';' or a path with "../".
        /// </summary>
        [Fact]
        public void SaveBinaryUpdatesTheContent_CheckFileValidRejectsSemicolonAndSlash()
        {
            TestDb.Create();
            Run(new Page(), "");
            DBAdapter db = NorviviaGrid.GetDBAdapter("");
            NorviviaUpdown.UploadBinary(db, "s.bin", "AQI=");
            NorviviaUpdown.SaveBinary(db, 1, Convert.ToBase64String(Encoding.UTF8.GetBytes("new")));
            Assert.Equal("new", Value("SELECT CAST(filecontent AS TEXT) FROM tbBinaryFiles WHERE fileid=1"));
            Assert.Equal(-1, NorviviaUpdown.Upload(db, null, 2));

            Assert.True(NorviviaUpdown.CheckFileValid("说明 书.txt"));
            Assert.False(NorviviaUpdown.CheckFileValid("a;b.txt"));
            Assert.False(NorviviaUpdown.CheckFileValid("../a/b.txt"));
        }
    }
}
