/*
 * The launcher program: starts the application described by the manifest named by the manifest
 * switch, or by the single *.AppManifest file in the startup folder.
 */
using System;

namespace ZalreZo.Bootstrapping
{
    public class Launcher : ManifestLauncherBase
    {
        public Launcher(string[] aArgs) : base(aArgs, null)
        {
        }

        [STAThread]
        public static int Main(string[] aArgs)
        {
            return new Launcher(aArgs).Run();
        }
    }
}
