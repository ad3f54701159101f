/*
 * Exception whose message is built from a pattern and arguments, which it keeps for reports,
 * with room for developer details and a log excerpt.
 */
using System;

namespace ZalreZo.Exceptions {
  public class BaseException : Exception {
    public string MessagePattern { get; private set; }
    public object[] Args { get; private set; }
    public string Details { get; set; }
    public string Log { get; set; }

    public BaseException(string aMessagePattern, params object[] aArgs)
      : base(aArgs == null || aArgs.Length == 0 ? aMessagePattern : string.Format(aMessagePattern, aArgs)) {
      MessagePattern = aMessagePattern;
      Args = aArgs;
    }
  }
}

namespace ZalreZo.Data.Exceptions {
}
