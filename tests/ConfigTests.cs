/*
 * Checks Common's configuration reads and writes against the Config folder beside the test
 * assembly. GetConfigEx is expected to try the key with the given suffix, then its _default entry,
 * then the bare key. The option-list helpers turn a named list into drop-down items or a value's
 * display text.
 */
using System;
using System.Web.UI.WebControls;
using Xunit;

namespace Norvivia.Tests
{
    // Config/ beside the test assembly is a fresh copy of site/Config at each build.
    public class ConfigTests
    {
        public ConfigTests()
        {
            // xUnit builds a new instance for each test, so TestSite.Init runs before every test
            // in the class.
            TestSite.Init();
        }

        [Fact]
        public void GetConfigEx_TriesExtThenDefaultThenBase()
        {
            // A fresh GUID key is absent from every file, so each step shows which fallback
            // answered: once base, _default and _7 are set, "7" reads seven while "8" still falls
            // back to def.
            string strKey = "T" + Guid.NewGuid().ToString("N");
            Assert.Equal("", Common.GetConfigEx(strKey, "7"));
            Assert.True(Common.SetConfig(strKey, "base"));
            Assert.Equal("base", Common.GetConfigEx(strKey, "7"));
            Assert.True(Common.SetConfig(strKey + "_default", "def"));
            Assert.Equal("def", Common.GetConfigEx(strKey, "7"));
            Assert.True(Common.SetConfig(strKey + "_7", "seven"));
            Assert.Equal("seven", Common.GetConfigEx(strKey, "7"));
            Assert.Equal("def", Common.GetConfigEx(strKey, "8"));

            // a section is its own file under Config/; a set value replaces the old one
            Assert.True(Common.SetConfig("TestSection", strKey, "1"));
            // Writing the same key again in the section replaces the value instead of adding a
            // second entry.
            Assert.True(Common.SetConfig("TestSection", strKey, "2"));
            Assert.Equal("2", Common.GetConfig("TestSection", strKey));
            Assert.Equal("", Common.GetConfig(strKey + "x"));
        }

        [Fact]
        public void OptionList_FillsDropDownAndGivesText()
        {
            DropDownList ddl = new DropDownList();
            Common.ddlConfig(ddl, "YesNo");
            Assert.Equal(2, ddl.Items.Count);
            Assert.Equal("1", ddl.Items[0].Value);
            Assert.Equal("是", ddl.Items[0].Text);
            Assert.Equal("否", Common.GetConfigText("YesNo", "0"));
            // A key missing from the list gives an empty string, not null.
            Assert.Equal("", Common.GetConfigText("YesNo", "9"));
        }
    }
}
