/*
 * Small types the launcher works with: the interface of an application's entry point, the splash
 * screen holder, the trace listener that routes Debug output and assertions to the log, and the
 * attribute that marks classes whose static constructor runs at startup.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using ZalreZo.Manifests;

namespace ZalreZo.Bootstrapping
{
    /// <summary>
    /// Implemented by the class a manifest's EntryPoint names; the launcher calls RunApplication.
    /// </summary>
    public interface IApplicationRunner
    {
        void RunApplication();
    }

    /// <summary>
    /// Holds the splash window a derived launcher creates in OnCreateSplash. Every member does
    /// nothing while no window is set.
    /// </summary>
    public static class SplashScreen
    {
        public static Form Window { get; set; }

        public static void UpdateSplash(string aText)
        {
            RunOnWindow(aWindow => aWindow.Text = aText);
        }

        public static void HideSplash()
        {
            RunOnWindow(aWindow => aWindow.Hide());
        }

        public static void DestroySplash()
        {
            RunOnWindow(aWindow => aWindow.Dispose());
            Window = null;
        }

        private static void RunOnWindow(Action<Form> aAction)
        {
            Form lWindow = Window;
            if (lWindow == null || lWindow.IsDisposed)
            {
                return;
            }
            if (lWindow.InvokeRequired)
            {
                lWindow.Invoke(aAction, lWindow);
            }
            else
            {
                aAction(lWindow);
            }
        }
    }

    /// <summary>
    /// Debug output goes to the application log as trace entries. A failed assertion is logged as
    /// an error; it also throws under unit tests and shows a message box when interactive.
    /// </summary>
    public class ElravoDefaultTraceListener : TraceListener
    {
        private readonly bool mIsInteractive;
        private readonly bool mIsUnitTested;

        public ElravoDefaultTraceListener(bool aIsInteractive, bool aIsUnitTested)
        {
            mIsInteractive = aIsInteractive;
            mIsUnitTested = aIsUnitTested;
        }

        public override void Write(string aMessage)
        {
            WriteLine(aMessage);
        }

        public override void WriteLine(string aMessage)
        {
            ApplicationManifest.GetLogger().Trace("{0}", aMessage);
        }

        public override void Fail(string aMessage, string aDetailMessage)
        {
            ApplicationManifest.GetLogger().Error("Assertion failed: {0} {1}", aMessage, aDetailMessage);
            if (mIsUnitTested)
            {
                throw new InvalidOperationException("Assertion failed: " + aMessage);
            }
            if (mIsInteractive)
            {
                MessageBox.Show(aMessage + Environment.NewLine + aDetailMessage, "Assertion failed");
            }
        }
    }

    /// <summary>
    /// The launcher's RunClassConstructors runs the static constructor of each class carrying it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class RunClassConstructorOnStartUpAttribute : Attribute
    {
    }
}
