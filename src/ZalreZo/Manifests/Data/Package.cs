/*
 * Parts of an application manifest: a package (an assembly and/or a texts file, loaded in one of
 * the loading groups after the packages it depends on), a native module the application needs
 * beside it, and the entry point class the launcher creates and runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZalreZo.Qml;
using ZalreZo.StaticUtils;

namespace ZalreZo.Manifests.Data {
  public class Package {
    private readonly ManifestBase mManifest;

    public string Name { get; set; }
    public PackageLoadingGroup LoadingGroup { get; set; }
    /// <summary>
    /// Assembly file relative to the manifest's base path, or null for a package without code.
    /// </summary>
    public string AssemblyFile { get; set; }
    /// <summary>
    /// Texts file relative to the manifest's base path, read by LoadTextRepositoryPackages.
    /// </summary>
    public string TextsFile { get; set; }
    public List<string> Dependencies { get; private set; }
    public Assembly Assembly { get; private set; }
    public bool Loaded { get; private set; }

    public Package(ManifestBase aManifest) {
      mManifest = aManifest;
      Dependencies = new List<string>();
    }

    /// <summary>
    /// Reads &lt;Package Name="" Group="Launcher|System|Application" Assembly="" Texts=""
    /// DependsOn="a,b" /&gt;; the group defaults to Application.
    /// </summary>
    public void Read(QmlElementNode aNode) {
      string lValue;
      Name = aNode.Attributes.TryGetValue("Name", out lValue) ? lValue : null;
      LoadingGroup = aNode.Attributes.TryGetValue("Group", out lValue)
        ? (PackageLoadingGroup)Enum.Parse(typeof(PackageLoadingGroup), lValue, true)
        : PackageLoadingGroup.Application;
      AssemblyFile = aNode.Attributes.TryGetValue("Assembly", out lValue) ? lValue : null;
      TextsFile = aNode.Attributes.TryGetValue("Texts", out lValue) ? lValue : null;
      if (aNode.Attributes.TryGetValue("DependsOn", out lValue)) {
        Dependencies.AddRange(lValue.Split(',').Select(aName => aName.Trim()).Where(aName => aName.Length > 0));
      }
    }

    public string GetFullFilename(string aFilename) {
      return FileUtils.MakeFullFilename(aFilename, mManifest.BasePath);
    }

    /// <summary>
    /// A package whose assembly file is missing throws a ManifestException naming it.
    /// </summary>
    public void Load() {
      if (AssemblyFile != null) {
        string lFilename = GetFullFilename(AssemblyFile);
        if (!File.Exists(lFilename)) {
          throw new ManifestException("Elravo.Bootstrap.PackageNotFound", Name, lFilename);
        }
        Assembly = Assembly.LoadFrom(lFilename);
      }
      Loaded = true;
      mManifest.Logger.Info("Package '{0}' loaded ({1})", Name, LoadingGroup);
    }

    /// <summary>
    /// Assemblies cannot leave the process, so unloading only marks the package as not loaded.
    /// </summary>
    public void Unload() {
      Loaded = false;
      mManifest.Logger.Info("Package '{0}' unloaded ({1})", Name, LoadingGroup);
    }
  }

  /// <summary>
  /// Native library the application needs in its folder: &lt;NativeModule Name="" File="" /&gt;.
  /// </summary>
  public class NativeModule {
    public string Name { get; set; }
    public string Filename { get; set; }
  }

  /// <summary>
  /// &lt;EntryPoint Package="" Class="" /&gt;: the class is looked up in the package's assembly,
  /// or by its assembly-qualified name when no package is named.
  /// </summary>
  public class EntryPoint {
    private readonly ManifestBase mManifest;

    public string PackageName { get; set; }
    public string ClassName { get; set; }

    public EntryPoint(ManifestBase aManifest, string aPackageName, string aClassName) {
      mManifest = aManifest;
      PackageName = aPackageName;
      ClassName = aClassName;
    }

    public object CreateTarget() {
      Package lPackage;
      Assembly lAssembly = PackageName != null && mManifest.Packages.TryGetValue(PackageName, out lPackage) ? lPackage.Assembly : null;
      Type lType = lAssembly != null ? lAssembly.GetType(ClassName, true) : Type.GetType(ClassName, true);
      return Activator.CreateInstance(lType);
    }
  }
}
