/*
 * Stores uploaded files and sends them back. A file is either written to disk under ~/UploadFiles/
 * with a generated name or stored as bytes in tbBinaryFiles. Either way a tbUploadFiles row
 * records the original name, a filetype of 0 for disk or 1 for binary, and in filepath either the
 * virtual disk path or the tbBinaryFiles id. Download and Delete read that row and branch on
 * filetype, so both tables are changed together through these methods. Responses are octet-stream
 * downloads whose headers come from ResponseHead.
 */
using System;
using System.Web;
using DBAdapte;
using System.Data;
using System.IO;
using NorviviaClassExt;
using System.Web.UI.WebControls;
using System.Web.UI;
using NorviviaEncode;

public class NorviviaUpdown
{
    public NorviviaUpdown() { }

    public static bool CheckFileValid(string filename)
    {
        // Accepts a name only if it has neither ';' nor '/'; nothing else is checked, and a null
        // name throws NullReferenceException.
        return filename.IndexOfAny(new char[] { ';', '/' }) < 0;
    }

    #region 上传文件
    /**
     * 上传文件
     * db 数据库链接
     * f	上传文件控件
     * nFileType 存储类，0表示实际文件形式存储，1表示数据库形式保存
     * return 上传文件的ID，如果失败返回-1.
     **/
    public static int Upload(DBAdapter db, FileUpload f, int nFileType)
    {
        // 0 writes to disk and 1 stores bytes in the database; any other value returns -1 without
        // reading the upload.
        if (nFileType == 0)
            return UploadDiskFile(db, f);
        else if (nFileType == 1)
            return UploadBinaryFile(db, f);
        else
            return -1;
    }

    //保存二进制数据形式的文件
    public static int SaveBinary(DBAdapter db, string strBase64)
    {
        // Invalid Base64 makes FromBase64String throw FormatException, which is not caught here.
        return SaveBinary(db, Convert.FromBase64String(strBase64));
    }

    //保存二进制数据形式的文件
    public static int SaveBinary(DBAdapter db, byte[] content)
    {
        string strSql = "INSERT INTO tbBinaryFiles (filecontent) VALUES ({0})";

        // Inserts a new row and asks the adapter for its generated id; GetIntFromDB is given -1 as
        // its fallback value.
        object n = db.ExecuteCommandReturnID(strSql, "tbBinaryFiles", content);
        return DBHelper.GetIntFromDB(n, -1);
    }

    public static void SaveBinary(DBAdapter db, int nId, string strBase64)
    {
        // Overwrites an existing row's content in place, so the tbUploadFiles record that points
        // at nId keeps working. Nothing reports whether a row matched.
        string strSql = "UPDATE tbBinaryFiles SET filecontent={0} WHERE fileid={1}";

        byte[] content = Convert.FromBase64String(strBase64);

        db.ExecuteCommand(strSql, content, nId);

    }

    public static string GetSalt()
    {
        // A new GUID string per call, added to disk file names so two uploads in the same second
        // get different names.
        return Guid.NewGuid().ToString();
    }

    static object GetCurrentUser()
    {
        // Returns the session's usernum as text. Returns "-1" when there is no HTTP context, no
        // session or no usernum entry, so a record can still be written outside a request.
        object oUser = null;

        HttpContext context = HttpContext.Current;
        if (context != null)
        {
            if (context.Session != null)
                oUser = context.Session["usernum"];
        }
        if (oUser == null) return "-1";
        return oUser.ToString();
    }

    //保存文件信息
    public static int SaveFileInfo(DBAdapter db, string strFileName, string strFullPath)
    {
        // filetype 0 marks a disk file, and filepath holds its virtual path. The time comes from
        // the server clock at save time. A null id from the insert becomes -1, while a non-numeric
        // id makes int.Parse throw.
        string strSql = db.GetSQL("INSERT INTO tbUploadFiles (filename,filetype,filepath,filetime,fileuser) VALUES ({0},0,{1},{2},{3})", strFileName, strFullPath, DateTime.Now, GetCurrentUser());

        object o = db.ExecuteCommandReturnID(strSql, "tbUploadFiles");
        if (o == null) return -1;
        else return int.Parse(o.ToString());
    }

    public static int SaveBinaryInfo(DBAdapter db, string strFileName, int nBFileId)
    {
        // filetype 1 marks database storage, and filepath holds the tbBinaryFiles id rather than a
        // path. OutputBinary and Delete read that id back from this column.
        string strSql = db.GetSQL("INSERT INTO tbUploadFiles (filename,filetype,filepath,filetime,fileuser) VALUES ({0},1,{1},{2},{3})", strFileName, nBFileId, DateTime.Now, GetCurrentUser());

        object o = db.ExecuteCommandReturnID(strSql, "tbUploadFiles");
        if (o == null) return -1;
        else return int.Parse(o.ToString());
    }

