using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using CommandLine;

namespace Dorrevio.Net.Utility
{
    public enum RunMode { INTERACTIVE, DRYRUN, FORCE }

    public sealed class ScopeLog : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _mCaller;

        public ScopeLog([CallerMemberName] string caller = "")
        {
            _mCaller = caller;
            log.Debug("Entering " + _mCaller);
        }

        public void Dispose()
        {
            log.Debug("Leaving " + _mCaller);
        }
    }

    public static class DorrevioUtil
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DorrevioUtil));

        public static volatile bool _mSingletonRelease = false;

        public static bool confirm(string prompt)
        {
            Console.Write(prompt + " [y/N] ");
            string answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes";
        }

        public static void ParseError(IEnumerable<Error> errs)
        {
            Environment.Exit(errs.IsHelp() || errs.IsVersion() ? 0 : 1);
        }

        public static string GetAppConfig(string service)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".config", "cbu", "containeraudit.yaml");
        }

        public static string GetLogConfig(string service)
        {
            return Path.Combine(AppContext.BaseDirectory, service + ".log4net.config");
        }

        public static Thread ApplicationLock(string service)
        {
            return new Thread(() =>
            {
                using (var mutex = new Mutex(false, @"Global\dorrevio." + service))
                {
                    bool owned;
                    try
                    {
                        owned = mutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        owned = true;
                    }
                    if (!owned)
                    {
                        log.Fatal(service + " is already running");
                        Environment.Exit(1);
                    }
                    while (!_mSingletonRelease)
                        Thread.Sleep(100);
                    mutex.ReleaseMutex();
                }
            });
        }
    }
}
