/*
 * The rules the launcher rests on: switches, paths, log filtering, manifest loading, package
 * ordering and unloading, and text lookup.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.Localization;
using ZalreZo.Logger;
using ZalreZo.Manifests;
using ZalreZo.StaticUtils;

namespace ZalreZo.Tests {
  /// <summary>
  /// Checks the helpers and manifest types the launcher rests on by calling them directly in this
  /// process. CommandLineParams keeps the parsed arguments in static state that SetParameters
  /// replaces. LoadManifest writes XML to a temp file and reads it with ManifestLoader, and the
  /// result is expected to become ApplicationManifest.Instance. Package tests resolve dependencies
  /// first, then load and unload by group against that resolved order.
  /// </summary>
  public class SupportTests {
    [Test]
    public void SwitchesMatchCaseInsensitivelyWithTheNextArgumentAsValue() {
      // Both "/" and "-" prefixes count as switches, and names match regardless of case.
      CommandLineParams.SetParameters(new[] { "/LogLevel", "2", "-NoUI" });
      Assert.IsTrue(CommandLineParams.HasSwitch("noui") && !CommandLineParams.HasSwitch("nocfg"), "switches");
      // A switch's value is the argument after it. NoUI is last, so it has none and gives null. An
      // absent switch gives the supplied default.
      Assert.AreEqual("2", CommandLineParams.GetSwitchValue("loglevel"));
      Assert.AreEqual(null, CommandLineParams.GetSwitchValue("NoUI"));
      Assert.AreEqual("default", CommandLineParams.GetSwitchValue("fld", "default"));
    }

    [Test]
    public void CleanPathGivesOneSeparatorKindAndATrailingOne() {
      char lSep = Path.DirectorySeparatorChar;
      // Backslashes and a doubled slash become one platform separator each, and a trailing
      // separator is added. Null passes through as null.
      Assert.AreEqual("a" + lSep + "b" + lSep + "c" + lSep, FileUtils.CleanPath("a\\b//c"));
      Assert.AreEqual(null, FileUtils.CleanPath(null));
    }

    [Test]
    public void LevelsFilterEntriesAndPassOnToTargets() {
      string lFilename = Path.GetTempFileName();
      var lRoot = new DummyLogger();
      var lFile = new FileLogger(lFilename, false);
      lRoot.AddTarget(lFile);
      // The root allows only Error and Info, so the warning is dropped there. The file target then
      // loses Info, so the first info never reaches the file. PushLogLevelToTargets copies the
      // root's levels to the file and brings Info back.
      lRoot.SetLogLevel(LogEntryType.Error, LogEntryType.Info);
      lFile.RemoveLogLevel(LogEntryType.Info);
      lRoot.Info("info before push");
      lRoot.PushLogLevelToTargets();
      lRoot.Info("info {0}", "after push");
      lRoot.Warning("warning");
      // A message with braces and no arguments must be written literally, not run through
      // formatting.
      lRoot.Error("error {braces}");
      // Closing the logger before reading the file lets the written entries be read back.
      lFile.Close();
      string lLog = File.ReadAllText(lFilename);
      Assert.IsTrue(lLog.Contains("info after push") && lLog.Contains("error {braces}"), lLog);
      Assert.IsTrue(!lLog.Contains("before push") && !lLog.Contains("warning"), lLog);
    }

    private static ApplicationManifest LoadManifest(string aXml) {
      string lFilename = Path.GetTempFileName();
      File.WriteAllText(lFilename, aXml);
      return new ManifestLoader().LoadApplicationManifest(lFilename, new DummyLogger());
    }

    [Test]
    public void MissingOrForeignManifestThrows() {
      // A missing file gives ManifestException whose Message is the text id.
      var lMissing = Assert.Throws<ManifestException>(() => new ManifestLoader().LoadApplicationManifest("/nonexistent/x.AppManifest", new DummyLogger()));
      Assert.AreEqual("Elravo.Bootstrap.ManifestNotFound", lMissing.Message);
      // A wrong root element and unclosed XML both give InvalidManifestException.
      Assert.Throws<InvalidManifestException>(() => LoadManifest("<Other />"));
      Assert.Throws<InvalidManifestException>(() => LoadManifest("<AppManifest>"));
    }

    [Test]
    public void ManifestReadsInfoWithFallbacks() {
      // With an empty Info, TechnicalName falls back to the file's base name and DisplayName falls
      // back to TechnicalName.
      ApplicationManifest lManifest = LoadManifest("<AppManifest><Info /></AppManifest>");
      Assert.AreEqual(FileUtils.GetBasename(lManifest.Filename), lManifest.TechnicalName);
      Assert.AreEqual(lManifest.TechnicalName, lManifest.DisplayName);
      Assert.AreEqual(lManifest, ApplicationManifest.Instance);
    }

    [Test]
    public void PackagesFollowTheirDependenciesAndStayWhileNeeded() {
      // Packages are listed with dependents first, and DependsOn is comma-separated with spaces.
      // Resolving must place each package after what it depends on: Base, Core, App.
      ApplicationManifest lManifest = LoadManifest("<AppManifest><Info /><Packages>" +
        "<Package Name='App' DependsOn='Core, Base' /><Package Name='Core' Group='System' DependsOn='Base' />" +
        "<Package Name='Base' Group='Launcher' /></Packages></AppManifest>");
      lManifest.ResolvePackageDependencies();
      Assert.AreEqual("Base,Core,App", string.Join(",", lManifest.ResolvedPackages.Select(aPackage => aPackage.Name)));
      // Loading goes by group. Launcher loads Base, and Application loads App, which has no Group
      // attribute. Core, in System, stays unloaded.
      lManifest.LoadPackages(PackageLoadingGroup.Launcher);
      lManifest.LoadPackages(PackageLoadingGroup.Application);
      Assert.IsTrue(lManifest.IsPackageLoaded("Base") && lManifest.IsPackageLoaded("App") && !lManifest.IsPackageLoaded("Core"), "by group");
      // Without force, Base stays because the loaded App depends on it; with force it goes.
      lManifest.UnloadPackages(PackageLoadingGroup.Launcher, false);
      Assert.IsTrue(lManifest.IsPackageLoaded("Base"), "needed by App");
      lManifest.UnloadPackages(PackageLoadingGroup.Launcher, true);
      Assert.IsTrue(!lManifest.IsPackageLoaded("Base"), "forced");
    }

    [Test]
    public void UnknownDependencyThrowsWithBothNames() {
      ApplicationManifest lManifest = LoadManifest("<AppManifest><Info /><Packages><Package Name='App' DependsOn='Gone' /></Packages></AppManifest>");
      var lException = Assert.Throws<ManifestException>(() => lManifest.ResolvePackageDependencies());
      Assert.AreEqual("Elravo.Bootstrap.MissingDependency", lException.Message);
      // Params holds the package name, then the missing dependency's name.
      Assert.AreEqual("App,Gone", string.Join(",", lException.Params));
    }

    [Test]
    public void TextsResolveByLidOrGiveTheLid() {
      string lFilename = Path.GetTempFileName();
      // Both entries share one Lid, and the later one is expected to win. LocalizeString fills in
      // the arguments, LocalizeStringNoFormat returns the raw text, and an unknown Lid comes back
      // as itself.
      File.WriteAllText(lFilename, "<Texts><Text Lid='A.Hello'>Hello {0}</Text><Text Lid='A.Hello'>Hi {0}</Text></Texts>");
      var lRepository = new ApplicationTextRepository();
      lRepository.LoadFromFile(lFilename);
      Assert.AreEqual("Hi you", lRepository.LocalizeString("A.Hello", "you"));
      Assert.AreEqual("Hi {0}", lRepository.LocalizeStringNoFormat("A.Hello"));
      Assert.AreEqual("A.Missing", lRepository.LocalizeString("A.Missing"));
    }
  }
}
