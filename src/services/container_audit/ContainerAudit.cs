using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Dorrevio.Net.Utility;

using Util = Dorrevio.Net.Utility;
using AuthN = Dorrevio.Net.Managers.Security.IAuthenticationManager;
using CA = Dorrevio.Net.Managers.ContainerAudit.IContainerAuditManager;
using UserM = Dorrevio.Net.Managers.Users.IUserManager;

using MA = Dorrevio.Net.Models.MachineAgent;

namespace Dorrevio.Service.ContainerAudit
{
    public class ContainerAudit
    {
        private AuthN _authenticationManager;
        private CA _containerAuditManager;
        private UserM _userManager;

        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(typeof(ContainerAudit));

        public ContainerAudit(
            AuthN authenticationManager, CA containerAuditManager, UserM userManager)
        {
            _authenticationManager = authenticationManager;
            _containerAuditManager = containerAuditManager;
            _userManager = userManager;
        }

        /// Run the daemon.
        public void RunScan(
            Util.RunMode mode=Util.RunMode.INTERACTIVE, int? limit=null, int? skip_to=null)
        {
            using (new Util.ScopeLog())
            {
                AuthenticateServiceUser();

                log.Debug($"Executing in mode: {mode}");

                log.Info("Gathering list of active agents");
                // Agents are ordered by UserDomainId, then everything before the agent whose ID
                // equals skip_to is dropped, and that agent is kept. With no skip_to the predicate
                // compares an ID with itself, so nothing is skipped. An unmatched skip_to, or a
                // limit of zero or less, yields no agents. The query is deferred, so Count() and
                // the foreach each enumerate it.
                IEnumerable<MA> MAs =
                    _containerAuditManager.GetMachineAgentsNotDeleted().OrderBy(
                        m => m.UserDomainId).SkipWhile(a => a.ID != (skip_to ?? a.ID)).Take(
                            limit ?? Int32.MaxValue);

                int count = MAs.Count();
                // An empty selection is fatal and ends the process with exit code 1 before any
                // prompt.
                if (MAs == null || count == 0)
                {
                    log.Fatal("No agents found; something is probably wrong. "
                              + "Try with --debug.");
                    Environment.Exit(1);
                }
                log.Info($"Processing {count} agents");

                CheckPrompt(mode, count);

                // Zero means no account has been authenticated yet. Re-authentication happens
                // whenever consecutive agents differ in CloudAccountId, and the order is by
                // UserDomainId.
                int last_acct_id = 0;
                // Holds accounts that hit an auth error. All later agents of such an account are
                // skipped, so an account is never added twice.
                List<int> blacklist = new List<int>();
                int seen = 0;
                foreach (MA agent in MAs)
                {
                    seen++;
                    string desc = agent.TodoDesc();
                    string prefix = $"({seen}/{count})";
                    string phrase =
                        "recording snapshot of container: " + desc;

                    if (blacklist.Contains(agent.CloudAccountId))
                    {
                        log.Error(prefix + " skipping " + desc
                                  + " (account failed auth)");
                        continue;
                    }

                    try
                    {
                        if (agent.CloudAccountId != last_acct_id)
                        {
                            AuthenticateUser(agent.UserDomainId);
                            // This is set only after AuthenticateUser returns. A failed login
                            // throws first, so the next agent of that account is not treated as
                            // already authenticated.
                            last_acct_id = agent.CloudAccountId;
                        }

                        // Dry runs still authenticate each account, so auth failures are reported
                        // and blacklisted without recording anything.
                        if (mode == Util.RunMode.DRYRUN)
                        {
                            log.Info(prefix + " (not) " + phrase + " (dry run)");
                            continue;
                        }

                        log.Debug(prefix + " " + phrase);
                        _containerAuditManager.RecordContainerSnapshot(agent);

                        // The stats are read after recording. If recording throws, the catch below
                        // logs the plain description.
                        desc = agent.TodoDesc(with_stats: true);
                        log.Info(prefix + " recorded snapshot of " + desc);
                    }
                    catch (Exception ex) when (ex.IsAuthErr())
                    {
                        Exception ue = ex.Unwrapped();
                        // The outer message is logged at debug only when it wraps a different
                        // exception.
                        if (ex != ue)
                            log.Debug(ex.Message);
                        string msg =
                            (ue as WebException)?.Summary() ?? ue.Message;
                        log.Error($"{prefix} failed to record snapshot "
                                  + $"for {desc} ({msg})");
                        blacklist.Add(agent.CloudAccountId);
                    }
                }

                // This is reached even when some agents were skipped or failed auth.
                if (mode == Util.RunMode.DRYRUN)
                {
                    log.Info("Container snapshots (not) processed "
                             + "successfully (dry run)");
                    return;
                }

                log.Info("Container snapshots processed successfully.");
            }
        }

        /// <summary>
        /// Runs before agents are listed. A rejected login exits with code 1.
        /// </summary>
        private void AuthenticateServiceUser()
        {
            log.Debug("Authenticating Container Audit service user...");
            var credentials = new Dorrevio.Net.Models.Security.Authentication.AppUserCredentials
            {
                Username = Dorrevio.Net.Settings.AppSetting.Settings[
                    Dorrevio.Net.Settings.WEBSITE_SETTING.MANAGEMENT_CONSOLE_container_audit_svc_user.ToString()],
                Password = Dorrevio.Net.Settings.AppSetting.Settings[
                    Dorrevio.Net.Settings.WEBSITE_SETTING.MANAGEMENT_CONSOLE_container_audit_svc_pwd.ToString()],
            };
            var loggedIn = _authenticationManager.Authenticate(credentials);
            if (loggedIn.IsAuthenticated)
            {
                log.Debug("Successfully authenticated as service user "
                          + credentials.Username);
                return;
            }
            else
            {
                log.Fatal("Failed to authenticate as service user "
                          + credentials.Username);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Only INTERACTIVE prompts; DRYRUN and FORCE continue. Declining exits with code 1.
        /// </summary>
        private void CheckPrompt(Util.RunMode mode, int count)
        {
            if (mode == Util.RunMode.INTERACTIVE)
            {
                if (Util.DorrevioUtil.confirm($"Found {count} agent(s) for recording container snapshots. Queue agents ?"))
                {
                    log.Debug("Continuing per user confirmation");
                    return;
                }
                string msg = "User didn't confirm; aborting";
                log.Info(msg);
                Console.Error.WriteLine(msg);
                Environment.Exit(1);
            }
        }

        /// Authenticate as the specified user.
        private void AuthenticateUser(int userDomainId)
        {
            // Throws AuthenticationException on failure, which IsAuthErr matches, so the caller
            // blacklists the account.
            using (new Util.ScopeLog())
            {
                log.Debug(string.Format("Authenticating UserDomainId: {0}", userDomainId));
                Dorrevio.Net.Models.User user = _userManager.GetUser(userDomainId);
                var ld = _authenticationManager.Authenticate(user.UserName);
                // A login without the admin role is replaced by a login as the account's admin
                // user, looked up with the first login's token.
                if (ld != null && !ld.HasAdminRole)
                {
                    var userAdmin = Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
                        .V2.CloudAuth_v2_0.GetUserAdmin(ld.AuthToken, ld.KeystoneUserId);
                    ld = _authenticationManager.Authenticate(userAdmin.username);
                }

                if (ld != null && ld.IsAuthenticated)
                    log.Debug($"successfully authed {user}");
                else
                    throw new AuthenticationException($"Couldn't auth {user}");
            }
        }

    }
}
