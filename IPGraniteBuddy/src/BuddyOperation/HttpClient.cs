using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BuddyOperation
{
    /// <summary>
    /// Requests to the central management of an IP-Granite system, reached through the tunnel.
    /// </summary>
    /// <remarks>
    /// A failure is a WebException: with a Response when the system answered with an error, without one when it could not be reached.
    /// </remarks>
    internal static class HttpClient
    {
        /// <summary>
        /// 15 s, applied to both GetRequestStream and GetResponse.
        /// </summary>
        private const int RequestTimeout = 15000; // milliseconds

        /// <summary>
        /// Sends a GET request.
        /// </summary>
        /// <returns>the response's body</returns>
        public static Stream GetCommand(Uri uri)
        {
            // The caller must close the returned stream; it is the only handle left on the
            // response.
            return createRequest(uri, "GET").GetResponse().GetResponseStream();
        }

        /// <summary>
        /// Posts a text, such as a certificate's PEM.
        /// </summary>
        /// <returns>the response's body</returns>
        public static Stream PostCommand(Uri uri, string body)
        {
            return post(uri, body, "text/plain");
        }

        /// <summary>
        /// Posts a JSON object.
        /// </summary>
        /// <returns>the response's body</returns>
        public static Stream PostCommand(Uri uri, JObject body)
        {
            return post(uri, body.ToString(Formatting.None), "application/json");
        }

        private static Stream post(Uri uri, string body, string content_type)
        {
            HttpWebRequest request = createRequest(uri, "POST");
            // ContentLength counts bytes, not characters: "ä" is one character but two UTF-8
            // bytes. It must be set before GetRequestStream.
            byte[] data = Encoding.UTF8.GetBytes(body);
            request.ContentType = content_type;
            request.ContentLength = data.Length;
            // The body must be fully written and the stream closed before GetResponse.
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            return request.GetResponse().GetResponseStream();
        }

        // The system is inside the tunnel: no proxy
        private static HttpWebRequest createRequest(Uri uri, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Timeout = RequestTimeout;
            request.Proxy = null;
            return request;
        }
    }
}
