/*
 * Supplies the process-level plumbing for the audit command: locating config and log settings,
 * logging and prompting, ensuring only one copy runs, and reading settings and HTTP failures. The
 * YAML root is static state that must be loaded before any AppSetting lookup. The single-instance
 * mutex lives on its own thread, which holds it until _mSingletonRelease is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using CommandLine;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
    public enum RunMode { INTERACTIVE, DRYRUN, FORCE }

    /// <summary>
    /// Used in a using block, this logs "Entering" on construction and "Leaving" on dispose. The
    /// compiler fills in the calling member's name.
    /// </summary>
    public sealed class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _mCaller;

        public ScopeLog([CallerMemberName] string caller = "") => log.Debug("Entering " + (_mCaller = caller));

        public void Dispose() => log.Debug("Leaving " + _mCaller);
    }

    public static class DorrevioUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioUtil));

        /// <summary>
        /// Volatile so the lock thread's polling loop sees a write made by another thread.
        /// </summary>
        public static volatile bool _mSingletonRelease;

        public static bool confirm(string prompt)
        {
            Console.Write(prompt + " [y/N] ");
            // At end of input ReadLine gives null and the answer is false. Case and surrounding
            // spaces are ignored, so " Y " counts as yes.
            string answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes";
        }

        public static void ParseError(IEnumerable<Error> errs)
        {
            // A help or version request exits with 0; any other parse error exits with 1.
            Environment.Exit(errs.IsHelp() || errs.IsVersion() ? 0 : 1);
        }

        /// <summary>
        /// Resolves to .config/cbu/containeraudit.yaml under the user profile folder, which on Unix
        /// follows HOME.
        /// </summary>
        public static string GetAppConfig(string service) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cbu", "containeraudit.yaml");

        /// <summary>
        /// Looks for &lt;service&gt;.log4net.config beside the application's binaries.
        /// </summary>
        public static string GetLogConfig(string service) => Path.Combine(AppContext.BaseDirectory, service + ".log4net.config");

        /// <summary>
        /// Returns a thread that has not been started; the caller must start it and later set
        /// _mSingletonRelease.
        /// </summary>
        public static Thread ApplicationLock(string service)
        {
            return new Thread(() =>
            {
                using (var mutex = new Mutex(false, @"Global\dorrevio." + service))
                {
                    // WaitOne(0) tries the mutex without waiting. If another process holds it, the
                    // whole process logs a fatal message and exits with 1.
                    if (!mutex.WaitOne(0))
                    {
                        log.Fatal(service + " is already running");
                        Environment.Exit(1);
                    }
                    // The wait stays on this thread because a mutex must be released by the thread
                    // that acquired it. The flag is polled every 100 ms.
                    while (!_mSingletonRelease)
                        Thread.Sleep(100);
                    mutex.ReleaseMutex();
                }
            });
        }
    }

    public static class DorrevioLog
    {
        public static void InitLog(string path)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(path));
        }

        /// <summary>
        /// Changes only console appenders, so file appenders keep their own thresholds. Call this
        /// after InitLog so the appenders already exist.
        /// </summary>
        public static void InitConsole(Level level)
        {
            foreach (var appender in LogManager.GetRepository(Assembly.GetEntryAssembly())
                         .GetAppenders().OfType<ConsoleAppender>())
                appender.Threshold = level;
        }
    }

    public static class YamlConfManager
    {
        private static YamlMappingNode _mRoot;

        /// <summary>
        /// Only the first YAML document is used, and its root must be a mapping or the cast throws.
        /// </summary>
        public static void LoadYamlConfiguration(string path)
        {
            var yaml = new YamlStream();
            using (var reader = File.OpenText(path))
                yaml.Load(reader);
            _mRoot = (YamlMappingNode)yaml.Documents[0].RootNode;
        }

        /// <summary>
        /// This is a two-level lookup, section then key. For example, ("appSetting",
        /// "MANAGEMENT_CONSOLE_db") yields the connection string. A non-scalar value makes the cast
        /// throw.
        /// </summary>
        public static string GetScalarValue(string section, string key) =>
            ((YamlScalarNode)((YamlMappingNode)_mRoot[section])[key]).Value;
    }

    public static class ExceptionExtensions
    {
        public static Exception Unwrapped(this Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        /// <summary>
        /// Looks only at the innermost exception. The result is null unless that exception is a
        /// WebException carrying an HTTP response, such as a protocol error with a status.
        /// </summary>
        public static HttpStatusCode? RespCode(this Exception ex) =>
            ((ex.Unwrapped() as WebException)?.Response as HttpWebResponse)?.StatusCode;

        public static string Summary(this WebException ex)
        {
            var resp = (HttpWebResponse)ex.Response;
            return $"{(int)resp.StatusCode} {resp.StatusCode}: {resp.Method} {resp.ResponseUri}";
        }
    }
}
