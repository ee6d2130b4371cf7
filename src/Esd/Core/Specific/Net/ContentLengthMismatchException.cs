using System;

namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Thrown when a response body is not as long as its Content-Length header says.
    /// </summary>
    internal class ContentLengthMismatchException : HttpException
    {
        /// <summary>
        /// Creates the exception with a message and, if any, the read error that ended the body.
        /// </summary>
        public ContentLengthMismatchException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
