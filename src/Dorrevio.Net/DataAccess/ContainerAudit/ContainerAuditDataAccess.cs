/*
 * Lists the machine agents not flagged as deleted and writes usage snapshots. Every query goes
 * through ConsoleDb.Run, so each call opens and closes its own connection. The snapshot insert
 * reads the counts that the caller has already placed on the agent.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.ContainerAudit
{
    public class ContainerAuditDataAccess
    {
        public List<MachineAgent> GetMachineAgentsNotDeleted()
        {
            return ConsoleDb.Run("SELECT ID, UserDomainId, CloudAccountId, ContainerName "
                                 + "FROM MachineAgents WHERE IsDeleted = 0", cmd =>
            {
                var agents = new List<MachineAgent>();
                // The list is filled inside the callback because the connection closes once Run
                // returns. Columns are read by position, so the getters must stay in the SELECT's
                // column order.
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        agents.Add(new MachineAgent
                        {
                            ID = reader.GetInt32(0),
                            UserDomainId = reader.GetInt32(1),
                            CloudAccountId = reader.GetInt32(2),
                            ContainerName = reader.GetString(3),
                        });
                return agents;
            });
        }

        public void InsertContainerSnapshot(MachineAgent agent)
        {
            // With no column list, the four values must match the table's column order: agent ID,
            // object count, byte count, then a UTC time as ISO 8601 round-trip text.
            ConsoleDb.Run("INSERT INTO ContainerSnapshots VALUES ($0, $1, $2, $3)", cmd => cmd.ExecuteNonQuery(),
                agent.ID, agent.TotalObjectsInVolume, agent.TotalStorage, DateTime.UtcNow.ToString("o"));
        }
    }
}
