/*
 * Builds a User from the given domain id and the UserName found in the Users table. The id is
 * copied from the argument, not read back from the table.
 */
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.Users
{
    public class UserDataAccess
    {
        public User GetUser(int userDomainId)
        {
            // When no row matches, ExecuteScalar returns null, so UserName ends up null and no
            // exception is thrown.
            return new User
            {
                UserDomainId = userDomainId,
                UserName = (string)ConsoleDb.Run("SELECT UserName FROM Users WHERE UserDomainId = $0",
                    cmd => cmd.ExecuteScalar(), userDomainId),
            };
        }
    }
}
