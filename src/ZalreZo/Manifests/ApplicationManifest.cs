/*
 * The manifest of the running application: what the launcher learns about the process (profile
 * and log folders, interactivity, unit tests), the entry point, the text repository and the
 * packages, which it orders by their dependencies and loads and unloads by loading group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Elravo.Localization;
using ZalreZo.Bootstrapping;
using ZalreZo.Manifests.Data;
using ZalreZo.Qml;
using ZalreZo.StaticUtils;
using ZalreZo.Win32;

namespace ZalreZo.Manifests {
  public enum ApplicationState {
    Uninitialized,
    Initializing,
    Initialized,
    Deinitializing,
    Deinitialized,
    Crashing
  }

  /// <summary>
  /// Packages load group by group in this order and unload in the reverse one.
  /// </summary>
  public enum PackageLoadingGroup {
    Launcher,
    System,
    Application
  }

  public class VersionEntry {
    public string Name { get; set; }
    public string VersionNumber { get; set; }
  }

  public class ApplicationManifest : ManifestBase {
    /// <summary>
    /// The manifest ManifestLoader loaded last.
    /// </summary>
    public static ApplicationManifest Instance { get; set; }

    public static ILogger GetLogger() {
      return Instance != null ? Instance.Logger : ZalreZo.Logger.Logger.AppLogger;
    }

    public override ApplicationTextRepository TextRepository { get; protected set; }
    public override bool IsInteractive { get; set; }

    public ManifestLauncherBase Launcher { get; set; }
    public Assembly EntryAssembly { get; set; }
    public bool IsUnitTested { get; set; }
    public string UserProfileFolderPath { get; set; }
    public string ApplicationProfilePath { get; set; }
    /// <summary>
    /// Such as "2.x" plus a separator, or empty.
    /// </summary>
    public string VersionFolderName { get; set; }
    public string VersionSpecificUserProfileFolderPath {
      get { return FileUtils.CleanPath(UserProfileFolderPath + VersionFolderName); }
    }
    public string LogPath { get; set; }
    public bool IsDevelopment { get; set; }
    public bool IsDebugBuild { get; set; }
    public IntPtr ProcessorAffinity { get; set; }
    public ApplicationState State { get; set; }
    public EntryPoint EntryPoint { get; set; }
    /// <summary>
    /// Texts file of the manifest itself, read by LoadTextRepository.
    /// </summary>
    public string TextsFile { get; set; }
    public WindowEnumerator WindowEnumerator { get; set; }

    public ApplicationManifest() {
      ResolvedPackages = new List<Package>();
      WindowEnumerator = new WindowEnumerator();
    }

    public override void Read(QmlElementNode aNode) {
      base.Read(aNode);
      QmlElementNode lEntryPoint = aNode["EntryPoint"];
      if (lEntryPoint != null) {
        EntryPoint = new EntryPoint(this, aNode["EntryPoint", "Package", null], aNode["EntryPoint", "Class", null]);
      }
      TextsFile = aNode["Texts", "File", null];
      foreach (QmlElementNode lNode in aNode.SelectNodes("NativeModules/NativeModule")) {
        var lModule = new NativeModule { Name = lNode.Attributes["Name"], Filename = lNode.Attributes["File"] };
        NativeModules.Add(lModule.Name, lModule);
      }
      ReadPackages(aNode);
    }

    /// <summary>
    /// Name and file version of the entry assembly and of each package assembly present.
    /// </summary>
    public List<VersionEntry> GetModuleList() {
      var lFiles = new List<string>();
      if (EntryAssembly != null) {
        lFiles.Add(EntryAssembly.Location);
      }
      lFiles.AddRange(Packages.Values.Where(aPackage => aPackage.AssemblyFile != null).Select(aPackage => aPackage.GetFullFilename(aPackage.AssemblyFile)));
      return lFiles.Where(File.Exists).Distinct().Select(aFile => new VersionEntry {
        Name = FileUtils.GetFilename(aFile),
        VersionNumber = FileUtils.GetVersionString(aFile)
      }).ToList();
    }

    public void LoadTextRepository() {
      TextRepository = new ApplicationTextRepository();
      if (TextsFile != null) {
        TextRepository.LoadFromFile(FileUtils.MakeFullFilename(TextsFile, BasePath));
      }
    }

    public void LoadTextRepositoryPackages() {
      foreach (Package lPackage in ResolvedPackages.Where(aPackage => aPackage.TextsFile != null)) {
        string lFilename = lPackage.GetFullFilename(lPackage.TextsFile);
        if (!File.Exists(lFilename)) {
          throw new ManifestException("Elravo.Bootstrap.PackageNotFound", lPackage.Name, lFilename);
        }
        TextRepository.LoadFromFile(lFilename);
      }
    }

    /// <summary>
    /// Orders the packages so each follows the packages it depends on; a dependency on a package
    /// the manifest doesn't hold throws.
    /// </summary>
    public void ResolvePackageDependencies() {
      ResolvedPackages = new List<Package>();
      foreach (Package lPackage in Packages.Values) {
        AddResolved(lPackage, new HashSet<Package>());
      }
    }

    private void AddResolved(Package aPackage, HashSet<Package> aVisiting) {
      if (ResolvedPackages.Contains(aPackage) || !aVisiting.Add(aPackage)) {
        return;
      }
      foreach (string lName in aPackage.Dependencies) {
        Package lDependency;
        if (!Packages.TryGetValue(lName, out lDependency)) {
          throw new ManifestException("Elravo.Bootstrap.MissingDependency", aPackage.Name, lName);
        }
        AddResolved(lDependency, aVisiting);
      }
      ResolvedPackages.Add(aPackage);
    }

    public void LoadPackages(PackageLoadingGroup aGroup) {
      foreach (Package lPackage in ResolvedPackages.Where(aPackage => aPackage.LoadingGroup == aGroup && !aPackage.Loaded)) {
        lPackage.Load();
      }
    }

    /// <summary>
    /// Unloads the group in reverse load order. Unless forced, a package that a still loaded
    /// package of another group depends on stays loaded.
    /// </summary>
    public void UnloadPackages(PackageLoadingGroup aGroup, bool aForce) {
      foreach (Package lPackage in Enumerable.Reverse(ResolvedPackages).Where(aPackage => aPackage.LoadingGroup == aGroup && aPackage.Loaded)) {
        if (aForce || !ResolvedPackages.Any(aOther => aOther.Loaded && aOther.LoadingGroup != aGroup && aOther.Dependencies.Contains(lPackage.Name))) {
          lPackage.Unload();
        }
      }
    }

    /// <summary>
    /// Every native module must be present in the base folder.
    /// </summary>
    public void CheckSystemDependencies() {
      foreach (NativeModule lModule in NativeModules.Values) {
        string lFilename = FileUtils.MakeFullFilename(lModule.Filename, BasePath);
        if (!File.Exists(lFilename)) {
          throw new ManifestException("Elravo.Bootstrap.NativeModuleNotFound", lModule.Name, lFilename);
        }
      }
    }

    /// <summary>
    /// The entry assembly, this framework and the assemblies of loaded packages.
    /// </summary>
    public bool IsValidSearchAssembly(Assembly aAssembly) {
      return aAssembly == EntryAssembly || aAssembly == typeof(ApplicationManifest).Assembly
             || Packages.Values.Any(aPackage => aPackage.Loaded && aPackage.Assembly == aAssembly);
    }
  }
}
