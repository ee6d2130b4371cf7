using System;
using System.Net;

namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Thrown when a server cannot be reached or the connection to it fails.
    /// </summary>
    internal class NetworkCommunicationException : Exception
    {
        private WebExceptionStatus mStatus = WebExceptionStatus.UnknownError;

        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public NetworkCommunicationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and its cause; the status is taken from a
        /// WebException cause.
        /// </summary>
        public NetworkCommunicationException(string message, Exception inner)
            : base(message, inner)
        {
            WebException webException = inner as WebException;
            if (webException != null)
                mStatus = webException.Status;
        }

        /// <summary>
        /// Creates the exception with the status of the failed request and a message.
        /// </summary>
        public NetworkCommunicationException(WebExceptionStatus status, string message)
            : base(message)
        {
            mStatus = status;
        }

        /// <summary>
        /// The status of the failed request (UnknownError when not known).
        /// </summary>
        public WebExceptionStatus Status
        {
            get { return mStatus; }
        }
    }
}
