using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.Users
{
    public class UserDataAccess
    {
        public User GetUser(int userDomainId)
        {
            using (var conn = ConsoleDb.Open())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT UserName FROM Users WHERE UserDomainId = $id";
                cmd.Parameters.AddWithValue("$id", userDomainId);
                var name = (string)cmd.ExecuteScalar();
                return name == null ? null : new User { UserDomainId = userDomainId, UserName = name };
            }
        }
    }
}
