using SolteTec;
using Xunit;

namespace Norvivia.Tests
{
    public class UtilTests
    {
        public UtilTests()
        {
            TestSite.Init();
        }

        public static string JoinArgs(string strFirst, string[] arrArg)
        {
            return strFirst + ":" + string.Join("|", arrArg);
        }

        public static string Echo(string str)
        {
            return str;
        }

        [Fact]
        public void Encryption_RoundTripsWithConfigKey()
        {
            string strEnc = Encryption.Encrypt("口令 Abc$123");
            Assert.NotEqual(strEnc, Encryption.Encrypt("口令 Abc$123"));
            Assert.Equal("口令 Abc$123", Encryption.Decrypt(strEnc));
            Assert.Equal("u1", Encryption.Decrypt(new NorviviaEncode.EncryptClass().Encrypt("u1", "1"), "1"));
        }

        [Fact]
        public void DllUsing_ParsesSpecAndInvokesStaticMethod()
        {
            NorviviaDllUsing dll = new NorviviaDllUsing();
            Assert.True(dll.Parse("Norvivia.Tests/Norvivia.Tests.UtilTests/JoinArgs(a,b)"));
            Assert.Equal("Norvivia.Tests", dll.strDLL);
            Assert.Equal("Norvivia.Tests.UtilTests", dll.strClass);
            Assert.Equal("JoinArgs", dll.strMethod);
            Assert.Equal("x:a|b", dll.Invoke("x"));

            dll = new NorviviaDllUsing();
            dll.Parse("Norvivia.Tests/Norvivia.Tests.UtilTests/Echo");
            Assert.Equal("y", dll.Invoke(new object[] { "y" }));
            Assert.False(new NorviviaDllUsing().Parse("Echo"));
        }
    }
}
