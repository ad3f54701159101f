/*
 * Turns exceptions into StringTreeNode reports through a registry of formatters keyed by exception
 * type. FormatExceptionChain follows the InnerException chain, asks the registry for the
 * best-matching formatter for each link and adds each result as a child of a given root. BuildDump
 * and its variants put a header above that tree. The simple dump shows only messages, while the
 * developer dump adds stack traces, exception details and facts about the process, machine and
 * user.
 */
using System;
using System.Text;
using System.Management;
using System.Reflection;
using ZalreZo.StaticUtils;
using System.Windows.Forms;
using ZalreZo.Manifests;
using ZalreZo.Win32;
using System.Runtime.InteropServices;
using ZalreZo.Exceptions;
using ZalreZo.Data.Exceptions;
using System.Threading;

namespace ZalreZo.Data
{
    /// <summary>
    /// A registry for exception formatters.
    /// </summary>
    public static class ExceptionFormatterRegistry
    {


        /// <summary>
        /// A formatter may return null to add nothing for that exception.
        /// </summary>
        public delegate StringTreeNode ExceptionFormatter(Exception pException, Boolean aIncludeDevDetails);


        /// <summary>
        /// Filled by the static constructor, which registers the three built-in formatters before
        /// any lookup can run.
        /// </summary>
        private static TypeMatchingDictionary<ExceptionFormatter> sExceptionFormatters;


        static ExceptionFormatterRegistry()
        {
            sExceptionFormatters = new TypeMatchingDictionary<ExceptionFormatter>();

            RegisterFormatter(typeof(Exception), DefaultExceptionFormatter);
            RegisterFormatter(typeof(BaseException), BaseExceptionFormatter);
            RegisterFormatter(typeof(System.Reflection.ReflectionTypeLoadException), ReflectTypeLoadFormatter);
        }


        public static void RegisterFormatter(Type pExceptionType, ExceptionFormatter pFormatter)
        {
            // Registering a type that does not derive from Exception throws.
            if (typeof(Exception).IsAssignableFrom(pExceptionType))
            {
                sExceptionFormatters[pExceptionType] = pFormatter;
            }
            else
            {
                throw new Exception("Need a Exception derived class");
            }
        }


        public static void FormatExceptionChain(Exception pException, StringTreeNode pRoot, Boolean aIncludeDevDetails)
        {
            Exception lException = pException;
            // Each link becomes a sibling under pRoot rather than a nested child, so an exception
            // A wrapping B adds two children, A then B.
            while (lException != null)
            {
                var lFormatter = sExceptionFormatters.GetBestMatch(lException.GetType());
                // A missing formatter or a null result skips this link, but the walk still goes on
                // to the inner exception.
                if (lFormatter != null)
                {
                    var lNode = lFormatter(lException, aIncludeDevDetails);
                    if (lNode != null)
                    {
                        pRoot.Childs.Add(lNode);
                    }
                }
                lException = lException.InnerException;
            }
        }


        public static StringTreeNode DefaultExceptionFormatter(Exception pException, Boolean aIncludeDevDetails)
        {
            var lResult = new StringTreeNode(pException.GetType().Name);
            lResult.Sorted = true;
            lResult.AddTextEntry("Source", pException.Source);
            // Developer mode puts the full ToString text, stack trace included, into Details;
            // otherwise Details holds only the message.
            lResult.Details = aIncludeDevDetails ? pException.ToString() : pException.Message;
            return lResult;
        }


        public static StringTreeNode ReflectTypeLoadFormatter(Exception aException, Boolean aIncludeDevDetails)
        {
            // If anything fails inside, the node is relabeled with the failure text and gets the
            // caught exception's text as its details.
            var lResult = new StringTreeNode();
            try
            {
                var lReflException = aException as ReflectionTypeLoadException;

                lResult.Text = lReflException.GetType().Name;
                // Details always holds the full ToString text, whether or not developer details
                // were requested.
                lResult.Details = lReflException.ToString();
                int lNulls = 0;
                for (int i = 0; i < lReflException.LoaderExceptions.Length; ++i)
                {
                    if (lReflException.LoaderExceptions[i] != null)
                    {
                        // Each loader exception and its inner chain are added as children of this
                        // node through a recursive FormatExceptionChain call.
                        FormatExceptionChain(lReflException.LoaderExceptions[i], lResult, aIncludeDevDetails);
                    }
                }
                foreach (Type lType in lReflException.Types)
                {
                    if (lType == null)
                    {
                        ++lNulls;
                    }
                }
                // Counts the null slots in Types, i.e. types that could not be loaded, so two
                // failed types give "2".
                lResult.AddTextEntry("TypeLoadErrors", "" + lNulls);
            }
            catch (Exception lEx)
            {
                lResult.Text = "Failed to format exception";
                lResult.Details = lEx.ToString();
            }
            return lResult;
        }


