using System;
using System.Net;

namespace Dorrevio.Net.Utility
{
    public static class ExceptionExtensions
    {
        public static Exception Unwrapped(this Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        public static HttpStatusCode? RespCode(this Exception ex)
        {
            return ((ex.Unwrapped() as WebException)?.Response as HttpWebResponse)?.StatusCode;
        }

        public static string Summary(this WebException ex)
        {
            if (ex.Response is not HttpWebResponse resp)
                return ex.Message;
            return $"{(int)resp.StatusCode} {resp.StatusCode}: {resp.Method} {resp.ResponseUri}";
        }
    }
}
