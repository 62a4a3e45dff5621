using System.Xml;
using FreeGrid;
using Xunit;

namespace Norvivia.Tests
{
    public class ShowInfoTests
    {
        private static ShowInfo BuildTree()
        {
            ShowInfo root = ShowInfo.CreateFoldInfo("A", "", "f1");
            ShowInfo fold = ShowInfo.CreateFoldInfo("B", "f1", "f2");
            root.AddChild(fold);
            fold.AddChild(ShowInfo.CreatePageInfo("P", "f2", "p.aspx?x=1&y=<2>", "d1"));
            return root;
        }

        [Fact]
        public void Tree_WritesXmlAndLoadsItBack()
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(BuildTree().GetXml());
            ShowInfo root = new ShowInfo();
            root.LoadXml(xd.DocumentElement);

            Assert.Equal(eNodeType.eFold, root.Type);
            Assert.Equal("f1", root.ID);
            ShowInfo fold = root.FindFold("/A/B", false);
            Assert.Same(root.Children[0], fold);
            Assert.Same(fold, root.FindFold("B", true));
            Assert.Null(root.FindFold("/A/C", false));

            ShowInfo page = fold.Children[0];
            Assert.Equal(eNodeType.ePage, page.Type);
            Assert.Equal("p.aspx?x=1&y=<2>", page.LinkURL);
            Assert.Equal("d1", page.Data);
            Assert.Equal("addMenuFolderItem('A',null,'f1');", root.GetTreeText());
            Assert.Equal("addMenuItem('P',tree.getNodeByData('f2'),'p.aspx?x=1&y=<2>','d1');", page.GetTreeText());
        }

        [Fact]
        public void SetSingleLogin_PrefixesPagesOnly()
        {
            ShowInfo root = BuildTree();
            root.SetSingleLogin("S1");
            ShowInfo page = root.Children[0].Children[0];
            Assert.Equal("/SingleConnect/C.aspx?S=S1&U=p.aspx?x=1&y=<2>", page.LinkURL);

            root = BuildTree();
            root.SetSingleLogin("");
            Assert.Equal("p.aspx?x=1&y=<2>", root.Children[0].Children[0].LinkURL);
        }
    }
}
