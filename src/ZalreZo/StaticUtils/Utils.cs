/*
 * Small static helpers: string and thread-name formatting, the machine name, process affinity,
 * memory and screen facts, typed registry reads, and a readable byte-size format.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using ZalreZo.Win32;

namespace ZalreZo.StaticUtils {
  public static class StringUtils {
    /// <summary>
    /// Turns "\r\n", lone "\r" and lone "\n" into "\r\n", the line end the framework writes. The XML
    /// readers hand out "\n" only, so text read by QmlDocument gets its "\r\n" back; null stays null.
    /// </summary>
    public static string NormalizeNewLines(string aText) {
      return aText == null ? null : aText.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
    }

    /// <summary>
    /// "Name (id)", e.g. "MainThread (1)", or the managed id alone when the thread has no name.
    /// </summary>
    public static string ThreadIdName(Thread aThread) {
      return string.IsNullOrEmpty(aThread.Name)
        ? aThread.ManagedThreadId.ToString()
        : string.Format("{0} ({1})", aThread.Name, aThread.ManagedThreadId);
    }
  }

  public static class NetUtils {
    public static string GetMachineName() {
      try {
        return Environment.MachineName;
      }
      catch (Exception) {
        return "<unknown>";
      }
    }
  }

  public static class SystemInfo {
    [StructLayout(LayoutKind.Sequential)]
    private class MemoryStatusEx {
      public uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
      public uint MemoryLoad;
      public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx aBuffer);

    /// <summary>
    /// Sets the CPU mask of this process; failures are ignored.
    /// </summary>
    public static void SetProcessAffinity(IntPtr aMask) {
      try {
        Process.GetCurrentProcess().ProcessorAffinity = aMask;
      }
      catch (Exception) {
      }
    }

    /// <summary>
    /// CPU mask of this process, or IntPtr.Zero when it can't be read.
    /// </summary>
    public static IntPtr GetProcessAffinity() {
      try {
        return Process.GetCurrentProcess().ProcessorAffinity;
      }
      catch (Exception) {
        return IntPtr.Zero;
      }
    }

    /// <summary>
    /// Installed physical memory in bytes, or 0 when it can't be read (e.g. under Mono).
    /// </summary>
    public static long GetPhysicalMemory() {
      MemoryStatusEx lStatus = new MemoryStatusEx();
      return NativeCall.Call(() => GlobalMemoryStatusEx(lStatus), false) ? (long)lStatus.TotalPhys : 0;
    }

    /// <summary>
    /// Horizontal DPI of the screen, or 96 when it can't be read.
    /// </summary>
    public static int GetScreenDPI() {
      try {
        using (Graphics lGraphics = Graphics.FromHwnd(IntPtr.Zero)) {
          return (int)lGraphics.DpiX;
        }
      }
      catch (Exception) {
        return 96;
      }
    }
  }

  public static class RegistryUtils {
    /// <summary>
    /// Value aName under aRoot\aPath converted to T, or aDefault when the key or value is missing or
    /// anything fails, including the conversion.
    /// </summary>
    public static T GetRegistryValue<T>(RegistryKey aRoot, string aPath, string aName, T aDefault) {
      try {
        using (RegistryKey lKey = aRoot.OpenSubKey(aPath)) {
          object lValue = lKey == null ? null : lKey.GetValue(aName);
          return lValue == null ? aDefault : (T)Convert.ChangeType(lValue, typeof(T), CultureInfo.InvariantCulture);
        }
      }
      catch (Exception) {
        return aDefault;
      }
    }
  }

  public static class SizeExtensions {
    private static readonly string[] sUnits = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

    /// <summary>
    /// Size in bytes with a 1024-based unit and at most one decimal, e.g. "512 B" or "1.5 GB".
    /// </summary>
    public static string ToHumanReadableSize(this long aSize) {
      double lSize = aSize;
      int lUnit = 0;
      while (Math.Abs(lSize) >= 1024 && lUnit < sUnits.Length - 1) {
        lSize /= 1024;
        ++lUnit;
      }
      return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", lSize, sUnits[lUnit]);
    }
  }
}
