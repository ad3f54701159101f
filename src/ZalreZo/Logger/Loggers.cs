/*
 * The concrete loggers: FileLogger appends lines to a UTF-8 file, DummyLogger only forwards,
 * ConsoleLogger and DebugOutLogger write to the console and the debug output. NitroLogger is a
 * stand-in for the log window: one named instance per application that writes nothing itself and
 * forwards to its targets, optionally prefixing its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalreZo.Logger {
  public class FileLogger : Logger {
    private readonly object mLock = new object();
    private StreamWriter mWriter;

    /// <summary>
    /// Opens the file at once, so a failure (e.g. IOException) surfaces in the constructor.
    /// </summary>
    public FileLogger(string aFilename, bool aAppend) {
      Filename = aFilename;
      mWriter = new StreamWriter(aFilename, aAppend, new UTF8Encoding(false));
    }

    public string Filename { get; private set; }

    /// <summary>
    /// Flushes after every entry; otherwise lines reach the file when the buffer fills or on Close.
    /// </summary>
    public bool FlushAlways { get; set; }

    /// <summary>
    /// Flushes and releases the file; later entries are dropped.
    /// </summary>
    public void Close() {
      lock (mLock) {
        if (mWriter != null) {
          mWriter.Dispose();
          mWriter = null;
        }
      }
    }

    protected override void WriteEntry(LogEntryType aType, string aMessage) {
      lock (mLock) {
        if (mWriter == null) {
          return;
        }
        mWriter.WriteLine(FormatLine(aType, aMessage));
        if (FlushAlways) {
          mWriter.Flush();
        }
      }
    }
  }

  /// <summary>
  /// Writes nothing; entries still reach its targets.
  /// </summary>
  public class DummyLogger : Logger {
  }

  /// <summary>
  /// Error and Fatal entries go to Console.Error, the rest to Console.Out.
  /// </summary>
  public class ConsoleLogger : Logger {
    protected override void WriteEntry(LogEntryType aType, string aMessage) {
      var lWriter = aType == LogEntryType.Error || aType == LogEntryType.Fatal ? Console.Error : Console.Out;
      lWriter.WriteLine(FormatLine(aType, aMessage));
    }
  }

  /// <summary>
  /// Writes through System.Diagnostics.Debug, whose calls exist only in DEBUG builds.
  /// </summary>
  public class DebugOutLogger : Logger {
    protected override void WriteEntry(LogEntryType aType, string aMessage) {
      System.Diagnostics.Debug.WriteLine(FormatLine(aType, aMessage));
    }
  }

  public class NitroLogger : Logger {
    private static readonly Dictionary<string, NitroLogger> sLoggers = new Dictionary<string, NitroLogger>();
    private readonly string mName;

    private NitroLogger(string aName) {
      mName = aName;
      AddNameForAlternates = true;
    }

    /// <summary>
    /// When true (the default), entries handed to targets are prefixed with "[name] ".
    /// </summary>
    public bool AddNameForAlternates { get; set; }

    /// <summary>
    /// The one logger for this name, created on first request.
    /// </summary>
    public static NitroLogger GetLogger(string aName) {
      lock (sLoggers) {
        NitroLogger lLogger;
        if (!sLoggers.TryGetValue(aName, out lLogger)) {
          lLogger = new NitroLogger(aName);
          sLoggers.Add(aName, lLogger);
        }
        return lLogger;
      }
    }

    protected override string TextForTargets(string aMessage) {
      return AddNameForAlternates ? "[" + mName + "] " + aMessage : aMessage;
    }
  }
}
