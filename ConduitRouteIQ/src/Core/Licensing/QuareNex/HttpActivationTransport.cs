using System;
using System.IO;
using System.Net;
using System.Text;

namespace ConduitRouteIQ.Core.Licensing.QuareNex
{
    /// <summary>
    /// What came back from one request to the license server: the HTTP status and body, or
    /// <see cref="CouldNotReach"/> with the reason when no answer arrived (no network, refused
    /// connection, timeout, bad address).
    /// </summary>
    public sealed class TransportResult
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }
        public bool CouldNotReach { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// <see cref="IActivationTransport"/> over <see cref="HttpWebRequest"/>: sends the JSON body
    /// and returns the status and body of any HTTP answer, error statuses included.
    /// </summary>
    public sealed class HttpActivationTransport : IActivationTransport
    {
        public TransportResult Send(string httpMethod, string url, string jsonBody, int timeoutMs)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = httpMethod;
                request.Timeout = timeoutMs;
                // Timeout limits GetResponse and GetRequestStream, and ReadWriteTimeout limits the
                // stream reads and writes, so a stalled body also ends within timeoutMs.
                request.ReadWriteTimeout = timeoutMs;
                request.Accept = "application/json";
                if (jsonBody != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentType = "application/json; charset=utf-8";
                    // Counted in UTF-8 bytes, not characters: "é" is 1 character but 2 bytes.
                    request.ContentLength = bytes.Length;
                    using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                }

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)ex.Response;
                }

                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return new TransportResult { StatusCode = (int)response.StatusCode, Body = reader.ReadToEnd() };
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed URL, ends here, so Send does not throw.
                return new TransportResult { CouldNotReach = true, Error = ex.Message };
            }
        }
    }
}
