namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Creates the HTTP clients that the library uses (a test may supply its own).
    /// </summary>
    internal interface IHttpClientFactory
    {
        /// <summary>
        /// Creates an HTTP client that sends the given user agent.
        /// </summary>
        HttpClientBase CreateHttpClient(string userAgent);
    }
}
