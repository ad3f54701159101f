/*
 * Nodes of the QML tree that QmlDocument reads and writes: the common base, text, comment and
 * CDATA nodes, and the settings that control how WriteTo lays out the XML text.
 */
using System;
using System.IO;
using System.Text;

namespace ZalreZo.Qml {
  public abstract class QmlNode {

    /// <summary>
    /// Writes the node as XML text; a null settings object stands for the defaults.
    /// </summary>
    public virtual void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings) {
      WriteTo(aWriter, aSettings ?? new QmlWriteSettings(), 0);
    }

    /// <summary>
    /// aLevel is the indentation depth; a negative level writes the node inline, without
    /// indentation or line break.
    /// </summary>
    protected internal abstract void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel);

    public override string ToString() {
      using (StringWriter lWriter = new StringWriter()) {
        WriteTo(lWriter, null);
        return lWriter.ToString();
      }
    }

    protected static void WriteIndent(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel) {
      for (int i = 0; i < aLevel; ++i) {
        aWriter.Write(aSettings.IndentChars);
      }
    }

    protected static void WriteLineEnd(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel) {
      if (aLevel >= 0) {
        aWriter.Write(aSettings.NewLineChars);
      }
    }

    protected static string Escape(string aText, bool aIsAttribute) {
      StringBuilder lResult = new StringBuilder();
      foreach (char c in aText ?? string.Empty) {
        switch (c) {
          case '&': lResult.Append("&amp;"); break;
          case '<': lResult.Append("&lt;"); break;
          case '>': lResult.Append("&gt;"); break;
          case '"': lResult.Append(aIsAttribute ? "&quot;" : "\""); break;
          case '\r': lResult.Append(aIsAttribute ? "&#xD;" : "\r"); break;
          case '\n': lResult.Append(aIsAttribute ? "&#xA;" : "\n"); break;
          case '\t': lResult.Append(aIsAttribute ? "&#x9;" : "\t"); break;
          default: lResult.Append(c); break;
        }
      }
      return lResult.ToString();
    }
  }

  public class QmlTextNode : QmlNode {
    public string Text { get; set; }

    public QmlTextNode(string aText) {
      Text = aText;
    }

    protected internal override void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel) {
      WriteIndent(aWriter, aSettings, aLevel);
      aWriter.Write(Escape(Text, false));
      WriteLineEnd(aWriter, aSettings, aLevel);
    }
  }

  public class QmlCommentNode : QmlNode {
    public string Text { get; set; }

    public QmlCommentNode(string aText) {
      Text = aText;
    }

    protected internal override void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel) {
      WriteIndent(aWriter, aSettings, aLevel);
      aWriter.Write("<!--{0}-->", Text);
      WriteLineEnd(aWriter, aSettings, aLevel);
    }
  }

  public class QmlCDataNode : QmlNode {
    public string Text { get; set; }

    public QmlCDataNode(string aText) {
      Text = aText;
    }

    protected internal override void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings, int aLevel) {
      WriteIndent(aWriter, aSettings, aLevel);
      // "]]>" cannot stand inside a CDATA section, so it is split across two sections.
      aWriter.Write("<![CDATA[{0}]]>", (Text ?? string.Empty).Replace("]]>", "]]]]><![CDATA[>"));
      WriteLineEnd(aWriter, aSettings, aLevel);
    }
  }

  public class QmlWriteSettings {
    /// <summary>
    /// Encoding named in the XML declaration.
    /// </summary>
    public Encoding DeclarationEncoding { get; set; }
    public string IndentChars { get; set; }
    public string NewLineChars { get; set; }

    public QmlWriteSettings() {
      DeclarationEncoding = Encoding.UTF8;
      IndentChars = "  ";
      NewLineChars = "\r\n";
    }
  }
}
