/*
 * Tests StaFunction's lookups against a seeded database: department area, root department,
 * XML-to-DataSet conversion and the user list of a system. The AjaxPro CheckUser method is then
 * called through a started site. RootOf is the public static method that the RootDeptDLL setting
 * points at. The setting is reset in a finally block so later tests see the default root
 * department.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class StaFunctionTests
    {
        /// <summary>
        /// Public and static so the "assembly/type/method" config string can reach it; it prefixes
        /// "9" to the user id.
        /// </summary>
        public static string RootOf(string strUser)
        {
            return "9" + strUser;
        }

        private static void Exec(string strSql)
        {
            NorviviaGrid.GetUserDB().ExecuteCommand(strSql);
        }

        [Fact]
        public void Lookups_AreaRootDeptAndXml()
        {
            TestSite.Init();
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // Builds a department tree: 23 is the root, 36 and 45 sit under it, and 101 sits
                // under 36.
                Exec("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (23,NULL,'root'),(36,23,'a'),(101,36,'b'),(45,23,'c')");
                Exec("INSERT INTO dbUser (userid,deptidx) VALUES ('u101',101),('u23',23),('u45',45)");
                Assert.Equal(new[] { "24" }, StaFunction.GetArea("u101"));
                Assert.Equal(new[] { "0" }, StaFunction.GetArea("u23"));
                Assert.Equal(new[] { "25" }, StaFunction.GetArea("u45"));
                // Both admin and an unknown user id give an empty result.
                Assert.Empty(StaFunction.GetArea("admin"));
                Assert.Empty(StaFunction.GetArea("nobody"));
            }

            Assert.Equal("1", StaFunction.GetRootDept("admin"));
            try
            {
                // The value names the assembly, the type and the method, separated by slashes.
                StaFunction.SetConfig("RootDeptDLL", "Norvivia.Tests/Norvivia.Tests.StaFunctionTests/RootOf");
                Assert.Equal("9admin", StaFunction.GetRootDept("admin"));
            }
            finally
            {
                StaFunction.SetConfig("RootDeptDLL", "");
            }

            // Each element r becomes a row of table "r", with its attribute a as a column.
            DataSet ds = StaFunction.ConvertXMLToDataSet("<ROOT><r a=\"1\"/><r a=\"2\"/></ROOT>");
            Assert.Equal(new object[] { "1", "2" }, ds.Tables["r"].Rows.Cast<DataRow>().Select(r => r["a"]));
        }

        [Fact]
        public void SystemUseUserList_AllOrByBit()
        {
            TestSite.Init();
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                Exec("INSERT INTO dbStaUserRela (staid,userid) VALUES ('1','user2'),('1','admin'),('2','other'),('1','gone')");
                Exec("INSERT INTO tbprivbits (bitID,bitValue,ifVisible) VALUES ('Sel',7,1)");
                Exec("INSERT INTO tbUserGroupBit VALUES (2,7,0)");

                DataTable dt = StaFunction.GetSystemUseUserList("");
                // The expected rows are the staid '1' users in userid order; the staid '2' user is
                // absent.
                Assert.Equal(new object[] { "admin", "gone", "user2" }, dt.Rows.Cast<DataRow>().Select(r => r["userid"]));

                dt = StaFunction.GetSystemUseUserList("Sel");
                Assert.Equal(1, dt.Rows.Count);
                // With bit "Sel" only user2 remains, returned with its usernum and user name.
                Assert.Equal(new object[] { "user2", "2", "用户二" }, new[] { dt.Rows[0]["userid"], dt.Rows[0]["usernum"], dt.Rows[0]["username"] });
            }
        }

        [Fact]
        public void AjaxCheckUser_ThroughTheStartedSite()
        {
            using (StartedSite site = new StartedSite(TestDb.Create()))
            {
                string strProxy = "/ajaxpro/StaFunction,Norvivia.ashx";
                // A GET of the proxy path returns the generated JavaScript stub that declares
                // CheckUser.
                Assert.Contains("CheckUser:function(){return AjaxPro_call(\"" + strProxy + "\",\"CheckUser\"", site.Send(strProxy, null));
                // A POST with the X-AjaxPro-Method header calls the method; the JSON body is its
                // argument list, and the reply is a JSON string.
                string[] arrHeaders = { "X-AjaxPro-Method: CheckUser", "Content-Type: application/json; charset=utf-8" };
                Assert.Equal("\"true\"", site.Send(strProxy, "[\"admin\"]", arrHeaders));
                Assert.Equal("\"false\"", site.Send(strProxy, "[\"nobody\"]", arrHeaders));
            }
        }
    }
}
