/*
 * Signs in against CloudAuth in two steps. First comes a password login whose token is kept as the
 * service token. Then come impersonation logins that present that kept token. Each successful
 * login overwrites the static CurrentLogin, which ContainerAuditManager uses for its HEAD
 * requests, so the most recent login decides which account is queried. The password overload must
 * run first on the same instance, or impersonation is sent with no token.
 */
using System.Net;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthenticationManager : IAuthenticationManager
    {
        /// <summary>
        /// This is static, so it is shared by every instance and every caller in the process.
        /// </summary>
        public static LoginDetails CurrentLogin { get; private set; }

        private string _mServiceToken;

        public LoginDetails Authenticate(AppUserCredentials credentials)
        {
            try
            {
                CurrentLogin = CloudAuth_v2_0.GetToken(null, new
                {
                    passwordCredentials = new { username = credentials.Username, password = credentials.Password },
                });
                // The service token is kept separately because later impersonations replace
                // CurrentLogin.
                _mServiceToken = CurrentLogin.AuthToken;
                return CurrentLogin;
            }
            catch (WebException ex) when (ex.RespCode() == HttpStatusCode.Unauthorized)
            {
                // A 401 returns a default LoginDetails with IsAuthenticated false. Any other
                // failure propagates.
                return new LoginDetails();
            }
        }

        public LoginDetails Authenticate(string username)
        {
            try
            {
                // On a 404 the method returns null and CurrentLogin keeps the previous login.
                // RespCode checks only the innermost exception.
                return CurrentLogin = CloudAuth_v2_0.GetToken(
                    _mServiceToken, new { impersonation = new { username } });
            }
            catch (WebException ex) when (ex.RespCode() == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
