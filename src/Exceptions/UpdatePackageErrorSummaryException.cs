using System;
using System.Collections.Generic;

namespace Intuit.Jalrato.Esd.WinClient.Api.Exceptions
{
    /// <summary>
    /// Reports the packages of a download or install that failed, each with its error.
    /// </summary>
    [Serializable()]
    public class UpdatePackageErrorSummaryException : BaseException
    {
        private UpdatePackageErrorSummaryException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Creates the exception; its message names each failed package and its error.
        /// </summary>
        /// <param name="message">What failed, e.g. "Failed to download all updates".</param>
        /// <param name="errors">The failed packages; at least one.</param>
        internal static Exception CreateException(string message, List<UpdatePackageError> errors)
        {
            List<string> failures = errors.ConvertAll(e => e.UpdatePackageUniqueId + ": " + e.Error.Message);
            return new UpdatePackageErrorSummaryException(message + " (" + string.Join("; ", failures) + ")", errors[0].Error);
        }
    }
}
