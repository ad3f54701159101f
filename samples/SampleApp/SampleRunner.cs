/*
 * Entry point of the sample application: greets with a text from its own texts package.
 */
using System;
using ZalreZo.Bootstrapping;
using ZalreZo.Manifests;

namespace SampleApp {
  public class SampleRunner : IApplicationRunner {
    public void RunApplication() {
      ApplicationManifest lManifest = ApplicationManifest.Instance;
      Console.WriteLine(lManifest.TextRepository.LocalizeString("SampleApp.Hello", lManifest.DisplayName));
    }
  }
}
