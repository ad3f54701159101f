/*
 * A node of a text tree: a label, optional details and child nodes. GetTreeText writes the tree
 * with two spaces of indentation a level, as exception reports and other dumps show it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalreZo.Data {
  public class StringTreeNode {
    public string Text { get; set; }
    /// <summary>
    /// Written after the text, separated by ": "; further lines of it go indented below.
    /// </summary>
    public string Details { get; set; }
    /// <summary>
    /// When set, the children are written ordered by their text.
    /// </summary>
    public bool Sorted { get; set; }
    public List<StringTreeNode> Childs { get; private set; }

    public StringTreeNode() : this(string.Empty, null) {
    }

    public StringTreeNode(string aText) : this(aText, null) {
    }

    public StringTreeNode(string aText, string aDetails) {
      Text = aText;
      Details = aDetails;
      Childs = new List<StringTreeNode>();
    }

    public StringTreeNode AddTextEntry(string aName, string aValue) {
      var lNode = new StringTreeNode(aName, aValue);
      Childs.Add(lNode);
      return lNode;
    }

    public static string GetTreeText(StringTreeNode aRoot) {
      var lResult = new StringBuilder();
      AppendNode(lResult, aRoot, 0);
      return lResult.ToString();
    }

    private static void AppendNode(StringBuilder aResult, StringTreeNode aNode, int aLevel) {
      string lIndent = new string(' ', aLevel * 2);
      aResult.Append(lIndent).Append(aNode.Text);
      if (!string.IsNullOrEmpty(aNode.Details)) {
        string[] lLines = aNode.Details.Replace("\r\n", "\n").Split('\n');
        aResult.Append(": ").Append(lLines[0]);
        for (int i = 1; i < lLines.Length; ++i) {
          aResult.Append("\r\n").Append(lIndent).Append("    ").Append(lLines[i]);
        }
      }
      aResult.Append("\r\n");
      IEnumerable<StringTreeNode> lChilds = aNode.Childs;
      if (aNode.Sorted) {
        lChilds = lChilds.OrderBy(aChild => aChild.Text ?? string.Empty, StringComparer.Ordinal);
      }
      foreach (var lChild in lChilds) {
        AppendNode(aResult, lChild, aLevel + 1);
      }
    }
  }
}
