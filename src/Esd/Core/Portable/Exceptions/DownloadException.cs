using System;

namespace Intuit.Jalrato.Esd.Core.Portable.Exceptions
{
    /// <summary>
    /// Thrown when a file cannot be downloaded, or is not the one expected.
    /// </summary>
    internal class DownloadException : Exception
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="message">What failed.</param>
        /// <param name="inner">The cause, or null.</param>
        /// <param name="errorCode">The HTTP status of the failure, or null.</param>
        /// <param name="bytesTransferred">The bytes received of the file.</param>
        /// <param name="remoteName">The file's URI.</param>
        /// <param name="localName">The local file.</param>
        public DownloadException(string message, Exception inner, int? errorCode, long bytesTransferred, string remoteName, string localName)
            : base(message, inner)
        {
            ErrorCode = errorCode;
            BytesTransferred = bytesTransferred;
            RemoteName = remoteName;
            LocalName = localName;
        }

        public int? ErrorCode { get; }

        public long BytesTransferred { get; }

        public string RemoteName { get; }

        public string LocalName { get; }
    }
}
