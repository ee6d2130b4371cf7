using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// The library's HTTP client: a connect test, GET into memory or a file, and POST of bytes.
    /// Errors become <see cref="NetworkCommunicationException"/> (no response) or
    /// <see cref="HttpException"/> (an error status, a short body, an unexpected content type).
    /// </summary>
    internal class HttpClientBase
    {
        private readonly string mUserAgent;
        /// <summary>
        /// The timeout of each request and of each read.
        /// </summary>
        private const int TIMEOUT_MILLISECONDS = 100000;

        /// <summary>
        /// Creates a client that sends the given user agent.
        /// </summary>
        public HttpClientBase(string userAgent)
        {
            mUserAgent = userAgent;
        }

        /// <summary>
        /// Tests whether a TCP connection to the URI's host and port opens within the timeout.
        /// </summary>
        /// <returns>True when it connects; false on failure or timeout.</returns>
        public virtual bool CanConnect(Uri uri, int timeoutMilliseconds)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(uri.Host, uri.Port, null, null);
                    if (false == result.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
                        return false;
                    client.EndConnect(result);
                    return client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// GETs a URI into memory.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="expectedContentType">The media type the response must have (e.g.
        /// "application/xml"), or null to accept any.</param>
        /// <returns>The response body.</returns>
        public virtual byte[] DownloadData(Uri uri, string expectedContentType)
        {
            WebHeaderCollection responseHeaders;
            return DownloadData(uri, expectedContentType, out responseHeaders);
        }

        /// <summary>
        /// GETs a URI into memory and gives the response headers.
        /// </summary>
        public virtual byte[] DownloadData(Uri uri, string expectedContentType, out WebHeaderCollection responseHeaders)
        {
            using (MemoryStream body = new MemoryStream())
            {
                Receive(CreateRequest(uri, "GET"), expectedContentType, body, null, out responseHeaders);
                return body.ToArray();
            }
        }

        /// <summary>
        /// GETs a URI into a file, which is deleted again when the download fails or is canceled.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="localFileName">The file to write (replaced when it exists).</param>
        /// <param name="progress">Called after each block with the bytes received so far and the
        /// total (-1 when unknown); returning false cancels the download. May be null.</param>
        /// <returns>True when the file is complete, false when canceled.</returns>
        public virtual bool DownloadFile(Uri uri, string localFileName, Func<long, long, bool> progress)
        {
            bool completed = false;
            try
            {
                using (FileStream file = new FileStream(localFileName, FileMode.Create, FileAccess.Write))
                {
                    WebHeaderCollection responseHeaders;
                    completed = Receive(CreateRequest(uri, "GET"), null, file, progress, out responseHeaders);
                }
            }
            finally
            {
                if (false == completed)
                    File.Delete(localFileName);
            }
            return completed;
        }

        /// <summary>
        /// POSTs bytes to a URI.
        /// </summary>
        /// <returns>The response body.</returns>
        public virtual byte[] UploadData(Uri uri, byte[] data, string contentType)
        {
            HttpWebRequest request = CreateRequest(uri, "POST");
            request.ContentType = contentType;
            request.ContentLength = data.Length;
            try
            {
                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);
            }
            catch (WebException ex)
            {
                throw Translate(ex, uri);
            }
            catch (IOException ex)
            {
                throw new NetworkCommunicationException("Failed to send to " + uri + ": " + ex.Message, ex);
            }
            using (MemoryStream body = new MemoryStream())
            {
                WebHeaderCollection responseHeaders;
                Receive(request, null, body, null, out responseHeaders);
                return body.ToArray();
            }
        }

        private HttpWebRequest CreateRequest(Uri uri, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.UserAgent = mUserAgent;
            request.Timeout = TIMEOUT_MILLISECONDS;
            request.ReadWriteTimeout = TIMEOUT_MILLISECONDS;
            return request;
        }

        /// <summary>
        /// Gets the response and copies its body to the target, checking its content type and
        /// length. Returns false when the progress callback cancels.
        /// </summary>
        private static bool Receive(HttpWebRequest request, string expectedContentType, Stream target,
            Func<long, long, bool> progress, out WebHeaderCollection responseHeaders)
        {
            Uri uri = request.RequestUri;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                throw Translate(ex, uri);
            }
            using (response)
            {
                responseHeaders = response.Headers;
                string contentType = response.ContentType ?? "";
                if (expectedContentType != null
                    && false == contentType.StartsWith(expectedContentType, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnexpectedContentException(string.Format(
                        "{0} answered '{1}' where '{2}' was expected.", uri, contentType, expectedContentType));
                }
                long expected = response.ContentLength;
                long received = 0;
                try
                {
                    using (Stream body = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[65536];
                        int count;
                        while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            target.Write(buffer, 0, count);
                            received += count;
                            if (progress != null && false == progress(received, expected))
                            {
                                request.Abort();
                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is WebException)
                {
                    if (expected < 0 || received >= expected)
                        throw new NetworkCommunicationException("Failed to read from " + uri + ": " + ex.Message, ex);
                    throw new ContentLengthMismatchException(string.Format(
                        "{0}: received {1} of {2} bytes.", uri, received, expected), ex);
                }
                if (expected >= 0 && received != expected)
                {
                    throw new ContentLengthMismatchException(string.Format(
                        "{0}: received {1} of {2} bytes.", uri, received, expected), null);
                }
                return true;
            }
        }

        private static Exception Translate(WebException ex, Uri uri)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null)
                return new NetworkCommunicationException("Failed to reach " + uri + ": " + ex.Message, ex);
            HttpStatusCode status = response.StatusCode;
            response.Close();
            return new HttpException(status, string.Format("{0} answered {1} ({2}).", uri, (int)status, status), ex);
        }
    }
}
