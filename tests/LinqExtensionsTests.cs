/*
 * Tests two LINQ extensions: InnerXml over the nodes an XPath query selects, and Descendants over
 * a tree given by a child selector. The first test parses an inline .modinfo and reads its
 * properties as markup. The second checks traversal order on a small dictionary tree.
 */
namespace Telterex.ModBuddy.SteamWorkshop.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.XPath;
    using Xunit;

    public class LinqExtensionsTests
    {
        private const string ModInfoXml =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<Mod id=\"a1b2c3\" version=\"3\">" +
            "<Properties>" +
            "<Name>Better <b>Roads</b></Name>" +
            "<Description>Roads &amp; rails</Description>" +
            "<ShowInBrowser>1</ShowInBrowser>" +
            "</Properties>" +
            "</Mod>";

        /// <summary>
        /// Reads a .modinfo as the select-mod pages do: the navigator on the Mod node, each
        /// property through Select, InnerXml and FirstOrDefault.
        /// </summary>
        [Fact]
        public void InnerXml_ReadsModInfoPropertiesAsTheSelectModPagesDo()
        {
            XPathNavigator nav = new XPathDocument(new StringReader(ModInfoXml)).CreateNavigator();
            // Moving to the first child of the root lands on the Mod element, since the XML
            // declaration is not a node, so GetAttribute reads Mod's id.
            nav.MoveToRoot();
            nav.MoveToFirstChild();

            Assert.Equal("a1b2c3", nav.GetAttribute("id", string.Empty));
            // InnerXml returns the child markup as written, tags included, not just the text.
            Assert.Equal("Better <b>Roads</b>", nav.Select("/Mod/Properties/Name").InnerXml().FirstOrDefault());
            // The entity stays escaped as &amp; rather than being decoded to a plain ampersand.
            Assert.Equal("Roads &amp; rails", nav.Select("/Mod/Properties/Description").InnerXml().FirstOrDefault());
            Assert.Equal("1", nav.Select("/Mod/Properties/ShowInBrowser").InnerXml().FirstOrDefault());
            // With no Authors element the sequence is empty, so FirstOrDefault gives null.
            Assert.Null(nav.Select("/Mod/Properties/Authors").InnerXml().FirstOrDefault());
        }

        [Fact]
        public void Descendants_YieldsEachItemBeforeItsChildren()
        {
            Dictionary<string, string[]> children = new Dictionary<string, string[]>
            {
                { "A", new[] { "B", "C" } },
                { "B", new[] { "D" } },
                { "C", new string[0] },
                { "D", new string[0] }
            };

            IEnumerable<string> order = new[] { "A" }.Descendants(item => children[item]);

            // B's whole subtree, here D, comes before its sibling C, which is depth-first
            // pre-order.
            Assert.Equal(new[] { "A", "B", "D", "C" }, order);
        }
    }
}
