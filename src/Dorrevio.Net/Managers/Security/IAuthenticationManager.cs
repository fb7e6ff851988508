/*
 * Declares two sign-in forms: by username and password, or by username alone for impersonation.
 */
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.Managers.Security
{
    public interface IAuthenticationManager
    {
        LoginDetails Authenticate(AppUserCredentials credentials);
        LoginDetails Authenticate(string username);
    }
}
