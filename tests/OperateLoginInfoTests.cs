/*
 * Writes login successes and failures through OperateLoginInfo and reads back one user's record,
 * which is null before any write.
 */
using System;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class OperateLoginInfoTests
    {
        [Fact]
        public void LoginJournal_GivesLastLoginAndFailuresSinceLastSuccess()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                Assert.Null(OperateLoginInfo.GetLoginInfo("admin"));
                // Failure passes 'errorcount+1' and success passes '0' as the fourth argument;
                // both calls return the string "true".
                Assert.Equal("true", OperateLoginInfo.InsertLoginFail("2024-01-01 08:00:00", "1.1.1.1", "admin", "errorcount+1", "1", "管理员", "s0"));
                Assert.Equal("true", OperateLoginInfo.InsertLoginSuccess("2024-01-01 09:00:00", "1.1.1.2", "admin", "0", "0", "管理员", "s1"));
                // After a success the error count is 0, and the IP, session and time are taken
                // from that success.
                LoginInfo.UserInfo ui = OperateLoginInfo.GetLoginInfo("admin");
                Assert.Equal("0|1.1.1.2|s1|2024-01-01 09:00", ui.iErrorCount + "|" + ui.strIP + "|" + ui.strSession + "|" + ui.dtLoginTime.ToString("yyyy-MM-dd HH:mm"));

                OperateLoginInfo.InsertLoginFail("2024-01-01 10:00:00", "1.1.1.3", "admin", "errorcount+1", "1", "管理员", "s2");
                OperateLoginInfo.InsertLoginFail("2024-01-01 10:05:00", "1.1.1.4", "admin", "errorcount+1", "1", "管理员", "s3");
                OperateLoginInfo.InsertLoginFail("2024-01-01 10:06:00", "9.9.9.9", "other", "errorcount+1", "1", "其他", "s4");
                // Two later admin failures raise the count to 2 and move the IP and time to the
                // latest one. The other user's failure is not counted.
                ui = OperateLoginInfo.GetLoginInfo("admin");
                Assert.Equal("2|1.1.1.4|admin|2024-01-01 10:05", ui.iErrorCount + "|" + ui.strIP + "|" + ui.strUserId + "|" + ui.dtLoginTime.ToString("yyyy-MM-dd HH:mm"));
            }
        }
    }
}
