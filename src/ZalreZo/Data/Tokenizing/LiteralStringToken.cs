/*
 * Token for a double-quoted string literal: it holds the text without its quotes, while its Length
 * also counts the quotes.
 */
using System;
using ZalreZo.Data.Exceptions;
using ZalreZo.Exceptions;

namespace ZalreZo.Data.Tokenizing {
  /// <summary>
  /// a literal string token is an elravo string in "double quotes"
  /// </summary>
  public class LiteralStringToken : Token {

    /// <summary>
    /// Text between the quotes; assigning it later does not update Length.
    /// </summary>
    public string LiteralText { get; set; }

    /// <summary>
    /// typically the parser will not create a LiteralStringToken but ConstantString- or ConstantMultiLanguageToken
    /// </summary>
    /// <param name="aTokenizer"></param>
    /// <param name="aLiteralText"></param>
    /// <param name="aLineNumber"></param>
    /// <param name="aColumnNumber"></param>
    public LiteralStringToken(Tokenizer aTokenizer, String aLiteralText, int aLineNumber, int aColumnNumber) : base(aTokenizer, aLineNumber, aColumnNumber) {
      this.Category = TokenCategory.LiteralString;
      this.LiteralText = aLiteralText;
      // The two quote characters count toward the length, so "abc" gives LiteralText abc and
      // Length 5.
      Length = aLiteralText.Length+2; // hiding the string quotes
    }

    /// <summary>
    /// convenience constructor
    /// </summary>
    /// <param name="aTokenizer"></param>
    /// <param name="aPosition"></param>
    /// <param name="aLiteralText"></param>
    public LiteralStringToken(Tokenizer aTokenizer, IPositionedItem aPosition, String aLiteralText) : this(aTokenizer, aLiteralText, aPosition.LineNumber, aPosition.ColumnNumber) {
    }
  }
}
