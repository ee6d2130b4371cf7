namespace Intuit.Jalrato.Map.Features.Reporter
{
    /// <summary>
    /// Implemented by exceptions that carry their own error code for the activity log and the
    /// problem reports.
    /// </summary>
    internal interface IReportErrorOverride
    {
        /// <summary>
        /// The error code to report, or null for none.
        /// </summary>
        int? ErrorCode { get; }
    }
}
