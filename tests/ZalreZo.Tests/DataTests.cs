/*
 * Exception reports, time ranges, tuples, tokens and the language texts dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Elravo.Localization;
using ZalreZo.Data;
using ZalreZo.Data.Tokenizing;
using ZalreZo.Exceptions;

namespace ZalreZo.Tests {
  /// <summary>
  /// Checks data helpers through their public results: the text dumps built by
  /// ExceptionFormatterRegistry, merging and containment in TimeRangeList, one-based access on
  /// ElravoTuple, the length of a LiteralStringToken, and the lookups of LanguageTextsDictionary.
  /// Each test builds its own inputs, so no state passes between tests.
  /// </summary>
  public class DataTests {
    [Test]
    public void SimpleDumpListsEachLinkOfTheChain() {
      // The header is formatted with the trailing arguments. Then each exception of the
      // InnerException chain follows, indented, as its type name and message, with a Source line
      // after the outer one.
      string lDump = ExceptionFormatterRegistry.BuildSimpleDump(new Exception("outer", new ArgumentException("inner")), "Header {0}", 1);
      Assert.IsTrue(lDump.StartsWith("Header 1\r\n  Exception: outer\r\n    Source\r\n  ArgumentException: inner"), lDump);
      // With the true flag the expected result is the header alone, with no exception lines.
      Assert.AreEqual("Only header", ExceptionFormatterRegistry.BuildSimpleDump(new Exception("x"), true, "Only header"));
    }

    [Test]
    public void DevDumpShowsBaseExceptionDetailsAndFallsBackOnBadHeader() {
      var lException = new BaseException("Value {0}", 42) { Details = "for developers" };
      // "Header {1}" with a single argument cannot be formatted. The dump is expected to keep the
      // raw header and list the arguments by index instead, as "  0: only".
      string lDump = ExceptionFormatterRegistry.BuildDevDump(lException, "Header {1}", "only");
      Assert.IsTrue(lDump.StartsWith("Header {1}") && lDump.Contains("  0: only\r\n"), lDump);
      // For a BaseException the dump is expected to add the user name, the formatted message, the
      // raw pattern, each argument with its type name, and Details.
      foreach (string lPart in new[] { "Username: ", "    Value 42: ", "MessagePattern: Value {0}", "Arg0: 42 (Type: Int32)", "DeveloperDetails: for developers" }) {
        Assert.IsTrue(lDump.Contains(lPart), lPart + " in " + lDump);
      }
    }

    [Test]
    public void TypeLoadDumpCountsTypesThatFailed() {
      // Two of the three Types entries are null, so the expected "TypeLoadErrors: 2" counts the
      // null entries, not the single loader exception. That loader exception's message must still
      // appear in the dump.
      var lException = new ReflectionTypeLoadException(new[] { null, typeof(int), null }, new Exception[] { new Exception("loader failed") });
      string lDump = ExceptionFormatterRegistry.BuildSimpleDump(lException, null);
      Assert.IsTrue(lDump.StartsWith("Exception catched") && lDump.Contains("TypeLoadErrors: 2") && lDump.Contains("Exception: loader failed"), lDump);
    }

    /// <summary>
    /// Builds a range from a start day to an end day within one fixed month, so tests only vary the
    /// day numbers.
    /// </summary>
    private static TimeRange Range(int aStart, int aEnd) {
      return new TimeRange(new DateTime(2026, 1, aStart), new DateTime(2026, 1, aEnd));
    }

    [Test]
    public void NormalizeMergesOverlappingRanges() {
      // The input is unsorted on purpose. Days 1-3, 2-3 and 3-4 overlap or touch and should merge
      // into 1-4. Day 4 to day 5 is a gap, so 5-7 and 9-10 stay apart, leaving 3 ranges.
      var lList = new TimeRangeList { Range(5, 7), Range(1, 3), Range(3, 4), Range(2, 3), Range(9, 10) };
      lList.Normalize();
      Assert.AreEqual(3, lList.Count);
      // CompareTo returning 0 is used as equality. Index 0 being 1-4 also shows that Normalize
      // leaves the list sorted by start.
      Assert.AreEqual(0, lList[0].CompareTo(Range(1, 4)));
      Assert.AreEqual(0, lList[1].CompareTo(Range(5, 7)));
      // 2-4 lies inside the merged 1-4. 4-5 spans the gap between 1-4 and 5-7, so no single range
      // holds it.
      Assert.IsTrue(lList.ContainsRange(Range(2, 4)) && !lList.ContainsRange(Range(4, 5)), "contains");
    }

    [Test]
    public void TupleSetsByOneBasedIndexAndSizedList() {
      IElravoTuple lTuple = new ElravoTuple<int, string>(1, "a");
      // Index 2 is the second item: Set is one-based.
      lTuple.Set(2, "b");
      IList<object> lItems = lTuple.GetAsList();
      // Writing to the returned list must not change the tuple; the next GetAsList still gives 1
      // first.
      lItems[0] = 9;
      Assert.AreEqual("1,b", string.Join(",", lTuple.GetAsList()));
      // Index 0 is below the one-based range. A list with the wrong item count is rejected with
      // ArgumentException.
      Assert.Throws<IndexOutOfRangeException>(() => lTuple.Set(0, 1));
      Assert.Throws<ArgumentException>(() => lTuple.SetFromList(new object[] { 1 }));
      lTuple.SetFromList(new object[] { 3, "c" });
      Assert.AreEqual("3,c", string.Join(",", lTuple.GetAsList()));
    }

    [Test]
    public void LiteralStringTokenCountsItsQuotes() {
      var lToken = new LiteralStringToken(new Tokenizer(), "abc", 3, 4);
      var lCopy = new LiteralStringToken(lToken.Tokenizer, lToken, "");
      Assert.AreEqual("abc", lToken.LiteralText);
      // Length counts the quotes: 3 characters of "abc" plus 2 quotes gives 5.
      Assert.AreEqual(5, lToken.Length);
      Assert.AreEqual(TokenCategory.LiteralString, lCopy.Category);
      Assert.AreEqual("3:4:2", lCopy.LineNumber + ":" + lCopy.ColumnNumber + ":" + lCopy.Length);
    }

    [Test]
    public void LanguageTextsCacheFollowsChanges() {
      var lTexts = new LanguageTextsDictionary();
      // The two-key indexer returns the given default for a missing key. After Clear, the one-key
      // indexer throws KeyNotFoundException. Each Add, set and Remove in between must show up on
      // the next lookup.
      Assert.AreEqual("default", lTexts[1, "default"]);
      lTexts.Add(1, "one");
      Assert.AreEqual("one", lTexts[1, "default"]);
      lTexts[1] = "uno";
      Assert.AreEqual("uno", lTexts[1]);
      lTexts.Remove(1);
      Assert.AreEqual("default", lTexts[1, "default"]);
      lTexts.Add(1, "eins");
      Assert.AreEqual("eins", lTexts[1]);
      lTexts.Clear();
      Assert.Throws<KeyNotFoundException>(() => { string lText = lTexts[1]; });
    }
  }
}
