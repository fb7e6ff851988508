/*
 * Holds sign-in input and results. A default LoginDetails, as returned after a 401, has
 * IsAuthenticated false and a null AuthToken.
 */
namespace Dorrevio.Net.Models.Security.Authentication
{
    public class AppUserCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class LoginDetails
    {
        public bool IsAuthenticated { get; set; }
        public bool HasAdminRole { get; set; }
        public string AuthToken { get; set; }
        public string KeystoneUserId { get; set; }
    }
}
