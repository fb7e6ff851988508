/*
 * Plain data holders. MachineAgent carries an agent row plus the counts filled in after the HEAD
 * request, and User pairs a domain id with a name.
 */
namespace Dorrevio.Net.Models
{
    public class MachineAgent
    {
        public int ID { get; set; }
        public int UserDomainId { get; set; }
        public int CloudAccountId { get; set; }
        public string ContainerName { get; set; }
        public long TotalObjectsInVolume { get; set; }
        public long TotalStorage { get; set; }
    }

    public class User
    {
        public int UserDomainId { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// For example, a user named alice with domain id 1 prints as "alice (1)".
        /// </summary>
        public override string ToString() => $"{UserName} ({UserDomainId})";
    }
}
