/*
 * QmlDocument reading and writing, and the element lookups the manifest readers use.
 */
using System;
using System.Xml;
using ZalreZo.Qml;

namespace ZalreZo.Tests {
  /// <summary>
  /// Checks QmlDocument against System.Xml. Text parsed by CreateFromString, or a tree copied by
  /// ToQml, is turned into an XmlDocument and compared with the source, covering escaping,
  /// comments, CDATA and whitespace. Also covers the rules for what a document may hold at its
  /// root, and the indexers and SelectNodes path lookup used to read nested elements.
  /// </summary>
  public class QmlTests {
    [Test]
    public void WrittenDocumentLoadsWithEverythingKept() {
      QmlDocument lDocument = QmlDocument.CreateFromString(
        "<Root a='x &amp; &quot;y&quot;'><!-- note --><Item>text &lt; more</Item><Code><![CDATA[if (a < b) ]]]]><![CDATA[>]]></Code><Empty/><After/></Root>");
      lDocument.WriteXmlDeclaration = true;
      XmlDocument lXml = lDocument.ToXmlDocument();
      XmlElement lRoot = lXml.DocumentElement;
      Assert.AreEqual("x & \"y\"", lRoot.GetAttribute("a"));
      Assert.AreEqual("note", lRoot.ChildNodes[0].Value);
      Assert.AreEqual("text < more", lRoot["Item"].InnerText);
      Assert.AreEqual("if (a < b) ]]>", lRoot["Code"].InnerText);
      // The sibling after the self-closing Empty must still be a child of Root, not nested inside
      // Empty.
      Assert.AreEqual(lRoot, lRoot["After"].ParentNode);
      // With WriteXmlDeclaration set, the output starts with a declaration in single quotes.
      Assert.IsTrue(lDocument.ToString().StartsWith("<?xml version='1.0' encoding='utf-8'"), lDocument.ToString());
    }

    [Test]
    public void DocumentTakesOneRootElementAndNoText() {
      var lDocument = new QmlDocument("Root");
      // Once the root exists, a second element and loose text both throw. A comment is accepted,
      // and AddNode returns null for it.
      Assert.Throws<Exception>(() => lDocument.AddNode("Second"));
      Assert.Throws<Exception>(() => lDocument.AddNode(new QmlTextNode("loose")));
      Assert.AreEqual(null, lDocument.AddNode(new QmlCommentNode("kept")));
      // "<!--kept-->" is 11 characters, so the last 11 of the trimmed output show the comment is
      // written after the root.
      Assert.AreEqual("<!--kept-->", lDocument.ToString().Trim().Substring(lDocument.ToString().Trim().Length - 11));
    }

    [Test]
    public void ToQmlCopiesTheDomTree() {
      var lXml = new XmlDocument();
      lXml.LoadXml("<A k='v'><B>  spaced  </B><!--c--></A>");
      QmlDocument lDocument = QmlDocument.ToQml(lXml);
      Assert.AreEqual("A", lDocument.TagName);
      Assert.AreEqual("v", lDocument.RootNode.Attributes["k"]);
      // Leading and trailing spaces inside B must survive both the copy into QmlDocument and the
      // way back.
      Assert.AreEqual("  spaced  ", lDocument.ToXmlDocument().DocumentElement["B"].InnerText);
    }

    [Test]
    public void LookupsFindChildrenAttributesAndPaths() {
      QmlElementNode lRoot = QmlDocument.CreateFromString(
        "<M><Info><Name Value='n' /></Info><Packages><Package /><Package /></Packages><Packages><Package /></Packages></M>").RootNode;
      // The three-key indexer takes child name, attribute name and default. It gives the default
      // when either the attribute or the child is missing.
      Assert.AreEqual("n", lRoot["Info"]["Name", "Value", "default"]);
      Assert.AreEqual("default", lRoot["Info"]["Name", "Missing", "default"]);
      Assert.AreEqual("default", lRoot["Info"]["Other", "Value", "default"]);
      Assert.AreEqual(null, lRoot["Nothing"]);
      // The path collects matches under both Packages elements, 2 + 1 = 3.
      Assert.AreEqual(3, lRoot.SelectNodes("Packages/Package").Count);
    }
  }
}
