using System;
using System.Collections.Generic;
using System.Data;
using DBAdapte;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class DBAdapterTests
    {
        [Fact]
        public void Placeholders_BindAsParametersWhenExecutedAndAsLiteralsInText()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = NorviviaGrid.GetDBAdapter("");
                // text: bare {n} becomes a literal, '{n}' takes the value's text as it is
                Assert.Equal("a='O''B' AND b=3 AND c=NULL AND d='2024-03-05 06:07:08' AND e='x'y'",
                    db.GetSQL("a={0} AND b={1} AND c={2} AND d={3} AND e='{4}'", "O'B", 3, null, new DateTime(2024, 3, 5, 6, 7, 8), "x'y"));
                Assert.Equal("x {0} y", db.GetSQL("x {0} y"));

                // executed: both forms bind the value, quotes and all
                db.ExecuteCommand("INSERT INTO tbUploadFiles (filename,filepath,filetime) VALUES ({0},'{1}',{2})", "O'Brien {x}", "p'q", new DateTime(2024, 1, 2));
                db.ExecuteCommand("INSERT INTO tbUploadFiles (filename) VALUES ('{1}')");
                using (IDataReader dr = db.ExecuteReader("SELECT filepath,filetime FROM tbUploadFiles WHERE filename='{0}' AND filepath={1}", "O'Brien {x}", "p'q"))
                {
                    Assert.True(dr.Read());
                    Assert.Equal("p'q", dr[0]);
                    Assert.Equal(new DateTime(2024, 1, 2), Convert.ToDateTime(dr[1].ToString()));
                }
                Assert.Equal("{1}", db.GetSingleValue("SELECT filename FROM tbUploadFiles WHERE fileid=2"));
                Assert.Null(db.GetSingleValue("SELECT filename FROM tbUploadFiles WHERE fileid=99"));

                byte[] arrData = new byte[] { 0, 1, 255 };
                object oID = db.ExecuteCommandReturnID("INSERT INTO tbBinaryFiles (filecontent) VALUES ({0})", "tbBinaryFiles", arrData);
                Assert.Equal(arrData, db.GetSingleValue("SELECT filecontent FROM tbBinaryFiles WHERE fileid={0}", oID));
                Assert.Null(db.ExecuteCommandReturnID("INSERT INTO tbNoSuch VALUES (1)", "tbNoSuch"));
                Assert.NotNull(db.TryExecuteCommand("delete tbBinaryFiles where 1=1"));

                db.ExecuteHugeCommands(new List<string> { "INSERT INTO tbItemHis (itemid) VALUES ('a')", "INSERT INTO tbItemHis (itemid) VALUES ('b')", "INSERT INTO tbItemHis (itemid) VALUES ('c')" }, 2);
                Assert.Equal(new List<string> { "a", "b", "c" }, db.GetValueList("SELECT itemid FROM tbItemHis ORDER BY itemid", o => o.ToString()));
                Assert.Equal("5", db.GetSingleValue("SELECT to_char(5)"));
                Assert.Equal("SQLITE", db.GetProvider());
            }
        }

        [Fact]
        public void Manager_SharesAdapterNestsAndEndsTransactions()
        {
            TestDb.Create();
            using (DBAdapterManager m = NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = m.GetDBAdapter("");
                Assert.Same(db, m.GetDBAdapter("ConnMain"));
                Assert.Same(db, NorviviaGrid.GetUserDB());
                using (DBAdapterManager inner = NorviviaGrid.CreateDBManager())
                {
                    Assert.Same(inner, NorviviaGrid.GetCurrDBManager());
                    Assert.NotSame(db, NorviviaGrid.GetDBAdapter(""));
                }
                Assert.Same(m, NorviviaGrid.GetCurrDBManager());
                Assert.Throws<Exception>(() => m.GetDBAdapter("NoSuchNode"));

                db.BeginTransaction();
                db.ExecuteCommand("INSERT INTO tbItemHis (itemid) VALUES ('r')");
                db.RollbackTransaction();
                db.BeginTransaction();
                db.ExecuteCommand("INSERT INTO tbItemHis (itemid) VALUES ('c')");
                db.CommitTransaction();
                m.CommitTransaction();
                // left open: rolled back when the manager is disposed
                db.BeginTransaction();
                db.ExecuteCommand("INSERT INTO tbItemHis (itemid) VALUES ('d')");
            }
            using (NorviviaGrid.CreateDBManager())
            {
                Assert.Equal(new List<string> { "c" }, NorviviaGrid.GetDBAdapter("").GetValueList("SELECT itemid FROM tbItemHis", o => o.ToString()));
            }
        }
    }
}
