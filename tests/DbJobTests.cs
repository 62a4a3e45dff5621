/*
 * Exercises the database-backed helpers against a database rebuilt by TestDb.Create: CodeBuilder
 * numbering, DataElementManage row dictionaries and edit HTML, IPMacConfig rules, control
 * configuration reads, audit-log writers and ModuleInfo loading. Each test does its work inside a
 * NorviviaGrid.CreateDBManager scope. The "Db" collection keeps these tests from running in
 * parallel with the other classes that rebuild the same database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using FreeGrid;
using DBAdapte;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class DbJobTests
    {
        /// <summary>
        /// Runs a statement on the adapter with the empty name; args fill {0}-style placeholders,
        /// as the number-first test does when it stores each generated code.
        /// </summary>
        private static void Exec(string strSql, params object[] args)
        {
            NorviviaGrid.GetDBAdapter("").ExecuteCommand(strSql, args);
        }

        [Fact]
        public void CodeBuilder_NumbersAfterTheLargestCodeOfThePeriod()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // Seed codes: two prefixless day codes on 14 and 15 March, AB codes in March and
                // April, and an XY code in March, so each call below has to match both the period
                // and the prefix to find its largest code.
                Exec("INSERT INTO tbUploadFiles (filename,filetime) VALUES ('2024031503','2024-03-15 10:00:00'),('2024031409','2024-03-14 10:00:00'),"
                    + "('AB2024030007','2024-03-01 00:00:00'),('AB2024040009','2024-04-01 00:00:00'),('XY2024030050','2024-03-20 00:00:00')");
                Exec("INSERT INTO tbModuleInfo (moduleid,modulename) VALUES (1,'ZZ')");
                // First call traced: the largest code dated 15 March is 2024031503, so 03 plus
                // one, padded to width 2 with '0' on the left and placed after the date, gives
                // 2024031504; the 14 March code is ignored.
                CodeBuilder.CodeBuildSource src = new CodeBuilder.CodeBuildSource { Table = "tbUploadFiles", Col = "filename", Field = "filetime" };

                // same day, no prefix: the largest code of the day plus one, cut to its length
                Assert.Equal("2024031504", CodeBuilder.GetCode("2024-03-15 08:00", FormatEnum.日, 2, '0', AlignEnum.left, AlignEnum.right, src, ""));
                // same month, prefix: only codes with the prefix count
                src.Prev = "AB";
                // Among March codes with prefix AB only AB2024030007 counts, because the April
                // code is outside the month and XY2024030050 has another prefix, so the result is
                // 0008; the short overload gives the same layout as the first call.
                Assert.Equal("AB2024030008", CodeBuilder.GetCode("2024-03-31", FormatEnum.月, 4, src));
                // prefix read from the database, year with no codes, right padding, code first, replacement
                src.Prev = "[select modulename from tbModuleInfo where moduleid=1]";
                // The bracketed SQL supplies the prefix ZZ. 2025 has no codes, so the number is 1,
                // padded to "1xxx" on the right and placed before the date; the replacement list
                // then turns 2025 into 25.
                Assert.Equal("ZZ1xxx25", CodeBuilder.GetCode("2025-06-01", FormatEnum.年, 4, 'x', AlignEnum.right, AlignEnum.left, src, "['2025','25']"));
                // A date that cannot be parsed yields an empty string rather than an exception.
                Assert.Equal("", CodeBuilder.GetCode("not a date", src));
            }
        }

        [Fact]
        public void CodeBuilder_NumberFirstCodesCountUp()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // May has no seed rows, so the first code starts at 001.
                CodeBuilder.CodeBuildSource src = new CodeBuilder.CodeBuildSource { Table = "tbUploadFiles", Col = "filename", Field = "filetime", Prev = "QL" };
                foreach (string strSeq in new[] { "001", "002", "003" })
                {
                    string strCode = CodeBuilder.GetCode("2024-05-06 08:00", FormatEnum.日, 3, '0', AlignEnum.left, AlignEnum.left, src, "");
                    Assert.Equal("QL" + strSeq + "20240506", strCode);
                    // The stored code is dated the same day, so the next call must find it as the
                    // day's largest code even though the number comes before the date.
                    Exec("INSERT INTO tbUploadFiles (filename,filetime) VALUES ({0},'2024-05-06 09:00:00')", strCode);
                }
            }
        }

        [Fact]
        public void DataElementManage_ReadsEditsAndWritesRows()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // Clears the table and resets its SQLite AUTOINCREMENT counter, so the two Add
                // calls below are expected to return 1 and 2.
                LoginTests.Exec("DELETE FROM tbIpConfig; DELETE FROM sqlite_sequence WHERE name='tbIpConfig'");
                DataElementManage dem = new DataElementManage("ConnMain");
                Dictionary<string, DataElement> dictNew = new Dictionary<string, DataElement>();
                dictNew["IP"] = new DataElement { Title = "IP", Value = "10.0.0.1" };
                // A value with a quote is used to check that it round-trips through Add, Update
                // and the select option HTML.
                dictNew["Mac"] = new DataElement { Title = "Mac", Value = "m'1" };
                dictNew["type"] = new DataElement { Title = "type", Value = "1" };
                // StartTime has no Value; the row is still added with the element present.
                dictNew["StartTime"] = new DataElement { Title = "StartTime" };
                Assert.Equal(1, dem.Add(dictNew, "tbIpConfig"));
                dictNew["IP"].Value = "10.0.0.2";
                // The same dictionary can be added again after one value changes, giving a second
                // row.
                Assert.Equal(2, dem.Add(dictNew, "tbIpConfig"));

                string strSql = "SELECT id,IP,Mac,type FROM tbIpConfig ORDER BY id";
                // The text before '#' lists columns and the text after it gives their titles in
                // the same order: ip is titled 地址, while type is not listed and gets an empty
                // strShow; rows are looked up by the lower-case names.
                object[] arrRows = dem.GetDataBySQL(strSql, "id,ip,mac#编号,地址,网卡");
                Dictionary<string, DataElement> dictRow = (Dictionary<string, DataElement>)arrRows[1];
                Assert.Equal("10.0.0.2", dictRow["ip"].Value);
                Assert.Equal("地址", dictRow["ip"].strShow);
                Assert.Equal("", dictRow["type"].strShow);
                // GetAddModelBySQL gives one blank row with the same keys: titles are set and
                // Value is null. Without a '#' part the title is the key itself.
                Dictionary<string, DataElement> dictModel = dem.GetAddModelBySQL(strSql, "id,ip,mac#编号,地址,网卡");
                Assert.Equal("网卡", dictModel["mac"].strShow);
                Assert.Null(dictModel["mac"].Value);
                Assert.Equal("ip", dem.GetAddModelBySQL(strSql, "ip")["ip"].strShow);

                // The property value arrives as a string: "2" sets the int EditControl to 2 on the
                // mac column of the rows.
                dem.EditDataProperty(arrRows, "mac", "EditControl", "2");
                dem.EditDataProperty(arrRows, "mac", "DataSetKey", "macs");
                Assert.Equal(2, dictRow["mac"].EditControl);
                // Select filters the rows by a column value; only the first row holds 10.0.0.1.
                Assert.Single(dem.Select(arrRows, "ip", "10.0.0.1"));

                Dictionary<string, Dictionary<string, string>> dictData = new Dictionary<string, Dictionary<string, string>>();
                dictData["macs"] = new Dictionary<string, string> { { "网卡一", "m'1" }, { "网卡二", "m2" } };
                // Each call renders the element as its EditControl selects: the default gives a
                // coloured span, 1 a text input, 3 a date-time script call, 4 a plain span. The
                // value is trimmed, so " v " becomes "v".
                DataElement de = new DataElement { Value = " v ", ShowColor = "#000" };
                Assert.Equal("<span id=\"c\" style=\"color:#000;width:100%;\" value=\"v\">v</span>", dem.GetEditControlHTML(de, "c", dictData));
                de.EditControl = 1;
                Assert.Equal("<input id=\"c\" style=\"width:100%;\" type=\"text\" value=\"v\" />", dem.GetEditControlHTML(de, "c", dictData));
                de.EditControl = 3;
                Assert.Equal("<script>document.write(show_input_datetime(\"c\", \"v\", \"1\", \"111100\"));</script>", dem.GetEditControlHTML(de, "c", dictData));
                de.EditControl = 4;
                Assert.Equal("<span id=\"c\">v</span>", dem.GetEditControlHTML(de, "c", dictData));
                de.Value = "<\"";
                Assert.Equal("<span id=\"c\">&lt;&quot;</span>", dem.GetEditControlHTML(de, "c", dictData));
                de.EditControl = 3;
                Assert.Contains("\"\\u003c\\\"\"", dem.GetEditControlHTML(de, "c", dictData));
                // EditControl 2 builds a select from dictData[DataSetKey]: the option whose value
                // equals the element's Value is marked selected, and its quote is encoded as
                // &#39;.
                Assert.Contains("<option selected value=\"m&#39;1\">网卡一</option><option  value=\"m2\">网卡二</option></select>", dem.GetEditControlHTML(dictRow["mac"], "c", dictData));
                Assert.DoesNotContain("option selected", dem.GetEditControlHTML(arrRows, "mac", "c", dictData));

                // ShowValue turns a value into display text: the option name for a select, 年月日 and
                // 时 form for a date-time, or otherwise the trimmed value.
                Assert.Equal("网卡一", dem.ShowValue(new DataElement { EditControl = 2, DataSetKey = "macs", Value = "m'1" }, dictData));
                Assert.Equal("2024年03月05日 14时", dem.ShowValue(new DataElement { EditControl = 3, Value = "2024-03-05 14:30" }, dictData));
                Assert.Equal("x", dem.ShowValue(new DataElement { Value = " x " }, dictData));

                // A null title list reads the rows again; row 0 is id 1.
                dictRow = (Dictionary<string, DataElement>)dem.GetDataBySQL(strSql, null)[0];
                dictRow["mac"].Value = "n'1";
                // Update takes a comma list of key columns and a matching comma list of values;
                // both id alone and id,type with 1,1 match row 1.
                Assert.True(dem.Update(dictRow, "tbIpConfig", "id", "1"));
                dictRow["ip"].Value = "10.0.0.9";
                Assert.True(dem.Update(dictRow, "tbIpConfig", "id,type", "1,1"));
                // Both updates are kept, and Mac still holds its quote.
                Assert.Equal("n'1|10.0.0.9", NorviviaGrid.GetDBAdapter("").GetSingleValue("SELECT Mac||'|'||IP FROM tbIpConfig WHERE id=1"));

                // Del uses the same key lists; once both rows are gone GetDataBySQL returns null,
                // not an empty array.
                Assert.True(dem.Del("tbIpConfig", "id,type", "2,1"));
                Assert.True(dem.Del("tbIpConfig", "id", "1"));
                Assert.Null(dem.GetDataBySQL(strSql, null));
            }
        }

        [Fact]
        public void IPMacConfig_MatchesRulesAddressesAndOrigins()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = NorviviaGrid.GetDBAdapter("");
                Exec("INSERT INTO tbIpConfig (IP,Mac,StartTime,EndTime,type) VALUES ('10.0.0.1','','','',1),('10.0.0.2','AA','','',1),"
                    + "('10.0.0.3','','0','24',1),('10.0.0.4','','{0}','',1),('10.0.0.5','','2000-01-01','2001-01-01',1),"
                    + "('10.0.0.6','','2000-01-01','2999-01-01',1),('a.example.com','','','',3)", DateTime.Now.Hour + 1);
                string[] arrCase = { "10.0.0.1 any", "10.0.0.2 AA", "10.0.0.2 BB", "10.0.0.3 ", "10.0.0.4 ", "10.0.0.5 ", "10.0.0.6 " };
                // Per case: an empty Mac rule accepts any MAC, AA matches only AA, the 0–24 window
                // and the current date range match, and the future hour and past range do not;
                // IsMeet returns 1 or 0.
                Assert.Equal("1,1,0,1,0,0,1", string.Join(",", arrCase.Select(c => IPMacConfig.IsMeet(db, 1, c.Split(' ')[0], c.Split(' ')[1]))));
                // No rule has type 2, so nothing matches.
                Assert.Equal(0, IPMacConfig.IsMeet(db, 2, "10.0.0.1", ""));

                // With no unify_priv_address rows, any address passes for user 5; once a row
                // exists for user 5, only that IP passes.
                Assert.True(IPMacConfig.IsPrivAddress(db, "5", "1.2.3.4", ""));
                Exec("INSERT INTO unify_priv_address (IP,USERNUM) VALUES ('1.2.3.4',5)");
                Assert.True(IPMacConfig.IsPrivAddress(db, "5", "1.2.3.4", ""));
                Assert.False(IPMacConfig.IsPrivAddress(db, "5", "1.2.3.5", ""));

                // The host must match the type-3 rule exactly: another host fails, and so does a
                // longer host that ends with the rule.
                Assert.True(IPMacConfig.IsMeetOrigin(db, 3, "http://a.example.com"));
                Assert.False(IPMacConfig.IsMeetOrigin(db, 3, "http://b.example.com"));
                Assert.False(IPMacConfig.IsMeetOrigin(db, 3, "http://xa.example.com"));
            }
        }

        [Fact]
        public void CtrlConfigRead_ReadsPropertiesAndStyles()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = NorviviaGrid.GetDBAdapter("");
                // Rows 1 to 3 belong to tag text and row 4 to sel; for the text rows iscommon is
                // NULL, 0 and 1.
                Exec("INSERT INTO tbCtrlConfig (cfgid,tagname,cfgname,keyname,keydesc,keytype,defvalue,pcfgid,iscommon) VALUES "
                    + "(1,'text','a','width','W',1,'100',0,NULL),(2,'text','a','height','H',1,'20',0,0),(3,'text','s','color','',0,'',0,1),(4,'sel','a','x','X',1,'',0,1)");
                // The style row for key color supplies the description, type, default and parent
                // that row 3 leaves empty; its last field shows up as the _c suffix below.
                Exec("INSERT INTO tbCtrlStyle VALUES ('color','颜色',2,'red','p','c')");

                List<NorviviaCtrlConfigRead.CtrlConfig> lst = new List<NorviviaCtrlConfigRead.CtrlConfig>();
                // Rows 1 and 3 are appended and row 2 is left out; row 3 takes its fields from
                // tbCtrlStyle.
                NorviviaCtrlConfigRead.GetPropListData(db, "text", ref lst);
                Assert.Equal(new[] { "1:width:W:1:100:0", "3:color:颜色:2:red:p" }, lst.ConvertAll(c => c.cfgid + ":" + c.keyname + ":" + c.keydesc + ":" + c.keytype + ":" + c.defvalue + ":" + c.pcfgid));

                lst.Clear();
                // Filtering by cfgname s and iscommon 1 leaves row 3, with key name color_c and
                // iscommon 1.
                NorviviaCtrlConfigRead.GetDataByTagAndCommon(db, "text", ref lst, "s", "1");
                Assert.Equal(new[] { "3:color_c:颜色:2:red:p:1" }, lst.ConvertAll(c => c.cfgid + ":" + c.keyname + ":" + c.keydesc + ":" + c.keytype + ":" + c.defvalue + ":" + c.pcfgid + ":" + c.iscommon));
                lst.Clear();
                NorviviaCtrlConfigRead.GetDataByTagAndCommon(db, "text", ref lst, "a", "0");
                // lst is passed by ref and appended to without being cleared, so the two calls
                // together leave height and then width.
                NorviviaCtrlConfigRead.GetDataByTagAndCommon(db, "text", ref lst, "a", null);
                Assert.Equal(new[] { "height", "width" }, lst.ConvertAll(c => c.keyname));
            }
        }

        [Fact]
        public void AuditWriters_WriteThroughConnMainAndSkipNull()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                ((DBAdapter)null).ExSaveAuditLog(AuditLog.New(new DateTime(2024, 5, 6, 7, 8, 9), "管理员", "1", "用户登录", "127.0.0.1",
                    AuditLogLevelEnum.SERIOUS, "登录系统", "", AuditResultEnum.SUCCESS, AuditExceptLevelEnum.MIDDLE));
                // NewSystem gives user name 系统 with empty number and IP, level and except level 0,
                // and the bool false as result 0. Together with the line above, both entries show
                // up in ConnMain's tbUserAuditLog, even the one saved through a null adapter.
                NorviviaGrid.GetUserDB().ExAddAuditLog(AuditLog.NewSystem("系统配置", "扫描", false));
                // Null logs are skipped by both writers without error, so only two rows result.
                NorviviaGrid.GetUserDB().ExSaveAuditLog(null);
                NorviviaGrid.GetUserDB().ExAddAuditLog(null);

                List<string> lst = NorviviaGrid.GetDBAdapter("ConnMain").GetValueList("SELECT logtime||'|'||logusername||'|'||logusernum||'|'||logtype||'|'||logip||'|'||loglevel||'|'||logcontent||'|'||logresult||'|'||logexceptlevel FROM tbUserAuditLog ORDER BY logid", o => o.ToString());
                Assert.Equal(2, lst.Count);
                // The time is stored as text in yyyy-MM-dd HH:mm:ss, and SERIOUS, SUCCESS and
                // MIDDLE are stored as 1.
                Assert.Equal("2024-05-06 07:08:09|管理员|1|用户登录|127.0.0.1|1|登录系统|1|1", lst[0]);
                Assert.EndsWith("|系统||系统配置||0|扫描|0|0", lst[1]);
            }
        }

        [Fact]
        public void ModuleInfo_LoadsFromRowAndRoundTripsXml()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // Row 8 has NULL moduletype and pmoduleid, to test what LoadFromReader falls back
                // to.
                Exec("INSERT INTO tbModuleInfo (moduleid,modulename,moduletype,modulearg,img,modulepriv,pmoduleid) VALUES (7,'流程',3,'f.aspx?id=1','a.png','p1',2),(8,'根',NULL,'','','',NULL)");
                List<ModuleInfo> lst = new List<ModuleInfo>();
                using (IDataReader dr = NorviviaGrid.GetDBAdapter("").ExecuteReader("SELECT * FROM tbModuleInfo ORDER BY moduleid"))
                {
                    while (dr.Read())
                    {
                        ModuleInfo mi = new ModuleInfo();
                        mi.LoadFromReader(dr);
                        lst.Add(mi);
                    }
                }
                // moduletype 3 reads as eFlow.
                Assert.Equal("7|流程|eFlow|f.aspx?id=1|a.png|p1|2", string.Join("|", lst[0].ID, lst[0].Name, lst[0].Type, lst[0].Argument, lst[0].Image, lst[0].Priv, lst[0].Parent));
                // A NULL type reads as eModule and a NULL parent as 0.
                Assert.Equal("8|eModule|0", string.Join("|", lst[1].ID, lst[1].Type, lst[1].Parent));

                // GetXml includes the children, so the reload has to rebuild row 7 under row 8 and
                // give back identical XML.
                lst[1].Children.Add(lst[0]);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(lst[1].GetXml());
                ModuleInfo miLoad = new ModuleInfo();
                miLoad.LoadXml(doc.DocumentElement);
                Assert.Equal(lst[1].GetXml(), miLoad.GetXml());
                Assert.Equal("流程", miLoad.Children[0].Name);
            }
        }
    }
}
