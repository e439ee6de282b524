using System.IO;
using System.Net;

namespace Eve.Uebertragung.Vb
{
    public static class HttpVersand
    {
        /// <summary>
        /// The text for a failed HTTP transfer: the status, and the server's answer when it sent one.
        /// </summary>
        public static string GetMsgFromWebException(WebException ex)
        {
            if (ex.Response is HttpWebResponse response)
            {
                string body;
                using (var reader = new StreamReader(response.GetResponseStream()))
                    body = reader.ReadToEnd();
                var status = $"HTTP {(int)response.StatusCode} {response.StatusDescription}";
                return string.IsNullOrWhiteSpace(body) ? status : status + ": " + body;
            }

            return $"{ex.Status}: {ex.Message}";
        }
    }
}
