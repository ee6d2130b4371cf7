using System;
using System.Net;

namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Thrown when a server answers a request with an error or with a response that cannot be used.
    /// </summary>
    internal class HttpException : Exception
    {
        private HttpStatusCode? mStatusCode;

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public HttpException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and its cause.
        /// </summary>
        public HttpException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Creates the exception for an HTTP error status.
        /// </summary>
        public HttpException(HttpStatusCode statusCode, string message, Exception inner)
            : base(message, inner)
        {
            mStatusCode = statusCode;
        }

        /// <summary>
        /// The HTTP status of the response, or null when the error is not an HTTP status.
        /// </summary>
        public HttpStatusCode? StatusCode
        {
            get { return mStatusCode; }
        }
    }
}
