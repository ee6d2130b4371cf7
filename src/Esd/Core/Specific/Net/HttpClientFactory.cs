namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Creates <see cref="HttpClientBase"/> instances.
    /// </summary>
    internal class HttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// Creates an HTTP client that sends the given user agent.
        /// </summary>
        public HttpClientBase CreateHttpClient(string userAgent)
        {
            return new HttpClientBase(userAgent);
        }
    }
}
