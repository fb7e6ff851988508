/*
 * Entry point of the container audit service. Main sets up logging, parses the command line into
 * static fields, takes an application lock on a separate thread and loads YAML configuration. It
 * then runs one ContainerAudit scan with the chosen mode, limit and skip point. Parsing must come
 * before the console log level and the configuration are chosen, because both read the fields that
 * ParseOptions fills. Any exception is logged as fatal and ends the process with exit code 1.
 */
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using log4net.Core;
using CommandLine;

namespace Dorrevio.Service.ContainerAudit
{
    class Program
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));

        private static Options _mOptions;
        private static string _mConfigName = null;
        private static bool _mVerbose = false;
        private static bool _mDebug = false;
        private static RunMode _mMode = RunMode.INTERACTIVE;
        public static System.Threading.Thread singleton;
        
        private static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;
            _mConfigName = _opts.ConfigName;
            // An explicit --conf path must exist. An empty or absent one falls through to the
            // default config in Main.
            if (!string.IsNullOrEmpty(_mConfigName)
                && !File.Exists(_mConfigName))
            {
                log.Fatal("No such file exists " + _mConfigName);
                Environment.Exit(1);
            }

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // Counts how many mode flags are set. For example, -n -f gives 2 and exits with code
            // 1, while zero or one is accepted.
            int yes_count =
                new[] { _opts.DryRun, _opts.Force, _opts.Interactive }
                            .Where(o => o == true).Count();
            if (yes_count > 1)
            {
                string msg = "Conflicting options. Specify only one"
                             + " of --dryrun, --force, or --interactive."
                             + " --interactive is the default.";
                Console.Error.WriteLine(msg);
                Environment.Exit(1);
            }
            else if (_opts.DryRun)
            {
                _mMode = RunMode.DRYRUN;
            }
            else if (_opts.Interactive)
            {
                _mMode = RunMode.INTERACTIVE;
            }
            else if (_opts.Force)
            {
                _mMode = RunMode.FORCE;
            }
            else
            {
                // No mode flag was given, so the mode falls back to interactive.
                _mMode = RunMode.INTERACTIVE;
            }

            if (_mDebug)
            {
                Console.WriteLine(
                    $"Config Name: {_mConfigName} Verbose: {_mVerbose} Debug: {_mDebug} Mode: {_mMode}");
            }
        }

        private static void ParseError(IEnumerable<CommandLine.Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }
        
        static void ParseArguments(string[] _args)
        {
            _ = Parser.Default.ParseArguments<Options>(_args)
                .WithParsed(ParseOptions)
                .WithNotParsed(ParseError);
        }
        
        static void Main(string[] _args)
        {
            try
            {
                var service_nm = "audit";
                // Logging is initialised before parsing so that ParseOptions can log a fatal
                // missing-config error.
                DorrevioLog.InitLog(DorrevioUtil.GetLogConfig(service_nm));
                ParseArguments(_args);
                // Debug wins over verbose. With neither flag, only warnings and above reach the
                // console.
                DorrevioLog.InitConsole(_mDebug ? Level.Debug : _mVerbose ? Level.Info : Level.Warn);

                singleton = DorrevioUtil.ApplicationLock(service_nm);
                singleton.Start();
                
                // A --conf value is used as given; otherwise the default config for the "audit"
                // service is loaded.
                if (_mConfigName != null)
                    YamlConfManager.LoadYamlConfiguration(_mConfigName);
                else
                    YamlConfManager.LoadYamlConfiguration(
                        DorrevioUtil.GetAppConfig(service_nm));
                log4net.GlobalContext.Properties["_Environment"] =
                                            YamlConfManager.GetScalarValue(
                                                "appSetting", "ApplicationEnv");

                var containerAudit = new ContainerAudit(
                    new Net.Managers.Authentication.AuthenticationManager(),
                    new Net.Managers.ContainerAudit.ContainerAuditManager(
                        new Net.DataAccess.ContainerAudit.ContainerAuditDataAccess()),
                    new Net.Managers.Users.UserManager(
                        new Net.DataAccess.Users.UserDataAccess()));
                containerAudit.RunScan(_mMode, _mOptions.Limit, _mOptions.SkipTo);
            }
            catch (Exception ex)
            {
                log.Fatal("Unexpected Error Occurred !!", ex);
                Environment.Exit(1);
            }
            finally
            {
                // Runs on both success and failure: the release flag is set, then Main waits for
                // the lock thread to end. singleton stays null if setup failed before
                // ApplicationLock returned.
                DorrevioUtil._mSingletonRelease = true;
                if (singleton != null)
                    singleton.Join();
            }
        }
    }
}
