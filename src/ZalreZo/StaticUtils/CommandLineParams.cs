/*
 * Process-wide store of the command-line arguments. Switches are written -name or /name and matched
 * case-insensitively; a switch's value is the argument that follows it, kept as given.
 */
using System;
using System.Collections.Generic;

namespace ZalreZo.StaticUtils {
  public static class CommandLineParams {
    private static List<string> sParams = new List<string>();

    /// <summary>
    /// True once SetParameters has been called.
    /// </summary>
    public static bool ParamtersSet { get; private set; }

    public static void SetParameters(string[] aArgs) {
      SetParameters(new List<string>(aArgs ?? new string[0]));
    }

    /// <summary>
    /// Replaces the stored arguments with a copy of the list.
    /// </summary>
    public static void SetParameters(List<string> aArgs) {
      sParams = new List<string>(aArgs ?? new List<string>());
      ParamtersSet = true;
    }

    public static bool HasSwitch(string aName) {
      return IndexOfSwitch(aName) >= 0;
    }

    /// <summary>
    /// The argument after the switch, or null when the switch or its value is missing.
    /// </summary>
    public static string GetSwitchValue(string aName) {
      int lIndex = IndexOfSwitch(aName);
      return lIndex >= 0 && lIndex + 1 < sParams.Count ? sParams[lIndex + 1] : null;
    }

    public static string GetSwitchValue(string aName, string aDefault) {
      return GetSwitchValue(aName) ?? aDefault;
    }

    /// <summary>
    /// The stored arguments joined by spaces.
    /// </summary>
    public static string AsString() {
      return string.Join(" ", sParams);
    }

    private static int IndexOfSwitch(string aName) {
      for (int i = 0; i < sParams.Count; ++i) {
        string lParam = sParams[i];
        if (!string.IsNullOrEmpty(lParam) && (lParam[0] == '-' || lParam[0] == '/')
            && string.Equals(lParam.Substring(1), aName, StringComparison.OrdinalIgnoreCase)) {
          return i;
        }
      }
      return -1;
    }
  }
}
