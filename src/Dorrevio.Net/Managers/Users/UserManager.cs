/*
 * Passes user lookups straight through to UserDataAccess. There is no caching, so each call
 * queries the database again through ConsoleDb.
 */
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Managers.Users
{
    public interface IUserManager
    {
        User GetUser(int userDomainId);
    }

    public class UserManager : IUserManager
    {
        private readonly UserDataAccess _dataAccess;

        public UserManager(UserDataAccess dataAccess)
        {
            _dataAccess = dataAccess;
        }

        public User GetUser(int userDomainId) => _dataAccess.GetUser(userDomainId);
    }
}
