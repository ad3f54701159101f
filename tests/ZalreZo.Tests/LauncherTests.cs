/*
 * The launcher run as the program runs it: on the sample manifest, with the loglevel switch, and
 * on a manifest naming a missing package, and on a package that crashes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZalreZo.Bootstrapping;

namespace ZalreZo.Tests {
  /// <summary>
  /// Runs the built launcher as a separate mono process with no UI, no splash screen and no config,
  /// as the program itself is run. Each test then checks the exit code, stdout, stderr and the
  /// files left in its folder. NewFolder gives each test a fresh temp folder, passed with -fld,
  /// where the launcher writes its log or crash packet; two tests also write their own manifest
  /// there. ThrowingRunner is the entry point that the crash manifest names, loaded from this test
  /// assembly.
  /// </summary>
  public class LauncherTests {
    /// <summary>
    /// Climbs from the test binary's folder to the shared bin folder. The path keeps its trailing
    /// separator, because file names are appended to it directly.
    /// </summary>
    private static readonly string sBinPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../bin/"));

    private static int RunLauncher(string aArgs, out string aOutput, out string aError) {
      // Only the executable path is quoted; aArgs is appended as it is.
      var lInfo = new ProcessStartInfo("mono", "\"" + sBinPath + "ZalreZo.exe\" -NoUI -nosplash -nocfg " + aArgs) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = sBinPath
      };
      using (Process lProcess = Process.Start(lInfo)) {
        // Stderr is read asynchronously while stdout is read to the end. Reading both pipes one
        // after the other could block for good if the process fills the unread pipe's buffer.
        var lError = lProcess.StandardError.ReadToEndAsync();
        aOutput = lProcess.StandardOutput.ReadToEnd();
        // ExitCode is only valid once the process has exited, so the wait must come first.
        lProcess.WaitForExit();
        aError = lError.Result;
        return lProcess.ExitCode;
      }
    }

    private static string NewFolder() {
      // The "N" format gives 32 hex digits with no dashes, so each folder is unique. The trailing
      // separator lets callers append file names directly.
      string lPath = Path.Combine(Path.GetTempPath(), "zalrezo-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
      Directory.CreateDirectory(lPath);
      return lPath;
    }

    [Test]
    public void RunsSampleManifestAndUnloadsPackagesInReverse() {
      string lLogs = NewFolder(), lOutput, lError;
      Assert.AreEqual(0, RunLauncher("-loglevel 3 -fld " + lLogs, out lOutput, out lError));
      Assert.IsTrue(lOutput.Contains("Hello from Sample Application."), lOutput + lError);
      // Single fails the test unless the launcher wrote exactly one log file.
      string lLog = File.ReadAllText(Directory.GetFiles(lLogs, "*.log").Single());
      string[] lSteps = {
        "Package 'Framework' loaded", "Package 'SampleTexts' loaded", "Package 'SampleApp' loaded",
        "Package 'SampleApp' unloaded", "Package 'SampleTexts' unloaded", "Package 'Framework' unloaded"
      };
      int lPosition = 0;
      // Each search starts at the previous match, so a step found only earlier in the log gives
      // -1. This enforces that packages load in manifest order and unload in reverse.
      foreach (string lStep in lSteps) {
        lPosition = lLog.IndexOf(lStep, lPosition, StringComparison.Ordinal);
        Assert.IsTrue(lPosition >= 0, "in order: " + lStep);
      }
    }

    [Test]
    public void LogLevelSwitchFiltersTheLogFile() {
      string lLogs = NewFolder(), lOutput, lError;
      Assert.AreEqual(0, RunLauncher("-loglevel 1 -fld " + lLogs, out lOutput, out lError));
      string lLog = File.ReadAllText(Directory.GetFiles(lLogs, "*.log").Single());
      // Level 1 still records the scope-left entry, but no entry tagged Info.
      Assert.IsTrue(lLog.Contains("Loggable application scope left."), lLog);
      Assert.IsTrue(!lLog.Contains("[Info"), "no info entries at level 1");
    }

    [Test]
    public void MissingPackageEndsThroughFatalExit() {
      string lFolder = NewFolder(), lOutput, lError;
      // The manifest has a texts file but no entry point. Its only package points to a relative
      // Missing.dll, which is expected to be resolved against the manifest's folder in the error
      // message.
      File.WriteAllText(lFolder + "Broken.AppManifest",
        "<AppManifest><Info><TechnicalName Value='Broken' /></Info><Texts File='" + sBinPath + "Bootstrap.texts' />" +
        "<Packages><Package Name='Missing' Assembly='Missing.dll' /></Packages></AppManifest>");
      int lExitCode = RunLauncher("-manifest " + lFolder + "Broken.AppManifest -fld " + lFolder, out lOutput, out lError);
      Assert.IsTrue(lExitCode != 0, "killed");
      Assert.IsTrue(lError.Contains("The package 'Missing' could not be found: " + lFolder + "Missing.dll"), lError);
    }

    [Test]
    public void CrashWritesPacketReportsItAndEnds() {
      string lFolder = NewFolder(), lOutput, lError;
      // The package assembly is this test assembly, by absolute path. The entry point class is
      // ThrowingRunner, in the Application group.
      File.WriteAllText(lFolder + "Crashing.AppManifest",
        "<AppManifest><Info><TechnicalName Value='Crashing' /><DisplayName Value='Crashing App' /></Info><Texts File='" + sBinPath + "Bootstrap.texts' />" +
        "<EntryPoint Package='Crashing' Class='ZalreZo.Tests.ThrowingRunner' /><Packages><Package Name='Crashing' Group='Application' Assembly='" +
        typeof(ThrowingRunner).Assembly.Location + "' /></Packages></AppManifest>");
      Assert.IsTrue(RunLauncher("-manifest " + lFolder + "Crashing.AppManifest -fld " + lFolder, out lOutput, out lError) != 0, "killed");
      // The crash packet is expected as exactly one zip named CrashInfo_ in the -fld folder.
      string lZip = Directory.GetFiles(lFolder, "CrashInfo_*.zip").Single();
      // Stderr must name the display name from the manifest and the full zip path.
      Assert.IsTrue(lError.Contains("Crashing App has just crashed") && lError.Contains(lZip), lError);
      using (ZipArchive lArchive = ZipFile.OpenRead(lZip)) {
        using (var lReader = new StreamReader(lArchive.GetEntry("ExceptionDump.txt").Open())) {
          string lDump = lReader.ReadToEnd();
          // The dump inside the zip must carry both the outer and the inner message of the thrown
          // chain.
          Assert.IsTrue(lDump.StartsWith("Crash Info") && lDump.Contains("outer failure") && lDump.Contains("inner failure"), lDump);
        }
        Assert.IsTrue(lArchive.GetEntry("ModuleList.txt") != null, "module list");
      }
    }
  }

  public class ThrowingRunner : IApplicationRunner {
    /// <summary>
    /// Throws with an inner exception, so the crash dump has a two-level chain to show.
    /// </summary>
    public void RunApplication() {
      throw new InvalidOperationException("outer failure", new ArgumentException("inner failure"));
    }
  }
}
