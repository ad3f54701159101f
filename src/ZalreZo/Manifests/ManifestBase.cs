/*
 * Shared base for manifest types: it keeps the display and technical names, a full base path,
 * packages by name and native modules, plus the logger and UI dispatcher used for error reporting.
 * Subclasses call Read for the Info section and ReadPackages to fill the package table. FatalExit
 * localizes a message through TextRepository and logs it. It then shows the message in a message
 * box on the UI dispatcher or writes it to stderr, and kills the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalreZo.Qml;
using ZalreZo.Manifests.Data;
using ZalreZo.Data;
using ZalreZo.StaticUtils;
using Elravo.Localization;
using ZalreZo.Bootstrapping;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Diagnostics;

namespace ZalreZo.Manifests {
  /// <summary>
  /// abstract base for manifest classes: general info that all manifest types need to have
  /// </summary>
  public abstract class ManifestBase {

    // cache the basepath information
    private string mBasePath;

    /// <summary>
    /// remember the link from path names to package objects
    /// </summary>
    private Dictionary<string, Package> mPackages = new Dictionary<string, Package>();

    /// <summary>
    /// Never null after construction, because the Logger setter swaps null for a DummyLogger.
    /// </summary>
    private ILogger mLogger;

    public abstract ApplicationTextRepository TextRepository { get; protected set; }

    #region Base IO Data

    public abstract Boolean IsInteractive { get; set; }

    /// <summary>
    /// for IO: path relative to application startup or if it is absolute
    /// </summary>
    public string BasePath {
      get {
        return this.mBasePath;
      }
      set {
        // A relative path is resolved against the startup path when assigned, so the getter
        // returns a full path.
        this.mBasePath = FileUtils.MakeFullPath(value, FileUtils.GetStartupPath());
      }
    }

    /// <summary>
    /// resolve path names to the corresponding package objects
    /// </summary>
    public Dictionary<string, Package> Packages {
      get { return this.mPackages; }
      protected set { this.mPackages = value; }
    }

    /// <summary>
    /// list with resolved packages
    /// </summary>
    public List<Package> ResolvedPackages { get; protected set; }

    /// <summary>
    /// file name off this manifest
    /// </summary>
    public string Filename { get; set; }

    #endregion Base IO Data

    public string DisplayName { get; set; }
    public string TechnicalName { get; set; }
    public ListDictionary<string, NativeModule> NativeModules { get; protected set; }

    /// <summary>
    /// logger engine - needs to be filled for localized output of information
    /// </summary>
    public ILogger Logger {
      get {
        return mLogger;
      }
      set {
        mLogger = value == null ? new ZalreZo.Logger.DummyLogger() : value;
      }
    }

    public Dispatcher UiDispatcher { get; set; }

    protected ManifestBase() {
      Logger = new ZalreZo.Logger.DummyLogger();
      this.Packages = new Dictionary<string, Package>();
      this.NativeModules = new ListDictionary<string, NativeModule>();
      // Captures the dispatcher of the constructing thread; FatalExit later shows its message box
      // through it.
      UiDispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// parsing of general data
    /// </summary>
    /// <param name="aNode"></param>
    public virtual void Read(QmlElementNode aNode) {
      var lInfoNode = aNode["Info"];

      // TechnicalName falls back to the manifest file's base name and DisplayName falls back to
      // TechnicalName, so DisplayName has to be read second.
      this.TechnicalName = lInfoNode["TechnicalName", "Value", FileUtils.GetBasename(this.Filename)];
      this.DisplayName = lInfoNode["DisplayName", "Value", this.TechnicalName];
    }

    protected void ReadPackages(QmlElementNode aNode) {
      var lPackagesNodes = aNode.SelectNodes("Packages/Package");

      foreach (QmlElementNode lPackageNode in lPackagesNodes) {
        var lPackage = new Package(this);
        lPackage.Read(lPackageNode);
        // Packages are keyed by name; a second package with the same name makes Dictionary.Add
        // throw.
        this.mPackages.Add(lPackage.Name, lPackage);
      }

    }

    /// <summary>
    /// write a localized message to stderr or a message box, then exit
    /// </summary>
    /// <param name="aLid">the LID to look up in the application texts repository</param>
    /// <param name="aFallbackString">fallback string</param>
    /// <param name="aParams"></param>
    public void FatalExit(string aLid, string aFallbackString, params object[] aParams) {
      string message;
      if (TextRepository != null) {
        message = TextRepository.LocalizeStringNoFormat(aLid);
        // A lookup result equal to the LID itself is taken as a miss, and the fallback text is
        // used instead.
        if (message == aLid) {
          message = aFallbackString;
        }
      } else {
        message = aFallbackString;
      }
      // With no extra arguments aParams is an empty array rather than null, so the message still
      // passes through string.Format and any literal braces in it must be doubled.
      string msg = aParams == null ? message : string.Format(message, aParams);
      Logger.Fatal(msg);
      if (IsInteractive) {
        // Both calls block until the message box is closed, so Kill below runs only after the
        // user has dismissed it.
        if (UiDispatcher.CheckAccess()) {
          ShowMessage(msg);
        } else {
          UiDispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
            ShowMessage(msg);
          }));
        }
      }
      else {
        Console.Error.WriteLine(msg);
      }
      // Kill ends the process at once, so no finally blocks, disposal or shutdown handlers run
      // after it.
      Process.GetCurrentProcess().Kill();
    }

    private void ShowMessage(String aMessage) {
      // The splash screen is hidden first so that it does not cover the message box.
      SplashScreen.HideSplash();
      MessageBox.Show(aMessage, DisplayName);
    }

    public bool IsPackageLoaded(string aPackageName) {
      Package package;
      // Returns false both for unknown names and for packages that are registered but not loaded.
      return Packages.TryGetValue(aPackageName, out package) && package.Loaded;
    }

  }
}
