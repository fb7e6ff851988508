/*
 * Command-line options that the CommandLine library parses from these attributes. Program copies
 * them into static fields and picks one run mode from --dryrun, --force and --interactive.
 */
using CommandLine;

namespace Dorrevio.Service.ContainerAudit
{
    class Options
    {
        /// <summary>
        /// Null when the flag is absent. It is passed as-is, along with Limit, to
        /// ContainerAudit.RunScan.
        /// </summary>
        [Option('S', "skip-to", Required = false,
            HelpText = "Skip everything up to a given agent id, e.g. for testing")]
        public int? SkipTo { get; set; }

        [Option('L', "limit", Required = false,
            HelpText = "Process at most N items")]
        public int? Limit { get; set; }

        [Option('c', "conf", Required = false, HelpText = "Configuration file path (default ~/.config/cbu/containeraudit.yaml).")]
        public string ConfigName { get; set; }

        /// <summary>
        /// Defaults to false here. Program still falls back to interactive mode when none of the
        /// three mode flags is given, and exits if more than one is set.
        /// </summary>
        [Option('i', "interactive", Default=false, Required = false,
                 HelpText = "Prompt before running. This is the default.")]
        public bool Interactive { get; set; }

        [Option('n', "dryrun", Default=false, Required = false,
                HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }

        [Option('f', "force", Required = false, Default=false,
                HelpText = "Don't prompt for confirmation")]
        public bool Force { get; set; }

        [Option('v', "verbose", Default=false, Required = false, HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }

        [Option('D', "debug", Default=false, Required = false, HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }
    }
}
