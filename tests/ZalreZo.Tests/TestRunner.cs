/*
 * Minimal test runner: runs every public method marked [Test] in this assembly and ends with the
 * line "N passed, N failed"; the exit code is 1 when a test failed.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ZalreZo.Tests {
  /// <summary>
  /// A small test harness: TestAttribute marks test methods, Assert throws a plain Exception when a
  /// check fails, and Main finds and runs the marked methods by reflection. A failure thrown inside
  /// a test reaches Main wrapped in TargetInvocationException, and Main prints the inner exception
  /// with the test's name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public class TestAttribute : Attribute {
  }

  public static class Assert {
    public static void IsTrue(bool aCondition, string aMessage) {
      if (!aCondition) {
        throw new Exception("Assertion failed: " + aMessage);
      }
    }

    public static void AreEqual(object aExpected, object aActual) {
      if (!Equals(aExpected, aActual)) {
        throw new Exception(string.Format("Expected <{0}> but was <{1}>", aExpected, aActual));
      }
    }

    /// <summary>
    /// Catches T and any subclass, so Throws&lt;Exception&gt; accepts any exception. Other
    /// exception types escape and fail the calling test. The caught exception is returned so
    /// callers can check it further.
    /// </summary>
    public static T Throws<T>(Action aAction) where T : Exception {
      try {
        aAction();
      }
      catch (T lEx) {
        return lEx;
      }
      throw new Exception("Expected " + typeof(T).Name);
    }
  }

  public static class TestRunner {
    public static int Main(string[] aArgs) {
      int lPassed = 0, lFailed = 0;
      // GetMethods lists public methods only. Command-line arguments filter by substring of
      // "Type.Method", and with no arguments every marked method runs.
      var lTests = typeof(TestRunner).Assembly.GetTypes().SelectMany(aType => aType.GetMethods())
        .Where(aMethod => aMethod.GetCustomAttributes(typeof(TestAttribute), false).Length > 0)
        .Where(aMethod => aArgs.Length == 0 || aArgs.Any(aFilter => (aMethod.DeclaringType.Name + "." + aMethod.Name).Contains(aFilter)));
      foreach (MethodInfo lTest in lTests) {
        string lName = lTest.DeclaringType.Name + "." + lTest.Name;
        try {
          // Instance tests get a new object each, so fields cannot carry between tests; static
          // tests are invoked with no target.
          lTest.Invoke(lTest.IsStatic ? null : Activator.CreateInstance(lTest.DeclaringType), null);
          Console.WriteLine("PASS " + lName);
          ++lPassed;
        }
        catch (TargetInvocationException lEx) {
          Console.WriteLine("FAIL " + lName + ": " + lEx.InnerException);
          ++lFailed;
        }
      }
      Console.WriteLine("{0} passed, {1} failed", lPassed, lFailed);
      // Exit code 1 when any test failed, else 0.
      return lFailed > 0 ? 1 : 0;
    }
  }
}
