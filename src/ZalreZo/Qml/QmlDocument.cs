/*
 * Reads XML into a tree of QmlElementNode objects and writes it back out, with the document object
 * itself acting as the top-level node that holds one root element and any comments. The Create*
 * factories build an XmlReader and hand it to ParseFromReader, which walks the reader's node
 * stream while a stack keeps the open parent elements. ToQml instead copies an existing
 * XmlDocument tree recursively through ConvertNode. Output goes through WriteTo, which can emit an
 * XML declaration and then writes each top-level node in order, and ToXmlDocument turns that text
 * into a System.Xml DOM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ZalreZo.Qml {
  /// <summary>
  /// Derives from QmlElementNode so the parser can treat the document as its first current node;
  /// mNodes holds the top-level nodes and mRootNode points at the single element among them.
  /// </summary>
  public class QmlDocument : QmlElementNode {

    /// <summary>
    /// When true, WriteTo writes an XML declaration line before any node; it is false unless set.
    /// </summary>
    private bool mWriteXmlDeclaration;

    public bool WriteXmlDeclaration {
      get { return mWriteXmlDeclaration; }
      set { mWriteXmlDeclaration = value; }
    }

    #region Root Node access / manipulation
    private QmlElementNode mRootNode;

    /// <summary>
    /// Delegates to the root element: it reads as an empty string while no root exists, and a value
    /// set before a root exists is dropped.
    /// </summary>
    public override string TagName {
      get { return RootNode == null ? string.Empty : RootNode.TagName; }
      set { if (RootNode != null) RootNode.TagName = value; }
    }

    public QmlElementNode RootNode {
      get { return this.mRootNode; }
    }

    /// <summary>
    /// Returns the same field as RootNode, under the name System.Xml uses.
    /// </summary>
    public QmlElementNode DocumentElement {
      get { return this.mRootNode; }
    }

    // convenience methods

    /// <summary>
    /// public constructor for convenience, compatible to QmlElementNode
    /// </summary>
    /// <param name="aTagName"></param>
    /// <param name="aAttributeData">attributes are as key,value,key,value,...</param>
    public QmlDocument(string aTagName, params string[] aAttributeData)
      : this() {
      // The root goes into mNodes as well as mRootNode, because WriteTo only walks mNodes.
      mRootNode = new QmlElementNode(aTagName, aAttributeData);
      this.mNodes.Add(mRootNode);
    }

    #endregion Root Node access / manipulation

    /// <summary>
    /// empty constructor (for serialization)
    /// </summary>
    public QmlDocument() {
    }

    #region Interface

    /// <summary>
    /// Only elements and comments are accepted at document level: the first element becomes the
    /// root and is returned, a second element throws, a comment is appended and null is returned,
    /// and any other node type such as text or CDATA throws.
    /// </summary>
    public override QmlElementNode AddNode(QmlNode aNode) {
      if (aNode is QmlElementNode) {
        if (RootNode != null) {
          throw new Exception("Only one RootNode allowed per document");
        }
        this.mRootNode = aNode as QmlElementNode;
        this.mNodes.Add(aNode);
        return this.mRootNode;
      }
      else if (aNode is QmlCommentNode) {
        this.mNodes.Add(aNode);
      }
      else {
        throw new Exception("Invalid node type for a document");
      }
      return null;
    }

    public override void WriteTo(TextWriter aWriter, QmlWriteSettings aSettings) {
      // A null settings object is replaced by defaults, so callers may pass null.
      aSettings = aSettings ?? new QmlWriteSettings();

      if (this.mWriteXmlDeclaration) {
        // The declaration names the encoding from the settings' DeclarationEncoding, not the
        // writer's own encoding.
        aWriter.WriteLine("<?xml version='1.0' encoding='{0}' standalone='yes' ?>", aSettings.DeclarationEncoding.BodyName);
      }

      foreach (QmlNode node in this.mNodes) {
        node.WriteTo(aWriter, aSettings);
      }
    }

    /// <summary>
    /// Builds the DOM by re-parsing this document's ToString text with LoadXml, so text that
    /// LoadXml rejects makes this throw.
    /// </summary>
    public XmlDocument ToXmlDocument() {
      XmlDocument result = new XmlDocument();
      result.LoadXml(this.ToString());
      return result;
    }

    #endregion Interface

    #region Parsing / Loading

    /// <summary>
    /// xml attribute parser from XmlReader
    /// </summary>
    /// <param name="aReader"></param>
    /// <param name="aCurrentNode"></param>
    private static void ReadAttributes(XmlReader aReader, QmlElementNode aCurrentNode) {
      // Called while the reader sits on the element node; it moves the reader onto each attribute
      // by index and stores the name and value in the node's attribute dictionary, overwriting an
      // entry with the same name.
      if (!aReader.HasAttributes)
        return;

      for (int i = 0; i < aReader.AttributeCount; ++i) {
        aReader.MoveToAttribute(i);
        string name = aReader.Name;
        aReader.ReadAttributeValue();
        string value = aReader.Value;

        aCurrentNode.Attributes[name] = value;
      }
    }

    /// <summary>
    /// xml node parser from XmlReader
    /// </summary>
    /// <param name="aReader"></param>
    /// <returns></returns>
    protected static QmlDocument ParseFromReader(XmlReader aReader) {
      // Parsing starts with the document itself as the current node, so top-level comments and the
      // root element go through QmlDocument.AddNode; the stack holds the parents of the element
      // being filled.
      QmlDocument result = new QmlDocument();
      QmlElementNode current = result;
      Stack<QmlElementNode> stack = new Stack<QmlElementNode>();

      while (aReader.Read()) {
        switch (aReader.NodeType) {
          case XmlNodeType.CDATA:
            {
              string lInput = ZalreZo.StaticUtils.StringUtils.NormalizeNewLines(aReader.Value);
              current.AddNode(new QmlCDataNode(lInput));
              break;
            }

          case XmlNodeType.Comment:
            {
              current.AddNode(new QmlCommentNode(ZalreZo.StaticUtils.StringUtils.NormalizeNewLines(aReader.Value.Trim())));
              break;
            }

          case XmlNodeType.Element:
            {
              QmlElementNode node = new QmlElementNode(aReader.Name);

              // Readers made by XmlReader.Create implement IXmlLineInfo, which gives each element
              // the line on which it starts.
              node.LineNumber = ((IXmlLineInfo)aReader).LineNumber;

              // IsEmptyElement must be captured before ReadAttributes moves the reader onto an
              // attribute, where it no longer describes the element.
              bool isempty = aReader.IsEmptyElement;

              current.AddNode(node);

              // A self-closing element such as <a/> produces no EndElement, so it is added but
              // never made current; pushing it would leave the stack one level too deep.
              if (!isempty) {
                stack.Push(current);
                current = node;
              }
              ReadAttributes(aReader, node);
              break;
            }

          case XmlNodeType.EndElement:
            {
              // Restores the parent that was saved when this element was opened.
              current = stack.Pop();
              break;
            }

          case XmlNodeType.Text:
            {
              string lInput = ZalreZo.StaticUtils.StringUtils.NormalizeNewLines(aReader.Value);

              // With GetDefaultReaderSettings the text is trimmed, so "  hi\n" becomes "hi"; text
              // that trims down to nothing adds no node.
              if (aReader.Settings.IgnoreWhitespace) {
                lInput = lInput.Trim();
              }

              if (!string.IsNullOrEmpty(lInput)) {
                current.AddNode(new QmlTextNode(lInput));
              }
              break;
            }

          case XmlNodeType.SignificantWhitespace:
            {
              // Significant whitespace is kept exactly as read, without newline normalization.
              string lInput = aReader.Value;
              if (!string.IsNullOrEmpty(lInput)) {
                current.AddNode(new QmlTextNode(aReader.Value));
              }
              break;
            }

          case XmlNodeType.Whitespace:
          case XmlNodeType.ProcessingInstruction:
          case XmlNodeType.XmlDeclaration:
            break;

          // Any other node type, such as an entity reference, stops the parse.
          default:
            throw new Exception(string.Format("unexpected node type found while reading: {0}", aReader.NodeType));
        }
      }

      return result;
    }

    /// <summary>
    /// we need a special settings object because elravo works with newlines different from .net, in some places
    /// </summary>
    public static XmlReaderSettings GetDefaultReaderSettings() {
      // IgnoreWhitespace here also switches on the trimming in ParseFromReader's Text case; DTDs
      // are rejected, and CloseInput lets the reader close the stream or string reader it was
      // given.
      XmlReaderSettings result = new XmlReaderSettings {
        CheckCharacters = true,
        CloseInput = true,
        IgnoreComments = false,
        IgnoreWhitespace = true,
        DtdProcessing = DtdProcessing.Prohibit,
        ValidationType = ValidationType.None,
      };
      return result;
    }

    public static QmlDocument CreateFromFile(string aFilename) {
      // Passes null settings, so XmlReader.Create uses the framework's default XmlReaderSettings
      // instead of GetDefaultReaderSettings, and text is then not trimmed.
      return CreateFromFile(aFilename, null);
    }

    public static QmlDocument CreateFromFile(string aFilename, XmlReaderSettings aSettings) {
      QmlDocument result;

      // The file is opened read-only and the stream is disposed once parsing returns, also when it
      // throws.
      using (FileStream stream = new FileStream(aFilename, FileMode.Open, FileAccess.Read)) {
        result = CreateFromStream(stream, aSettings);
      }
      return result;
    }


    public static QmlDocument CreateFromStream(Stream aStream) {
      XmlReader reader = XmlReader.Create(aStream, GetDefaultReaderSettings());
      return ParseFromReader(reader);
    }

    public static QmlDocument CreateFromString(string aXmlData) {
      XmlReader reader = XmlReader.Create(new StringReader(aXmlData), GetDefaultReaderSettings());
      return ParseFromReader(reader);
    }

    public static QmlDocument CreateFromStream(Stream aStream, XmlReaderSettings aSettings) {
      XmlReader reader = XmlReader.Create(aStream, aSettings);
      return ParseFromReader(reader);
    }

    public static QmlDocument CreateFromString(string aXmlData, XmlReaderSettings aSettings) {
      XmlReader reader = XmlReader.Create(new StringReader(aXmlData), aSettings);
      return ParseFromReader(reader);
    }

    /// <summary>
    /// Only the DOM's root element is copied; comments or processing instructions outside it are
    /// not, and an XmlDocument without a root yields a document with no RootNode.
    /// </summary>
    public static QmlDocument ToQml(XmlDocument aXmlDoc) {
      var doc = new QmlDocument();

      if (aXmlDoc.DocumentElement != null) {
        doc.AddNode(aXmlDoc.DocumentElement.Name);
        ConvertNode(aXmlDoc.DocumentElement, doc.DocumentElement);
      }

      return doc;
    }

    /// <summary>
    /// Copies the attributes, then walks the child nodes in order and recurses into child elements,
    /// so the tree has the same shape as the DOM. Unlike ParseFromReader, this path takes comments
    /// unmodified and never trims text.
    /// </summary>
    private static void ConvertNode(XmlElement aXmlNode, QmlElementNode aQmlNode) {
      foreach (XmlAttribute lAttribute in aXmlNode.Attributes) {
        aQmlNode.Attributes.Add(lAttribute.Name, lAttribute.Value);
      }

      foreach (XmlNode lXmlChild in aXmlNode.ChildNodes) {
        switch (lXmlChild.NodeType) {
          case XmlNodeType.Comment:
            aQmlNode.AddNode(new QmlCommentNode(lXmlChild.Value));
            break;

          case XmlNodeType.Element:
            var lQmlChild = new QmlElementNode(lXmlChild.Name);
            aQmlNode.AddNode(lQmlChild);
            ConvertNode((XmlElement)lXmlChild, lQmlChild);
            break;

          case XmlNodeType.CDATA: {
              string lInput = ZalreZo.StaticUtils.StringUtils.NormalizeNewLines(lXmlChild.Value);
              aQmlNode.AddNode(new QmlCDataNode(lInput));
              break;
            }

          case XmlNodeType.Text: {
              string lInput = ZalreZo.StaticUtils.StringUtils.NormalizeNewLines(lXmlChild.Value);
              aQmlNode.AddNode(new QmlTextNode(lInput));
              break;
            }

          case XmlNodeType.SignificantWhitespace: {
              string lInput = ZalreZo.StaticUtils.StringUtils.NormalizeNewLines(lXmlChild.Value);
              aQmlNode.AddNode(new QmlTextNode(lInput));
              break;
            }

          case XmlNodeType.Whitespace:
          case XmlNodeType.ProcessingInstruction:
            break;
          default:
            // Any other child type, such as an entity reference, throws.
            throw new Exception(string.Format("unexpected node type found while reading: {0}", lXmlChild.NodeType));
        }
      }
    }
    #endregion Parsing / Loading

  } // class
} // namespace
