/*
 * Extension helpers for the container audit: a compact text label for a machine agent, and a check
 * that sorts an exception into authentication or account failures.
 */
using System;
using System.Linq;
using System.Net;
using Dorrevio.Net.Utility;

using MA = Dorrevio.Net.Models.MachineAgent;

namespace Dorrevio.Service.ContainerAudit
{
    internal static class Extensions
    {
        private const HttpStatusCode AccountProblem = (HttpStatusCode)497;

        /// Something sparse that identifies the agent
        public static string TodoDesc(this MA agent, bool with_stats = false)
        {
            int id = agent.ID;
            int actid = agent.CloudAccountId;
            // Keeps only the text after the last underscore. For example, "vol_ab_c7" gives "c7",
            // and a name with no underscore is kept whole.
            string ctnr_id =
                agent.ContainerName.Split("_").Last();
            long n_files = agent.TotalObjectsInVolume;
            long nbytes = agent.TotalStorage;
            string rv = $"{actid}::{id}::{ctnr_id}";
            if (with_stats)
                rv += $" ({n_files} objects, {nbytes} bytes)";
            return rv;
        }
        
        public static bool IsAuthErr(this Exception ex)
        {
            var code = ex.RespCode();
            // True when the unwrapped exception is an AuthenticationException, or when the
            // response code is 401, 403 or AccountProblem.
            return ex.Unwrapped()
                is System.Security.Authentication.AuthenticationException
                || code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                                 or AccountProblem;
        }
    }
}
