using System;
using System.Reflection;

namespace Norvivia.Tests
{
    /// <summary>
    /// The site code joins AppDomain BaseDirectory + "Config/..." as under ASP.NET, where the base ends
    /// with '/'. The xunit runner's base does not: give it the '/' (Mono keeps the setup here).
    /// </summary>
    internal static class TestSite
    {
        static TestSite()
        {
            string strBase = AppDomain.CurrentDomain.BaseDirectory;
            if (strBase.EndsWith("/")) return;
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = strBase + "/";
        }

        public static void Init()
        {
        }

        public static string Base
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
