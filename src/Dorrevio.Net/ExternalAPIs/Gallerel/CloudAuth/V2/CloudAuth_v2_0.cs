/*
 * Talks JSON over HTTP to the identity service whose base URL is in settings. Send is the shared
 * request helper and is also used for the container HEAD elsewhere. GetToken posts an auth block
 * to /tokens and turns the access reply into a LoginDetails. GetUserAdmin returns the first admin
 * listed for a user. Error statuses reach callers as WebException from GetResponse.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{
    public class GallerelUser
    {
        public string username { get; set; }
    }

    public static class CloudAuth_v2_0
    {
        /// <summary>
        /// The URL is read from configuration on every use, so the YAML must be loaded before any
        /// call.
        /// </summary>
        private static string Url => AppSetting.Settings[WEBSITE_SETTING.GALLEREL_cloudauth_url.ToString()];

        public static HttpWebResponse Send(string method, string url, string token, string json = null)
        {
            var req = WebRequest.CreateHttp(url);
            req.Method = method;
            if (token != null)
                req.Headers["X-Auth-Token"] = token;
            if (json != null)
            {
                req.ContentType = "application/json";
                // The body must be written, and the writer disposed to close the request stream,
                // before GetResponse sends the request.
                using (var writer = new StreamWriter(req.GetRequestStream()))
                    writer.Write(json);
            }
            // HttpWebRequest throws WebException for 4xx and 5xx statuses, so a returned response
            // is a success. The caller must dispose it.
            return (HttpWebResponse)req.GetResponse();
        }

        public static LoginDetails GetToken(string token, object auth)
        {
            // Serializes to {"auth": …}, where the inner shape is whatever the caller passes, such
            // as passwordCredentials or impersonation.
            using (var resp = Send("POST", Url + "/tokens", token, JsonSerializer.Serialize(new { auth })))
            {
                var access = JsonNode.Parse(resp.GetResponseStream())["access"];
                // IsAuthenticated is set to true without checking because any failed login already
                // threw. HasAdminRole is true if any role is named identity:user-admin.
                return new LoginDetails
                {
                    IsAuthenticated = true,
                    AuthToken = (string)access["token"]["id"],
                    KeystoneUserId = (string)access["user"]["id"],
                    HasAdminRole = access["user"]["roles"].AsArray()
                        .Any(role => (string)role["name"] == "identity:user-admin"),
                };
            }
        }

        public static GallerelUser GetUserAdmin(string token, string userId)
        {
            // Only the first entry is used. An empty users array makes the [0] index throw.
            using (var resp = Send("GET", $"{Url}/users/{userId}/admins", token))
                return new GallerelUser
                {
                    username = (string)JsonNode.Parse(resp.GetResponseStream())["users"][0]["username"],
                };
        }
    }
}
