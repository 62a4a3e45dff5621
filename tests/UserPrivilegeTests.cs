/*
 * Tests the privilege layer on a fresh database: UserPrivilegeInterface writes bits, role bits and
 * role removals, and the UserCtrlClass from NorviviaGrid answers the privilege checks. Exec sends
 * SQL straight to the user database for rows the interface does not add. Each test keeps the DB
 * manager from CreateDBManager open for its whole body.
 */
using System;
using System.Linq;
using DBAdapte;
using UserPrivilege;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class UserPrivilegeTests
    {
        private static void Exec(string strSql, params object[] args)
        {
            // The extra args go to ExecuteCommand together with the SQL.
            NorviviaGrid.GetUserDB().ExecuteCommand(strSql, args);
        }

        [Fact]
        public void PrivilegeAdministration_BitsRolesAndRoleRemoval()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                UserPrivilegeInterface upi = new UserPrivilegeInterface();
                UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
                upi.AddBits("FlowEnd", "152", "终结");
                upi.AddBits("Audit", "153", "审计");
                // A bit with ifVisible 0 is expected to be left out of GetAllPrivilegeBits.
                Exec("INSERT INTO tbprivbits (bitID,bitValue,bitDesc,ifVisible) VALUES ('Hidden',9,'h',0)");
                string[,] arrBits = (string[,])upi.GetAllPrivilegeBits();
                // The two-dimensional result flattens row by row into id, value, description per
                // bit, with Audit before FlowEnd.
                Assert.Equal(new[] { "Audit", "153", "审计", "FlowEnd", "152", "终结" }, arrBits.Cast<string>());

                upi.AddGroupBits("152", "5");
                upi.AddGroupBits("153", "5");
                upi.AddGroupBits("153", "6");
                // Bit 154 was never added with AddBits, yet role 6 takes it and user 2 holds it
                // later.
                upi.AddGroupBits("154", "6");
                Assert.Equal(new[] { "152", "153" }, ((string[,])upi.GetRoleBits("5")).Cast<string>());
                // Gives user 2 bit 160 directly, outside any role.
                upi.AddUserPrivBit("2", "160");
                Exec("INSERT INTO tbUserPrivGroup (usernum,privgroupID) VALUES (2,5),(2,6)");
                // User 2 holds 152 only through role 5 at this point.
                Assert.Equal(1, ucc.GetBitPrivilege(2, 152));

                // role 5 goes; its bit 153 stays through role 6, 152 is gone, no second direct grant
                upi.DeleteUserPrivGroup("2", "5");
                // Only role 6 remains, read back as a long.
                Assert.Equal(new object[] { 6L }, ((object[,])ucc.GetUserPrivGroup(2, "AllProg", "RoleGrp", -1)).Cast<object>());
                // 152 is lost with role 5; 153 and 154 stay through role 6, and 160 stays as a
                // direct grant.
                Assert.Equal(new[] { 0, 1, 1, 1 }, new[] { 152, 153, 154, 160 }.Select(n => ucc.GetBitPrivilege(2, n)));
                // After the removal, user 2 has a single row in tbUserGroupBit.
                Assert.Equal(1L, NorviviaGrid.GetUserDB().GetSingleValue("SELECT COUNT(*) FROM tbUserGroupBit WHERE usernum=2"));
            }
        }

        [Fact]
        public void Users_PasswordSuperBitsAndModulePriv()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
                // the stored md5 of Admin@123, sent by the client in either case
                Assert.True(ucc.CheckUser("admin", "0E7517141FB53F21EE439B355B5A1D0A"));
                // The plain password is refused; only the hashed form above matches.
                Assert.False(ucc.CheckUser("admin", "Admin@123"));
                Assert.False(ucc.CheckUser("nobody", ""));
                // The user with number 1 is a super user; user2 is not.
                Assert.True(ucc.CheckSuper(ucc.GetUserIDByNum(1)));
                Assert.False(ucc.CheckSuper("user2"));
                // An unknown user id maps to number 0.
                Assert.Equal(0, ucc.GetUserNumbyID("nobody"));

                Exec("INSERT INTO dbUserPasswd (usernum,userpwd,changetime) VALUES (2,'b','2024-05-01 08:00:00'),(2,'a','2023-01-01 08:00:00')");
                object[,] arrRec = (object[,])ucc.GetPasswdChangeRecords(2);
                // The newer change is expected at row 1, column 1, so the records come back oldest
                // first, with the change time in column 1.
                Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), arrRec[1, 1]);

                Exec("INSERT INTO tbprivbits (bitID,bitValue,ifVisible) VALUES ('Sel',7,1)");
                // Role 3 holds bit 7; the third column is left NULL.
                Exec("INSERT INTO tbPrivGroupBit VALUES (3,7,NULL)");
                Exec("INSERT INTO tbUserPrivGroup VALUES (2,3)");
                // User 2 has Sel through role 3; user 1 is not in role 3, and a bit id that does
                // not exist gives 0.
                Assert.Equal(1, ucc.GetBitIDPrivilege(2, "Sel"));
                Assert.Equal(0, ucc.GetBitIDPrivilege(1, "Sel"));
                Assert.Equal(0, ucc.GetBitIDPrivilege(2, "None"));

                NorviviaPrivHelper helper = new NorviviaPrivHelper(2, false);
                // An empty list passes. For a comma list with spaces, "12, 7" passes because user
                // 2 holds bit 7, while "12" alone fails.
                Assert.True(helper.Judge(""));
                Assert.True(helper.Judge("12, 7"));
                Assert.False(helper.Judge("12"));
            }
        }
    }
}
