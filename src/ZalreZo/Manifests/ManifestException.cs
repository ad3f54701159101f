/*
 * Exception for manifest loading whose Message holds either a plain error text or a LID, with
 * Params carrying the values to insert once the LID is localized.
 */
using System;

namespace ZalreZo.Manifests {
  /// <summary>
  /// special exception for manifest loading errors: may contain an LID for localization before display
  /// </summary>
  public class ManifestException : Exception {
    /// <summary>
    /// Null when the single-argument constructor is used, since it passes null as the whole array;
    /// an empty array when the LID constructor gets no replacements.
    /// </summary>
    public object[] Params { get; private set; }

    /// <summary>
    /// string with errors such as "File Not Found" etc
    /// </summary>
    /// <param name="aMessage"></param>
    public ManifestException(string aMessage)
      : this(aMessage, null) {
    }

    /// <summary>
    /// LID and params
    /// </summary>
    /// <param name="aLid"></param>
    /// <param name="aReplacements"></param>
    public ManifestException(string aLid, params object[] aReplacements)
      : base(aLid) {
      this.Params = aReplacements;
    }
  }
}
