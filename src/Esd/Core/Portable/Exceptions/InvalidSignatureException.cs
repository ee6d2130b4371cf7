using System;

namespace Intuit.Jalrato.Esd.Core.Portable.Exceptions
{
    /// <summary>
    /// Thrown when a downloaded file does not match its expected signature (hash).
    /// </summary>
    internal class InvalidSignatureException : Exception
    {
        /// <summary>
        /// Initializes a new instance for the local file that failed the check.
        /// </summary>
        public InvalidSignatureException(string message, string fileName)
            : base(message)
        {
            FileName = fileName;
        }

        /// <summary>
        /// The local file that failed the check.
        /// </summary>
        public string FileName { get; }
    }
}
