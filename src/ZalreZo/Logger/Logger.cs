/*
 * Logging core. ILogger is what manifests hold; Logger filters entries by their LogEntryType, writes
 * the enabled ones through WriteEntry and hands them on to its targets, whose own filters apply.
 * ILogger sits in the ZalreZo namespace so the manifest code sees it without a using.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalreZo.Data;

namespace ZalreZo {
  public interface ILogger {
    void Debug(string aFormat, params object[] aArgs);
    void Trace(string aFormat, params object[] aArgs);
    void Info(string aFormat, params object[] aArgs);
    void Note(string aFormat, params object[] aArgs);
    void Warning(string aFormat, params object[] aArgs);
    void Error(string aFormat, params object[] aArgs);
    void Fatal(string aFormat, params object[] aArgs);
    void Attention(string aFormat, params object[] aArgs);
    void DumpException(Exception aException);
    void DumpException(Exception aException, string aText, params object[] aArgs);
    void AddEntry(Logger.LogEntryType aType, string aMessage);
  }
}

namespace ZalreZo.Logger {
  public enum LogEntryType {
    Debug,
    Trace,
    Info,
    Note,
    Warning,
    Error,
    Fatal,
    Attention
  }

  public abstract class Logger : ILogger {
    private static Logger sAppLogger = new DummyLogger();
    private readonly List<Logger> mTargets = new List<Logger>();
    /// <summary>
    /// Indexed by LogEntryType; a new logger logs every level.
    /// </summary>
    private readonly bool[] mEnabled = { true, true, true, true, true, true, true, true };

    /// <summary>
    /// The process-wide logger; a DummyLogger until the launcher sets the file logger.
    /// </summary>
    public static Logger AppLogger {
      get { return sAppLogger; }
      set { sAppLogger = value; }
    }

    public void Debug(string aFormat, params object[] aArgs) { Log(LogEntryType.Debug, aFormat, aArgs); }
    public void Trace(string aFormat, params object[] aArgs) { Log(LogEntryType.Trace, aFormat, aArgs); }
    public void Info(string aFormat, params object[] aArgs) { Log(LogEntryType.Info, aFormat, aArgs); }
    public void Note(string aFormat, params object[] aArgs) { Log(LogEntryType.Note, aFormat, aArgs); }
    public void Warning(string aFormat, params object[] aArgs) { Log(LogEntryType.Warning, aFormat, aArgs); }
    public void Error(string aFormat, params object[] aArgs) { Log(LogEntryType.Error, aFormat, aArgs); }
    public void Fatal(string aFormat, params object[] aArgs) { Log(LogEntryType.Fatal, aFormat, aArgs); }
    public void Attention(string aFormat, params object[] aArgs) { Log(LogEntryType.Attention, aFormat, aArgs); }

    public void DumpException(Exception aException) {
      DumpException(aException, null);
    }

    /// <summary>
    /// Logs the developer dump of the exception chain as one Error entry.
    /// </summary>
    public void DumpException(Exception aException, string aText, params object[] aArgs) {
      if (mEnabled[(int)LogEntryType.Error]) {
        AddEntry(LogEntryType.Error, ExceptionFormatterRegistry.BuildDevDump(aException, aText, aArgs));
      }
    }

    /// <summary>
    /// An entry of a disabled level is dropped; an enabled one is written here and then passed to
    /// every target.
    /// </summary>
    public void AddEntry(LogEntryType aType, string aMessage) {
      if (!mEnabled[(int)aType]) {
        return;
      }
      WriteEntry(aType, aMessage);
      if (mTargets.Count > 0) {
        string lText = TextForTargets(aMessage);
        foreach (var lTarget in mTargets) {
          lTarget.AddEntry(aType, lText);
        }
      }
    }

    public void AddTarget(Logger aTarget) {
      mTargets.Add(aTarget);
    }

    public void MakeSilent() {
      SetLogLevel();
    }

    /// <summary>
    /// Enables exactly the given levels.
    /// </summary>
    public void SetLogLevel(params LogEntryType[] aTypes) {
      for (int i = 0; i < mEnabled.Length; i++) {
        mEnabled[i] = Array.IndexOf(aTypes, (LogEntryType)i) >= 0;
      }
    }

    public void SetFullLogging() {
      for (int i = 0; i < mEnabled.Length; i++) {
        mEnabled[i] = true;
      }
    }

    public void RemoveLogLevel(LogEntryType aType) {
      mEnabled[(int)aType] = false;
    }

    /// <summary>
    /// Copies this logger's levels to its direct targets.
    /// </summary>
    public void PushLogLevelToTargets() {
      foreach (var lTarget in mTargets) {
        Array.Copy(mEnabled, lTarget.mEnabled, mEnabled.Length);
      }
    }

    /// <summary>
    /// Writes one enabled entry; the base writes nothing.
    /// </summary>
    protected virtual void WriteEntry(LogEntryType aType, string aMessage) {
    }

    /// <summary>
    /// The text handed to the targets for a message.
    /// </summary>
    protected virtual string TextForTargets(string aMessage) {
      return aMessage;
    }

    /// <summary>
    /// E.g. "2026-12-24 19:00:00.123 [Info     ] [Main] message"; the thread id stands in for an
    /// unnamed thread.
    /// </summary>
    protected static string FormatLine(LogEntryType aType, string aMessage) {
      var lThread = Thread.CurrentThread;
      return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1,-9}] [{2}] {3}", DateTime.Now, aType,
                           lThread.Name ?? lThread.ManagedThreadId.ToString(), aMessage);
    }

    private void Log(LogEntryType aType, string aFormat, object[] aArgs) {
      if (mEnabled[(int)aType]) {
        AddEntry(aType, aArgs != null && aArgs.Length > 0 ? string.Format(aFormat, aArgs) : aFormat);
      }
    }
  }
}
