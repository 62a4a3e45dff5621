/*
 * Checks how Description builds SelectItem, a JavaScript array literal in single quotes. The
 * source can be an option string of key:text pairs, an enum type's values and names, or a class
 * whose described properties are listed with their options.
 */
using System;
using Xunit;

namespace Norvivia.Tests
{
    public class DescriptionTests
    {
        private enum Shape
        {
            Line = 1,
            Bar = 4
        }

        private class Designed
        {
            [Description("标题")]
            public string Title { get; set; }

            [Description("显示", "0:否,1:是")]
            public string Show { get; set; }

            [Description("只读")]
            public bool ReadOnly { get; set; }

            public string Plain { get; set; }
        }

        [Fact]
        public void OptionString_KeepsOnlyPairs()
        {
            // "bad" has no colon and is dropped, leaving the two pairs.
            Description desc = new Description("类型", "1:一,bad,2:二");
            Assert.Equal("类型", desc.Desc);
            Assert.Equal("[['1','一'],['2','二']]", desc.SelectItem);
        }

        [Fact]
        public void EnumType_ListsValuesAndNames()
        {
            Description desc = new Description("图形", typeof(Shape));
            Assert.Equal("[['1','Line'],['4','Bar']]", desc.SelectItem);
            // With only a title, SelectItem is an empty array.
            Assert.Equal("[]", new Description("文本").SelectItem);
        }

        [Fact]
        public void ClassType_ListsDescribedProperties()
        {
            Description desc = new Description(typeof(Designed));
            Assert.Equal("Designed", desc.Desc);
            // Plain has no Description and is left out; the bool property gets 'checkbox' in place
            // of an option list.
            Assert.Equal("[['标题',[],'Title'],['显示',[['0','否'],['1','是']],'Show'],['只读','checkbox','ReadOnly']]", desc.SelectItem);
        }
    }
}
