/*
 * Tests the approve flow's server against a freshly created database. A server built from the user
 * database and the flow's chart database creates item 9 at start. Passes that skip a node, repeat
 * a pass or act on a node the user does not hold must throw, and none of them may move the item.
 * The same test then seeds permission bits, given directly and through a privilege group, and
 * checks the bit lookup of UserDB.
 */
using System;
using System.Collections.Generic;
using DBAdapte;
using FlowServer;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// The example flow site/WorkFlow/approve.xml: start (user 1) → check (user 2) → end.
    /// </summary>
    [Collection("Db")]
    public class FlowServerTests
    {
        /// <summary>
        /// Flow name shared by every helper: it is the flow passed in each FlowDealInfo and the key
        /// argument for the FlowDB setting.
        /// </summary>
        private const string F = "approve";

        private static FlowServer.FlowServer NewServer()
        {
            FlowServer.FlowServer fs = new FlowServer.FlowServer(NorviviaGrid.GetUserDB());
            // The chart database adapter is chosen by GetConfigEx("FlowDB", F), and ItemCreate and
            // the pass calls below run against it.
            fs.SetChartDB(NorviviaGrid.GetDBAdapter(Common.GetConfigEx("FlowDB", F)));
            return fs;
        }

        private static FlowDealInfo Info(string strUser, string strItem, string strNode)
        {
            // Fixed client address. The node is the one the user claims to act from, which the
            // pass calls check against where the item waits.
            return new FlowDealInfo(strUser, strItem, F, strNode, "127.0.0.1");
        }

        private static string Stay(FlowServer.FlowServer fs, string strItem)
        {
            // GetStayNodesForItem returns a non-generic list, so it is converted to a string array
            // before joining; an item waiting at two nodes would read as "a,b".
            return string.Join(",", (string[])fs.GetStayNodesForItem(strItem, F).ToArray(typeof(string)));
        }

        [Fact]
        public void Flow_RefusesWhatTheRulesForbid()
        {
            // Fresh database, so item 9 and the permission rows start from nothing.
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                FlowServer.FlowServer fs = NewServer();
                Assert.Null(fs.GetFlow("nosuchflow"));
                fs.ItemCreate(Info("1", "9", "start"));

                // 没有选下一节点，或选了不是去向的节点
                Assert.ThrowsAny<Exception>(() => fs.ItemPassNext(Info("1", "9", "start"), "end"));
                // The one legal pass: start to check, taken by user 1 at start.
                fs.ItemPassNext(Info("1", "9", "start"), "check");
                // 重复提交：项目已不在此节点
                Assert.ThrowsAny<Exception>(() => fs.ItemPassNext(Info("1", "9", "start"), "check"));
                // 批量提交：用户没有此节点的权
                Assert.ThrowsAny<Exception>(() => fs.ItemsPassNext(new FlowDealInfo("1", new[] { "9" }, F, "check", ""), "end"));
                // The refused calls left the item where the legal pass put it.
                Assert.Equal("check", Stay(fs, "9"));

                // 权限位：直接授予，或经角色
                DBAdapter db = NorviviaGrid.GetUserDB();
                // User 3 gets bit 152 directly; user 4 gets it only through group 5, set up by the
                // next two rows.
                db.ExecuteCommand("INSERT INTO tbUserGroupBit (usernum,bitValue,programNum) VALUES (3,152,0)");
                db.ExecuteCommand("INSERT INTO tbUserPrivGroup (usernum,privgroupID) VALUES (4,5)");
                db.ExecuteCommand("INSERT INTO tbPrivGroupBit (privgroupID,bitValue,programNum) VALUES (5,152,0)");
                UserDB u = new UserDB(db);
                Assert.True(u.IsHasBitPriv("3", "152"));
                Assert.True(u.IsHasBitPriv("4", "152"));
                Assert.False(u.IsHasBitPriv("4", "153"));
                // User 2 got neither a direct row nor a group row here, and the lookup refuses bit
                // 152.
                Assert.False(u.IsHasBitPriv("2", "152"));
            }
        }
    }
}
