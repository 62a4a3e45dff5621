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
        private const string F = "approve";

        private static FlowServer.FlowServer NewServer()
        {
            FlowServer.FlowServer fs = new FlowServer.FlowServer(NorviviaGrid.GetUserDB());
            fs.SetChartDB(NorviviaGrid.GetDBAdapter(Common.GetConfigEx("FlowDB", F)));
            return fs;
        }

        private static FlowDealInfo Info(string strUser, string strItem, string strNode)
        {
            return new FlowDealInfo(strUser, strItem, F, strNode, "127.0.0.1");
        }

        private static string Stay(FlowServer.FlowServer fs, string strItem)
        {
            return string.Join(",", (string[])fs.GetStayNodesForItem(strItem, F).ToArray(typeof(string)));
        }

        [Fact]
        public void ExampleFlow_CreatePassGetBackKickBackFinishAndVoid()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                FlowServer.FlowServer fs = NewServer();
                Assert.Equal(new[] { "start" }, fs.GetStartNodes(F));
                Assert.True(fs.IsItemHasPriv("1", "", F, "start"));
                Assert.False(fs.IsHasPriv("2", F, "start"));

                // 新项目的提交控件：下一节点、隐藏域和提交脚本
                FlowHTMLReader fhr = new FlowHTMLReader("1", "", F, "start", "FlowSubmit(3)", Common.GetConfig("WorkFlowPath"));
                fhr.SetChartDB(fs.GetChartDB());
                string strHtml = fhr.GetItemNodeHTML();
                Assert.Contains("value=\"check\" checked=\"checked\" />审核", strHtml);
                Assert.Contains("name=\"flow_nodeid\" value=\"start\"", strHtml);
                Assert.Contains("return FlowSubmit(3);", fhr.GetItemNodeScript());

                fs.ItemCreate(Info("1", "7", "start"));
                fs.ItemPassNext(Info("1", "7", "start"), "check");
                Assert.Equal("check", Stay(fs, "7"));
                Assert.Equal(new List<string> { "7" }, fs.GetCurrentItems(F, "check", "2"));
                Assert.Empty(fs.GetCurrentItems(F, "check", "1"));
                Assert.False(fs.IsItemHasPriv("1", "7", F, "start"));

                // 取回：下一节点处理前，提交人取回
                Assert.True(fs.IsItemCanGetBack("1", "7", F, "start"));
                fs.ItemGetBack(Info("1", "7", "start"));
                Assert.Equal("start", Stay(fs, "7"));
                Assert.False(fs.IsItemCanGetBack("1", "7", F, "start"));

                // 打回到来自的节点
                fs.ItemPassNext(Info("1", "7", "start"), "check");
                Assert.True(fs.IsItemCanKickBack("7", F, "check"));
                fs.ItemKickBack(Info("2", "7", "check"), "", FlowExceptEnum.KickToPrev, "缺材料");
                Assert.Equal("start", Stay(fs, "7"));

                // 提交到结束节点即归档
                fs.ItemPassNext(Info("1", "7", "start"), "check");
                fs.ItemPassNext(Info("2", "7", "check"), "end");
                Assert.True(fs.IsItemFinish("7", F));
                Assert.Equal("", Stay(fs, "7"));
                Assert.False(fs.IsItemHasPriv("2", "7", F, "check"));

                // 作废
                fs.ItemCreate(Info("1", "8", "start"));
                fs.ItemPassNext(Info("1", "8", "start"), "check");
                Assert.Equal(new List<string> { "8" }, new List<string>((string[])fs.GetItemsForUser("2", F).ToArray(typeof(string))));
                fs.ItemInvalid(Info("2", "8", "check"), "重复");
                Assert.True(fs.IsItemInvalid("8", F));
                Assert.False(fs.IsItemFinish("8", F));

                CompsiteCondition cond = new CompsiteCondition(RelateEnum.relateAnd);
                cond.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_type, (int)ItemHistoryRecord.OptType.Finish));
                cond.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_time, DateTime.Now.AddDays(-1), DBSearch.CompareEnum.GreaterEqual));
                Assert.Equal(new[] { "7" }, new List<string>(fs.GetHistoryList(F, cond).Keys).ToArray());
                cond = new CompsiteCondition(RelateEnum.relateAnd);
                cond.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_user, 2));
                cond.AddSubCondition(new FlowHistoryCondition(FlowHistoryCondition.Column_opt, "打回"));
                ItemFlowHisList his = fs.GetHistoryList(F, cond)["7"];
                Assert.Equal("缺材料", his[0].Remark);
            }
        }

        [Fact]
        public void Flow_RefusesWhatTheRulesForbid()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                FlowServer.FlowServer fs = NewServer();
                Assert.Null(fs.GetFlow("nosuchflow"));
                fs.ItemCreate(Info("1", "9", "start"));

                // 没有选下一节点，或选了不是去向的节点
                Assert.ThrowsAny<Exception>(() => fs.ItemPassNext(Info("1", "9", "start"), "end"));
                fs.ItemPassNext(Info("1", "9", "start"), "check");
                // 重复提交：项目已不在此节点
                Assert.ThrowsAny<Exception>(() => fs.ItemPassNext(Info("1", "9", "start"), "check"));
                // 批量提交：用户没有此节点的权
                Assert.ThrowsAny<Exception>(() => fs.ItemsPassNext(new FlowDealInfo("1", new[] { "9" }, F, "check", ""), "end"));
                Assert.Equal("check", Stay(fs, "9"));

                // 权限位：直接授予，或经角色
                DBAdapter db = NorviviaGrid.GetUserDB();
                db.ExecuteCommand("INSERT INTO tbUserGroupBit (usernum,bitValue,programNum) VALUES (3,152,0)");
                db.ExecuteCommand("INSERT INTO tbUserPrivGroup (usernum,privgroupID) VALUES (4,5)");
                db.ExecuteCommand("INSERT INTO tbPrivGroupBit (privgroupID,bitValue,programNum) VALUES (5,152,0)");
                UserDB u = new UserDB(db);
                Assert.True(u.IsHasBitPriv("3", "152"));
                Assert.True(u.IsHasBitPriv("4", "152"));
                Assert.False(u.IsHasBitPriv("4", "153"));
                Assert.False(u.IsHasBitPriv("2", "152"));
            }
        }
    }
}