    /**
     * db 数据库链接
     * f	上传文件控件
     * return 上传文件的ID，如果失败返回-1.
     **/
    public static int UploadDiskFile(DBAdapter db, FileUpload f)
    {
        // An empty upload is rejected before anything is written.
        if (!(f.PostedFile.ContentLength > 0)) return -1;

        string strdir = "~/UploadFiles/";
        string strExt = Path.GetExtension(f.PostedFile.FileName).ToUpper();
        string strFileName = Path.GetFileName(f.PostedFile.FileName);

        //生成一个新的文件名，加一个Salt
        string salt = GetSalt();

        // The disk name is a timestamp with separators removed, then the GUID, then ".up". The
        // client's file name never reaches the path and is kept only in tbUploadFiles.
        string strFullPath = strdir + DateTime.Now.ToString("yyyy-MM-dd hh:MM:ss").Replace("-", "").Replace(":", "").Replace(" ", "") + salt + ".up";
        try
        {
            // A failed save returns -1 before any record is inserted, so no row points at a file
            // that was not written.
            f.PostedFile.SaveAs(f.Page.Server.MapPath(strFullPath));
        }
        catch
        {
            return -1;
        }
        return SaveFileInfo(db, strFileName, strFullPath);

    }

    /**
     * db 数据库链接
     * f	上传文件控件
     * return 上传文件的ID，如果失败返回-1.
     **/
    public static int UploadBinaryFile(DBAdapter db, FileUpload f)
    {
        int nLength = f.PostedFile.ContentLength;
        if (!(nLength > 0)) return -1;

        //保存二进制文件
        try
        {
            string strFileName = Path.GetFileName(f.PostedFile.FileName);
            byte[] content = new byte[nLength];

            // Any exception here or in the two inserts is caught and reported as -1.
            f.PostedFile.InputStream.Read(content, 0, nLength);

            return UploadBinary(db, strFileName, content);
        }
        catch
        {
            return -1;
        }
    }

    //上传BASE64格式的文件:返回fileid
    public static int UploadBinary(DBAdapter db, string strFileName, string strBase64)
    {
        // Stores the bytes first, then adds the tbUploadFiles row that points at them. A negative
        // id from the first step is returned as is, and the second step is skipped. The result is
        // the tbUploadFiles id, not the binary id.
        int nId = SaveBinary(db, strBase64);

        if (nId < 0) return nId;

        return SaveBinaryInfo(db, strFileName, nId);
    }

    //上传二进制格式的文件:返回fileid
    public static int UploadBinary(DBAdapter db, string strFileName, byte[] content)
    {
        // Same two steps as the Base64 overload, starting from raw bytes.
        int nId = SaveBinary(db, content);

        if (nId < 0) return nId;

        return SaveBinaryInfo(db, strFileName, nId);
    }

    public static string GetFileName(DBAdapter db, string id)
    {
        // Returns the original name recorded at upload, or an empty string when no row matches.
        string strSql = db.GetSQL("SELECT filename FROM tbUploadFiles WHERE fileid='{0}'", id);
        object o = db.GetSingleValue(strSql);
        if (o == null) return string.Empty;
        return o.ToString();
    }

    public static string GetFilePath(DBAdapter db, string id)
    {
        // For disk files this is the virtual path; for binary files it is the tbBinaryFiles id.
        string strSql = db.GetSQL("SELECT filepath FROM tbUploadFiles WHERE fileid='{0}'", id);
        object o = db.GetSingleValue(strSql);
        if (o == null) return string.Empty;
        return o.ToString();
    }
    #endregion

    /// <summary>
    /// Returns false when no record exists or the output step finds no content. The file name is
    /// URL-encoded for the header. Type 1 is read from tbBinaryFiles, and type 0 or any other value
    /// is read from disk.
    /// </summary>
    public static bool Download(DBAdapter db, Page p, string id, string strArg)
    {
        string strSql = db.GetSQL("SELECT * FROM tbUploadFiles WHERE fileid='{0}'", id);
        string strFileName;
        string strFilePath;
        int nType;

        using (IDataReader r = db.ExecuteReader(strSql))
        {

            // The values are copied out and this reader is disposed before output, so it is
            // already closed when OutputBinary opens its own reader.
            if (!r.Read()) return false;

            strFileName = r["filename"].ToString();
            nType = DBHelper.GetIntFromDB(r["filetype"], 0);
            strFilePath = r["filepath"].ToString();
            strFileName = p.Server.UrlEncode(strFileName);
        }


        switch (nType)
        {
            case 0:
                return OutputFile(p, strFileName, strFilePath, strArg);
            case 1:
                return OutputBinary(p, db, strFileName, strFilePath, strArg);
            default:
                return OutputFile(p, strFileName, strFilePath, strArg);
        }
    }

