/*
 * File and path helpers. Folder paths returned here use the platform's directory separator and end
 * with one, so callers append file names directly. Both '\' and '/' are accepted as separators.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZalreZo.StaticUtils {
  public static class FileUtils {
    private static readonly char[] sSeparators = { '\\', '/' };
    private static readonly string sInvalidNameChars =
      new string(Path.GetInvalidFileNameChars()) + "\\/:*?\"<>|";

    /// <summary>
    /// File name with extension, e.g. "App.exe" for "C:\Apps\App.exe".
    /// </summary>
    public static string GetFilename(string aPath) {
      return aPath == null ? null : aPath.Substring(aPath.LastIndexOfAny(sSeparators) + 1);
    }

    /// <summary>
    /// File name without folder and extension; null for null.
    /// </summary>
    public static string GetBasename(string aFilename) {
      return aFilename == null ? null : Path.GetFileNameWithoutExtension(GetFilename(aFilename));
    }

    /// <summary>
    /// Folder part with trailing separator, or an empty string when there is no folder part.
    /// </summary>
    public static string GetPath(string aFilename) {
      return aFilename == null ? null : CleanPath(aFilename.Substring(0, aFilename.LastIndexOfAny(sSeparators) + 1));
    }

    /// <summary>
    /// Replaces characters not allowed in file names (on Windows or here) with '_'.
    /// </summary>
    public static string ToFilename(string aName) {
      return new string(aName.Select(c => c < ' ' || sInvalidNameChars.IndexOf(c) >= 0 ? '_' : c).ToArray());
    }

    /// <summary>
    /// Turns '\' and '/' into the platform separator, collapses doubled separators and adds a
    /// trailing one. Null and empty strings are returned unchanged.
    /// </summary>
    public static string CleanPath(string aPath) {
      if (string.IsNullOrEmpty(aPath)) {
        return aPath;
      }
      string lSeparator = Path.DirectorySeparatorChar.ToString();
      string lResult = aPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar) + lSeparator;
      while (lResult.Contains(lSeparator + lSeparator)) {
        lResult = lResult.Replace(lSeparator + lSeparator, lSeparator);
      }
      return lResult;
    }

    /// <summary>
    /// Full file name; a relative name is resolved against aBasePath.
    /// </summary>
    public static string MakeFullFilename(string aFilename, string aBasePath) {
      string lFile = aFilename.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
      return Path.GetFullPath(Path.Combine(aBasePath, lFile));
    }

    /// <summary>
    /// Full folder path with trailing separator; a relative path is resolved against aBasePath, and
    /// null or empty gives aBasePath itself.
    /// </summary>
    public static string MakeFullPath(string aPath, string aBasePath) {
      return CleanPath(Path.GetFullPath(Path.Combine(aBasePath, CleanPath(aPath) ?? string.Empty)));
    }

    /// <summary>
    /// Folder of the entry assembly, else the AppDomain base directory, with trailing separator.
    /// </summary>
    public static string GetStartupPath() {
      Assembly lEntry = Assembly.GetEntryAssembly();
      return lEntry != null ? GetPath(lEntry.Location) : CleanPath(AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>
    /// File name of the entry assembly, e.g. "ZalreZo.exe"; the AppDomain's friendly name when
    /// there is no entry assembly.
    /// </summary>
    public static string GetStartupApplicationName() {
      Assembly lEntry = Assembly.GetEntryAssembly();
      return lEntry != null ? GetFilename(lEntry.Location) : AppDomain.CurrentDomain.FriendlyName;
    }

    /// <summary>
    /// The file's text, or null when it can't be read.
    /// </summary>
    public static string LoadTextFile(string aFilename, Encoding aEncoding) {
      try {
        return File.ReadAllText(aFilename, aEncoding);
      }
      catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// File version with all four parts, e.g. "1.0.0.0".
    /// </summary>
    public static string GetVersionString(string aFilename) {
      return GetVersionString(aFilename, false, 4);
    }

    public static string GetVersionString(string aFilename, bool aUseProductVersion, int aParts) {
      return GetVersionString(FileVersionInfo.GetVersionInfo(aFilename), aUseProductVersion, aParts);
    }

    /// <summary>
    /// The file (or product) version cut to its first aParts parts, e.g. "1" for 1.0.0.0 and 1 part.
    /// </summary>
    public static string GetVersionString(FileVersionInfo aInfo, bool aUseProductVersion, int aParts) {
      int[] lParts = aUseProductVersion
        ? new[] { aInfo.ProductMajorPart, aInfo.ProductMinorPart, aInfo.ProductBuildPart, aInfo.ProductPrivatePart }
        : new[] { aInfo.FileMajorPart, aInfo.FileMinorPart, aInfo.FileBuildPart, aInfo.FilePrivatePart };
      return string.Join(".", lParts.Take(aParts));
    }

    /// <summary>
    /// True when the folder exists or can be created and a file can be written into it. The folder
    /// is left in place; the probe file is removed.
    /// </summary>
    public static bool IsValidWritablePath(string aPath) {
      try {
        string lPath = CleanPath(aPath);
        Directory.CreateDirectory(lPath);
        string lProbe = lPath + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(lProbe, string.Empty);
        File.Delete(lProbe);
        return true;
      }
      catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Creates the folder; errors are ignored.
    /// </summary>
    public static void SafeCreateDirectory(string aPath) {
      try {
        Directory.CreateDirectory(aPath);
      }
      catch (Exception) {
      }
    }

    /// <summary>
    /// All bytes of the file; throws when it is missing or unreadable.
    /// </summary>
    public static byte[] ReadFileIntoBuffer(string aFilename) {
      return File.ReadAllBytes(aFilename);
    }
  }
}
