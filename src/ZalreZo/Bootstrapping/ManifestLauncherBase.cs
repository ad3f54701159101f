/*
 * Drives application startup and shutdown around a manifest. Setup merges config-file switches
 * into the command line, builds the boot logger and log folder, installs process and UI exception
 * handlers, and loads the manifest. It then loads packages in the Launcher, System and Application
 * groups, attaching to the native library after the first group. Run calls Setup, then Execute,
 * which creates and runs the manifest's entry point, then TearDown, which unloads the groups in
 * reverse. StartLogging sets the log path, version folder and main and unit-test assemblies that
 * LoadManifest and AttachNative later read, so that order must hold. On an unhandled exception,
 * PresentException zips diagnostics through CreateCrashPacket, reports the zip and kills the
 * process.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using ZalreZo.Data;
using ZalreZo.Logger;
using ZalreZo.Manifests;
using ZalreZo.Win32;
using ZalreZo.Zip;
using Microsoft.Win32;
using System.Drawing.Imaging;
using ZalreZo.StaticUtils;

#endregion

namespace ZalreZo.Bootstrapping
{
    /// <summary>
    /// Base for launchers. A derived class passes the arguments and manifest file name, and can
    /// override the splash, dependency check, post-load hook, crash presentation, process-exit
    /// handling and naming members.
    /// </summary>
    public class ManifestLauncherBase
    {
        /// <summary>
        /// Module name looked up among modules already loaded in the process by AttachNative; the
        /// next three constants are the exports it resolves from that module.
        /// </summary>
        private const string cSystemDll = "ElravoSystem.dll";
        private const string cLogCallbackSetter = "SetLoggingCallback";
        private const string cTriggerMessageFunctionName = "TriggerMessage";
        private const string cAddNewMountPointFunctionName = "AddNewMountPoint";
        /// <summary>
        /// Virtual roots registered with the native library: the startup folder, the log folder and
        /// a temp folder.
        /// </summary>
        private const string cAppMountPoint = "/App/";
        private const string cLogsMountPoint = "/Logs/";
        private const string cTmpMountPoint = "/Tmp/";

        private AppDomain mDomain;
        private readonly string mManifestFilename;
        /// <summary>
        /// Log folder chosen by StartLogging. LoadManifest, the native /Logs/ mount point and the
        /// crash zip path all read it; it stays null when StartLogging takes its no-file-logging
        /// branch.
        /// </summary>
        private string mLogPath;
        /// <summary>
        /// Written only by the static constructor, through IsDebug.
        /// </summary>
        private static readonly bool sIsDebugBuild;

        /// <summary>
        /// Entry assembly, or the detected unit-test assembly when tests run with file logging;
        /// becomes the manifest's EntryAssembly and supplies the logged start path and version.
        /// </summary>
        private Assembly mMainAssembly;
        /// <summary>
        /// Static so the named mutex created in LoadManifest stays referenced for the life of the
        /// process.
        /// </summary>
        private static Mutex sAppMutex;

        /// <summary>
        /// Assembly in the launcher's folder that references nunit.framework, or null; drives
        /// IsUnitTested.
        /// </summary>
        private Assembly mUnitTestAssembly;
        /// <summary>
        /// Version subfolder such as "2.x" plus a separator, or empty for version "1"; set in
        /// StartLogging.
        /// </summary>
        private string mVersionFolder;

        #region Native Dll Interop

        /// <summary>
        /// Handle of the native module, or zero when that module isn't loaded in the process.
        /// </summary>
        protected IntPtr mSystemDll = IntPtr.Zero;

        private IntPtr mLogCallbackSetter = IntPtr.Zero;

        /// <summary>
        /// Matches the export that receives the address of the managed logging callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void SetNativeLoggerCallback(IntPtr aCallback);

        private SetNativeLoggerCallback mLogCallbackSetterFunction;

        /// <summary>
        /// Signature native code calls back with a level code and a wide-string message.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void NativeLoggerCallback(int aLogLevel,
                                                   [MarshalAs(UnmanagedType.LPWStr)] String aMessage);

        /// <summary>
        /// Holds the managed delegate whose function pointer is handed to native code; without this
        /// reference the garbage collector could collect the delegate while native code still calls
        /// the pointer.
        /// </summary>
        private NativeLoggerCallback mLoggerCallback;
        private IntPtr mTriggerMessageFunctionAddress = IntPtr.Zero;


        /// <summary>
        /// Ansi marshalling: the message goes out as a narrow string, unlike the wide-string logger
        /// and mount-point signatures.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate void TriggerMessage([In] [MarshalAs(UnmanagedType.LPStr)] string aMessage, bool aIsAssertion);

        private TriggerMessage mTriggerMessage;

        /// <summary>
        /// Export address for registering mount points; zero when the native module lacks it.
        /// </summary>
        private IntPtr mAddNewMountPointFunctionAddress = IntPtr.Zero;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        protected delegate void AddNewMountPoint([In] [MarshalAs(UnmanagedType.LPWStr)] string aMountPoint,
                                                 [In] [MarshalAs(UnmanagedType.LPWStr)] string aFilePath);

        private AddNewMountPoint mAddNewMountPoint;

        #endregion

        /// <summary>
        /// Startup logger, null until StartLogging runs; SetupHandler and every later step log
        /// through it, which is why Setup calls StartLogging first.
        /// </summary>
        public ZalreZo.Logger.Logger BootLogger { get; private set; }
        /// <summary>
        /// Used as the application logger in place of a file logger when NoFileLogging is set and
        /// ForceLogLevel is positive; when this is null, a DummyLogger is used.
        /// </summary>
        public ZalreZo.Logger.Logger ExternalLog { get; set; }
        /// <summary>
        /// When set, the log file is named after the main module's base name instead of the
        /// technical name.
        /// </summary>
        public bool UseModuleNameAsLogName { get; set; }

        public string LogPath
        {
            get { return mLogPath; }
            // Every assigned path goes through CleanPath before it is stored.
            set { mLogPath = FileUtils.CleanPath(value); }
        }

        public static bool IsDebugBuild
        {
            get { return sIsDebugBuild; }
        }

        /// <summary>
        /// Always false, so AttachNative and DetachNative never take their early return.
        /// </summary>
        public static bool IsLinux
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Set by Setup to the managed id of the thread that called it.
        /// </summary>
        public static int MainThreadId { get; set; }

        protected virtual string ApplicationName
        {
            // Uses the entry assembly's file name. GetEntryAssembly returns null when the process
            // was started from unmanaged code, and then the manifest file name is used instead.
            get
            {
                var aAssembly = Assembly.GetEntryAssembly();
                if( aAssembly != null )
                {
                    return FileUtils.GetFilename( aAssembly.Location );
                }
                return FileUtils.GetFilename( mManifestFilename );
            }
        }

        protected virtual string ApplicationTechnicalName
        {
            // StartLogging reads this before any manifest is loaded, so at that point the value is
            // derived from ApplicationName through ToFilename.
            get
            {
                var aManifest = ApplicationManifest.Instance;
                if( aManifest == null )
                {
                    return FileUtils.ToFilename( ApplicationName );
                }
                return aManifest.TechnicalName;
            }
        }

        public bool NoFileLogging { get; set; }
        public bool WriteLogsToStartupDir { get; set; }
        /// <summary>
        /// Raises the switch-derived level when larger. A value above 3 lands in the default case
        /// of StartLogging's switch, which logs fatal, error, warning and info and reports level 1.
        /// </summary>
        public int ForceLogLevel { get; set; }
        /// <summary>
        /// When set, no NitroLogger is created and the file or dummy logger is the boot logger
        /// itself.
        /// </summary>
        public bool DisableNitroLogger { get; set; }
        public bool AddConsoleLogger { get; set; }
        /// <summary>
        /// Non-zero replaces the version read from the main module when building the version
        /// folder.
        /// </summary>
        public int ForcedVersion { get; set; }

        /// <summary>
        /// In a build without DEBUG, the IsDebug call is dropped and the flag stays false.
        /// </summary>
        static ManifestLauncherBase()
        {
            sIsDebugBuild = false;
            IsDebug( ref sIsDebugBuild );
        }

        
        protected ManifestLauncherBase(string[] aArgs, string aManifestFilename)
        {
            // Keeps parameters already set elsewhere and otherwise records these arguments.
            // Config-file switches are merged only later in Setup, so the manifest switch read
            // below sees only what is stored at this point.
            if (!CommandLineParams.ParamtersSet)
            {
                CommandLineParams.SetParameters(aArgs);
            }


            mManifestFilename = aManifestFilename;
            if (string.IsNullOrEmpty(aManifestFilename))
            {
                mManifestFilename = CommandLineParams.GetSwitchValue("manifest");
                if (string.IsNullOrEmpty(mManifestFilename))
                {
                    // Last fallback: the startup folder must hold exactly one *.AppManifest file.
                    // None or several throw InvalidManifestException.
                    DirectoryInfo aDir = new DirectoryInfo(FileUtils.GetStartupPath());
                    FileInfo[] aFiles = aDir.GetFiles("*.AppManifest");
                    if (aFiles.Length != 1)
                    {
                        throw new InvalidManifestException();
                    }
                    mManifestFilename = aFiles[0].FullName;
                }
            }

            // A relative name is resolved against the startup folder.
            mManifestFilename = FileUtils.MakeFullFilename(mManifestFilename, FileUtils.GetStartupPath());
            mTriggerMessage = null;
        }

        #region Setup and Init

        /// <summary>
        /// Subscribes the process-exit, crash and assembly load/resolve handlers. Setup calls it
        /// only after StartLogging, since each handler writes to BootLogger.
        /// </summary>
        protected void SetupHandler()
        {
            BootLogger.Debug("Setup Exception handlers called");

            mDomain = AppDomain.CurrentDomain;
            mDomain.ProcessExit += DomainProcessExit;

            // With nocrashhandler, unhandled exceptions get the runtime's default behaviour, but
            // the process-exit and assembly hooks are still installed.
            if( !CommandLineParams.HasSwitch( "nocrashhandler" ) )
            {
                mDomain.UnhandledException += DomainUnhandledException;

                // CurrentDispatcher is the dispatcher of the calling thread, which is the main
                // thread when called from Setup.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException
                    += CurrentDispatcher_UnhandledException;
                System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledExceptionFilter
                    += CurrentDispatcher_UnhandledExceptionFilter;
            }

            mDomain.AssemblyLoad += DomainAssemblyLoad;
            mDomain.AssemblyResolve += DomainAssemblyResolve;
        }

        /// <summary>
        /// Raised before the dispatcher's UnhandledException event; RequestCatch set to true lets
        /// the exception be caught so that event is raised.
        /// </summary>
        void CurrentDispatcher_UnhandledExceptionFilter(object sender, System.Windows.Threading.DispatcherUnhandledExceptionFilterEventArgs e)
        {
            BootLogger.DumpException(e.Exception,"Unhandled exception in UI-Dispatcher (Filter)");
            e.RequestCatch = true;
        }

        /// <summary>
        /// Marks UI-dispatcher exceptions as handled after logging them, so they neither end the
        /// process nor reach PresentException. Only exceptions outside the dispatcher lead to a
        /// crash packet.
        /// </summary>
        void CurrentDispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            BootLogger.DumpException(e.Exception, "Unhandled exception in UI-Dispatcher");
            e.Handled = true;
        }

        /// <summary>
        /// Skipped under unit tests, so a failing test does not build a crash zip, show UI and kill
        /// the test host.
        /// </summary>
        protected virtual void DomainUnhandledException(object aSender, UnhandledExceptionEventArgs aArgs)
        {
            HideSplash();
            if (ApplicationManifest.Instance == null || !ApplicationManifest.Instance.IsUnitTested)
            {
                PresentException(aArgs.ExceptionObject as Exception);
            }
        }

        /// <summary>
        /// Not subscribed in this class. Its signature matches the Windows Forms thread-exception
        /// event, so a derived launcher can hook it.
        /// </summary>
        protected void ApplicationThreadException(object aSender, ThreadExceptionEventArgs aArgs)
        {
            HideSplash();
            if (ApplicationManifest.Instance == null || !ApplicationManifest.Instance.IsUnitTested)
            {
                PresentException(aArgs.Exception);
            }
        }

        private void HideSplash()
        {
            // Errors while destroying the splash are ignored, so they cannot replace the exception
            // being reported.
            try
            {
                SplashScreen.DestroySplash();
            }
            catch
            {
            }

        }

        private Assembly DomainAssemblyResolve(object aSender, ResolveEventArgs aArgs)
        {
            // Returns null, so a failed resolve still fails and is only logged. Names containing
            // ".resources, V", as in "Foo.resources, Version=…", are not logged, because missing
            // satellite resource assemblies are a normal part of culture fallback.
            if (!string.IsNullOrEmpty(aArgs.Name) && !aArgs.Name.Contains(".resources, V"))
            {
                BootLogger.Warning("Failed to resolve assembly: '{0}'", aArgs.Name);
            }
            return null;
        }

        /// <summary>
        /// Returns true for any loaded assembly whose full name starts with ManagedInjector. The
        /// check for an executable next to it only decides whether a debug line is written.
        /// </summary>
        private bool DetectSnoop(AssemblyLoadEventArgs aArgs)
        {
            if (!aArgs.LoadedAssembly.FullName.StartsWith("ManagedInjector"))
            {
                return false;
            }

            string aPath = FileUtils.GetPath(aArgs.LoadedAssembly.ManifestModule.FullyQualifiedName);
            bool aSnoopFound = File.Exists(aPath + "Snoop.exe");
            if (aSnoopFound)
            {
                ApplicationManifest.GetLogger().Debug("Snoop detected");
            }
            return true;
        }

        /// <summary>
        /// Same rule for assemblies whose full name starts with Hook; the executable check again
        /// affects only the debug line.
        /// </summary>
        private bool DetectWpfInspector(AssemblyLoadEventArgs aArgs)
        {
            if (!aArgs.LoadedAssembly.FullName.StartsWith("Hook"))
            {
                return false;
            }

            string aPath = FileUtils.GetPath(aArgs.LoadedAssembly.ManifestModule.FullyQualifiedName);
            bool aInspectorFound = File.Exists(aPath + "Inspector.exe");
            if (aInspectorFound)
            {
                ApplicationManifest.GetLogger().Debug("Inspector detected");
            }
            return true;
        }

        /// <summary>
        /// Logs every load. When either detector returns true, the process exits with code 0; any
        /// exception raised while checking is ignored.
        /// </summary>
        private void DomainAssemblyLoad(object aSender, AssemblyLoadEventArgs aArgs)
        {
            BootLogger.Trace("Assembly '{0}' loaded.", aArgs.LoadedAssembly.FullName);
            try
            {
                if (DetectSnoop(aArgs) || DetectWpfInspector(aArgs))
                {
                    Environment.Exit(0);
                }
            }
            catch
            {
            }
        }
        
        protected void ProcessCommonCommandLineParams()
        {
            // Affinity masks are CPU bit sets: 1 keeps CPU 0, and 3 keeps CPUs 0 and 1. When both
            // switches are given, dualcpu is applied last and wins.
            if (CommandLineParams.HasSwitch("singlecpu"))
            {
                BootLogger.Info("Switching to single cpu mode");
                SystemInfo.SetProcessAffinity((IntPtr)1);
            }

            if (CommandLineParams.HasSwitch("dualcpu"))
            {
                BootLogger.Info("Switching to dual cpu mode");
                SystemInfo.SetProcessAffinity((IntPtr)3);
            }

            if( !CommandLineParams.HasSwitch( "nosplash" ) )
            {
                BootLogger.Debug( "Creating splash" );
                // Default does nothing; derived launchers create their splash here. Later code
                // tolerates the splash not existing.
                OnCreateSplash();
            }
        }

        /// <summary>
        /// Not called within this class. It forces the static constructor of every type carrying
        /// RunClassConstructorOnStartUpAttribute, inherited attribute included. Before a manifest
        /// exists every loaded assembly is scanned; afterwards only assemblies the manifest
        /// accepts. A failing type initializer is ignored and the scan goes on.
        /// </summary>
        protected void RunClassConstructors()
        {
            foreach (var aCurrentAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (ApplicationManifest.Instance == null || ApplicationManifest.Instance.IsValidSearchAssembly(aCurrentAssembly))
                {
                    Type[] aTypeArray = aCurrentAssembly.GetTypes();
                    foreach (var aCurrentType in aTypeArray)
                    {
                        if (aCurrentType.GetCustomAttributes(typeof(RunClassConstructorOnStartUpAttribute), true).Length > 0)
                        {
                            try
                            {
                                RuntimeHelpers.RunClassConstructor(aCurrentType.TypeHandle);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
    
        /// <summary>
        /// Needs StartLogging to have run, since it copies mMainAssembly, mUnitTestAssembly,
        /// mVersionFolder and mLogPath into the manifest. ManifestLoader fills
        /// ApplicationManifest.Instance, which the rest of this class reads.
        /// </summary>
        protected void LoadManifest()
        {
            BootLogger.Info("Loading Manifest from: {0}", mManifestFilename);

            ManifestLoader aLoader = new ManifestLoader();
            aLoader.LoadApplicationManifest(mManifestFilename, BootLogger);

            ApplicationManifest aAppInstance = ApplicationManifest.Instance;

            aAppInstance.Launcher = this;

            bool aIsOwner;
            try
            {
                // The mutex name is "Mtx_" plus the lower-cased technical name. Creation errors
                // are ignored and startup continues without it.
                sAppMutex = new Mutex( false, "Mtx_" + aAppInstance.TechnicalName.ToLower(), out aIsOwner );
            }
            catch
            {
            }

            aAppInstance.EntryAssembly = mMainAssembly;
            aAppInstance.IsUnitTested = mUnitTestAssembly != null;
            // Interactive unless a unit-test assembly was found or the NoUI switch is given; this
            // flag is passed to the trace listener and checked before showing message boxes.
            aAppInstance.IsInteractive = !aAppInstance.IsUnitTested && !CommandLineParams.HasSwitch("NoUI");

            // The user profile lives under the roaming application-data folder, and the
            // application profile under the machine-wide one. The forceprofile switch below
            // replaces only the user profile.
            aAppInstance.UserProfileFolderPath = FileUtils.CleanPath(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Talmevia",
                    aAppInstance.TechnicalName));

            aAppInstance.ApplicationProfilePath = FileUtils.CleanPath(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Talmevia",
                    aAppInstance.TechnicalName));
                
            string aForcedProfilePath = CommandLineParams.GetSwitchValue("forceprofile");

            if (!string.IsNullOrEmpty(aForcedProfilePath))
            {
                aAppInstance.UserProfileFolderPath = FileUtils.CleanPath(aForcedProfilePath);
            }

            // Must be set before LogPath below, because the version-specific profile path
            // presumably includes it.
            aAppInstance.VersionFolderName = mVersionFolder;
            
            // Uses the folder StartLogging chose. When file logging was off, mLogPath is null and
            // the version-specific user profile's Logs folder is used instead, and kept in mLogPath
            // for the native mount point and crash packets.
            aAppInstance.LogPath = mLogPath = FileUtils.CleanPath( mLogPath ?? (aAppInstance.VersionSpecificUserProfileFolderPath + "Logs") );
            aAppInstance.IsDevelopment = CommandLineParams.HasSwitch("dev");
            aAppInstance.IsDebugBuild = IsDebugBuild;

            // CreateDirectory does nothing for folders that already exist.
            Directory.CreateDirectory(aAppInstance.UserProfileFolderPath);
            Directory.CreateDirectory( aAppInstance.ApplicationProfilePath );

            // Replaces every Debug listener, including the default one, so Debug output and
            // assertions go only through this listener.
            System.Diagnostics.Debug.Listeners.Clear();
            System.Diagnostics.Debug.Listeners.Add(
                new ElravoDefaultTraceListener(
                    aAppInstance.IsInteractive,
                    aAppInstance.IsUnitTested));

            // Only logs the module names and versions for diagnostics.
            List<VersionEntry> aModuleList = aAppInstance.GetModuleList();

            BootLogger.Info("List of program modules:");

            foreach (VersionEntry aEntry in aModuleList)
            {
                BootLogger.Info("  {0} ({1})", aEntry.Name, aEntry.VersionNumber);
            }

            // Loaded here because Initialize localizes its splash texts through this repository.
            aAppInstance.LoadTextRepository();
            aAppInstance.ProcessorAffinity = SystemInfo.GetProcessAffinity();
        }

        /// <summary>
        /// Called from the process-exit handler. It forces a full collection, waits for pending
        /// finalizers, then pauses 250 ms; failures are logged, not rethrown.
        /// </summary>
        protected void Shutdown()
        {
            BootLogger.Info("Shutting down Launcher");

            try
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                GC.WaitForPendingFinalizers();
                Thread.Sleep(250);
            }
            catch(Exception aEx)
            {
                BootLogger.DumpException(aEx, "Exception catched while shutting down and collecting garbage");
            }
        }

        /// <summary>
        /// Packages load in three groups. AttachNative runs right after the Launcher group and
        /// looks up the native module rather than loading it. Text packages load before the later
        /// splash strings are localized. The manifest's and OnCheckDependencies' checks run before
        /// the System and Application groups. A ManifestException from any step hides the splash
        /// and hands its message key and params to FatalExit; other exceptions propagate to Setup's
        /// caller.
        /// </summary>
        protected void Initialize()
        {
            BootLogger.Trace("Initializing application");
            ApplicationManifest aAppManifest = ApplicationManifest.Instance;

            aAppManifest.State = ApplicationState.Initializing;

            try
            {
                aAppManifest.ResolvePackageDependencies();

                aAppManifest.LoadPackages( PackageLoadingGroup.Launcher );

                AttachNative();

                SplashScreen.UpdateSplash( aAppManifest.TextRepository.LocalizeString( "Elravo.Bootstrap.LoadingTexts" ) );
                aAppManifest.LoadTextRepositoryPackages();
                SplashScreen.UpdateSplash( aAppManifest.TextRepository.LocalizeString( "Elravo.Bootstrap.CheckingDependencies" ) );
                aAppManifest.CheckSystemDependencies();

                if( !OnCheckDependencies() )
                {
                    throw new ManifestException( "Elravo.Bootstrap.DependencyCheckFailed" );
                }

                aAppManifest.LoadPackages( PackageLoadingGroup.System );
                aAppManifest.LoadPackages( PackageLoadingGroup.Application );

                OnPackagesLoaded();

                // Reached only if every step above succeeded.
                aAppManifest.State = ApplicationState.Initialized;
            }
            catch( ManifestException ex )
            {
                SplashScreen.HideSplash();
                aAppManifest.FatalExit( ex.Message, "Error initializing application", ex.Params );
            }
        }

        /// <summary>
        /// Reverse of Initialize: application and system packages unload, the native trigger is
        /// dropped, then launcher packages unload. Reaching Deinitialized is what lets
        /// DomainProcessExit treat the exit as clean.
        /// </summary>
        protected void Deinitialize()
        {
            ApplicationManifest aAppManifest = ApplicationManifest.Instance;
            aAppManifest.State = ApplicationState.Deinitializing;
            aAppManifest.UnloadPackages( PackageLoadingGroup.Application, false );
            aAppManifest.UnloadPackages( PackageLoadingGroup.System, false );
            DetachNative();
            aAppManifest.UnloadPackages( PackageLoadingGroup.Launcher, false );
            aAppManifest.State = ApplicationState.Deinitialized;
        }

        /// <summary>
        /// Rebuilds the command line from a config file plus the real arguments. Setup calls it
        /// before StartLogging so switches such as loglevel, fld and forceprofile can come from the
        /// file. The nocfg switch skips it entirely.
        /// </summary>
        private void AddSwitchesFromConfig()
        {
            if( CommandLineParams.HasSwitch( "nocfg" ) )
            {
                return;
            }

            bool aAddParams = true;

            string aStartupFilename = FileUtils.GetStartupPath() + FileUtils.GetStartupApplicationName();
            // The config name is the startup executable's name up to its last dot plus ".cfg",
            // e.g. App.exe in the startup folder gives App.cfg there.
            string aConfigFilename = aStartupFilename.Substring( 0, aStartupFilename.LastIndexOf( "." ) ) + ".cfg";

            string[] aCmdLineParams = Environment.GetCommandLineArgs();

            // A single argument of the form @path names the config file instead. The real command
            // line is then not appended, because its only argument was that reference.
            if( aCmdLineParams.Length == 2 && aCmdLineParams[1].StartsWith( "@" ) )
            {
                aConfigFilename = aCmdLineParams[1].Substring( 1 );
                aAddParams = false;
            }

            if( !File.Exists( aConfigFilename ) )
            {
                return;
            }

            // Read with code page 1252; a missing file or a null result leaves the current
            // parameters untouched.
            string aConfigText = FileUtils.LoadTextFile( aConfigFilename, Encoding.GetEncoding( 1252 ) );
            if( aConfigText == null )
            {
                return;
            }

            var aSwitchesList = new List<string>();

            // Only CRLF separates lines here, and empty lines are dropped.
            aCmdLineParams = aConfigText.Split( new string[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries );

            for( int i = 0 ; i < aCmdLineParams.Length ; ++i )
            {
                if( string.IsNullOrEmpty( aCmdLineParams[i] ) )
                {
                    continue;
                }

                // Lines starting with ';' are comments.
                if( aCmdLineParams[i][0] == ';' )
                {
                    continue;
                }

                // A switch with a value is split at its first space into two entries, e.g. '-fld
                // "C:\Logs\"' gives "-fld" and "C:\Logs\".
                if( aCmdLineParams[i][0] == '-' || aCmdLineParams[i][0] == '/')
                {
                    int aFirstSpace = aCmdLineParams[i].IndexOf( ' ' );
                    if( aFirstSpace > 0 )
                    {
                        aSwitchesList.Add( aCmdLineParams[i].Substring( 0, aFirstSpace ).Trim() );
                        string aParamValue = aCmdLineParams[i].Substring( aFirstSpace ).Trim();

                        // Strips one surrounding pair of quotes; the length check keeps a lone '"'
                        // from being cut to a negative length.
                        if( aParamValue.Length >= 2 && aParamValue.StartsWith( "\"" ) && aParamValue.EndsWith( "\"" ) )
                        {
                            aParamValue = aParamValue.Substring( 1, aParamValue.Length - 2 );
                        }


                        aSwitchesList.Add( aParamValue );

                    }
                    else
                    {
                        aSwitchesList.Add( aCmdLineParams[i] );
                    }
                }
                else
                {
                    // Lines not starting with '-' or '/' are passed through whole as positional
                    // arguments.
                    aSwitchesList.Add( aCmdLineParams[i] );
                }
            }

            // Config entries come first and the real arguments follow, skipping index 0, the
            // executable. SetParameters then replaces whatever the constructor stored.
            if( aAddParams )
            {
                aCmdLineParams = Environment.GetCommandLineArgs();

                for( int i = 1 ; i < aCmdLineParams.Length ; ++i )
                {
                    aSwitchesList.Add( aCmdLineParams[i] );
                }
            }

            CommandLineParams.SetParameters( aSwitchesList );

        }

        /// <summary>
        /// Shows a message box only when a manifest exists and is interactive; otherwise it does
        /// nothing.
        /// </summary>
        private void OutputErrorMessage( String aMessage )
        {
            ApplicationManifest aManifest = ApplicationManifest.Instance;
            if( aManifest != null && aManifest.IsInteractive )
            {
                System.Windows.Forms.MessageBox.Show( aMessage, ApplicationName );
                return;
            }
        }

        /// <summary>
        /// Tests are considered running as soon as nunit.framework.dll is among the loaded modules,
        /// compared case-insensitively.
        /// </summary>
        private void CheckForUnitTests(out bool aTestsRunning, out Assembly aUnitTestAssembly)
        {
            var aAppDomainAssemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());

            aTestsRunning = false;
            aUnitTestAssembly = null;

            foreach (var aAppAssembly in aAppDomainAssemblies)
            {
                if (aAppAssembly.ManifestModule.Name.ToLower() == "nunit.framework.dll")
                {
                    aTestsRunning = true;
                    break;
                }
            }

            if (aTestsRunning)
            {
                // find the dll that references nunit.framework.dll
                string aLauncherPath = FileUtils.GetPath(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName).ToLower();
                // Only assemblies in the launcher assembly's own folder are searched, comparing
                // lower-cased paths; the first that references nunit.framework is taken. If none
                // does, aTestsRunning stays true with a null assembly.
                foreach (var aAppAssembly in aAppDomainAssemblies)
                {
                    if (FileUtils.GetPath(aAppAssembly.ManifestModule.FullyQualifiedName).ToLower() != aLauncherPath)
                    {
                        continue;
                    }

                    var aReferencedAssemblies = aAppAssembly.GetReferencedAssemblies();
                    foreach (var aRefAssembly in aReferencedAssemblies)
                    {
                        if (aRefAssembly.Name.ToLower() == "nunit.framework")
                        {
                            aUnitTestAssembly = aAppAssembly;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without an entry point nothing runs and Run goes straight on to TearDown.
        /// </summary>
        private void Execute()
        {
            
            ApplicationManifest aAppManifest = ApplicationManifest.Instance;

            if (aAppManifest.EntryPoint != null)
            {
                SplashScreen.UpdateSplash(aAppManifest.TextRepository.LocalizeString("Elravo.Bootstrap.Starting"));

                // The created target must implement IApplicationRunner. Otherwise a fatal entry is
                // logged and Run still continues into TearDown after RunApplication would have.
                var aApp = aAppManifest.EntryPoint.CreateTarget() as IApplicationRunner;

                if( aApp != null )
                {
                    aApp.RunApplication();
                    return;
                }

                BootLogger.Fatal("IApplicationRunner entry point not found.");
            }
            
        }

        /// <summary>
        /// Chooses the log level, log folder and logger chain, then writes a header with system
        /// details. It also sets mMainAssembly, mUnitTestAssembly, mVersionFolder and mLogPath,
        /// which later steps read.
        /// </summary>
        private void StartLogging()
        {

            // Level 3 is the default when the loglevel switch is missing or not a number.
            int aLogLevel = 3;

            string aLogLevelAsString = CommandLineParams.GetSwitchValue("loglevel");
            int aTempLevel;
            if (aLogLevelAsString != null && int.TryParse(aLogLevelAsString, out aTempLevel))
            {
                // Clamped to 0..3, e.g. "7" gives 3 and "-2" gives 0.
                aLogLevel = Math.Max(Math.Min(aTempLevel, 3), 0);
            }

            if (ForceLogLevel > aLogLevel)
            {
                aLogLevel = ForceLogLevel;
            }


            var aAppName = ApplicationName;
            var aAppTechnicalName = ApplicationTechnicalName;

            NitroLogger aNitroLogger = null;

            bool aTestsRunning = false;

            // Run here so a test assembly can redirect logging and become the main assembly below.
            CheckForUnitTests(out aTestsRunning, out mUnitTestAssembly);

            // Falls back to this launcher assembly when there is no managed entry assembly.
            mMainAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            if (UseModuleNameAsLogName)
            {
                aAppTechnicalName = FileUtils.GetBasename(mMainAssembly.ManifestModule.FullyQualifiedName);
            }

            aNitroLogger = ! DisableNitroLogger ? NitroLogger.GetLogger(aAppName) : null;

            // Version string "1" means no version subfolder; any other value, e.g. "2", gives
            // "2.x" plus the directory separator.
            var aVersionString = ForcedVersion == 0 ? FileUtils.GetVersionString(mMainAssembly.ManifestModule.FullyQualifiedName, false, 1) : ForcedVersion.ToString();
            mVersionFolder = aVersionString == "1" ? string.Empty : aVersionString + ".x" + Path.DirectorySeparatorChar;

            // Files are set up when the level is above 0 or a test assembly was found, unless
            // NoFileLogging is set. A positive ForceLogLevel forces this branch even with
            // NoFileLogging. Example: loglevel 0, no tests and ForceLogLevel 0 take the else
            // branch, and nothing goes to disk.
            if (((aLogLevel > 0 || (aTestsRunning && mUnitTestAssembly != null)) && !NoFileLogging) || ForceLogLevel > 0)
            {
                var aForcedProfilePath = CommandLineParams.GetSwitchValue("forceprofile");

                var aWriteToStartupDir = WriteLogsToStartupDir;

                if (!string.IsNullOrEmpty(aForcedProfilePath))
                {
                    // forceprofile puts logs in its own Logs folder and skips the registry lookup
                    // below.
                    mLogPath = FileUtils.CleanPath( Path.Combine( aForcedProfilePath, "Logs" ) );
                }
                else
                {
                    mLogPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Talmevia",
                        aAppTechnicalName,
                        mVersionFolder,
                        "Logs");
                    // A WriteLogToStartupDir value under the current user's registry key, or the
                    // property, asks for logs beside the executable.
                    aWriteToStartupDir = RegistryUtils.GetRegistryValue(Registry.CurrentUser, @"Software\Talmevia", "WriteLogToStartupDir", false) || WriteLogsToStartupDir;
                }


                // Under tests, logs always go beside the executable at full level, and the test
                // assembly names the run.
                if (aTestsRunning && mUnitTestAssembly != null)
                {
                    aWriteToStartupDir = true;
                    aLogLevel = 3;
                    aAppName = FileUtils.GetFilename(mUnitTestAssembly.ManifestModule.FullyQualifiedName);
                    mMainAssembly = mUnitTestAssembly;
                }

                if (aWriteToStartupDir || WriteLogsToStartupDir)
                {
                    string aPath = FileUtils.GetStartupPath() + "Logs\\";
                    // The startup Logs folder is used only if writable; otherwise the path chosen
                    // above stays.
                    if (FileUtils.IsValidWritablePath(aPath))
                    {
                        mLogPath = aPath;
                    }
                }

                // The fld switch, when given, overrides every choice above.
                mLogPath = CommandLineParams.GetSwitchValue("fld", mLogPath);
                mLogPath = FileUtils.CleanPath(mLogPath);
                // The file name is the technical name plus ".log", appended to the cleaned folder.
                string aFilename = mLogPath + string.Format("{0}.log", aAppTechnicalName);

                try
                {
                    ZalreZo.Logger.Logger aToUseFileLogger = null;

                    if (!NoFileLogging)
                    {
                        FileUtils.SafeCreateDirectory( FileUtils.GetPath( aFilename ) );

                        aToUseFileLogger = new FileLogger(aFilename, true)
                        {
                            FlushAlways = IsDebugBuild || CommandLineParams.HasSwitch("flushlog")
                        };
                    }
                    else
                    {
                        aToUseFileLogger = ExternalLog ?? new DummyLogger();
                    }

                    // AppLogger always gets the file logger or its substitute, never the
                    // NitroLogger; CreateCrashPacket later finds the log file through it.
                    ZalreZo.Logger.Logger.AppLogger = aToUseFileLogger;

                    if (aNitroLogger != null)
                    {
                        // The NitroLogger becomes the boot logger and forwards to the file logger
                        // as one of its targets.
                        aNitroLogger.AddNameForAlternates = false;

                        BootLogger = aNitroLogger;

                        aNitroLogger.AddTarget(aToUseFileLogger);
                    }
                    else
                    {
                        BootLogger = aToUseFileLogger;
                    }
                }
                catch (IOException)
                {
                    // Only IOException is handled. The boot logger falls back to the NitroLogger,
                    // or a DummyLogger, and AppLogger keeps whatever it held before.
                    ZalreZo.Logger.Logger aFallbackLogger = aNitroLogger;
                    BootLogger = aFallbackLogger ?? new DummyLogger();

                    if (aNitroLogger != null)
                    {
                        aNitroLogger.Error("Unable to create file for logging, using Logging window as only destination");
                    }
                }
            }
            else
            {
                // No file: a DummyLogger is the root, forwarding to the NitroLogger when one
                // exists.
                BootLogger = new DummyLogger();

                if (aNitroLogger != null)
                {
                    BootLogger.AddTarget(aNitroLogger);
                }
            }


            // Extra targets get full logging here; the level switch below then sets the boot
            // logger's own filter.
            if (AddConsoleLogger)
            {
                var aConsoleLogger = new ConsoleLogger();
                aConsoleLogger.SetFullLogging();
                BootLogger.AddTarget(aConsoleLogger);
            }

            if (CommandLineParams.HasSwitch("LogToDebugOut"))
            {
                var aDebugOutLogger = new DebugOutLogger();
                aDebugOutLogger.SetFullLogging();
                BootLogger.AddTarget(aDebugOutLogger);                    
            }

            // Level 0 silences all output, 1 keeps problems only, 2 adds info and notes, and 3
            // logs everything except Debug entries in release builds.
            switch (aLogLevel)
            {
                case 0 :
                    BootLogger.MakeSilent();
                    break;
                case 1 :
                    BootLogger.SetLogLevel(
                        LogEntryType.Fatal,
                        LogEntryType.Error,
                        LogEntryType.Warning,
                        LogEntryType.Attention);
                    break;
                case 2 :
                     BootLogger.SetLogLevel(
                        LogEntryType.Fatal,
                        LogEntryType.Error,
                        LogEntryType.Info,
                        LogEntryType.Warning,
                        LogEntryType.Attention,
                        LogEntryType.Note);
                    break;
                case 3 :
                    BootLogger.SetFullLogging();
                    if( !IsDebugBuild )
                    {
                        BootLogger.RemoveLogLevel( LogEntryType.Debug );
                    }
                    break;
                default :
                    BootLogger.SetLogLevel(
                        LogEntryType.Fatal,
                        LogEntryType.Error,
                        LogEntryType.Warning,
                        LogEntryType.Info);
                    // Reports level 1 for forced values above 3.
                    aLogLevel = 1;
                    break;
            }

            if (aNitroLogger != null)
            {
                // Copies the chosen levels to the NitroLogger's targets, which otherwise keep
                // their own settings.
                BootLogger.PushLogLevelToTargets();
            }

            BootLogger.Info(@"=========================================");
            BootLogger.Info("Launching {1} '{0}'", aAppName, aTestsRunning ? "UnitTest" : "Application");
            BootLogger.Info("Params: {0}", CommandLineParams.AsString());
            BootLogger.Info("CmdLine: {0}", Environment.CommandLine);
            BootLogger.Info(@"-----------------------------------------");
            BootLogger.Info("OS:            {0}", Environment.OSVersion.VersionString);
            BootLogger.Info("Debug-Build:   {0}", IsDebugBuild);
            BootLogger.Info("64-Bit build:  {0}", Marshal.SizeOf(typeof(IntPtr)) == 8);
            BootLogger.Info("64-Bit system: {0}", Kernel32.Is64BitOperatingSystem());
            BootLogger.Info("Log level:     {0}", aLogLevel);
            BootLogger.Info("Writing to:    {0}", mLogPath);
            BootLogger.Info("Starting from: {0}", mMainAssembly.ManifestModule.FullyQualifiedName);
            BootLogger.Info("Version:       {0}", FileUtils.GetVersionString(mMainAssembly.ManifestModule.FullyQualifiedName));
            BootLogger.Info("Phys. Memory:  {0}", SystemInfo.GetPhysicalMemory().ToHumanReadableSize());

            int aDPI = SystemInfo.GetScreenDPI();
            // 96 DPI counts as 100 %, e.g. 120 DPI gives 125 and 144 gives 150, using integer
            // division.
            BootLogger.Info("Screen DPI:    {0} ({1} %)", aDPI, aDPI * 100 / 96);

            foreach (System.Windows.Forms.Screen aScreen in System.Windows.Forms.Screen.AllScreens)
            {
                BootLogger.Info("{0}: {1} {2}x{3} {4}", aScreen.DeviceName, User32.GetScreenDisplayName(aScreen), aScreen.Bounds.Width, aScreen.Bounds.Height,
                                aScreen.Primary ? "primary screen" : string.Empty);
            }
            BootLogger.Info(@"=========================================");
        }

        /// <summary>
        /// Binds to exports of the native module if it is already loaded, installs the logging
        /// callback and registers mount points. Each export is optional and handled independently.
        /// </summary>
        private void AttachNative()
        {
            if( IsLinux )
            {
                return;
            }

            var aManifest = ApplicationManifest.Instance; 

            mSystemDll = Kernel32.GetModuleHandle(cSystemDll);
            if (mSystemDll != IntPtr.Zero)
            {
                mLogCallbackSetter = Kernel32.GetProcAddress(mSystemDll, cLogCallbackSetter);
                if (mLogCallbackSetter != IntPtr.Zero)
                {
                    // The pointer passed to native code comes from mLoggerCallback, which stays
                    // referenced by the field for as long as the launcher lives.
                    mLogCallbackSetterFunction =
                        (SetNativeLoggerCallback)
                        Marshal.GetDelegateForFunctionPointer(mLogCallbackSetter, typeof(SetNativeLoggerCallback));

                    mLoggerCallback = LoggerCallback;

                    IntPtr aCallback = Marshal.GetFunctionPointerForDelegate(mLoggerCallback);

                    mLogCallbackSetterFunction(aCallback);
                }

                // Only stored here; DetachNative clears it again.
                mTriggerMessageFunctionAddress = Kernel32.GetProcAddress(mSystemDll, cTriggerMessageFunctionName);
                if (mTriggerMessageFunctionAddress != IntPtr.Zero)
                {
                    mTriggerMessage = (TriggerMessage) Marshal.GetDelegateForFunctionPointer(
                        mTriggerMessageFunctionAddress, typeof (TriggerMessage));
                    BootLogger.Info("Set-up 'TriggerMessage' Handler");
                }

                mAddNewMountPointFunctionAddress = Kernel32.GetProcAddress(mSystemDll, cAddNewMountPointFunctionName);
                if (mAddNewMountPointFunctionAddress != IntPtr.Zero)
                {
                    mAddNewMountPoint = (AddNewMountPoint) Marshal.GetDelegateForFunctionPointer(mAddNewMountPointFunctionAddress, typeof(AddNewMountPoint));
                    // /App/ maps to the startup folder and /Logs/ to the folder StartLogging
                    // chose.
                    mAddNewMountPoint(cAppMountPoint, FileUtils.CleanPath(FileUtils.GetStartupPath()));
                    BootLogger.Trace("Set-up Mount-Point '{0}' to path '{1}'", cAppMountPoint, FileUtils.CleanPath(FileUtils.GetStartupPath()));
                    mAddNewMountPoint(cLogsMountPoint, mLogPath);
                    BootLogger.Trace("Set-up Mount-Point '{0}' to path '{1}'", cLogsMountPoint, mLogPath);
                    // The "<TechnicalName>_TEMP" variable wins, then TMP, then TEMP. /Tmp/ is
                    // registered only when one of them is non-empty.
                    var aTempPath =
                        Environment.GetEnvironmentVariable(string.Format("{0}_TEMP", aManifest.TechnicalName)) ??
                        Environment.GetEnvironmentVariable("TMP") ?? Environment.GetEnvironmentVariable("TEMP");

                    if (!string.IsNullOrEmpty(aTempPath))
                    {
                        mAddNewMountPoint(cTmpMountPoint, FileUtils.CleanPath(aTempPath));
                        BootLogger.Trace("Set-up Mount-Point '{0}' to path '{1}'", cTmpMountPoint, aTempPath);
                    }
                }

                return;
            }
            // Reached only when the native module isn't in the process.
            BootLogger.Trace("No native code logger found. Not attached");
        }

        /// <summary>
        /// Clears only the managed trigger delegate; mLoggerCallback keeps its reference.
        /// </summary>
        private void DetachNative()
        {
            if( IsLinux )
            {
                return;
            }
            mTriggerMessage = null;
        }

        /// <summary>
        /// Entry point native code calls with a level code. It maps codes 0 to 3 onto info,
        /// warning, error and fatal, and a null message is ignored.
        /// </summary>
        private void LoggerCallback(int aCode, string aMessage)
        {
            if (aMessage == null)
            {
                return;
            }

            // Text up to the first '|' is dropped unless the bar is at index 0, e.g. "core|disk
            // full" becomes "disk full".
            int aSplitter = aMessage.IndexOf("|");
            if (aSplitter > 0)
            {
                aMessage = aMessage.Substring(aSplitter + 1);
            }

            LogEntryType aEntryType;
            switch (aCode)
            {
                case 0 :
                    aEntryType = LogEntryType.Info;
                    break;
                case 1 :
                    aEntryType = LogEntryType.Warning;
                    break;
                case 2:
                    aEntryType = LogEntryType.Error;
                    break;
                case 3:
                    aEntryType = LogEntryType.Fatal;
                    break;
                default:
                    aEntryType = LogEntryType.Info;
                    // An unknown code is logged as info with the code prepended, e.g. code 7 keeps
                    // its text below a header line.
                    aMessage = string.Format("Message with unknown code {0} found. Text:\r\n{1}", aCode, aMessage);
                    break;
            }
            BootLogger.AddEntry(aEntryType, aMessage);
        }

        #endregion

        /// <summary>
        /// Order matters: switches before logging, logging before handlers, handlers before
        /// manifest and packages. A ManifestException during Initialize goes to FatalExit; other
        /// failures propagate.
        /// </summary>
        public void Setup()
        {
            MainThreadId = Thread.CurrentThread.ManagedThreadId;

            // Thread.Name can be set only once; if the thread is already named, the exception is
            // ignored.
            try
            {
                Thread.CurrentThread.Name = "MainThread";
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            AddSwitchesFromConfig();

            // -1 attaches to the parent process's console when there is one, so console output can
            // reach a launching shell.
            Kernel32.AttachConsole(-1);
            Console.OpenStandardError();
            Console.OpenStandardOutput();
            Console.OpenStandardInput();

            StartLogging();
            BootLogger.Debug("Setup() called");
            SetupHandler();

            BootLogger.Trace("Attaching to console window if present and reopen output channels");

            ProcessCommonCommandLineParams();

            LoadManifest();

            Initialize();
        }

        /// <summary>
        /// Only unloads packages; the process-exit handler does the final collection.
        /// </summary>
        public void TearDown()
        {
            Deinitialize();
        }

        /// <summary>
        /// Always returns 0. If Setup or Execute throws, TearDown is skipped, the state never
        /// reaches Deinitialized, and DomainProcessExit kills the process.
        /// </summary>
        public int Run()
        {
            Setup();
            Execute();
            TearDown();
            return 0;
        }

        protected virtual void OnCreateSplash()
        {}

        /// <summary>
        /// Returning false makes Initialize fail with the DependencyCheckFailed message key.
        /// </summary>
        protected virtual bool OnCheckDependencies()
        {
            return true;
        }

        /// <summary>
        /// Runs after all three package groups load, before the state becomes Initialized.
        /// </summary>
        protected virtual void OnPackagesLoaded()
        {}

        /// <summary>
        /// Builds a zip of diagnostics and saves it to the given file. Each part has its own catch,
        /// so a failure only drops that part; only the final save can throw to the caller.
        /// </summary>
        public void CreateCrashPacket(string aCrashPacketFilename, Exception aException)
        {            
            var aAppManifest = ApplicationManifest.Instance;

            // TEMP is preferred, falling back to the log folder.
            var aTempPath = FileUtils.CleanPath(Environment.GetEnvironmentVariable("TEMP") ?? mLogPath);

            GC.Collect(2, GCCollectionMode.Forced);

            var aPacker = new SimpleZipper();

            Encoding aEncoding = Encoding.GetEncoding(1252);

            String aExceptionDump = ExceptionFormatterRegistry.BuildDevDump(aException, "Crash Info");
            // The exception dump is encoded with code page 1252; the module list further down uses
            // UTF-8.
            aPacker.AddDataBlob(aEncoding.GetBytes(aExceptionDump), "ExceptionDump.txt");

            // The process id in the name keeps concurrent crashes from sharing a dump file.
            String aMiniDumpFilename = string.Format("CrashDump-{0}.dmp", Process.GetCurrentProcess().Id);

            byte[] aMiniDump;

            try
            {
                DebugHelp.MiniDumpToFile(aTempPath + aMiniDumpFilename);
                
                aMiniDump = FileUtils.ReadFileIntoBuffer(aTempPath + aMiniDumpFilename);
                aPacker.AddDataBlob(aMiniDump, "Minidump.dmp");
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
                
            }
            
            StringBuilder aSb = new StringBuilder();


            Process aSelf;
            try
            {
                aSelf = Process.GetCurrentProcess();
                aSb.AppendLine("Loaded modules");
                aSb.AppendLine("==============");
                foreach (ProcessModule aModule in aSelf.Modules)
                {
                    try
                    {
                        // A module whose version can't be read is left out of the list; the rest
                        // continue.
                        aSb.AppendFormat("{0} ({1})\r\n", aModule.FileName, FileUtils.GetVersionString(aModule.FileVersionInfo, false, 4));
                    }
                    // ReSharper disable once EmptyGeneralCatchClause
                    catch
                    {
                    }
                }
                aSb.AppendLine();
                aSb.AppendLine("Loaded Assemblies");
                aSb.AppendLine("=================");

                foreach (Assembly aAssembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Dynamic assemblies have no file location, so a marker is written instead.
                    aSb.AppendFormat("{0}   -> {1}\r\n", aAssembly.FullName, aAssembly.IsDynamic ? "<dynamic>" : aAssembly.Location);
                    var aRefAssemblies = aAssembly.GetReferencedAssemblies();
                    if (aRefAssemblies.Length > 0)
                    {
                        foreach (var aRefAssembly in aRefAssemblies)
                        {
                            aSb.AppendLine("   " + aRefAssembly.FullName);
                        }
                    }
                    aSb.AppendLine();
                }

                var aModulesAsString = aSb.ToString();
                var aModulesAsBytes = Encoding.UTF8.GetBytes(aModulesAsString);
                aPacker.AddDataBlob(aModulesAsBytes, "ModuleList.txt");

            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }


            try
            {
                if (aAppManifest != null && aAppManifest.WindowEnumerator != null)
                {
                    var aHandles = aAppManifest.WindowEnumerator.GetWindowHandles();
                    int aCounter = 0;
                    foreach (IntPtr aHandle in aHandles)
                    {
                        var aImg = aHandle.GetWindowScreenshot();
                        // Windows 5 pixels or smaller in either direction are skipped. The counter
                        // advances only for saved images, so names run ScreenShot_0, ScreenShot_1
                        // without gaps.
                        if (aImg.Width > 5 && aImg.Height > 5)
                        {                            
                            aPacker.AddDataBlob(aImg.ImageToByteArray(ImageFormat.Jpeg), string.Format("ScreenShot_{0}.jpg", aCounter));
                            aCounter++;
                        }
                            
                    }
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            try
            {
                var aLogger = ZalreZo.Logger.Logger.AppLogger;
                if (aLogger is FileLogger)
                {
                    var aFileLogger = aLogger as FileLogger;

                    // Closing the file logger flushes it and releases the file so its bytes can be
                    // read in full.
                    aFileLogger.Close();

                    var aLogging = FileUtils.ReadFileIntoBuffer(aFileLogger.Filename);
                    aPacker.AddDataBlob(aLogging, "program.log");
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            try
            {

                string aDxDiagFilename = string.Format("{0}DxDiag-{1}.Log", aTempPath, Process.GetCurrentProcess().Id);
                // The tool is looked up in the Windows system folder; nothing is added if it's
                // missing.
                var aDxDiagPath = string.Format("{0}\\System32\\DxDiag.exe", Environment.GetEnvironmentVariable("windir"));

                if (File.Exists(aDxDiagPath))
                {

                    var aDxDiagInfo = new ProcessStartInfo
                        {
                            UseShellExecute = false,
                            LoadUserProfile = false,
                            FileName = aDxDiagPath,
                            Arguments = string.Format("/whql:off /t {0}", aDxDiagFilename)
                        };

                    Process aProcess = Process.Start(aDxDiagInfo);

                    // Waits at most 10 s for the tool; if it's still running, its report is
                    // skipped.
                    if (aProcess.WaitForExit(10000))
                    {

                        // Then polls up to 100 times at 20 ms, about 2 s, for the report file to
                        // appear.
                        for (int i = 0; i < 100; ++i)
                        {
                            if (File.Exists(aDxDiagFilename))
                            {
                                break;
                            }

                            Thread.Sleep(20);
                        }

                        if (File.Exists(aDxDiagFilename))
                        {
                            byte[] aDxDiagData = FileUtils.ReadFileIntoBuffer(aDxDiagFilename);
                            aPacker.AddDataBlob(aDxDiagData, "dxdiag.txt");
                            try
                            {
                                // The temporary report is removed once its bytes are in the zip.
                                File.Delete(aDxDiagFilename);
                            }
                            // ReSharper disable once EmptyGeneralCatchClause
                            catch
                            {
                            }
                        }

                    }
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            aPacker.SaveToFile(aCrashPacketFilename);
        }

        /// <summary>
        /// Called from the unhandled-exception handlers. It writes a crash zip, tries to put its
        /// path on the clipboard, reports through FatalExit or a message box, and finally kills the
        /// process.
        /// </summary>
        public virtual void PresentException(Exception aException)
        {
            ApplicationManifest aAppManifest = ApplicationManifest.Instance;

            try
            {
                // create info zip
                string aDateString = DateTime.Now.ToString( "yyyy-MM-dd_HH_mm" );

                // The zip lands in the log folder, named "CrashInfo_" plus the local time down to
                // the minute.
                string aCrashInfoFilename = mLogPath + "CrashInfo_" + aDateString + ".zip";
                FileUtils.SafeCreateDirectory(mLogPath);

                CreateCrashPacket(aCrashInfoFilename, aException);

                try
                {
                    if (aAppManifest != null)
                    {
                        // Runs on the UI dispatcher's thread, because clipboard access needs an
                        // STA thread; directly when already on it.
                        if (aAppManifest.UiDispatcher.CheckAccess())
                            CopyToClipboard(aCrashInfoFilename);
                        else
                            aAppManifest.UiDispatcher.Invoke(DispatcherPriority.Send,
                                new Action(() => CopyToClipboard(aCrashInfoFilename)));
                    }
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                }

                try
                {
                    if (aAppManifest != null)
                    {
                        // The message key comes with a fallback text whose {0} is the display name
                        // and {1} the zip path.
                        aAppManifest.FatalExit(
                            "Elravo.Bootstrap.CrashWithInfo",
                                                "We are sorry but {0} has just crashed.\r\n" +
                                                "To help us detect the bug and remove it a ZIP package has been created and stored as\r\n{1}\r\n\r\n" +
                                                "This ZIP file contains logs and screenshot of all {0} windows at the time of the crash.\r\n\r\n" +
                                                "Please mail this file to support@helpdesk.example\r\n" +
                                                "For your convenience, we copied the above filename to the clipboard. Just use CTRL-V to paste its name into a attachment file selector of your mail client.",
                                                aAppManifest.DisplayName,
                                                aCrashInfoFilename);
                    }
                    else
                    {
                        // With no manifest, OutputErrorMessage shows nothing, since it requires an
                        // interactive manifest.
                        OutputErrorMessage(String.Format("We are sorry but {0} has just crashed.\r\n" +
                                                              "To help us detect the bug and remove it a ZIP package has been created and stored as\r\n{1}\r\n\r\n" +
                                                              "This ZIP file contains logs and screenshot of all {0} windows at the time of the crash.\r\n\r\n" +
                                                              "Please mail this file to support@helpdesk.example\r\n" +
                                                              "For your convenience, we copied the above filename to the clipboard. Just use CTRL-V to paste its name into a attachment file selector of your mail client.",
                                                              ApplicationName,
                                                              aCrashInfoFilename));
                    }
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                }
            }
            catch
            {
                // Reached when building or saving the zip failed; the user gets the message
                // without a file.
                try
                {
                    if (aAppManifest != null)
                    {
                        aAppManifest.FatalExit(
                            "Elravo.Bootstrap.CrashWithoutInfo",
                                                "We are sorry but {0} has just crashed.\r\n" +
                                                "This crash was so severe that it was not possible to create a crash info file.",
                                                aAppManifest.DisplayName);
                    }
                    else
                    {
                        OutputErrorMessage(String.Format("We are sorry but {0} has just crashed.\r\n" +
                                                              "This crash was so severe that it was not possible to create a crash info file.",
                                                              ApplicationName));
                    }
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                }
            }
            // Always reached, because every step above catches its own errors; FatalExit returning
            // does not keep the process alive.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// A missing manifest or a state other than Deinitialized counts as a crash: the state
        /// becomes Crashing and the process is killed after logging. After a normal Run the state
        /// is Deinitialized, and the process just finishes exiting.
        /// </summary>
        protected virtual void DomainProcessExit(object aSender, EventArgs aArgs)
        {
            ApplicationManifest aAppManifest = ApplicationManifest.Instance;

            bool aIsCritical = aAppManifest == null;

            if (aAppManifest != null)
            {
                if (aAppManifest.State != ApplicationState.Deinitialized)
                {
                    BootLogger.Warning("Reached ProcessExit event without being deinitialized properly. Assuming crash and kill myself.");
                    aAppManifest.State = ApplicationState.Crashing;
                    aIsCritical = true;
                }
                Shutdown();
            }

            BootLogger.Attention(@"Loggable application scope left.");
            if (aIsCritical)
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Does nothing if logging hasn't started yet.
        /// </summary>
        protected void DumpException(Exception aException)
        {
            if (BootLogger != null)
            {
                BootLogger.DumpException(aException);
            }
        }

        /// <summary>
        /// The Conditional attribute keeps calls only when DEBUG is defined, so the ref flag is set
        /// true only in such builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void IsDebug(ref bool aFlag)
        {
            aFlag = true;
        }

        /// <summary>
        /// Clipboard errors, e.g. the clipboard being held by another process, are ignored.
        /// </summary>
        private void CopyToClipboard(String aFilename)
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(aFilename);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

    }
}