    public static bool Download(Page p, string strArg, IDataReader reader, string strFileName)
    {
        if (!reader.Read()) return false;
        // The first column of the first row is taken as the file bytes. Returns false when there
        // is no row or the value is not a byte array, for example DBNull.
        byte[] content = reader[0] as byte[];
        if (content == null) return false;
        DownloadBuffer(p, content, strFileName, strArg);
        return true;
    }

    static void ResponseHead(Page p, string strFileName, long nLength, string strArg)
    {
        p.Response.Clear();
        // strArg is written before "filename=", so it supplies the disposition type and separator.
        // For example, "attachment;" and "a.txt" give "attachment;filename=a.txt".
        p.Response.AddHeader("Content-Disposition", strArg + "filename=" + strFileName);
        p.Response.AddHeader("Content-Length", nLength.ToString());
        p.Response.ContentType = "application/octet-stream";
        p.Response.Filter.Close();
    }

    /// <summary>
    /// Sets the same headers as the Page overload, for code that has an HttpContext but no Page.
    /// </summary>
    static void ResponseHead(HttpContext context, string strFileName, long nLength, string strArg)
    {
        context.Response.Clear();
        context.Response.AddHeader("Content-Disposition", strArg + "filename=" + strFileName);
        context.Response.AddHeader("Content-Length", nLength.ToString());
        context.Response.ContentType = "application/octet-stream";
        context.Response.Filter.Close();
    }

    public static bool OutputFile(Page p, string strFileName, string strFilePath, string strArg)
    {
        // strFilePath is a virtual path mapped through the page's server. A missing file returns
        // false before the response is touched.
        string strFullPath = p.Server.MapPath(strFilePath);

        FileInfo fi = new FileInfo(strFullPath);
        if (!fi.Exists) return false;

        ResponseHead(p, strFileName, fi.Length, strArg);
        p.Response.WriteFile(fi.FullName);
        p.Response.End();

        return true;
    }

    public static bool OutputFile(HttpContext context, string strFileName, string strFilePath, string strArg)
    {

        // Unlike the Page overload, the path is not mapped, so the caller passes a physical path.
        string strFullPath = strFilePath;

        FileInfo fi = new FileInfo(strFullPath);

        if (!fi.Exists) return false;

        ResponseHead(context, strFileName, fi.Length, strArg);
        context.Response.WriteFile(fi.FullName);
        context.Response.End();

        return true;
    }

    /// <summary>
    /// strFileId is the filepath value of the upload record, which for binary storage is the
    /// tbBinaryFiles id.
    /// </summary>
    static bool OutputBinary(Page p, DBAdapter db, string strFileName, string strFileId, string strArg)
    {
        string strSql = db.GetSQL("SELECT filecontent FROM tbBinaryFiles WHERE fileid='{0}'", strFileId);

        using (IDataReader r = db.ExecuteReader(strSql))
        {
            return Download(p, strArg, r, strFileName);
        }
    }

    public static void DownloadBuffer(Page p, byte[] content, string strFileName, string strArg)
    {
        ResponseHead(p, strFileName, content.Length, strArg);
        p.Response.BinaryWrite(content);
        p.Response.End();
    }

    /// <summary>
    /// Returns true even when no record exists. Storage is removed first and the tbUploadFiles row
    /// last. Type 1 deletes the tbBinaryFiles row whose id is in filepath. Every other type is
    /// treated as a disk file whose stored path fGetPath turns into a physical one. An error
    /// deleting the file is ignored, so the record is still removed.
    /// </summary>
    public static bool Delete(DBAdapter db, string id, GetFunc1<string, string> fGetPath)
    {
        string strSql = db.GetSQL("SELECT * FROM tbUploadFiles WHERE fileid='{0}'", id);

        string strFilePath;
        int nType;

        using (IDataReader r = db.ExecuteReader(strSql))
        {
            if (!r.Read()) return true;

            nType = DBHelper.GetIntFromDB(r["filetype"], 0);
            strFilePath = r["filepath"].ToString();
        }

        switch (nType)
        {
            default:	//磁盘文件方式存储
                try
                {
                    File.Delete(fGetPath(strFilePath));
                }
                catch { }
                break;
            case 1:	//数据库二进制格式存储							
                db.ExecuteCommand(db.GetSQL("DELETE FROM tbBinaryFiles WHERE fileid='{0}'", strFilePath));
                break;
        }

        db.ExecuteCommand(db.GetSQL("DELETE FROM tbUploadFiles WHERE fileid='{0}'", id));

        return true;
    }

    public static bool Delete(DBAdapter db, HttpServerUtility server, string id)
    {
        // Maps the stored virtual path through the given HttpServerUtility to get the physical
        // file to delete.
        return Delete(db, id, delegate (string strRelativePath)
        {
            return server.MapPath(strRelativePath);
        });
    }
}
