using System;
using System.Collections.Generic;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.ContainerAudit
{
    public class ContainerAuditDataAccess
    {
        public List<MachineAgent> GetMachineAgentsNotDeleted()
        {
            var agents = new List<MachineAgent>();
            using (var conn = ConsoleDb.Open())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT ID, UserDomainId, CloudAccountId, ContainerName "
                                  + "FROM MachineAgents WHERE IsDeleted = 0";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        agents.Add(new MachineAgent
                        {
                            ID = reader.GetInt32(0),
                            UserDomainId = reader.GetInt32(1),
                            CloudAccountId = reader.GetInt32(2),
                            ContainerName = reader.GetString(3),
                        });
            }
            return agents;
        }

        public void InsertContainerSnapshot(MachineAgent agent)
        {
            using (var conn = ConsoleDb.Open())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO ContainerSnapshots VALUES ($id, $objects, $bytes, $at)";
                cmd.Parameters.AddWithValue("$id", agent.ID);
                cmd.Parameters.AddWithValue("$objects", agent.TotalObjectsInVolume);
                cmd.Parameters.AddWithValue("$bytes", agent.TotalStorage);
                cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