        public static StringTreeNode BaseExceptionFormatter(Exception pException, Boolean aIncludeDevDetails)
        {
            var lResult = new StringTreeNode();
            lResult.Text = pException.Message;
            // Without developer details only the message is shown.
            if (!aIncludeDevDetails)
            {
                return lResult;
            }
            // If anything below throws, for example on a null Args array, the text changes to the
            // failure note but the entries already added stay.
            try
            {
                var lBaseException = pException as BaseException;
                lResult.Details = pException.ToString();
                lResult.Sorted = true;
                lResult.AddTextEntry("Source", pException.Source);
                lResult.AddTextEntry("DeveloperDetails", lBaseException.Details);
                lResult.AddTextEntry("MessagePattern", lBaseException.MessagePattern);
                Object[] lArgs = lBaseException.Args;
                lResult.AddTextEntry("ArgumentCount", string.Empty + lArgs.Length);
                for (int i = 0; i < lArgs.Length; ++i)
                {
                    Object obj = lArgs[i];
                    if (obj == null)
                    {
                        lResult.AddTextEntry(string.Format("Arg{0}", i), "<null>");
                    }
                    else
                    {
                        // Each argument is shown with its type, for example Arg0 as "42 (Type:
                        // Int32)".
                        lResult.AddTextEntry(string.Format("Arg{0}", i), string.Format("{0} (Type: {1})", lArgs[i].ToString(), lArgs[i].GetType().Name));
                    }
                }
                lResult.AddTextEntry("Log", lBaseException.Log);
            }
            catch (Exception)
            {
                lResult.Text = "Failed to format exception";
            }
            return lResult;
        }


        public static String BuildDump(Exception aException, String aText, Boolean aDevDetails, params Object[] aArgs)
        {
            if (!aDevDetails)
            {
                return BuildSimpleDump(aException, aText, aArgs);
            }
            return BuildDevDump(aException, aText, aArgs);
        }


        public static String BuildSimpleDump(Exception aException, String aText, params Object[] aArgs)
        {
            return BuildSimpleDump(aException, false, aText, aArgs);
        }


        public static String BuildSimpleDump(Exception aException, bool aCollapseString, String aText, params Object[] aArgs)
        {
            // Without header text the fixed default header is used, and aArgs are formatted into
            // the header. A header that does not format stays raw text followed by one indented
            // line per argument, as in the developer dump.
            String lHeader = aText;
            try
            {
                lHeader = string.Format(aText ?? "Exception catched", aArgs);
            }
            catch (FormatException)
            {
                for (int i = 0; i < aArgs.Length; ++i)
                {
                    lHeader += String.Format("\r\n  {0}: {1}", i, aArgs[i]);
                }
            }
            StringTreeNode lRootNode = new StringTreeNode(lHeader);
            ExceptionFormatterRegistry.FormatExceptionChain(aException, lRootNode, false);
            // With collapsing on and exactly one formatted exception, only the header line is
            // returned and the exception node is left out.
            if (aCollapseString && lRootNode.Childs.Count == 1)
            {
                return lRootNode.Text;
            }
            return StringTreeNode.GetTreeText(lRootNode);
        }


        public static String BuildDevDump(Exception aException, String aText, params Object[] aArgs)
        {
            try
            {
                String lDump = String.Empty;
                try
                {
                    // If the header does not format, for example "{1}" with one argument, it falls
                    // back to the raw text followed by one indented line per argument.
                    lDump = String.Format(aText ?? "Exception catched", aArgs);
                }
                catch (Exception)
                {
                    StringBuilder lSb = new StringBuilder();
                    lSb.AppendLine(aText);
                    for (int i = 0; i < aArgs.Length; ++i)
                    {
                        lSb.AppendFormat("  {0}: {1}\r\n", i, aArgs[i]);
                    }
                    lDump = lSb.ToString();
                }

                var man = ApplicationManifest.Instance;
                // Uses the manifest's display name, or the startup application's name when no
                // manifest instance exists.
                String appName = man != null ? man.DisplayName : FileUtils.GetStartupApplicationName();
                var lAdditionalInfo = new StringTreeNode(appName);
                lAdditionalInfo.AddTextEntry("Username", Environment.UserName);
                lAdditionalInfo.AddTextEntry("MachineName", NetUtils.GetMachineName());
                lAdditionalInfo.AddTextEntry("OS", Environment.OSVersion.VersionString);
                lAdditionalInfo.AddTextEntry("Time", DateTime.Now.ToString("s"));
                lAdditionalInfo.AddTextEntry("Debug-Build", ApplicationManifest.Instance != null ? ApplicationManifest.Instance.IsDebugBuild.ToString() : "<unknown>");
                // A pointer size of 8 bytes means the process runs as 64-bit.
                lAdditionalInfo.AddTextEntry("64-Bit build", (Marshal.SizeOf(typeof(IntPtr)) == 8).ToString());
                lAdditionalInfo.AddTextEntry("64-Bit system", Kernel32.Is64BitOperatingSystem().ToString());
                lAdditionalInfo.AddTextEntry("ThreadName", StringUtils.ThreadIdName(Thread.CurrentThread));
                // The exception chain gets its own node nested inside the information tree.
                var lRootNode = new StringTreeNode("Exception", "");
                lAdditionalInfo.Childs.Add(lRootNode);

                ExceptionFormatterRegistry.FormatExceptionChain(aException, lRootNode, true);

                // The separator line is added only when there is header text to separate from the
                // tree.
                if (lDump.Length > 0)
                {
                    lDump += "\r\n\r\n--------------------\r\n";
                }
                lDump += StringTreeNode.GetTreeText(lAdditionalInfo);
                return lDump;
            }
            catch
            {
                // Any failure while building the report falls back to the exception's own ToString
                // text.
                return aException.ToString();
            }
        }

    }
}
