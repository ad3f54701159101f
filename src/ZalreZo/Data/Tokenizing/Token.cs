/*
 * Base of the tokens a Tokenizer produces: its category, its length in characters and where in
 * the source it starts.
 */
using System;

namespace ZalreZo.Data.Tokenizing {
  public class Token : IPositionedItem {
    public Tokenizer Tokenizer { get; private set; }
    public TokenCategory Category { get; set; }
    public int Length { get; set; }
    public int LineNumber { get; private set; }
    public int ColumnNumber { get; private set; }

    public Token(Tokenizer aTokenizer, int aLineNumber, int aColumnNumber) {
      Tokenizer = aTokenizer;
      LineNumber = aLineNumber;
      ColumnNumber = aColumnNumber;
    }
  }

  /// <summary>
  /// An item with a position in a source text.
  /// </summary>
  public interface IPositionedItem {
    int LineNumber { get; }
    int ColumnNumber { get; }
  }

  public enum TokenCategory {
    LiteralString
  }

  /// <summary>
  /// Source of tokens; each token keeps the tokenizer that made it.
  /// </summary>
  public class Tokenizer {
  }
}
