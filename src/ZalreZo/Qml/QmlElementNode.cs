/*
 * An element of the QML tree: a tag name, attributes and child nodes, with the lookups the
 * manifest readers use (first child by tag, a child's attribute with a default, slash paths).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalreZo.Qml {
  public class QmlElementNode : QmlNode {
    protected List<QmlNode> mNodes = new List<QmlNode>();
    private Dictionary<string, string> mAttributes = new Dictionary<string, string>();

    public virtual string TagName { get; set; }

    public IDictionary<string, string> Attributes {
      get { return mAttributes; }
    }

    /// <summary>
    /// Line of the source text on which the element starts, or 0 when it was not parsed.
    /// </summary>
    public int LineNumber { get; set; }

    public IList<QmlNode> Nodes {
      get { return mNodes; }
    }

    public QmlElementNode() {
    }

    /// <param name="aAttributeData">attributes are as key,value,key,value,...</param>
    public QmlElementNode(string aTagName, params string[] aAttributeData) {
      TagName = aTagName;
      for (int i = 0; i + 1 < aAttributeData.Length; i += 2) {
        mAttributes[aAttributeData[i]] = aAttributeData[i + 1];
      }
    }

    /// <summary>
    /// Appends the node and returns it when it is an element, else null.
    /// </summary>
    public virtual QmlElementNode AddNode(QmlNode aNode) {
      mNodes.Add(aNode);
      return aNode as QmlElementNode;
    }

    public QmlElementNode AddNode(string aTagName) {
      return AddNode(new QmlElementNode(aTagName));
    }

    /// <summary>
    /// First child element with the tag name, or null.
    /// </summary>
    public QmlElementNode this[string aTagName] {
      get { return mNodes.OfType<QmlElementNode>().FirstOrDefault(aNode => aNode.TagName == aTagName); }
    }

    /// <summary>
    /// Attribute of the first child element with the tag name; aDefault when the child or the
    /// attribute is missing.
    /// </summary>
    public string this[string aTagName, string aAttributeName, string aDefault] {
      get {
        QmlElementNode lChild = this[aTagName];
        string lValue;
        if (lChild == null || !lChild.Attributes.TryGetValue(aAttributeName, out lValue)) {
          return aDefault;
        }
        return lValue;
      }
    }

    /// <summary>
    /// All elements reached by a path of child tag names such as "Packages/Package".
    /// </summary>
    public List<QmlElementNode> SelectNodes(string aPath) {
      IEnumerable<QmlElementNode> lCurrent = new[] { this };
      foreach (string lTag in aPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
        lCurrent = lCurrent.SelectMany(aNode => aNode.mNodes.OfType<QmlElementNode>().Where(aChild => aChild.TagName == lTag)).ToList();
      }
      return lCurrent.ToList();
    }

    protected internal override void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel) {
      WriteIndent(aWriter, aSettings, aLevel);
      aWriter.Write("<{0}", TagName);
      foreach (var lAttribute in mAttributes) {
        aWriter.Write(" {0}=\"{1}\"", lAttribute.Key, Escape(lAttribute.Value, true));
      }
      if (mNodes.Count == 0) {
        aWriter.Write(" />");
        WriteLineEnd(aWriter, aSettings, aLevel);
        return;
      }
      aWriter.Write(">");
      // Text would change if indentation were added around it, so an element holding text or
      // CDATA writes all its content inline.
      bool lBlock = aLevel >= 0 && mNodes.All(aNode => aNode is QmlElementNode || aNode is QmlCommentNode);
      if (lBlock) {
        aWriter.Write(aSettings.NewLineChars);
      }
      foreach (QmlNode lNode in mNodes) {
        lNode.WriteTo(aWriter, aSettings, lBlock ? aLevel + 1 : -1);
      }
      if (lBlock) {
        WriteIndent(aWriter, aSettings, aLevel);
      }
      aWriter.Write("</{0}>", TagName);
      WriteLineEnd(aWriter, aSettings, aLevel);
    }
  }
}
