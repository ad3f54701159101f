/*
 * Reads an .AppManifest file (an XML document with the root AppManifest) into an
 * ApplicationManifest and makes it the current instance.
 */
using System.IO;
using System.Xml;
using ZalreZo.Qml;
using ZalreZo.StaticUtils;

namespace ZalreZo.Manifests {
  public class ManifestLoader {
    public ApplicationManifest LoadApplicationManifest(string aFilename, ILogger aLogger) {
      if (!File.Exists(aFilename)) {
        throw new ManifestException("Elravo.Bootstrap.ManifestNotFound", aFilename);
      }
      QmlDocument lDocument;
      try {
        lDocument = QmlDocument.CreateFromFile(aFilename, QmlDocument.GetDefaultReaderSettings());
      }
      catch (XmlException lEx) {
        throw new InvalidManifestException("Elravo.Bootstrap.InvalidManifest", aFilename, lEx.Message);
      }
      if (lDocument.TagName != "AppManifest") {
        throw new InvalidManifestException("Elravo.Bootstrap.InvalidManifest", aFilename, "root element is not AppManifest");
      }
      var lManifest = new ApplicationManifest {
        Logger = aLogger,
        Filename = aFilename,
        BasePath = FileUtils.GetPath(aFilename)
      };
      lManifest.Read(lDocument.RootNode);
      aLogger.Info("Manifest '{0}' read: {1} packages", lManifest.TechnicalName, lManifest.Packages.Count);
      ApplicationManifest.Instance = lManifest;
      return lManifest;
    }
  }

  /// <summary>
  /// A manifest that is missing, ambiguous or not readable.
  /// </summary>
  public class InvalidManifestException : ManifestException {
    public InvalidManifestException()
      : base("Elravo.Bootstrap.InvalidManifest") {
    }

    public InvalidManifestException(string aLid, params object[] aReplacements)
      : base(aLid, aReplacements) {
    }
  }
}
