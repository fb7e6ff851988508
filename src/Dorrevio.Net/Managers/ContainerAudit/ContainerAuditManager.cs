/*
 * Records one agent's container usage. It sends a HEAD request to the cloud files endpoint, copies
 * the object and byte counts into the agent, then inserts a snapshot row. The token comes from
 * AuthenticationManager.CurrentLogin, so a login must already have happened, and the last login
 * decides which account answers.
 */
using System.Collections.Generic;
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.Managers.ContainerAudit
{
    public interface IContainerAuditManager
    {
        List<MachineAgent> GetMachineAgentsNotDeleted();
        void RecordContainerSnapshot(MachineAgent agent);
    }

    public class ContainerAuditManager : IContainerAuditManager
    {
        private readonly ContainerAuditDataAccess _dataAccess;

        public ContainerAuditManager(ContainerAuditDataAccess dataAccess)
        {
            _dataAccess = dataAccess;
        }

        public List<MachineAgent> GetMachineAgentsNotDeleted() => _dataAccess.GetMachineAgentsNotDeleted();

        public void RecordContainerSnapshot(MachineAgent agent)
        {
            // The URL has the form base/{CloudAccountId}/{ContainerName}; for example, account
            // 1001 and container a_ctnA give …/1001/a_ctnA.
            string url = AppSetting.Settings[WEBSITE_SETTING.GALLEREL_cloudfiles_url.ToString()]
                         + $"/{agent.CloudAccountId}/{agent.ContainerName}";
            // A failing status throws here, before anything is stored, so a failed agent gets no
            // snapshot row.
            using (var resp = CloudAuth_v2_0.Send("HEAD", url, AuthenticationManager.CurrentLogin.AuthToken))
            {
                // If a header is missing, long.Parse receives null and throws.
                agent.TotalObjectsInVolume = long.Parse(resp.Headers["X-Container-Object-Count"]);
                agent.TotalStorage = long.Parse(resp.Headers["X-Container-Bytes-Used"]);
            }
            // The agent is updated in place, so the caller also sees the counts.
            _dataAccess.InsertContainerSnapshot(agent);
        }
    }
}
