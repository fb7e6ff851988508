using System.IO;
using System.Net;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    public static class GallerelApi
    {
        public static HttpWebResponse Send(string method, string url, string token, string json = null)
        {
            var req = WebRequest.CreateHttp(url);
            req.Method = method;
            if (token != null)
                req.Headers["X-Auth-Token"] = token;
            if (json != null)
            {
                req.ContentType = "application/json";
                using (var writer = new StreamWriter(req.GetRequestStream()))
                    writer.Write(json);
            }
            return (HttpWebResponse)req.GetResponse();
        }
    }
}
