/*
 * Exercises the Redis-backed helpers against a test server. It covers the audit log type cache
 * filled from the database, plain hash add, get and remove, and per-user login records with
 * expiry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class RedisTests
    {
        [Fact]
        public void AuditLogType_ReadFromDbOnMissThenFromHash()
        {
            TestDb.Create();
            TestRedis.Point();
            // A unique description keeps this hash field apart from values left by earlier runs.
            string strDesc = "登录" + Guid.NewGuid().ToString("N");
            using (NorviviaGrid.CreateDBManager())
            {
                NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbuserauditlogtype (LOGTYPEDESC,LOGTYPEEXCEPTLEVEL,ISAUDIT,ISTOCONFIG) VALUES ({0},2,1,0)", strDesc);
                RedisCommonConfig.tbuserauditlogtype t = RedisCommonConfig.GetAuditLogTypeConfig(strDesc);
                // The first lookup misses the hash and reads the new row, id 1 on the fresh
                // database. It then stores the row as JSON under the description.
                Assert.Equal(new object[] { 1, 2, 1 }, new object[] { t.LOGTYPEID, t.LOGTYPEEXCEPTLEVEL, t.ISAUDIT });
                Assert.Contains("\"ISAUDIT\":1", RedisCommonOpe.Instance.GetHashData(RedisCommonConfig.userAuditLogType, strDesc));

                // the next read comes from the hash, not the changed row
                NorviviaGrid.GetDBAdapter("").ExecuteCommand("UPDATE tbuserauditlogtype SET ISAUDIT=0");
                Assert.Equal(1, RedisCommonConfig.GetAuditLogTypeConfig(strDesc).ISAUDIT);

                // a description with no row is not cached
                Assert.Equal(0, RedisCommonConfig.GetAuditLogTypeConfig(strDesc + "x").LOGTYPEID);
                // A missing hash field reads as an empty string, not null.
                Assert.Equal("", RedisCommonOpe.Instance.GetHashData(RedisCommonConfig.userAuditLogType, strDesc + "x"));
            }
        }

        [Fact]
        public void HashData_AddGetRemove()
        {
            TestRedis.Point();
            RedisCommonOpe.Instance.SetConn("CacheREDIS");
            string strHash = "h" + Guid.NewGuid().ToString("N");
            // Field b with its null value is not stored, and the repeated key a in the request
            // gives one entry.
            RedisCommonOpe.Instance.AddHashData(strHash, new Dictionary<string, string> { { "a", "1" }, { "b", null }, { "c", "3" } });
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "c", "3" } },
                RedisCommonOpe.Instance.GetHashData(strHash, new List<string> { "a", "b", "c", "a" }));
            RedisCommonOpe.Instance.RemoveHashData(strHash, new List<string> { "a" });
            Assert.Equal("", RedisCommonOpe.Instance.GetHashData(strHash, "a"));
            Assert.Equal("3", RedisCommonOpe.Instance.GetHashData(strHash, "c"));
        }

        [Fact]
        public void LoginInfo_SetGetExpireDelete()
        {
            TestRedis.Point();
            string strUser = "u" + Guid.NewGuid().ToString("N");
            // The second argument is an expiry in seconds: below, a record set with 1 is gone
            // after a 1.5 second sleep.
            LoginInfo.SetCurLoginInfoToRedis(new LoginInfo.UserInfo { strUserId = strUser, strIP = "10.0.0.1", strSession = "s1" }, 7200, false);
            // A lookup from a different IP returns the stored record.
            Assert.Equal("s1", LoginInfo.GetCurLoginInfoFromRedis(strUser, "10.0.0.2").strSession);
            // the same IP is not another login
            Assert.Null(LoginInfo.GetCurLoginInfoFromRedis(strUser, "10.0.0.1"));
            // Deletion reports true, and lookups afterwards return null.
            Assert.True(LoginInfo.DelLoginInfoFromRedis(strUser));
            Assert.Null(LoginInfo.GetCurLoginInfoFromRedis(strUser, "10.0.0.2"));

            LoginInfo.SetCurLoginInfoToRedis(new LoginInfo.UserInfo { strUserId = strUser, strIP = "10.0.0.1" }, 1, true);
            Assert.NotNull(LoginInfo.GetCurLoginInfoFromRedis(strUser, "10.0.0.2"));
            Thread.Sleep(1500);
            Assert.Null(LoginInfo.GetCurLoginInfoFromRedis(strUser, "10.0.0.2"));
        }
    }
}
